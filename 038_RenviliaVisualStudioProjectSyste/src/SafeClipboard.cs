using System.Runtime.InteropServices;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Safe Clipboard utilities.
    /// </summary>
    static class SafeClipboard
    {
        /// <summary>
        /// Clears the clipboard.
        /// </summary>
        public static void Clear()
        {
            try
            {
                // Clipboard access throws ExternalException when another process holds it, and
                // that failure is ignored.
                Clipboard.Clear();
            }
            catch (ExternalException)
            {
            }
        }

        /// <summary>
        /// Sets the new text to the clipboard.
        /// </summary>
        /// <param name="text">The text.</param>
        public static void SetText(string text)
        {
            try
            {
                // Null or empty text is skipped because Clipboard.SetText rejects it; the
                // clipboard is then left as it was.
                if (!string.IsNullOrEmpty(text))
                {
                    Clipboard.SetText(text);
                }
            }
            catch (ExternalException)
            {
            }
        }

    }
}
