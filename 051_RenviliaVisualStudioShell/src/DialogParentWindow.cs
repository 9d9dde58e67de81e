using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// The owner window of a modal dialog shown over the IDE; while it lives, the IDE's modeless windows can be disabled.
    /// </summary>
    public sealed class DialogParentWindow : IWin32Window, IDisposable
    {
        readonly IVsUIShell _uiShell;
        bool _modelessDisabled;

        /// <summary>The window handle of the owner.</summary>
        public IntPtr Handle { get; }

        /// <param name="handle">The owner window; <see cref="IntPtr.Zero"/> takes the IDE's dialog owner.</param>
        /// <param name="disableModeless">Whether the IDE's modeless windows are disabled until <see cref="Dispose"/>.</param>
        /// <param name="serviceProvider">Provides <see cref="IVsUIShell"/>.</param>
        public DialogParentWindow(IntPtr handle, bool disableModeless, IServiceProvider serviceProvider)
        {
            _uiShell = Services.GetService<IVsUIShell, SVsUIShell>(serviceProvider);

            if (handle == IntPtr.Zero && _uiShell != null)
            {
                _uiShell.GetDialogOwnerHwnd(out handle);
            }

            Handle = handle;

            if (disableModeless && _uiShell != null)
            {
                _modelessDisabled = _uiShell.EnableModeless(0) >= 0;
            }
        }

        public void Dispose()
        {
            if (_modelessDisabled)
            {
                _modelessDisabled = false;
                _uiShell.EnableModeless(1);
            }
        }
    }
}
