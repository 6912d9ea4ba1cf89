// Stand-in for Xamarin.Essentials Permissions: the stand-in device grants a permission when the
// app asks for it, as a user who taps Allow, and keeps it granted while the app runs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public static partial class Permissions
    {
        static readonly HashSet<Type> granted = new HashSet<Type>();

        public class StorageRead
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>()
        {
            lock (granted)
            {
                return Task.FromResult(granted.Contains(typeof(TPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>()
        {
            Console.WriteLine($"Permission {typeof(TPermission).Name}: allowed");
            lock (granted)
            {
                granted.Add(typeof(TPermission));
            }
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}
