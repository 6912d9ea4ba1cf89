// Stand-in for Xamarin.Essentials PhoneDialer: the stand-in device prints the number it was
// asked to dial.
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// What a device without the feature throws; the stand-in device has every feature that is
    /// called, so only the callers' catch blocks name it.
    /// </summary>
    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public static class PhoneDialer
    {
        public static void Open(string number)
        {
            Console.WriteLine("Dial: " + number);
        }
    }
}
