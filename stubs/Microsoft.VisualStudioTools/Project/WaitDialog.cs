// Stand-in for the shared Visual Studio tools helpers (Microsoft.VisualStudioTools): the wait
// dialog shown around long operations.
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// Shows the IDE's threaded wait dialog from construction until disposal. The dialog appears
    /// only if the operation still runs after <c>delayToShowDialog</c> seconds.
    /// </summary>
    public sealed class WaitDialog : IDisposable
    {
        private readonly IVsThreadedWaitDialog2 _waitDialog;

        public WaitDialog(string waitCaption, string waitMessage, IServiceProvider serviceProvider, int delayToShowDialog = 1, bool isCancelable = false, bool showProgress = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var factory = serviceProvider?.GetService(typeof(SVsThreadedWaitDialogFactory)) as IVsThreadedWaitDialogFactory;
            if (factory == null)
                return;

            if (factory.CreateInstance(out _waitDialog) != 0 || _waitDialog == null)
                return;

            _waitDialog.StartWaitDialog(waitCaption, waitMessage, null, null, null, delayToShowDialog, isCancelable, showProgress);
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_waitDialog != null)
            {
                _waitDialog.EndWaitDialog(out _);
            }
        }
    }
}
