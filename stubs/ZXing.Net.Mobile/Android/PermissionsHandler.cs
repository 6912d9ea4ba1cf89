// Stand-in for ZXing.Net.Mobile's Android parts: the application the scanner works in, and the
// answer to the camera permission request. Without the camera permission the scanner sees
// nothing and closes without a result.
using Android.App;
using Android.Content.PM;

namespace ZXing.Mobile
{
    public partial class MobileBarcodeScanner
    {
        internal static Application Application { get; private set; }

        public static void Initialize(Application application)
        {
            Application = application;
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        const string CameraPermission = "android.permission.CAMERA";

        internal static bool CameraDenied { get; private set; }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            for (int i = 0; i < permissions.Length && i < grantResults.Length; i++)
            {
                if (permissions[i] == CameraPermission)
                    CameraDenied = grantResults[i] != Permission.Granted;
            }
        }
    }
}
