// Stand-in for Android.Locations: the stand-in device's GPS reports the fixes that the setting
// ZENLATIX_LOCATION lists ("latitude,longitude" pairs split by ';'), one each interval in turn,
// and then stays at the last one. Without fixes the device has no location provider enabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.OS;

namespace Android.Locations
{
    public enum Availability
    {
        Available = 2,
    }

    public class Criteria : Java.Lang.Object
    {
    }

    public interface ILocationListener : Runtime.IJavaObject
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, [Runtime.GeneratedEnum] Availability status, Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>
        /// When the fix was taken, in milliseconds since 1970-01-01 UTC.
        /// </summary>
        public long Time { get; set; }
    }

    public class LocationManager : Java.Lang.Object
    {
        const string FixesSetting = "ZENLATIX_LOCATION";
        const string GpsProvider = "gps";

        readonly Dictionary<ILocationListener, Timer> updates = new Dictionary<ILocationListener, Timer>();

        static List<(double Latitude, double Longitude)> Fixes =>
            (Environment.GetEnvironmentVariable(FixesSetting) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(fix => fix.Split(','))
                .Select(fix => (double.Parse(fix[0], CultureInfo.InvariantCulture), double.Parse(fix[1], CultureInfo.InvariantCulture)))
                .ToList();

        /// <summary>
        /// The GPS when it has fixes to give; null when no provider is enabled.
        /// </summary>
        public string GetBestProvider(Criteria criteria, bool enabledOnly)
        {
            return Fixes.Count > 0 ? GpsProvider : null;
        }

        /// <summary>
        /// Reports a fix to the listener on the main thread now and then every minTime
        /// milliseconds, in place of what the listener asked for before.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            List<(double Latitude, double Longitude)> fixes = Fixes;
            if (provider != GpsProvider || fixes.Count == 0)
                return;
            Console.WriteLine($"Location: {provider} updates every {minTime} ms");
            int next = 0;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                (double latitude, double longitude) = fixes[Math.Min(next++, fixes.Count - 1)];
                var location = new Location(provider) { Latitude = latitude, Longitude = longitude, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                MainThread.Post(() =>
                {
                    lock (updates)
                    {
                        if (!updates.TryGetValue(listener, out Timer current) || current != timer)
                            return;
                    }
                    listener.OnLocationChanged(location);
                });
            });
            lock (updates)
            {
                RemoveUpdates(listener);
                updates[listener] = timer;
            }
            timer.Change(0, Math.Max(minTime, 1));
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (updates)
            {
                if (updates.Remove(listener, out Timer timer))
                    timer.Dispose();
            }
        }
    }
}
