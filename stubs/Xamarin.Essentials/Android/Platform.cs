// Stand-in for Xamarin.Essentials' Android platform hooks: the activity that Essentials works
// for, and the answers to the permission requests the activity passes on.
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>
        /// Android's answer to a permission request: each permission is kept as granted or
        /// denied as the user answered.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            for (int i = 0; i < permissions.Length && i < grantResults.Length; i++)
                Permissions.SetStatus(permissions[i], grantResults[i] == Permission.Granted);
        }
    }
}
