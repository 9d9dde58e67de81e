/*
 * Parses a type alias definition of the form "Name = type" or "Name type", storing the identifier
 * and then the type through StoreTypes. A public constructor builds a tag directly from an
 * identifier and a type name. ToString writes the name, identifier, type and description.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Specify a type alias that can be used as a type in the class with a '@phpstan-type' or '@psalm-type' tag.
    /// </summary>
    [DocEntryTag("phpstan-type")]
    [DocEntryTag("psalm-type")]
    public sealed class TypeTag : TypeAliasTag
    {
        /// <summary>
        /// Left empty for parsing, where Parse fills in the fields.
        /// </summary>
        internal TypeTag()
        {
        }

        /// <summary>
        /// Stores the identifier with a start taken from Span.Invalid rather than a source
        /// position. It sets Name to "type" instead of a prefixed tag name.
        /// </summary>
        public TypeTag(string identifier, string typeName)
        {
            StoreIdentifier(Span.Invalid, identifier.AsSpan());
            TypeName = typeName;
            Name = "type";
        }

        internal override void Parse(DocParser parser)
        {
            if (parser.TryReadIdentifier(out var identifier, out var span))
            {
                StoreIdentifier(span, identifier);

                // Saved so that a failed type read rewinds to just after the identifier, which
                // stays stored.
                var state1 = parser.State;
                var hasType = false;
                // "|=" is used instead of "||" so all three consume calls run. This means "Foo =
                // int", "Foo=int" and "Foo int" are all accepted.
                hasType |= parser.ConsumeWhitespace();
                hasType |= parser.Consume('=');
                hasType |= parser.ConsumeWhitespace();

                // A type is read only if at least one separator was consumed.
                if (hasType && parser.TryReadTypeName(true, out var type))
                {
                    StoreTypes(parser, type);
                    return;
                }

                parser.State = state1;
            }
        }

        public override bool IsTemplateTypeArgument => false;
        public override bool IsTypeAliasDefinition => true;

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

            if (!string.IsNullOrEmpty(TypeName))
            {
                builder.Append(' ');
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
