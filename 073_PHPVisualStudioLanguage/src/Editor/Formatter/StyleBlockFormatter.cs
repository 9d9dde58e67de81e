/*
 * Formats the CSS inside an HTML style element as soon as the formatter is constructed. The
 * contained CSS text is run through the CSS formatter, and the old and new text are compared into
 * a list of text changes. Those changes are then mapped back to the source snapshot and applied.
 * If there is no contained-language snapshot, construction ends with nothing changed.
 */
using System.Collections.Generic;
using Renvilia.VisualStudio.Html.Formatting;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Css.Format;
using Casing = Microsoft.WebTools.Languages.Css.Format.Casing;
using PHP.VisualStudio.Language.Editor.Formatter.Css;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    internal sealed class StyleBlockFormatter : ElementContentFormatter
    {
        protected override string ContentType => "css";

        public StyleBlockFormatter(ITextView textView, IHtmlFormattingOptions formattingOptions, ITextBufferFactoryService3 textBufferFactoryService)
            : base(textView, formattingOptions, textBufferFactoryService)
        {
            CssFormatter innerFormatter = new CssFormatter();
            InitFormatterOptions(innerFormatter);

            string contained = this.ContainedLanguageSnapshot?.GetText();
            if (contained == null)
            {
                return;
            }

            string formatted = innerFormatter.Format(contained);

            List<TextChange> changeList = new List<TextChange>();
            TextChanges.BuildChangeList(contained, formatted, changeList);

            var editList = this.MapChangesFromSourceSnapshot(changeList);
            ApplyChanges(editList);
        }

        private void InitFormatterOptions(CssFormatter formatter)
        {
            formatter.Options.IndentType = this.Options.IndentType;
            formatter.Options.IndentSize = this.Options.IndentSize;
            formatter.Options.SpacesPerTab = this.Options.TabSize;

            // With tab indentation, the indent size is converted from columns to tabs per level:
            // IndentSize 8 with SpacesPerTab 4 becomes 2.
            if(formatter.Options.IndentType != IndentType.Spaces) formatter.Options.IndentSize /= formatter.Options.SpacesPerTab;
            
            // No base indent is added. The fixed settings below use single quotes and the start
            // brace position, and they leave properties unsorted and blocks, escapes and colors
            // untouched. Element selectors are lowercased, while property names keep their casing.
            formatter.Options.InitialIndentString = string.Empty;

            formatter.Options.QuoteType = QuoteType.single;
            formatter.Options.BlockBracePosition = BracePosition.start;

            formatter.Options.SortProperties = false;
            formatter.Options.CompactBlocks = false;
            formatter.Options.CompactBlockThreshold = 0;
            formatter.Options.RemoveEscapes = false;
            formatter.Options.ConvertColorsToHex = false;
            formatter.Options.CompressColors = false;

            formatter.Options.ElementSelectorCasing = Casing.lowercase;
            formatter.Options.PropertyNameCasing = Casing.maintain;

            formatter.Options.IndentRuleHierarchy = true;

            formatter.Options.ForStyleBlock = false;
        }
    }
}
