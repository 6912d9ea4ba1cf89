// Stand-in for Android.Runtime: the marker of Android objects, casts between them, the raiser
// that sees exceptions escaping the main thread, and the resource id table.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
    }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return (TResult)instance;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        internal RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>
        /// Raised for an exception that escapes code run on the main thread; unless a handler
        /// marks it handled, the app then crashes, as on a device.
        /// </summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static bool Raise(Exception exception)
        {
            var args = new RaiseThrowableEventArgs(exception);
            UnhandledExceptionRaiser?.Invoke(null, args);
            if (!args.Handled)
                Console.WriteLine("App crashed: " + exception);
            return args.Handled;
        }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Makes the calling app's Resource ids known to the device (the names behind the ids
        /// that menus and layouts are looked up by).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateIdValues()
        {
            global::Android.Content.Res.AppResources.Add(Assembly.GetCallingAssembly());
        }
    }
}
