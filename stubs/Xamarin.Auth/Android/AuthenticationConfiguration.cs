// Stand-in for Xamarin.Auth's Android presenter set-up: the activity from which the sign-in page
// is shown.
using Android.Content;
using Android.OS;

namespace Xamarin.Auth.Presenters.XamarinAndroid
{
    public static class AuthenticationConfiguration
    {
        internal static Context Context { get; private set; }

        public static void Init(Context context, Bundle bundle)
        {
            Context = context;
        }
    }
}
