// Part of the Xamarin.Essentials stand-in for the Android head: the Android permissions behind
// Essentials' permission types.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public static partial class Permissions
    {
        static readonly Dictionary<string, Type> androidPermissions = new Dictionary<string, Type>
        {
            ["android.permission.READ_EXTERNAL_STORAGE"] = typeof(StorageRead),
        };

        internal static void SetStatus(string androidPermission, bool isGranted)
        {
            if (!androidPermissions.TryGetValue(androidPermission, out Type permission))
                return;
            lock (granted)
            {
                if (isGranted)
                    granted.Add(permission);
                else
                    granted.Remove(permission);
            }
        }
    }
}
