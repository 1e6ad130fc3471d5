/*
 * Maps IOMode to bool for two-way binding: IORead becomes true and every other mode false, and
 * converting back turns true into IORead and false into IOWrite.
 */
using System;
using System.Windows.Data;

using Common;
using ATADevices;

namespace GUILib.Converters
{
	[ValueConversion(typeof(IOMode), typeof(bool))]
	public class IOModeToBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			IOMode mode = (IOMode)value;
			return mode == IOMode.IORead ? true : false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool boolObj = System.Convert.ToBoolean(value);
			return boolObj ? IOMode.IORead : IOMode.IOWrite;
		}
	}
}
