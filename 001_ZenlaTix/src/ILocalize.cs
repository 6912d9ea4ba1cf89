/*
 * Platform hook to read the current culture and set the app's locale.
 */
using System.Globalization;

namespace ZenlaTix
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
