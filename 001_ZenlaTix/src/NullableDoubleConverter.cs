using System.Globalization;

namespace ZenlaTix
{
    /// <summary>
    /// NumericConverter for numbers with decimals: empty text clears the nullable property, and
    /// text that is not a number leaves it as it was.
    /// </summary>
    public class NullableDoubleConverter : NumericConverter
    {
        protected override object Parse(string text, CultureInfo culture)
        {
            double number;
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out number))
            {
                return number;
            }
            return null;
        }
    }
}
