using System;
using System.Globalization;
using System.Threading;
using ZenlaTix;
using ZenlaTix.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(Localize_Android))]

namespace ZenlaTix.Droid
{
    public class Localize_Android : ILocalize
    {
        /// <summary>
        /// Sets both CurrentCulture, which drives number and date formatting, and CurrentUICulture,
        /// which drives resource lookup. Only the calling thread is affected.
        /// </summary>
        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                var netLanguage = default(CultureInfo);
                try
                {
                    // Both checks let a missing settings object or an unset language fall through
                    // to the device locale instead of throwing.
                    if (Shared.LocalSettings != null && Shared.LocalSettings.gLanguageID != null)
                    {
                        Shared.WriteToLog(false, "Localize.GetCurrentCultureInfo", string.Join(" ", "Using", Shared.LocalSettings.gLanguageID));
                        netLanguage = new CultureInfo(Shared.LocalSettings.gLanguageID);
                    }
                    else
                    {
                        var androidLocale = Java.Util.Locale.Default; // user's preferred locale
                        // For example, the locale ms_MY becomes "ms-MY" and is then mapped to
                        // "ms".
                        netLanguage = new CultureInfo(AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-")));
                    }
                }
                catch (CultureNotFoundException)
                {
                    var androidLanguage = "en";
                    var androidLocale = Java.Util.Locale.Default; // user's preferred locale
                    androidLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));

                    try
                    {
                        netLanguage = new CultureInfo(androidLanguage);
                    }
                    catch (CultureNotFoundException)
                    {
                        // use the lossy translation
                        try
                        {
                            // For a device language whose derived code is "gsw", the fallback is
                            // "de-CH". Any other code passes through unchanged.
                            var fallback = ToDotnetFallbackLanguage(new PlatformCulture(androidLanguage));
                            Shared.WriteToLog(false, "Localize.GetCurrentCultureInfo", string.Join(" ", androidLanguage, "not found, using", fallback));
                            netLanguage = new CultureInfo(fallback);
                        }
                        catch (CultureNotFoundException)
                        {
                            // just use English
                            Shared.WriteToLog(false, "Localize.GetCurrentCultureInfo", "Fallback culture not found, using English.");
                            netLanguage = new CultureInfo("en");
                        }
                    }
                }

                // Every path above assigns a culture or throws, so null can only come from the
                // outer catches below.
                return netLanguage;
            }
            catch (Java.Lang.Exception je)
            {
                Shared.WriteToLog(true, "Localize.GetCurrentCultureInfo_Java", je.Message);
                return null;
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "Localize.GetCurrentCultureInfo", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Matches the full hyphenated tag exactly; tags not listed, such as "fr-FR", are returned
        /// unchanged.
        /// </summary>
        string AndroidToDotnetLanguage(string androidLanguage)
        {
            var netLanguage = androidLanguage;
            //certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":   // "Indonesian (Indonesia)" has different code in  .NET 
                    netLanguage = "id-ID"; // get the new Code  id-ID
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }
            return netLanguage;
        }

        string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two letters)
            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }
            return netLanguage;
        }
    }
}
