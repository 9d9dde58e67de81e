using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Opens documents in the IDE.
    /// </summary>
    public static class DocumentUtils
    {
        /// <summary>
        /// Opens <paramref name="fullPath"/> in its default editor and, when <paramref name="line"/> is not negative, puts the
        /// caret at the zero-based <paramref name="line"/> and <paramref name="col"/>.
        /// Returns the text view, or <c>null</c> when the document is not shown in a text editor.
        /// </summary>
        /// <param name="provider">Service provider; <c>null</c> for the global one.</param>
        public static IVsTextView OpenDocument(IServiceProvider provider, string fullPath, int line = -1, int col = -1)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            VsShellUtilities.OpenDocument(provider ?? Services.GlobalProvider, fullPath, Guid.Empty, out _, out _, out IVsWindowFrame frame, out IVsTextView view);
            frame?.Show();

            if (view != null && line >= 0)
            {
                view.SetCaretPos(line, Math.Max(col, 0));
                view.CenterLines(line, 1);
            }

            return view;
        }
    }
}
