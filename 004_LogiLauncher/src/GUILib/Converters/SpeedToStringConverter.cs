/*
 * A one-way binding converter that formats a long speed as text through MiscUtils.SpeedToString;
 * ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace GUILib
{
	[ValueConversion(typeof(long), typeof(string))]
	public class SpeedToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The unboxing cast throws if the bound value is not a boxed long, for example a boxed
			// int.
			long speedInBytes = (long)value;
			return MiscUtils.SpeedToString(speedInBytes);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
