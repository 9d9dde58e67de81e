// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Wpf), which no registry
// serves: resource keys of the shell's theme colours, written from the PHP project and publish packages' calls.
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;

namespace Microsoft.VisualStudioTools.Wpf
{
    /// <summary>Theme resource keys for the controls of dialogs.</summary>
    public static class Controls
    {
        public static readonly object BackgroundKey = EnvironmentColors.ToolWindowBackgroundBrushKey;
        public static readonly object ForegroundKey = EnvironmentColors.ToolWindowTextBrushKey;
        public static readonly object TreeViewItemSelectedBackgroundKey = TreeViewColors.SelectedItemActiveBrushKey;
    }
}
