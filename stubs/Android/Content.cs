// Stand-in for Android.Content: contexts (the app's package, services, resolver and resources),
// intents, and the stand-in device's answers to what an app starts. Starting an activity prints
// the intent; an activity started for a result is answered as the device's apps answer (below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string InputMethodService = "input_method";

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>
        {
            [LayoutInflaterService] = new Views.LayoutInflater(),
            [LocationService] = new Locations.LocationManager(),
            [NotificationService] = new App.NotificationManager(),
            [InputMethodService] = new Views.InputMethods.InputMethodManager(),
        };
        static readonly PackageManager packageManager = new PackageManager();
        static readonly ContentResolver contentResolver = new ContentResolver();
        static readonly Resources resources = new Resources();

        public string PackageName => AppManifest.Package;

        public PackageManager PackageManager => packageManager;

        public Context ApplicationContext => App.Application.Instance;

        public ContentResolver ContentResolver => contentResolver;

        public Resources Resources => resources;

        /// <summary>
        /// The device's service of that name; null for a service the stand-in device lacks.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            return services.TryGetValue(name, out Java.Lang.Object service) ? service : null;
        }

        public void StartActivity(Intent intent)
        {
            Console.WriteLine("Start activity: " + intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewDocument = 0x80000,
        BroughtToFront = 0x400000,
        NewTask = 0x10000000,
    }

    public class DialogClickEventArgs : EventArgs
    {
        internal DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class ComponentName : Java.Lang.Object
    {
        readonly string package, className;

        public ComponentName(string package, string className)
        {
            this.package = package;
            this.className = className;
        }

        /// <summary>
        /// "package/class", with the package left out of a class inside it (".Class").
        /// </summary>
        public string FlattenToShortString()
        {
            return package + "/" + (className.StartsWith(package + ".") ? className.Substring(package.Length) : className);
        }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionPickActivity = "android.intent.action.PICK_ACTIVITY";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        string type;
        ActivityFlags flags;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext.PackageName, type.FullName);
        }

        public string Action { get; set; }

        public Net.Uri Data { get; set; }

        public ComponentName Component { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            this.type = type;
            return this;
        }

        public Intent SetDataAndType(Net.Uri data, string type)
        {
            Data = data;
            this.type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            this.flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            this.flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string[] value)
        {
            extras[name] = value;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return extras.TryGetValue(name, out object value) ? value as Java.Lang.Object : null;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out object value) ? value as string : null;
        }

        /// <summary>
        /// As Android writes an intent: action, data, type, flags, component and the names of
        /// its extras.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null)
                parts.Add("act=" + Action);
            if (Data != null)
                parts.Add("dat=" + Data);
            if (type != null)
                parts.Add("typ=" + type);
            if (flags != 0)
                parts.Add("flg=0x" + ((int)flags).ToString("x"));
            if (Component != null)
                parts.Add("cmp=" + Component.FlattenToShortString());
            if (extras.Count > 0)
                parts.Add("extras=" + string.Join(",", extras.Keys));
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    /// <summary>
    /// Opens what content and file URIs name: files of the app's FileProvider and of the device.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Net.Uri uri)
        {
            return File.OpenRead(uri.Path);
        }

        /// <summary>
        /// The MIME type of the file, from its extension; null when the device does not know it.
        /// </summary>
        public string GetType(Net.Uri uri)
        {
            return Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(System.IO.Path.GetExtension(uri.Path).TrimStart('.'));
        }
    }

    /// <summary>
    /// The apps of the stand-in device that an activity started for a result reaches. The
    /// document picker hands back the file that ZENLATIX_DOCUMENT names; with no such file the
    /// user backs out of it. Every other activity (share targets, payment apps) is left by the
    /// user without a result, as Back leaves it: cancelled.
    /// </summary>
    internal static class DeviceApps
    {
        const string DocumentSetting = "ZENLATIX_DOCUMENT";

        public static (App.Result, Intent) Answer(Intent intent)
        {
            string document = Environment.GetEnvironmentVariable(DocumentSetting);
            if (intent.Action == Intent.ActionOpenDocument && !string.IsNullOrEmpty(document) && File.Exists(document))
                return (App.Result.Ok, new Intent { Data = Net.Uri.FromFile(Path.GetFullPath(document)) });
            return (App.Result.Canceled, null);
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum LaunchMode
    {
        SingleTask = 2,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName;
        public int VersionCode;

        public long LongVersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The one package installed with the app's manifest: its own. Asking for another throws
        /// NameNotFoundException, as for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AppManifest.Package)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { VersionName = AppManifest.VersionName, VersionCode = AppManifest.VersionCode, LongVersionCode = AppManifest.VersionCode };
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    /// <summary>
    /// The app's AndroidManifest.xml, installed beside the app: its package, version and the
    /// authorities of its content providers.
    /// </summary>
    internal static class AppManifest
    {
        static readonly System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
        static readonly Lazy<System.Xml.Linq.XElement> manifest = new Lazy<System.Xml.Linq.XElement>(() => System.Xml.Linq.XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")));

        public static string Package => (string)manifest.Value.Attribute("package");

        public static string VersionName => (string)manifest.Value.Attribute(android + "versionName");

        public static int VersionCode => (int)manifest.Value.Attribute(android + "versionCode");

        public static IEnumerable<string> Authorities => manifest.Value.Descendants("provider").SelectMany(provider => ((string)provider.Attribute(android + "authorities")).Split(';'));
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int[][] states, int[] colors)
        {
            States = states;
            Colors = colors;
        }

        internal int[][] States { get; }

        internal int[] Colors { get; }
    }

    [Flags]
    public enum UiMode
    {
        TypeNormal = 0x1,
        NightNo = 0x10,
        NightYes = 0x20,
    }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// The stand-in device is a phone in day mode.
        /// </summary>
        public UiMode UiMode { get; set; } = UiMode.TypeNormal | UiMode.NightNo;
    }

    public class Resources : Java.Lang.Object
    {
        public Configuration Configuration { get; } = new Configuration();

        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// The app's resources as the device finds them: a resource's name behind its id comes from
    /// the app's generated Resource class (its nested Layout, Menu, Id … classes of constants),
    /// and its file from the app's Resources folder, installed beside the app.
    /// </summary>
    internal static class AppResources
    {
        static readonly Dictionary<(string, int), string> names = new Dictionary<(string, int), string>();
        static readonly Dictionary<(string, string), int> ids = new Dictionary<(string, string), int>();
        static readonly HashSet<System.Reflection.Assembly> added = new HashSet<System.Reflection.Assembly>();

        public static void Add(System.Reflection.Assembly assembly)
        {
            lock (names)
            {
                if (!added.Add(assembly))
                    return;
                foreach (Type kind in assembly.GetTypes().Where(type => type.Name == "Resource").SelectMany(type => type.GetNestedTypes()))
                {
                    foreach (System.Reflection.FieldInfo field in kind.GetFields().Where(field => field.FieldType == typeof(int) && field.IsStatic))
                    {
                        int id = (int)field.GetValue(null);
                        names[(kind.Name, id)] = field.Name;
                        ids[(kind.Name, field.Name)] = id;
                    }
                }
            }
        }

        static void AddLoaded()
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(name => name.Name == "Mono.Android")))
                Add(assembly);
        }

        /// <summary>
        /// The name of the resource of that kind ("Menu", "Id" …) and id; null for an unknown id.
        /// </summary>
        public static string Name(string kind, int id)
        {
            AddLoaded();
            lock (names)
                return names.TryGetValue((kind, id), out string name) ? name : null;
        }

        public static int Id(string kind, string name)
        {
            AddLoaded();
            lock (names)
                return ids.TryGetValue((kind, name), out int id) ? id : 0;
        }

        /// <summary>
        /// The file of a resource: Resources/&lt;folder&gt;/&lt;name&gt;.xml beside the app.
        /// </summary>
        public static string File(string folder, string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Resources", folder, name + ".xml");
        }
    }
}
