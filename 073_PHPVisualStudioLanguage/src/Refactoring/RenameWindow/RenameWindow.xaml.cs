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
        /// Creates the window and loads its XAML content.
        /// </summary>
        public RenameWindow()
        {
            InitializeComponent();
        }
    }
}
