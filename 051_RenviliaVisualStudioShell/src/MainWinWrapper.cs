using System;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// The main window of Visual Studio as the owner of dialogs.
    /// </summary>
    public sealed class MainWinWrapper : IWin32Window
    {
        readonly IntPtr _handle;

        MainWinWrapper(IntPtr handle) { _handle = handle; }

        public IntPtr Handle => _handle;

        /// <summary>
        /// Wraps the handle of the IDE's main window (<c>DTE.MainWindow.HWnd</c>).
        /// </summary>
        public static IWin32Window DTEWindow => new MainWinWrapper(Services.DTE.MainWindow.HWnd);
    }
}
