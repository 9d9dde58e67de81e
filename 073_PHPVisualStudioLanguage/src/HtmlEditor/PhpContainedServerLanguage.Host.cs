using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    internal sealed partial class PhpContainedServerLanguage
    {
        /// <summary>
        /// The IntelliSense host of <paramref name="textView"/>: the view itself when it hosts IntelliSense, otherwise <c>null</c>.
        /// </summary>
        static IVsIntellisenseHost GetIVsIntellisenseHostForTextView(IVsTextView textView)
        {
            return textView as IVsIntellisenseHost;
        }
    }
}
