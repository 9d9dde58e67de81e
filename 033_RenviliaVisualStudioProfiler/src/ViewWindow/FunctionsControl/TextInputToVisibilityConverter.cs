/*
 * Turns two bound values, a has-text flag and a has-focus flag, into one Visibility for a
 * multi-binding; it can also be written inline in XAML as a markup extension.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl
{
    public class TextInputToVisibilityConverter : MarkupExtension, IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If either value is not a bool, for example while a binding is still unset, the check
            // fails and the result is Visible.
            if (values[0] is bool hasText && values[1] is bool hasFocus)
            {
                if (hasFocus || !hasText)
                {
                    return Visibility.Collapsed;
                }
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
        /// <summary>
        /// Returns this same converter instance, so XAML can create it inline without declaring it
        /// as a resource.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}
