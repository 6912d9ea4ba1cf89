using System;

namespace ZenlaTix.Droid
{
    /// <summary>
    /// A platform language name such as "en-US", "en_US" or "gsw"; its language code is the part
    /// before the region.
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = (platformCultureString ?? "").Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; }
    }
}
