using HtmlAgilityPack;
using HtmlAgilityPack.Artifacts;

namespace Renvilia.VisualStudio.Html.Formatting
{
    /// <summary>
    /// Formats content that is not HTML (script, style) on behalf of the HTML formatter. Each method
    /// returns the new text, or null/empty to keep the source text.
    /// </summary>
    public interface IHtmlExternalElementFormatter
    {
        string FormatAttributeValue(HtmlAttribute attribute);

        /// <summary>
        /// The element's content within <paramref name="range"/>, every line indented by at least
        /// <paramref name="leadingIndent"/> spaces.
        /// </summary>
        string FormatElement(HtmlNode element, ITextRange range, int leadingIndent);
    }
}
