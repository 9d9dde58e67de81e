using System;
using System.Threading.Tasks.Dataflow;
using Microsoft.VisualStudio.Web.Application;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser
{
    /// <summary>
    /// The browsers the IDE offers for web projects and the one(s) selected, as a snapshot and as
    /// a stream of updates.
    /// </summary>
    internal interface IWebBrowserProvider : IDisposable
    {
        bool IsDisposed { get; }

        IBrowserInformation CurrentSnapshot { get; }

        IReceivableSourceBlock<IBrowserInformation> BrowserSourceBlock { get; }

        void EnsureInitialized();

        void SetSelectedBrowser(string browserName);
    }
}
