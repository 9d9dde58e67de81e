using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.Text;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Extension functions for string naming and amespace checks.
    /// </summary>
    public static class NameHelpers
    {
        /// <summary>
        /// Reserved type names as defined by https://wiki.php.net/rfc/scalar_type_hints_v5 (added "null", "self", "static", "parent").
        /// </summary>
        static readonly HashSet<string> s_ReservedTypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Name.SelfClassName.Value,
            Name.StaticClassName.Value,
            Name.ParentClassName.Value,
            QualifiedName.Null.Name.Value,
            QualifiedName.True.Name.Value,
            QualifiedName.False.Name.Value,
            QualifiedName.Array.Name.Value,
            QualifiedName.Callable.Name.Value,
            "int",
            "float",
            "bool",
            "string",
            "object",
        };

        /// <summary>
        /// Determines if given contexts specifies a namespace and/or some aliases.
        /// </summary>
        public static bool IsEmpty(this NamingContext naming)
        {
            // A null context counts as empty.
            if (naming != null)
            {
                if (naming.Aliases != null && naming.Aliases.Count > 0)
                {
                    return false;
                }

                if (naming.CurrentNamespace.HasValue)
                {
                    // The global namespace has no segments, so it counts as empty just like having
                    // no namespace.
                    if (naming.CurrentNamespace.Value.Namespaces.Length > 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Shortens given name given the current naming context.</summary>
        /// <param name="strname">String containing Type or function name or something different.</param>
        /// <param name="naming">Naming context to use for looking for aliases or namespaces.</param>
        /// <param name="fullyQualified">Whether <c>\</c> prefix should be preserved in the name.</param>
        /// <param name="voidAsNull"><c>void</c> is placed instead of <c>NULL</c></param>
        /// <param name="phpDocArrayTypes">Type names are properly converted from <c>type[]</c> to <c>array of type</c>.</param>
        /// <param name="types">Optional. Populated from the function extracting this function's return or parameter types. Augments the type string into a function-local namespace (e.g. <c>FUNCTION::T</c>).</param>
        /// <param name="fqnType">Optional. Only relevant if <paramref name="naming"/> is <c>null</c> - how to print fully quialified type namesso that they are still valid in current context.</param>
        /// <returns>Shortened string containing same, but in different form type name.</returns>
        public static string ShortenNames(string strname, NamingContext naming, bool fullyQualified = false, bool voidAsNull = true, bool phpDocArrayTypes = true, Renvilia.PHP.Nodes.TypeRef.ITypeContext types = null, TypeRefContext.QualifiedNameToStringType fqnType = TypeRefContext.QualifiedNameToStringType.Name)
        {
            if (string.IsNullOrEmpty(strname))
            {
                return string.Empty;
            }

            // Known PHPDoc types and self, static and parent are returned unchanged, because they
            // never depend on namespace or aliases.
            if (PHPDoc.IsKnownType(strname) || Name.StaticClassName.Equals(strname) || Name.ParentClassName.Equals(strname) || Name.SelfClassName.Equals(strname))
            {
                return strname;
            }

            string newName = null;

            // splits complex type types into simple ones and work on each of them.
            if (strname.IndexOf('&') >= 0)
            {
                foreach (var part in strname.AsSpan().Split(PHPDoc.IntersectionSeparatorString))
                {
                    if (!part.IsEmpty)
                    {
                        var nname = ShortenNames(part.ToString(), naming, fullyQualified, voidAsNull, phpDocArrayTypes, types, fqnType);
                        newName = string.IsNullOrEmpty(newName)
                            ? nname
                            : newName + PHPDoc.IntersectionSeparatorString + nname;
                    }
                }

                return newName;
            }

            var typectx = new TypeRefContext();
            var mask = PHPDoc.GetTypeMask(typectx, strname, naming, types: types ?? TypeContextExtensions.EmptyTypeContext, binding: null, fullyQualified: fullyQualified);
            // The name is searched for void as a type token, and null is added to the mask so that
            // void shows up as null.
            if (voidAsNull && TypeNameParser.TypeNameContains(strname.AsSpan(), "void"))
            {
                mask |= typectx.GetNullTypeMask();
            }

            // A type that resolves to void only gives an empty string, so callers can leave out
            // the hint.
            if (mask.IsVoid)
            {
                return string.Empty;
            }

            newName = typectx.ToString(mask, preferShortTypeNames: false, displayOnlyObjType: !phpDocArrayTypes, phpDocArrayTypes: phpDocArrayTypes, nullTypeSyntax: TypeRefContext.NullTypeSyntax.QuestionMarkPrefix, naming: naming, fqnType: fqnType);

            return newName;
        }

        /// <summary>
        /// Gets the full qualified name of the function, concatenation of the containing namespace and the function name.
        /// </summary>
        /// <returns>The full qualified name.</returns>
        public static QualifiedName GetQualifiedName(this FunctionDecl f) => NameUtils.MakeQualifiedName(f.Name.Name, f.ContainingNamespace);

        /// <summary>
        /// Checks if the given name starts with given prefix (case insensitive).
        /// </summary>
        public static bool StartsWith(this Name name, string prefix) => name.Value != null && name.Value.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Determines whether the name represents a given build-in scalar type, object, Callable or Array.
        /// </summary>
        public static bool IsReservedTypeName(string name) => name != null && s_ReservedTypeNames.Contains(name);
    }
}
