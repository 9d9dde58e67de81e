/*
 * Code-behind for the XAML settings control; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Renvilia.VisualStudio.ProjectSystem.PropertyPages
{
    internal partial class IISSettingsControl : UserControl
    {
        public IISSettingsControl()
        {
            InitializeComponent();
        }
    }
}
