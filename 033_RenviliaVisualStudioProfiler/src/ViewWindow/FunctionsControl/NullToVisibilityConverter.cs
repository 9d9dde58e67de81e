/*
 * Turns a bound value into Visibility: any non-null value gives Visible and null gives Collapsed.
 * Converting back is not supported and throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.FunctionsControl
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
