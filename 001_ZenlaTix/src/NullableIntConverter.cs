using System.Globalization;

namespace ZenlaTix
{
    /// <summary>
    /// NumericConverter for whole numbers: empty text clears the nullable property, and text that
    /// is not a whole number leaves it as it was.
    /// </summary>
    public class NullableIntConverter : NumericConverter
    {
        protected override object Parse(string text, CultureInfo culture)
        {
            int number;
            if (int.TryParse(text, NumberStyles.Integer, culture, out number))
            {
                return number;
            }
            return null;
        }
    }
}
