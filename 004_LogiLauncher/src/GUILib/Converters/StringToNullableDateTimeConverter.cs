/*
 * Converts between a date stored as text in the exact yyyy-MM-dd form, read with the invariant
 * culture, and a nullable DateTime for the view. Null, empty or non-matching text becomes null,
 * and a null date converts back to null.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace GUILib.Converters
{
    [ValueConversion(typeof(string), typeof(DateTime?))]
    public class StringToNullableDateTimeConverter : IValueConverter
    {

        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              CultureInfo culture)
        {
            string modelDate = value as string;
            if (string.IsNullOrEmpty(modelDate))
            {
                return null;
            }
            DateTime viewDate;

            // AssumeLocal marks the parsed value as local time; any other layout, such as text
            // with a time part or another separator, fails and yields null.
            if (DateTime.TryParseExact(modelDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out viewDate))
            {
                return viewDate;
            }
            return null;
        }

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  CultureInfo culture)
        {
            // A value that is not null must be a DateTime, or this cast throws.
            DateTime? viewDate = (DateTime?)value;
            if (!viewDate.HasValue)
            {
                return null;
            }
            return viewDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
