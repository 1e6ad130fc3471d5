/*
 * Turns a copy percentage into text such as "42%", and shows a dash for null or for any value
 * outside 0 to 100; conversion runs one way only.
 */
using System;
using System.Windows.Data;


namespace GUILib
{
    [ValueConversion(typeof(int), typeof(string))]
    public class FileCopiedPercentsToStringConverter : IValueConverter
    {

        #region IValueConverter Members



        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "—";
            }
            // A value that is not null must be a boxed int, or this cast throws.
            int perc = (int)value;
            if (perc < 0 || perc > 100)
            {
                return "—";
            }
            return string.Format("{0}%", perc.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
