using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// A service built on top of the BrowserDebugTargetSelection class
    /// It's used to wrap either the VS version from the VS SDK or the one
    /// from the web tools.
    /// </summary>
    internal interface IBrowserDebugTargetSelectionService
    {
        /// <summary>
        /// Take the result from the underlying BrowserDebugTargetSelection's
        /// GetIVsProjectCfgDebugTargetSelection and return
        /// </summary>
        int GetIVsProjectCfgDebugTargetSelection(out IVsProjectCfgDebugTargetSelection projectCfgDebugTargetSelection);

        /// <summary>
        /// Take the result from the underlying BrowserDebugTargetSelection's GetViewInBrowserMenuText
        /// </summary>
        int GetViewInBrowserMenuText(out string menuText);


        /// <summary>
        /// Take the result from the underlying BrowserDebugTargetSelection's SelectDefaultBrowser
        /// </summary>
        int SelectDefaultBrowser(out IVsDocumentPreviewer selectedPreviewer);

    }
}
