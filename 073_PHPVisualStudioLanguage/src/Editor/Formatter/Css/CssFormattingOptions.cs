/*
 * Holds the settings CssFormatter reads while formatting. It is a plain property bag, and
 * CssFormatter's constructor creates one with every value left at its type's default.
 */
namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Format;
    using Renvilia.VisualStudio.Html.Formatting;
    using Casing = Microsoft.WebTools.Languages.Css.Format.Casing;

    /// <summary>
    /// Defines instance of the ICssFormattingOptions.
    /// </summary>
    internal sealed class CssFormattingOptions : ICssFormattingOptions
    {
        public IndentType IndentType { get; set; }
        public int IndentSize { get; set; }
        /// <summary>
        /// Width of one tab stop, used to advance CurrentColumn when a tab is written; a tab at
        /// column 3 with 4 per tab moves the column to 4.
        /// </summary>
        public int SpacesPerTab { get; set; }
        public string InitialIndentString { get; set; }
        public QuoteType QuoteType { get; set; }
        public BracePosition BlockBracePosition { get; set; }
        public bool SortProperties { get; set; }
        public bool CompactBlocks { get; set; }
        public int CompactBlockThreshold { get; set; }
        public bool RemoveEscapes { get; set; }
        public bool ConvertColorsToHex { get; set; }
        public bool CompressColors { get; set; }
        public Casing ElementSelectorCasing { get; set; }
        public Casing PropertyNameCasing { get; set; }
        public bool IndentRuleHierarchy { get; set; }
        public bool ForStyleBlock { get; set; }
    }
}
