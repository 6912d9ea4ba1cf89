using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// The opposite of ValueToBooleanConverter: true when the bound value is missing, "" or false.
    /// </summary>
    public class ValueToBooleanConverterInverted : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !ValueToBooleanConverter.HasValue(value);
        }

        /// <summary>
        /// Only a bool source can take the flag back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
