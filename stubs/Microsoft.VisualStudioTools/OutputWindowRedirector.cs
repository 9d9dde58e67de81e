// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools), which no registry serves:
// a redirector that writes to a pane of the Output window, written from the PHP project package's calls.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Infrastructure
{
    /// <summary>Writes lines to one pane of the Output window, creating the pane when it is missing.</summary>
    public class OutputWindowRedirector : Redirector
    {
        private readonly IVsOutputWindowPane _pane;

        public OutputWindowRedirector(IVsOutputWindowPane pane)
        {
            _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        }

        /// <summary>
        /// The redirector of the pane; the pane is created with <paramref name="title"/> when it
        /// does not exist. Throws InvalidOperationException when there is no Output window.
        /// </summary>
        public static OutputWindowRedirector Get(IServiceProvider provider, Guid id, string title)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var outputWindow = provider?.GetService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow == null) throw new InvalidOperationException("Unable to get the output window.");
            if (ErrorHandler.Failed(outputWindow.GetPane(ref id, out var pane)) || pane == null)
            {
                if (ErrorHandler.Failed(outputWindow.CreatePane(ref id, title, 1, 0)) ||
                    ErrorHandler.Failed(outputWindow.GetPane(ref id, out pane)) || pane == null)
                {
                    throw new InvalidOperationException("Unable to create the output pane.");
                }
            }
            return new OutputWindowRedirector(pane);
        }

        public override void WriteLine(string line) => _pane.OutputStringThreadSafe(line + Environment.NewLine);

        public override void WriteErrorLine(string line) => WriteLine(line);

        public override void Show() => ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _pane.Activate();
        });

        public override void ShowAndActivate() => ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _pane.Activate();
            var shell = ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            var outputToolWindow = new Guid(ToolWindowGuids80.Outputwindow);
            if (shell != null && ErrorHandler.Succeeded(shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref outputToolWindow, out var frame)))
            {
                frame?.Show();
            }
        });
    }
}
