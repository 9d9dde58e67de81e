/*
 * Base for tags that name a type. Subclasses call StoreIdentifier while parsing, and Identifier
 * rebuilds a NameRef from the stored text and start offset. Variable names are off and extended
 * type-name syntax is on for subclasses.
 */
#nullable enable

using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Base class for <c>@type</c>, <c>@template</c> tags.
    /// The type variable has a name.
    /// </summary>
    public abstract class TypeAliasTag : TypeVarDescTag
    {
        /// <summary>
        /// Null or empty means no identifier, and then Identifier is NameRef.Invalid.
        /// </summary>
        string? _identifier;
        /// <summary>
        /// Holds the position of the identifier's first character, used only when _identifier is
        /// non-empty.
        /// </summary>
        int _identifierStart;

        public abstract bool IsTemplateTypeArgument { get; }
        public abstract bool IsTypeAliasDefinition { get; }
        protected override bool AllowsVariableName => false;
        protected override bool ExtendedTypeNameSyntax => true;

        /// <summary>
        /// This default returns false with both outputs null; TypeImportTag overrides it.
        /// </summary>
        public virtual bool IsImportType(out string importedType, out string from)
        {
            importedType = from = null!;
            return false;
        }

        public NameRef Identifier
        {
            get
            {
                if (!string.IsNullOrEmpty(_identifier))
                {
                    // The span length equals the identifier length; for example, "Foo" stored at
                    // 10 gives a span of length 3 starting at 10.
                    return new NameRef(new PHP.Text.Span(_identifierStart, _identifier!.Length), _identifier);
                }

                return NameRef.Invalid;
            }
        }

        /// <summary>
        /// A later call replaces the earlier identifier, which is how an "as" alias takes over.
        /// </summary>
        protected void StoreIdentifier(PHP.Text.Span span, ReadOnlySpan<char> identifier)
        {
            _identifier = identifier.ToString();
            _identifierStart = span.Start;
        }
    }
}
