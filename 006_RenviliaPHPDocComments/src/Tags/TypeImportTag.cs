/*
 * Parses an import-type tag of the form "Type from Class as Alias". ImportedType and ImportedFrom
 * record the source type and class, each with an offset. Identifier ends up holding the alias when
 * one is given, or the imported name otherwise.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@import-type MyType from BarClass as NewType</c>.
    /// </summary>
    [DocEntryTag("phpstan-import-type")]
    [DocEntryTag("psalm-import-type")]
    public sealed class TypeImportTag : TypeAliasTag
    {
        public override bool IsTemplateTypeArgument => false;
        public override bool IsTypeAliasDefinition => true;
        public string? ImportedType { get; private set; }
        /// <summary>
        /// Returns Span.Invalid until Parse has set the offset; the length falls back to 0 when
        /// ImportedType is null.
        /// </summary>
        public Span ImportedTypeSpan
        {
            get
            {
                if (_importedTypeOffset < 0)
                {
                    return Span.Invalid;
                }

                return new Span(_importedTypeOffset, ImportedType != null ? ImportedType.Length : 0);
            }
        }
        int _importedTypeOffset = -1;

        public string? ImportedFrom { get; private set; }
        public Span ImportedFromSpan
        {
            get
            {
                if (_importedFromOffset < 0)
                {
                    return Span.Invalid;
                }

                return new Span(_importedFromOffset, ImportedFrom != null ? ImportedFrom.Length : 0);
            }
        }
        int _importedFromOffset = -1;

        /// <summary>
        /// Returns true only when both the type and the class were parsed; for "MyType" alone it
        /// returns false.
        /// </summary>
        public override bool IsImportType(out string importedType, out string importedFrom)
        {
            importedType = ImportedType!;
            importedFrom = ImportedFrom!;
            return importedType != null && importedFrom != null;
        }

        internal override void Parse(DocParser parser)
        {
            // The first word becomes both the identifier and ImportedType, before "from" is
            // checked.
            if (parser.TryReadWord(out var identifier, out var identifierSpan))
            {
                StoreIdentifier(identifierSpan, identifier);

                ImportedType = Identifier.Name.Value;
                _importedTypeOffset = Identifier.Span.Start;

                // Saved so that a missing or incomplete "from" clause rewinds to just after the
                // first word.
                var start = parser.State;

                // "from" needs whitespace after it before the class name is read.
                if (parser.TryReadWord("from") && parser.ConsumeWhitespace() &&
                    parser.TryReadTypeName(true, out var classToken))
                {
                    // In "MyType from BarClass as NewType", this stores "BarClass". "NewType" then
                    // replaces the identifier, while ImportedType stays "MyType".
                    ImportedFrom = parser.Intern(parser.GetSource(classToken));
                    _importedFromOffset = parser.GetSpan(classToken).Start;

                    // optional:
                    if (parser.ConsumeWhitespace() && parser.TryReadWord("as") &&
                        parser.TryReadWord(out identifier, out identifierSpan))
                    {
                        StoreIdentifier(identifierSpan, identifier);
                    }
                }
                else
                {
                    // After this rewind, ImportedType stays set and ImportedFrom stays null.
                    parser.State = start;
                }
            }
        }

        /// <summary>
        /// Writes the name, the identifier (the alias if present) and the description. The imported
        /// type and class are left out.
        /// </summary>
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

            if (!string.IsNullOrWhiteSpace(Description))
            {
                builder.Append(' ');
                builder.Append(Description);
            }

            return ObjectPool.StringBuilderPool.GetStringAndFree(builder);
        }
    }
}
