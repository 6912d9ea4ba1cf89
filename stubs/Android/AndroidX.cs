// Stand-in for the AndroidX and Google Play services libraries that 002 uses: the AppCompat
// activity and toolbar, colours of the framework, the app's FileProvider, and the security
// provider (the stand-in device's TLS is this machine's, which is always current).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;

namespace Android.Gms.Common
{
    public class GooglePlayServicesRepairableException : Java.Lang.Exception
    {
        public GooglePlayServicesRepairableException(string message) : base(message)
        {
        }
    }

    public class GooglePlayServicesNotAvailableException : Java.Lang.Exception
    {
        public GooglePlayServicesNotAvailableException(string message) : base(message)
        {
        }
    }
}

namespace Android.Gms.Security
{
    public static class ProviderInstaller
    {
        public static void InstallIfNeeded(Context context)
        {
            Console.WriteLine("Security provider: up to date");
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
        protected virtual void OnNightModeChanged(int mode)
        {
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        internal Android.Views.View.IOnClickListener NavigationOnClickListener { get; private set; }

        public void SetNavigationOnClickListener(Android.Views.View.IOnClickListener listener)
        {
            NavigationOnClickListener = listener;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        static readonly Dictionary<int, int> colors = new Dictionary<int, int>
        {
            [Android.Resource.Color.White] = unchecked((int)0xFFFFFFFF),
        };

        /// <summary>
        /// The ARGB value of a colour resource; an unknown id throws Resources.NotFoundException.
        /// </summary>
        public static int GetColor(Context context, int id)
        {
            return colors.TryGetValue(id, out int color) ? color : throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{id:x}");
        }
    }

    public static class FileProvider
    {
        /// <summary>
        /// The content URI by which other apps read the file through the app's provider of that
        /// authority (content://authority/path); an authority the manifest declares no provider
        /// for throws IllegalArgumentException.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            if (!AppManifest.Authorities.Contains(authority))
                throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            string path = System.IO.Path.GetFullPath(file.FilePath);
            return Android.Net.Uri.Parse("content://" + authority + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
        }
    }
}
