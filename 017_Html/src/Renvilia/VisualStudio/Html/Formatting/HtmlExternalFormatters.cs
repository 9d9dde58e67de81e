/*
 * Holds the optional script and style formatters used by ElementFormatter; either may be null, and
 * then the element's source text is kept.
 */
namespace Renvilia.VisualStudio.Html.Formatting
{
    public class HtmlExternalFormatters
    {
        public IHtmlExternalElementFormatter StyleFormatter { get; private set; }

        public IHtmlExternalElementFormatter JavaScriptFormatter { get; private set; }

        /// <summary>
        /// The script formatter comes first in the parameter list, the reverse of the property
        /// order.
        /// </summary>
        public HtmlExternalFormatters(IHtmlExternalElementFormatter javaScriptFormatter, IHtmlExternalElementFormatter styleFormatter)
        {
            StyleFormatter = styleFormatter;
            JavaScriptFormatter = javaScriptFormatter;
        }
    }
}
