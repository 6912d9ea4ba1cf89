// Stand-in for Xamarin.Essentials Map: the stand-in device prints the place it was asked to
// show in the maps app.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The place and location types carry only the fields that the two OpenAsync overloads print,
    /// and both overloads complete at once without opening a maps app.
    /// </summary>
    public class Placemark
    {
        public string FeatureName { get; set; }
        public string Thoroughfare { get; set; }
        public string Locality { get; set; }
        public string AdminArea { get; set; }
        public string PostalCode { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Placemark placemark, MapLaunchOptions options)
        {
            Console.WriteLine($"Map: {options.Name} at {placemark.FeatureName}, {placemark.Thoroughfare}, {placemark.Locality}, {placemark.AdminArea} {placemark.PostalCode}");
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            Console.WriteLine($"Map: {options.Name} at {location.Latitude}, {location.Longitude}");
            return Task.CompletedTask;
        }
    }
}
