/*
 * Tooltip panel built from XAML, showing an icon beside a header and an optional description below
 * it; the icon image is rendered for the panel's own background color.
 */
using System.CodeDom.Compiler;
using System.Windows.Media;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.PlatformUI;

namespace PHP.VisualStudio.Language.IntelliSense.QuickInfo
{
    using System.Windows;
    using System.Windows.Controls;
    using PHP.VisualStudio.Language.Nodes.Helpers;

    /// <summary>
    /// Interaction logic for TooltipControl.xaml
    /// </summary>
    public partial class ToolTipControl : StackPanel
    {
        private uint GetBackgroundRGB()
        {
            if (Background is SolidColorBrush scb)
            {
                var col = scb.Color;
                // Packs R in the low byte, then G and B, with alpha 0xFF in the top byte: R=0x10,
                // G=0x20, B=0x30 gives 0xFF302010. Brushes that are not solid give 0.
                return (uint)col.R | ((uint)col.G << 8) | ((uint)col.B << 16) | 0xFF000000;
            }

            return 0;
        }

         public ToolTipControl(ImageMoniker imagemon, TextBlock header, FrameworkElement description = null)
        {
            // Named XAML elements exist only after InitializeComponent runs.
            InitializeComponent();

            HeaderImage.Source = GlyphHelpers.GetImage(imagemon, 16,  GetBackgroundRGB());
            HeaderBlock.Child = header;

            // With no description, the block is collapsed so it takes no space.
            if (description != null)
            {
                this.DescriptionBlock.Child = description;
                this.DescriptionBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.DescriptionBlock.Visibility = Visibility.Collapsed;
            }
        }
    }
}
