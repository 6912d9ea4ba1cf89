/*
 * Reports the installed app's version name and build number to shared Xamarin.Forms code through
 * the dependency service, reading both from the Android package manager for the running package.
 * If either method throws, it logs the message and returns an empty string or zero instead.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.AppVersion_Droid))]

namespace ZenlaTix.Droid
{
    public class AppVersion_Droid : IAppVersion
    {
        public string GetVersion()
        {
            try
            {
                Context context = Application.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "GetVersion", ex.Message);
                return "";
            }
        }

        public long GetBuild()
        {
            try
            {
                Context context = Application.Context;
                PackageInfo packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);

                // From API 28 (Android P) the build number comes from LongVersionCode, which can
                // hold values beyond the int range; older releases only have the int VersionCode,
                // which is widened to long.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                {
                    return packageInfo.LongVersionCode;
                }
                else
                {
                    return packageInfo.VersionCode;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "GetBuild", ex.Message);
                return 0;
            }
        }
    }
}
