using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// A named pane of the output window; the name is the one given when the pane was obtained from
    /// IOutputPaneProvider.
    /// </summary>
    public interface IOutputPane
    {
        /// <summary>
        /// Output window pane name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Activates output window and sets focus to pane.
        /// </summary>
        void Show();

        /// <summary>
        /// Clears the content of the output window pane.
        /// </summary>
        void Clear();

        /// <summary>
        /// Outputs a line of text in the output window pane.
        /// </summary>
        void WriteLine(string output);
    }
}
