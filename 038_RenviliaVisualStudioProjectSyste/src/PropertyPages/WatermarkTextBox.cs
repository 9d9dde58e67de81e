/*
 * Shows a grey hint inside an empty WPF text box by replacing its Background with a VisualBrush
 * that draws the hint. The Watermark property callback, TextChanged and Loaded all call
 * UpdateWatermark. UpdateWatermark saves the box's own background on its first run, then either
 * paints the hint over that background or puts the background back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renvilia.VisualStudio.ProjectSystem.PropertyPages
{
    /// <summary>
    /// A text box that shows <see cref="Watermark"/> in grey while it is empty.
    /// </summary>
    internal class WatermarkTextBox : TextBox
    {
        /// <summary>
        /// The change callback updates the box whenever the watermark is set; setting it to null or
        /// empty puts back the plain background.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox), new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

        private Brush _background;

        public WatermarkTextBox()
        {
            TextChanged += (s, e) => UpdateWatermark();
            Loaded += (s, e) => UpdateWatermark();
        }

        public string Watermark
        {
            get { return (string)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        private void UpdateWatermark()
        {
            // The own background is kept aside while the watermark brush stands in for it.
            if (_background == null)
            {
                // Captured only once, on the first update; a null Background falls back to white,
                // so both the hint and the restore step have a brush.
                _background = Background ?? Brushes.White;
            }

            if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(Watermark))
            {
                var hint = new TextBlock
                {
                    Text = Watermark,
                    Foreground = Brushes.Gray,
                    Background = _background,
                    Margin = new Thickness(2, 0, 0, 0),
                };
                Background = new VisualBrush(hint)
                {
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center,
                    Stretch = Stretch.None,
                };
            }
            else
            {
                Background = _background;
            }
        }
    }
}
