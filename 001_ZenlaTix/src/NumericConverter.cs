using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Shows a number as text and reads the typed text back as the bound property's type. Empty
    /// text gives null, or zero for a number that cannot be null; text that is not a number leaves
    /// the property as it was.
    /// </summary>
    public class NumericConverter : IValueConverter
    {
        /// <summary>
        /// The last text read back and the value made from it. When that value comes back to be
        /// shown, the text is shown as typed, so typing "7." or "7.0" is not cut to "7".
        /// </summary>
        private string _lastText;
        private object _lastValue;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (_lastText != null && Equals(value, _lastValue))
            {
                return _lastText;
            }
            return System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Type valueType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            string text = value as string;
            object result = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                if (valueType == targetType && targetType.IsValueType)
                {
                    result = Activator.CreateInstance(targetType);
                }
            }
            else
            {
                result = Parse(text, culture);
                if (result == null)
                {
                    return Binding.DoNothing;
                }
                result = System.Convert.ChangeType(result, valueType, culture);
            }
            _lastText = text;
            _lastValue = result;
            return result;
        }

        /// <summary>
        /// The number in the text, or null when the text is not one.
        /// </summary>
        protected virtual object Parse(string text, CultureInfo culture)
        {
            decimal number;
            if (decimal.TryParse(text, NumberStyles.Number, culture, out number))
            {
                return number;
            }
            return null;
        }
    }
}
