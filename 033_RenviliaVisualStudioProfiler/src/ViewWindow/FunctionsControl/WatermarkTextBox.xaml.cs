using System.Windows;
using System.Windows.Controls;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl
{
    public partial class WatermarkTextBox : TextBox
    {
        /// <summary>
        /// Shown through a TemplateBinding on the hint TextBlock in the template.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox));

        /// <summary>
        /// Gets or sets the also called "Cue Banner" text that appears when the control does not contain any value.
        /// </summary>
        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public WatermarkTextBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assign keyboard focus to the actual TextBox.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The template draws an inner TextBox named "txt". Focus on the outer control is
            // passed to it, because that box holds the text and drives the hint. If the template
            // has no "txt", focus stays where it is.
            if (this.Template.FindName("txt", this) is TextBox editableControl)
            {
                editableControl.Focus();
            }
        }
    }
}
