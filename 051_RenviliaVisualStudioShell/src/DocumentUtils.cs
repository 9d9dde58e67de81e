using System;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.Nodes.Project;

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

        /// <summary>
        /// Opens <paramref name="fullPath"/> like <see cref="OpenDocument(IServiceProvider, string, int, int)"/> and calls
        /// <paramref name="onSaved"/> each time the document is saved to the file, and <paramref name="onClosed"/> once when
        /// its view is closed. The file lies outside <paramref name="project"/> (a copy of one of its remote files), so the
        /// shell opens it as a miscellaneous file.
        /// </summary>
        public static IVsTextView OpenDocument(string fullPath, IProject project, int line, Action<ITextDocument> onSaved, Action<ITextDocument> onClosed)
        {
            var view = OpenDocument(null, fullPath, line);
            var textView = view != null ? Services.ComponentModel.GetService<IVsEditorAdaptersFactoryService>().GetWpfTextView(view) : null;
            if (textView == null || !textView.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document))
            {
                return view;
            }

            void OnFileAction(object sender, TextDocumentFileActionEventArgs e)
            {
                if ((e.FileActionType & FileActionTypes.ContentSavedToDisk) != 0)
                {
                    onSaved?.Invoke(document);
                }
            }

            void OnClosed(object sender, EventArgs e)
            {
                document.FileActionOccurred -= OnFileAction;
                textView.Closed -= OnClosed;
                onClosed?.Invoke(document);
            }

            document.FileActionOccurred += OnFileAction;
            textView.Closed += OnClosed;
            return view;
        }
    }
}
