// Stand-in for Xamarin.Essentials Launcher: the stand-in device opens any absolute URI by
// printing it.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task<bool> CanOpenAsync(string uri)
        {
            return Task.FromResult(Uri.TryCreate(uri, UriKind.Absolute, out _));
        }

        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("Open: " + uri);
            return Task.CompletedTask;
        }
    }
}
