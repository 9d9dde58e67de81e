/*
 * Parses a template tag: it reads the type parameter name, then an optional bound after "of" or
 * "as". If the bound cannot be read in full, the parser state is rolled back so the words stay in
 * the description. ToString builds the tag text back from the stored parts.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Template type argument <c>@template T of Bound description</c> (also <c>as Bound</c>);
    /// <see cref="TypeVarDescTag.TypeName"/> is the bound, <c>null</c> when there is none.
    /// </summary>
    [DocEntryTag("template", "@template ${1:T}")]
    [DocEntryTag("template-covariant")]
    [DocEntryTag("template-contravariant")]
    [DocEntryTag("psalm-template")]
    [DocEntryTag("psalm-template-covariant")]
    [DocEntryTag("phpstan-template")]
    [DocEntryTag("phpstan-template-covariant")]
    [DocEntryTag("phpstan-template-contravariant")]
    public sealed class TemplateTag : TypeAliasTag
    {
        /// <summary>
        /// These flags mark the tag as a template type parameter and not as a type alias
        /// definition, although it derives from TypeAliasTag.
        /// </summary>
        public override bool IsTemplateTypeArgument => true;
        public override bool IsTypeAliasDefinition => false;

        /// <summary>
        /// Without an identifier nothing is stored, so the tag has neither a name nor a bound.
        /// Unlike the base Parse, no $variable is read here.
        /// </summary>
        internal override void Parse(DocParser parser)
        {
            if (parser.TryReadIdentifier(out var identifier, out var span))
            {
                StoreIdentifier(span, identifier);

                // optional bound, "of" or "as"
                var state = parser.State;
                // The chain must succeed as a whole, and "as" is tried only when "of" does not
                // match. For "@template T of Foo", TypeName becomes "Foo"; for "@template T some
                // text", the bound is missing.
                if ((parser.TryReadWord("of") || parser.TryReadWord("as")) && parser.ConsumeWhitespace() &&
                    parser.TryReadTypeName(ExtendedTypeNameSyntax, out var type))
                {
                    StoreTypes(parser, type);
                }
                else
                {
                    // The rollback returns any "of" or whitespace already consumed, so that text
                    // becomes part of the description instead of being dropped.
                    parser.State = state;
                }
            }
        }

        public override string ToString()
        {
            var builder = ObjectPool.StringBuilderPool.Allocate();

            builder.Append('@');
            builder.Append(Name);

            if (Identifier.HasValue)
            {
                builder.Append(' ');
                builder.Append(Identifier.Name.Value);
            }

            // "of" is always written here, so "@template T as Foo" is printed back as "@template T
            // of Foo".
            if (!string.IsNullOrEmpty(TypeName))
            {
                builder.Append(" of ");
                builder.Append(TypeName);
            }

            if (!string.IsNullOrWhiteSpace(Description))
            {
                builder.Append(' ');
                builder.Append(Description);
            }

            return ObjectPool.StringBuilderPool.GetStringAndFree(builder);
        }
    }
}
