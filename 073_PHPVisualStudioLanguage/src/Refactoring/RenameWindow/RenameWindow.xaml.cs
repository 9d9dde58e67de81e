using System.Windows;
using Microsoft.VisualStudioTools;

namespace PHP.VisualStudio.Language.Refactoring.RenameWindow
{
    /// <summary>
    /// Interaction logic for RenameWindow.xaml
    /// </summary>
    internal partial class RenameWindow : DialogWindowVersioningWorkaround
    {
        /// <summary>
        /// InitializeComponent is never called, so the XAML content is not loaded.
        /// </summary>
        public RenameWindow()
        {
        }
    }
}
