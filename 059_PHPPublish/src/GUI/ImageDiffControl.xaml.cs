using System.Windows.Controls;

namespace PHP.Publish.GUI
{
    /// <summary>
    /// Two images side by side with their properties; a property that differs is highlighted. The
    /// data context is an image diff view model.
    /// </summary>
    public partial class ImageDiffControl : UserControl
    {
        public ImageDiffControl()
        {
            InitializeComponent();
        }
    }
}
