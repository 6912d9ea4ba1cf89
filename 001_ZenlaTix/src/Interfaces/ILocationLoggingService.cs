/*
 * Holds the latest coordinates, GPS state and site time zone, and returns a date for a named time
 * zone, given a default date.
 */
using System;

namespace ZenlaTix.Interfaces
{
    public interface ILocationLoggingService
    {
        DateTime CurrentLogDateTime { get; set; }
        double Latitude { get; set; }
        double Longitude { get; set; }
        bool GpsOnline { get; set; }
        string SiteTimeZone { get; set; }
        DateTime GetLocationDate(string timeZone, DateTime defaultDt);
    }
}
