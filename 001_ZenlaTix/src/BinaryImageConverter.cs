using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Turns stored image bytes, or the same bytes as base64 text, into an image; no bytes give no
    /// image.
    /// </summary>
    public class BinaryImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            byte[] bytes = value as byte[];
            if (value is string && ((string)value).Length > 0)
            {
                bytes = System.Convert.FromBase64String((string)value);
            }
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            // A new stream per read, since the image source may be read more than once.
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        /// <summary>
        /// Images are only shown, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
