/*
 * Supplies editor classification types for PHP tokens, PhpDoc parts, HTML parts and other
 * highlight categories. Each one is looked up by name in
 * EditorParts.ClassificationTypeRegistryService on first access and cached in a static field.
 * Token categories are resolved together into an array indexed by the TokenCategory value, built
 * the first time Types is read, and both GetClassificationType overloads read from it. Several
 * properties try a chain of names and fall back to another property, so a colour is found when a
 * preferred type is not registered. The registry service must be available on first access.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;

using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Provides the <see cref="IClassificationType"/>s used to classify PHP and HTML text.
    /// </summary>
    static class PhpClassificationRegistry
    {
        /// <summary>
        /// Indexed by (int)TokenCategory and filled by GetClassificationTypes; null until Types is
        /// first read.
        /// </summary>
        static IClassificationType[] _types;
        static IClassificationType[] Types
        {
            get
            {
                // Built once; later reads return the same array, so registry changes made after
                // that are not seen.
                if (_types == null)
                    _types = GetClassificationTypes(EditorParts.ClassificationTypeRegistryService);
                return _types;
            }
        }

        static IClassificationType/*!*/_phpdocTag;
        /// <summary>
        /// PhpDoc text is colorized using class name and method name with special colors set.
        /// However for tag name we use generic colors.
        /// </summary>
        public static IClassificationType PhpDocTag
        {
            // A null lookup result is not stored, so the ?? repeats the lookup on every access
            // until a type with this name exists; the same holds for every lazily cached property
            // below.
            get { return _phpdocTag ?? (_phpdocTag = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP Doc - Tag")); }
        }
        static IClassificationType/*!*/_phpdocVariable;
        /// <summary>
        /// PhpDoc text is colorized using class name and method name with special colors set.
        /// However for tag name we use generic colors.
        /// </summary>
        public static IClassificationType PhpDocVariable
        {
            // Same lazy lookup as PhpDocTag, under the PhpDoc variable name.
            get { return _phpdocVariable ?? (_phpdocVariable = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP Doc - Variable")); }
        }
        static IClassificationType/*!*/_phpdocDelimiter;
        /// <summary>
        /// PhpDoc text is colorized using class name and method name with special colors set.
        /// However for tag name we use generic colors.
        /// </summary>
        public static IClassificationType PhpDocDelimiter
        {
            get { return _phpdocDelimiter ?? (_phpdocDelimiter = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP Doc - Delimiter")); }
        }

        static IClassificationType/*!*/_phpType;
        /// <summary>
        /// Classification type for <c>PHPClassName</c>. Or NULL in case of a default color schema.
        /// </summary>
        public static IClassificationType/*!*/PhpType
        {
            // Tries "class name", then "cppType", then "Identifier"; the first non-null one is
            // cached.
            get { return _phpType ?? (_phpType = (EditorParts.ClassificationTypeRegistryService.GetClassificationType("class name") ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("cppType")) ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("Identifier")); }
        }

        static IClassificationType/*!*/_phpInterface;
        /// <summary>
        /// Classification type for <c>PHPClassName</c>. Or NULL in case of a default color schema.
        /// </summary>
        public static IClassificationType/*!*/PhpInterface
        {
            // Falls back to PhpType, so interface names take the class-name colour when "interface
            // name" is not registered.
            get { return _phpInterface ?? (_phpInterface = EditorParts.ClassificationTypeRegistryService.GetClassificationType("interface name") ?? PhpType); }
        }
        static IClassificationType/*!*/_phpEnum;
        /// <summary>
        /// Classification type for <c>PHPClassName</c>. Or NULL in case of a default color schema.
        /// </summary>
        public static IClassificationType/*!*/PhpEnum
        {
            // Enum names fall back to PhpType in the same way as interfaces.
            get { return _phpEnum ?? (_phpEnum = EditorParts.ClassificationTypeRegistryService.GetClassificationType("enum name") ?? PhpType); }
        }

        static IClassificationType/*!*/_phpPrimitiveType;
        public static IClassificationType/*!*/PhpPrimitiveType
        {
            // Reuses the keyword type from the token array, so primitive type names are coloured
            // like keywords.
            get { return _phpPrimitiveType ?? (_phpPrimitiveType = Keyword); }
        }

        static IClassificationType/*!*/_phpGenericType;
        public static IClassificationType/*!*/PhpGenericType
        {
            // Tries "type parameter name", then "cppGenericType", and finally PhpType.
            get { return _phpGenericType ?? (_phpGenericType = (EditorParts.ClassificationTypeRegistryService.GetClassificationType("type parameter name") ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("cppGenericType")) ?? PhpType) ; }
        }

        static IClassificationType/*!*/_namespace;
        public static IClassificationType/*!*/Namespace
        {
            // Namespaces fall back to the class colour when "namespace name" is missing.
            get { return _namespace ?? (_namespace = EditorParts.ClassificationTypeRegistryService.GetClassificationType("namespace name") ?? PhpType); }
        }

        /// <summary>
        /// Reading this builds the Types array if it does not exist yet.
        /// </summary>
        public static IClassificationType Keyword => PhpClassificationRegistry.Types[(int)TokenCategory.Keyword];

        /// <summary>
        /// HtmlTagDelimiter prefers "Razor Directive" and uses "HTML Tag Delimiter" only when that
        /// is not registered.
        /// </summary>
        private static IClassificationType _htmlTagDelimiter, _htmlOperator, _htmlComment, _htmlElementName, _htmlAttributeValue, _htmlAttributeName;
        /// <summary>
        /// <c>&lt;</c> delimiter.
        /// </summary>
        public static IClassificationType HtmlTagDelimiter => _htmlTagDelimiter ?? (_htmlTagDelimiter = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Razor Directive") ?? EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Tag Delimiter"));
        /// <summary>
        /// The remaining HTML types each use a single name with no fallback, so they can be null.
        /// </summary>
        public static IClassificationType HtmlOperator => _htmlOperator ?? (_htmlOperator = EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Operator"));
        public static IClassificationType HtmlComment => _htmlComment ?? (_htmlComment = EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Comment"));
        public static IClassificationType HtmlElementName => _htmlElementName ?? (_htmlElementName = EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Element Name"));
        public static IClassificationType HtmlAttributeValue => _htmlAttributeValue ?? (_htmlAttributeValue = EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Attribute Value"));
        public static IClassificationType HtmlAttributeName => _htmlAttributeName ?? (_htmlAttributeName = EditorParts.ClassificationTypeRegistryService.GetClassificationType("HTML Attribute Name"));

        static IClassificationType _inlineCode;
        /// <summary>
        /// Custom PHP types such as this one resolve to null until a type with that exact name is
        /// registered.
        /// </summary>
        public static IClassificationType InlineCode => _inlineCode ?? (_inlineCode = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP - Inline Code"));
        static IClassificationType _toDoKeyword;
        public static IClassificationType ToDoKeyword => _toDoKeyword ?? (_toDoKeyword = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP - TODOs"));

        static IClassificationType _excludedCode;
        /// <summary>
        /// Cached in _excludedCode, although the lookup name is "PHP - Unnecessary Code".
        /// </summary>
        public static IClassificationType UnnecessaryCode => _excludedCode ?? (_excludedCode = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP - Unnecessary Code"));
		
        static IClassificationType _constants;
		public static IClassificationType Constants => _constants ?? (_constants = EditorParts.ClassificationTypeRegistryService.GetClassificationType("constant name"));

		static IClassificationType _labels;
		public static IClassificationType Labels => _labels ?? (_labels = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP - Label"));

        static IClassificationType _variables;
        /// <summary>
        /// Also used by ResolveClassificationType for TokenCategory.Variable and by
        /// GetClassificationType for variables inside binary-encoded strings.
        /// </summary>
        public static IClassificationType Variables => _variables ?? (_variables = EditorParts.ClassificationTypeRegistryService.GetClassificationType("PHP - Variable"));

        static IClassificationType _string_escape;
        public static IClassificationType StringEscape => _string_escape ?? (_string_escape = EditorParts.ClassificationTypeRegistryService.GetClassificationType("string - escape character"));

        /// <summary>
        /// Create classification types for given registry.
        /// </summary>
        static IClassificationType[] GetClassificationTypes(IClassificationTypeRegistryService/*!*/registry)
        {
            // method is too general for this purpose,
            // this purpose is just to preload classification types array for corresponding categories

            var types = Enum.GetValues(typeof(TokenCategory));
            // The array is sized by the largest enum value plus one, so the enum values need not
            // be contiguous; a gap leaves a null slot. For example, a maximum value of 20 gives
            // length 21.
            var array = new IClassificationType[(int)Enumerable.Max(types.Cast<TokenCategory>()) + 1];
            foreach (TokenCategory c in types)
            {
                int index = (int)c;
                // Every defined category is resolved once; a category whose type is missing stays
                // null.
                array[index] = ResolveClassificationType(registry, c);
            }

            //
            return array;
        }

        /// <summary>
        /// Maps a category to a standard editor type name, starting from "Text" for categories not
        /// listed. The two cases that set result use a type object directly and skip the name
        /// lookup unless that object is null.
        /// </summary>
        private static IClassificationType ResolveClassificationType(IClassificationTypeRegistryService registry, TokenCategory c)
        {
            // classification type name
            string classificationType = "Text";

            // predefined classification type
            IClassificationType result = null;

            switch (c)
            {
                // Doc comments share the ordinary comment colour here; PhpDoc parts are coloured
                // separately through the PhpDoc properties.
                case TokenCategory.Comment:
                case TokenCategory.DocComment:
                    classificationType = "Comment";
                    break;
                    
                case TokenCategory.Identifier:
                    classificationType = "Identifier";
                    break;
                case TokenCategory.Keyword:
                    classificationType = "Keyword";
                    break;
                case TokenCategory.Number:
                    classificationType = "Number";
                    break;
                case TokenCategory.Operator:
                    classificationType = "Operator";
                    break;
                case TokenCategory.InlineHtml:
                    // Inline HTML outside PHP tags takes the server-side script classification.
                    classificationType = "HTML Server-Side Script";
                    break;
                case TokenCategory.StringLiteral:
                    classificationType = "String";
                    break;

                case TokenCategory.EncapsedBinaryEncoding:// "b'" 
                    classificationType = "PHP - Encapsulated Variable";
                    // The escape-character type is preferred; if it is not registered, the "PHP -
                    // Encapsulated Variable" name is looked up instead.
                    result = registry.GetClassificationType("string - escape character");
                    break;
                case TokenCategory.Variable:
                    classificationType = "PHP - Variable";
                    // Uses the cached Variables property; if that is null, the lookup falls back
                    // to the same "PHP - Variable" name.
                    result = Variables;
                    break;
                case TokenCategory.Punctuation:
                    classificationType = "Punctuation";
                    break;

                // Unlisted categories keep "Text" and receive the registry's plain text type.
                default:
                    // VisualStudio uses some very limited list of classification types
                    // so if we need to use a type not defined by VisualStudio we have to set the type by ourselfs
                    break;
            }

            var classificationTypeObject = result;
            // Only a null predefined result leads to a lookup by name.
            if (classificationTypeObject == null)
            {
                if (!string.IsNullOrEmpty(classificationType))
                    return registry.GetClassificationType(classificationType);
                else
                    return null;
            }
            else
                return classificationTypeObject;
        }

        public static IClassificationType GetClassificationType(Renvilia.PHP.CodeSense.Parser.TokenInfo token)
        {
            // Variables inside a binary-encoded string get the variable colour instead of the
            // escape colour that their category would give.
            if ((token.Category == TokenCategory.EncapsedBinaryEncoding && token.Token == Tokens.T_VARIABLE))
            {
                return PhpClassificationRegistry.Variables;
            }

            return GetClassificationType(token.Category);
        }

        /// <summary>
        /// Get <see cref="IClassificationType"/> associated with given <see cref="TokenCategory"/>.
        /// </summary>
        public static IClassificationType GetClassificationType(TokenCategory category)
        {
            // Any value outside the array, such as a negative cast, yields null, and PhpClassifier
            // adds no span for it.
            int index = (int)category;
            var types = PhpClassificationRegistry.Types;

            if (index >= 0 && index < types.Length)
            {
                return types[index];
            }
            else
            {
                return null;
            }
        }
    }
}
