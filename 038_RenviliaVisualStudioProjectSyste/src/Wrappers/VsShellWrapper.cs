using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Shared.VS.VisualStudio;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    internal class VsShellWrapper : IVsShellWrapper
    {
        /// <summary>
        /// Cached after the first successful read. A null or non-string result is not cached, so
        /// the next call asks the shell again.
        /// </summary>
        private string _vsLocalAppDataPath;

        private IVsShell Shell => Renvilia.VisualStudio.Shell.Services.IVsShell;
        private IVsUIShell UIShell => Renvilia.VisualStudio.Shell.Services.IVsUIShell;

        public string GetVsLocalAppDataPath()
        {
            if (_vsLocalAppDataPath == null)
            {
                // The UI-thread check only applies while nothing is cached. After that the cached
                // path can be read from any thread.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(GetVsLocalAppDataPath));
                Shell.GetProperty((int)__VSSPROPID4.VSSPROPID_LocalAppDataDir, out var localAppData);
                if (localAppData != null)
                {
                    if (localAppData is string localAppDataPath)
                    {
                        _vsLocalAppDataPath = localAppDataPath;
                    }
                }
            }

            return _vsLocalAppDataPath;
        }

        /// <summary>
        /// Returns the list of browsers in the same order that they were registered.  There is no guarantee of this however.  If the user has somehow modified the registry (which currently can't happen) this will not be guaranteed.
        /// The preview pane of static web pages will be registered as the default browser, and may or may not exist on the machine. 
        /// </summary>
        /// <param name="skipInternal">If <c>true</c>, will not return any of VS's internal browsers.  (CSS, PreviewForm, PropertySheet, etc..)</param>
        /// <returns>The list of browsers on the users machine for browsing purposes</returns>
        public IEnumerable<IVsDocumentPreviewer> GetDefaultBrowsers(bool skipInternal)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDefaultBrowsers));

            List<IVsDocumentPreviewer> defaults = new List<IVsDocumentPreviewer>();

            // Fails if the open-document service cannot be obtained, since the helper returns null
            // and the property is read on it.
            IVsEnumDocumentPreviewers previewers = Renvilia.VisualStudio.Shell.Services.GetService<IVsUIShellOpenDocument3, SVsUIShellOpenDocument>().DocumentPreviewersEnum;

            var previewer = new IVsDocumentPreviewer[1];

            // Stops at the first result other than S_OK or when no item is fetched, so an error
            // ends the list early without throwing.
            while (previewers.Next(1, previewer, out var fetched) == VSConstants.S_OK && (fetched == 1))
            {
                // Only previewers marked as default are kept. Order follows the enumerator.
                if (previewer[0].IsDefault == true)
                {
                    if (skipInternal == true)
                    {
                        // there's no really good way to determine if a previewer
                        // is a "real" browser, but we can make a decent guess.
                        // Almost all of the internal VS previewers don't actually
                        // specify any paths, so we can use that.
                        if (string.IsNullOrEmpty(previewer[0].Path))
                            continue;
                    }

                    defaults.Add(previewer[0]);
                }
            }

            return defaults;
        }


        public async Task<bool> IsVsRunningElevatedAsync()
        {            
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Reports false when the shell does not support IVsShell3.
            bool result = false;
            if (Shell is IVsShell3 shell3)
            {
                shell3.IsRunningElevated(out result);
            }

            return result;
        }

        /// <summary>
        /// Synchronous package load on the UI thread. LoadPackageAsync is the async form.
        /// </summary>
        [Obsolete("Dangerous!")]
        public IVsPackage LoadPackage(Guid pkgGuid)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(LoadPackage));

            Shell.LoadPackage(ref pkgGuid, out IVsPackage package);
            return package;
        }

        /// <summary>
        /// Despite the name this runs synchronously and must be called on the UI thread.
        /// </summary>
        public void UpdateCommandUIAsync(bool immediate)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateCommandUIAsync));
            // The shell expects an int flag: 1 means update now, 0 means it may be deferred.
            UIShell.UpdateCommandUI(immediate ? 1 : 0);
        }
        
        /// <summary>
        /// The loaded package, or null when it did not load or the shell does not support IVsShell7.
        /// </summary>
        public async Task<object> LoadPackageAsync(Guid pkgGuid)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (Shell is IVsShell7 shell)
            {
                try
                {
                    return await shell.LoadPackageAsync(ref pkgGuid);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return null;
        }
    }
}
