// Stand-in for Xamarin.Essentials DeviceInfo: the stand-in device is an Android device named
// after this machine.
using System;

namespace Xamarin.Essentials
{
    public sealed class DevicePlatform
    {
        DevicePlatform()
        {
        }

        public static DevicePlatform Android { get; } = new DevicePlatform();
    }

    public static class DeviceInfo
    {
        public static string Model => Environment.MachineName;

        public static DevicePlatform Platform => DevicePlatform.Android;
    }
}
