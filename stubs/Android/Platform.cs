// Stand-in for the smaller parts of Mono.Android that 002 uses: URIs, settings, MIME types, the
// web view and the framework's resource ids.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Net
{
    public class Uri : Java.Lang.Object, OS.IParcelable
    {
        readonly string text;
        readonly System.Uri uri;

        Uri(string text)
        {
            this.text = text;
            uri = new System.Uri(text);
        }

        internal static Uri Parse(string text)
        {
            return new Uri(text);
        }

        internal static Uri FromFile(string path)
        {
            return new Uri(new System.Uri(path).AbsoluteUri);
        }

        public string Scheme => uri.Scheme;

        public string Host => uri.Host;

        /// <summary>
        /// The decoded path.
        /// </summary>
        public string Path => System.Uri.UnescapeDataString(uri.AbsolutePath);

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionAppNotificationSettings = "android.settings.APP_NOTIFICATION_SETTINGS";
        public const string ActionChannelNotificationSettings = "android.settings.CHANNEL_NOTIFICATION_SETTINGS";
        public const string ExtraAppPackage = "android.provider.extra.APP_PACKAGE";
        public const string ExtraChannelId = "android.provider.extra.CHANNEL_ID";

        public static class Global
        {
            /// <summary>
            /// The device's global settings: its name is that of this machine; a setting the
            /// device does not have is null.
            /// </summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                return name == "device_name" ? Environment.MachineName : null;
            }
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["pdf"] = "application/pdf",
            ["jpg"] = "image/jpeg",
            ["png"] = "image/png",
            ["gif"] = "image/gif",
            ["txt"] = "text/plain",
            ["csv"] = "text/csv",
            ["xml"] = "text/xml",
            ["html"] = "text/html",
            ["json"] = "application/json",
            ["zip"] = "application/zip",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>
        /// Null for a type the device does not know.
        /// </summary>
        public string GetExtensionFromMimeType(string mimeType)
        {
            return types.FirstOrDefault(type => type.Value == mimeType).Key;
        }

        internal string GetMimeTypeFromExtension(string extension)
        {
            return types.TryGetValue(extension.ToLowerInvariant() == "jpeg" ? "jpg" : extension.ToLowerInvariant(), out string type) ? type : null;
        }
    }

    public class WebView : Views.View
    {
        public WebView(Context context) : base(context)
        {
        }
    }
}

namespace Android
{
    /// <summary>
    /// The framework's resource ids (android.R), with their values on Android.
    /// </summary>
    public sealed class Resource
    {
        public sealed class Attribute
        {
            public const int StateEnabled = 16842910;
        }

        public sealed class Color
        {
            public const int White = 17170443;
        }
    }
}
