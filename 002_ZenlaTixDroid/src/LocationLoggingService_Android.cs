using System;
using TimeZoneConverter;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Maps
{
    /// <summary>
    /// A GPS fix of the device for the partner location log: where and when (UTC) it was taken,
    /// whether the GPS gave it, and the site time zone that the log keeps its times in.
    /// </summary>
    public class LocationLoggingService_Android : ILocationLoggingService
    {
        public DateTime CurrentLogDateTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool GpsOnline { get; set; }
        public string SiteTimeZone { get; set; }

        /// <summary>
        /// The UTC time defaultDt in the time zone (a Windows or IANA id), for example 14:00 UTC
        /// is 08:00 in "Central Standard Time" in winter; defaultDt itself for an unknown zone.
        /// </summary>
        public DateTime GetLocationDate(string timeZone, DateTime defaultDt)
        {
            try
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(defaultDt, DateTimeKind.Utc), TZConvert.GetTimeZoneInfo(timeZone));
            }
            catch (Exception)
            {
                return defaultDt;
            }
        }
    }
}
