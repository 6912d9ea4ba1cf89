// Stand-in for Android.OS: the build description of the stand-in device, bundles, binders, and
// the device's main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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
    /// does. An exception that escapes goes to AndroidEnvironment.UnhandledExceptionRaiser. The
    /// screen (TextScreen) watches it: after the app's code has run on it and it has been idle a
    /// while, the screen shows what changed.
    /// </summary>
    internal static class MainThread
    {
        static readonly BlockingCollection<(Action, bool)> queue = new BlockingCollection<(Action, bool)>();
        static readonly object state = new object();
        static readonly Thread thread = Start();
        static int pending, operations;
        static bool changed;
        static DateTime idleSince = DateTime.UtcNow;

        static Thread Start()
        {
            var main = new Thread(Run) { IsBackground = true, Name = "main" };
            main.Start();
            return main;
        }

        static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext());
            foreach ((Action action, bool app) in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e) when (Runtime.AndroidEnvironment.Raise(e))
                {
                }
                lock (state)
                {
                    pending--;
                    changed |= app;
                    idleSince = DateTime.UtcNow;
                    Monitor.PulseAll(state);
                }
            }
        }

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Post(Action action)
        {
            Enqueue(action, true);
        }

        static void Enqueue(Action action, bool app)
        {
            lock (state)
                pending++;
            queue.Add((action, app));
        }

        /// <summary>
        /// Runs the device's own work (not the app's) on the main thread and hands back its
        /// result or exception.
        /// </summary>
        internal static T Invoke<T>(Func<T> function)
        {
            if (IsCurrent)
                return function();
            var result = new TaskCompletionSource<T>();
            Enqueue(() =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            }, false);
            return result.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the app has settled: nothing has run on the main thread for the quiet
        /// time, and no async method begun on it is still running, unless it waits for the user
        /// (waitsForUser); or until the longest wait is over, as when an animation or a long
        /// download keeps it busy.
        /// </summary>
        internal static void WaitIdle(TimeSpan quiet, TimeSpan longest, Func<bool> waitsForUser = null)
        {
            DateTime end = DateTime.UtcNow + longest;
            lock (state)
            {
                while (DateTime.UtcNow < end)
                {
                    TimeSpan wait = pending > 0 || (operations > 0 && waitsForUser?.Invoke() != true) ? end - DateTime.UtcNow : idleSince + quiet - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero)
                        return;
                    Monitor.Wait(state, wait < end - DateTime.UtcNow ? wait : end - DateTime.UtcNow);
                }
            }
        }

        /// <summary>
        /// Waits until the app's code has run on the main thread since the last call.
        /// </summary>
        internal static void WaitChanged()
        {
            lock (state)
            {
                while (!changed)
                    Monitor.Wait(state);
                changed = false;
            }
        }

        /// <summary>
        /// Counts the async void methods (event handlers, commands) begun on the main thread
        /// until they end.
        /// </summary>
        sealed class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                MainThread.Post(() => callback(state));
            }

            public override void OperationStarted()
            {
                lock (MainThread.state)
                    operations++;
            }

            public override void OperationCompleted()
            {
                lock (MainThread.state)
                {
                    operations--;
                    Monitor.PulseAll(MainThread.state);
                }
            }
        }
    }
}
