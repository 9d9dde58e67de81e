using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// Provider of <see cref="IOutputPane"/> service.
    /// </summary>
    public interface IOutputPaneProvider
    {
        /// <summary>
        /// Provides existing output pane or creates a first usage.
        /// </summary>
        /// <param name="rguidPane">Pane GUID.</param>
        /// <param name="name">Pane name.</param>
        /// <param name="contentType">Pane content type, like `text/plain`.</param>
        IOutputPane GetOrCreatePane(Guid rguidPane, string name, string contentType = null);

        /// <summary>
        /// Creates a wrapped instance of <see cref="IVsOutputWindowPane"/>.
        /// </summary>
        IOutputPane GetOrCreatePane(IVsOutputWindowPane pane);

        /// <summary>
        /// Activates output window.
        /// Returns <see cref="Microsoft.VisualStudio.VSConstants"/> HRESULT indicating the window or one of its panes has been activated.
        /// </summary>
        int ShowOutputPane();
    }
}
