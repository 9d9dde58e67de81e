using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Twig.Editor
{
    /// <summary>
    /// Returns the display of the splitview
    /// </summary>
    public enum SplitViewDisplay
    {
        /// <summary>
        /// Which content the split view pane shows.
        /// </summary>
        PHPCode,
        Designer
    }
    /// <summary>
    /// Returns whether the split view is enabled
    /// </summary>
    public enum SplitViewEnabled
    {
        /// <summary>
        /// Whether the split view pane is shown.
        /// </summary>
        Show,
        Hide
    }
}
