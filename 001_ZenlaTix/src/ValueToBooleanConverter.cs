using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// True when the bound value is present: a bool gives itself, null and "" give false, and any
    /// other value gives true, so the " " captions of the lookup rows count as present.
    /// </summary>
    public class ValueToBooleanConverter : IValueConverter
    {
        public static bool HasValue(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            if (value is string)
            {
                return ((string)value).Length > 0;
            }
            return value != null;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return HasValue(value);
        }

        /// <summary>
        /// Only a bool source can take the flag back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value;
        }
    }
}
