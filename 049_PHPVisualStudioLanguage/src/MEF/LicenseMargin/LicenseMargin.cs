/*
 * Draws a fixed-width WPF margin showing a short red text label on a transparent background; the
 * control is its own visual element and answers every margin lookup with itself.
 */
using Microsoft.VisualStudio.Text.Editor;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PHP.VisualStudio.Language.MEF.LicenseMargin
{
    class LicenseMargin : ContentControl, IWpfTextViewMargin
    {
        public LicenseMargin()
        {
            Content = new TextBlock() { Text = "XXX" };
            Background = Brushes.Transparent;
            Foreground = Brushes.Red;
            // Kept equal to MarginSize so the reported size matches the drawn width.
            this.Width = 16;
        }

        // Implementation of IWpfTextViewMargin
        public FrameworkElement VisualElement
        {
            get
            {
                return this;
            }
        }

        public double MarginSize
        {
            get
            {
                return 16;
            }
        }

        public bool Enabled
        {
            get
            {
                return true;
            }
        }

        public void Dispose()
        {
        }

        // Implementation of IWpfTextViewMargin
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Returns this for any marginName, including the names of other margins.
            return this;
        }
    }
}
