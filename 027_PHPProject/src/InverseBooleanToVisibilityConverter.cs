using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PHP.Project
{
	/// <summary>
	/// Converts inverse boolean to <see cref="Visibility.Visible"/> or <see cref="Visibility.Hidden"/>.
	/// </summary>
	[ValueConversion(typeof(bool), typeof(bool))]
	public class InverseBooleanToVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Converts bool property value into <see cref="Visibility"/> type value.
		/// </summary>
		/// <param name="value">Bool property value to convert.</param>
		/// <param name="culture">This value is ignored. Can be null.</param>
		/// <returns><see cref="Visibility.Hidden"/> for <c>true</c>; otherwise <see cref="Visibility.Visible"/>.</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything that is not a bool, including null, is treated as false and so stays
			// visible.
			if (value is bool state)
				return state ? Visibility.Hidden : Visibility.Visible;
			else
				return Visibility.Visible;
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Bindings must use one-way mode; a two-way binding would throw here.
			throw new NotSupportedException();
		}
	}
}
