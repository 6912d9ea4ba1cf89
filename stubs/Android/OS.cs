// Stand-in for Android.OS: the build description of the stand-in device, bundles, binders, and
// the device's main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IParcelable : Runtime.IJavaObject
    {
    }

    public interface IBinder : Runtime.IJavaObject
    {
    }

    internal class Binder : Java.Lang.Object, IBinder
    {
    }

    public enum BuildVersionCodes
    {
        P = 28,
        Tiramisu = 33,
    }

    /// <summary>
    /// The stand-in device: an Android 13 phone named after this machine (as Xamarin.Essentials'
    /// DeviceInfo stand-in names it).
    /// </summary>
    public static class Build
    {
        public static string Board => "standin";
        public static string Brand => "standin";
        public static IList<string> SupportedAbis => new[] { "x86_64" };
        public static string Device => "standin";
        public static string Manufacturer => "standin";
        public static string Model => Environment.MachineName;
        public static string Product => "standin";

        public static string GetSerial()
        {
            return Environment.MachineName;
        }

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    /// <summary>
    /// The device's main (UI) thread: one thread that runs what is posted to it in order. Its
    /// SynchronizationContext brings an await begun on it back to it, as Android's main looper
    /// does. An exception that escapes goes to AndroidEnvironment.UnhandledExceptionRaiser.
    /// </summary>
    internal static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Thread thread = Start();

        static Thread Start()
        {
            var main = new Thread(Run) { IsBackground = true, Name = "main" };
            main.Start();
            return main;
        }

        static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext());
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e) when (Runtime.AndroidEnvironment.Raise(e))
                {
                }
            }
        }

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Post(Action action)
        {
            queue.Add(action);
        }

        sealed class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                MainThread.Post(() => callback(state));
            }
        }
    }
}
