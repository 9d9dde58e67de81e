using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text.Editor;

namespace Renvilia.VisualStudio.Twig
{
    /// <summary>
    /// Show is 0, so the default value of this enum means the split view is displayed.
    /// </summary>
    public enum SplitViewEnabled
    {
        /// <summary>
        /// Split view is displayed.
        /// </summary>
        Show = 0,

        /// <summary>
        /// Split view is not displayed.
        /// </summary>
        Hide = 1
    }

    /// <summary>
    /// PHPCode is 0 and is the default display.
    /// </summary>
    public enum SplitViewDisplay
    {
        PHPCode = 0,

        Designer = 1

    }

}
