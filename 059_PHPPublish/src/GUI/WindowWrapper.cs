using System;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish.GUI
{
    /// <summary>
    /// The IDE's main window as a dialog owner, asked from the shell of the given service provider.
    /// </summary>
    internal sealed class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IServiceProvider serviceProvider)
        {
            var shell = serviceProvider?.GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (shell != null && ErrorHandler.Succeeded(shell.GetDialogOwnerHwnd(out var hwnd)))
            {
                Handle = hwnd;
            }
        }

        public IntPtr Handle { get; }
    }

    internal static class PublishableProjectExtensions
    {
        /// <summary>
        /// The package that publishes the project.
        /// </summary>
        public static IServiceProvider GetPackage(this IPhpPublishableProject project) => PhpPublishPackage.Instance;
    }
}
