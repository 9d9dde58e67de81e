// Stand-in for the HTML editor's document interface: only the members that the parts call.
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.Web.Interop
{
    /// <summary>
    /// The views of an HTML document.
    /// </summary>
    public interface IHtmViewManager
    {
        /// <summary>The code window that shows the document.</summary>
        IVsCodeWindow GetCodeWindow();
    }

    /// <summary>
    /// An HTML document of the HTML editor.
    /// </summary>
    public interface IHtmDocument
    {
        /// <summary>Asks for the document to be parsed again when the IDE is idle; <paramref name="full"/> for a full parse.</summary>
        void ParseOnNextIdle(bool full);
    }
}
