// Stand-in for Microsoft.VisualStudio.Web.Application: the IDE's browser selection service, only
// the members that the project calls. Nothing offers the service here.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Web.Application
{
    /// <summary>
    /// The browsers offered for web projects and the selected one(s).
    /// </summary>
    public interface IBrowserInformation
    {
        /// <summary>
        /// The selected browser; several selected browsers are joined by NUL characters.
        /// </summary>
        string SelectedItem { get; }

        IReadOnlyList<string> WebBrowsers { get; }
    }

    /// <summary>
    /// The IDE's browser selection (also the service type).
    /// </summary>
    public interface IBrowserDebugTargetSelectionService
    {
        /// <summary>
        /// The browser to debug with; returns an HRESULT.
        /// </summary>
        int SelectDefaultBrowser(out IVsDocumentPreviewer selectedPreviewer);
    }

    public interface IBrowserDebugTargetSelectionService2 : IBrowserDebugTargetSelectionService
    {
        event Action BrowserInformationChanged;

        IBrowserInformation GetBrowserInformation();

        void SelectBrowser(string browserName);
    }
}
