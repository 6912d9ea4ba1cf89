using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Notes are stored with "\r\n" line breaks and edited with "\n" ones; the text converts
    /// between the two so each line break survives the round trip.
    /// </summary>
    public class MultiLineStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string)?.Replace("\r\n", "\n");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string)?.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}
