// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools), which no registry serves:
// the base of a menu command and of a package, written from the PHP project package's calls and overrides.
using System;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools
{
    /// <summary>A menu command: its id within the package's command set, what it does and its status handler.</summary>
    public abstract class Command
    {
        /// <summary>Runs the command.</summary>
        public abstract void DoCommand(object sender, EventArgs args);

        /// <summary>The handler that updates the command's status before a menu shows it; none by default.</summary>
        public virtual EventHandler BeforeQueryStatus => null;

        /// <summary>The id of the command within the package's command set.</summary>
        public abstract int CommandId { get; }
    }

    /// <summary>Helpers of the packages built on the framework.</summary>
    public abstract class CommonPackage : AsyncPackage
    {
        /// <summary>Opens <paramref name="url"/> in the IDE's web browser, or else in the system's.</summary>
        public static void OpenWebBrowser(IServiceProvider serviceProvider, string url)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var service = serviceProvider?.GetService(typeof(SVsWebBrowsingService)) as IVsWebBrowsingService;
            if (service == null || Microsoft.VisualStudio.ErrorHandler.Failed(service.Navigate(url, (uint)__VSWBNAVIGATEFLAGS.VSNWB_ForceNew, out _)))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            }
        }
    }
}
