/*
 * Holds the two per-element settings as plain mutable properties, set by the constructor.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.VisualStudio.Html.Formatting
{
    [ExcludeFromCodeCoverage]
    public class HtmlElementFormattingOptions : IHtmlElementFormattingOptions
    {
        /// <summary>
        /// Arguments are stored as given, with no validation.
        /// </summary>
        public HtmlElementFormattingOptions(bool indentContents, LineBreaks lineBreaks)
        {
            this.LineBreaks = lineBreaks;
            IndentContents = indentContents;
        }

        public bool IndentContents { get; set; }

        public LineBreaks LineBreaks { get; set; }
    }
}
