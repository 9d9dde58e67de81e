using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Threading.Tasks;

namespace PHP.Project
{
    internal static class StartupHelper
    {
        /// <summary>
        /// Shows the startup product dialog.
        /// Ran as an asynchronous Task and enters a loop until the main window is visible.
        /// </summary>
        public static bool InstallDialogOnStartup(PHPToolsPackage package)
        {
            // Fire-and-forget: the returned true only means the task was queued, not that the
            // dialog was shown. Any exception inside, including one from DTE, is swallowed by the
            // empty catch.
            Task.Run(async () =>
            {
                // main thread may be given some more time to start
                await Task.Delay(TimeSpan.FromSeconds(5));

                // back to main thread
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // waits until main window is loaded
                try
                {
                    var mainwindow = Renvilia.VisualStudio.Shell.Services.DTE.MainWindow;
                    // Polls once a second with no upper bound; the await yields between checks
                    // instead of blocking.
                    while (!mainwindow.Visible)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    
                    // Show startup popup
                    package.LicensingSingleton.StartupProductPopup();
                }
                catch
                {
                }
            });
            return true;
        }

        /// <summary>
        /// Runs a callback once, when the shell reports VSSPROPID_Zombie turning false, then stops
        /// listening.
        /// </summary>
        private class StartupHelperCallback : IVsShellPropertyEvents
        {

            /// <summary>Subscription cookie.</summary>
            private uint cookie;

            private Action onStartup;

            public StartupHelperCallback(Action onStartup)
            {
                this.onStartup = onStartup;
                ErrorHandler.ThrowOnFailure(Renvilia.VisualStudio.Shell.Services.IVsShell.AdviseShellPropertyChanges(this, out this.cookie));
            }

            /// <summary>Executes only once.</summary>
            public void DoActionOnce()
            {
                if (this.onStartup != null)
                {
                    this.onStartup();
                    // Cleared after the call so any later call does nothing.
                    this.onStartup = null;
                }
            }

            public int OnShellPropertyChange(int propid, object var)
            {
                if ((int)__VSSPROPID.VSSPROPID_Zombie == propid && (bool)var == false)
                {
                    // shell not zombied anymore, everything should be loaded now:
                    this.DoActionOnce();

                    // Unadvised after the first transition so later property changes are not
                    // delivered; the cookie is zeroed because it is no longer valid.
                    ErrorHandler.ThrowOnFailure(Renvilia.VisualStudio.Shell.Services.IVsShell.UnadviseShellPropertyChanges(this.cookie));
                    this.cookie = 0;
                }

                return VSConstants.S_OK;
            }

        }
    }
}
