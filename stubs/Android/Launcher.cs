// Stand-in for what Android does to start an app: it makes the app's data folder, creates the
// activity marked [Activity(MainLauncher = true)] on the main thread and moves it through its
// life (created, started, resumed), shows it on the screen (TextScreen) until the user quits,
// and then pauses and destroys it. The data folder is the one that ZENLATIX_DATA names (by
// default <local application data>/<app name>); it is the app's Personal folder, as on Android.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.App
{
    public static class Launcher
    {
        const string DataSetting = "ZENLATIX_DATA";

        /// <summary>
        /// The app's start: its main activity on the text screen, with commands from the
        /// standard input. 1 when the activity crashed at its start.
        /// </summary>
        public static int Main(string[] args)
        {
            Activity activity;
            try
            {
                activity = Launch(Assembly.GetEntryAssembly());
            }
            catch (Exception)
            {
                return 1;
            }
            Show(Console.In);
            Close(activity);
            return 0;
        }

        /// <summary>
        /// Shows the screen and carries out the user's commands, until quit, the end of the
        /// commands or the app's close.
        /// </summary>
        public static void Show(TextReader commands)
        {
            TextScreen.Run(commands);
        }

        /// <summary>
        /// Starts the app of the assembly as Android does: its main activity is created, started
        /// and resumed. An exception that escapes crashes the app and is thrown here.
        /// </summary>
        public static Activity Launch(Assembly app)
        {
            string data = Environment.GetEnvironmentVariable(DataSetting);
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), app.GetName().Name);
            data = Path.GetFullPath(data);
            Directory.CreateDirectory(data);
            // Environment.SpecialFolder.Personal on Linux is the documents folder of XDG
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", data);
            Type type = app.GetTypes().Single(candidate => candidate.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return Run(() =>
            {
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = new Intent(Intent.ActionMain);
                activity.PerformCreate(null);
                activity.PerformStart();
                activity.PerformResume();
                return activity;
            });
        }

        /// <summary>
        /// The user leaves the app: the activity is paused and destroyed.
        /// </summary>
        public static void Close(Activity activity)
        {
            Run(() =>
            {
                activity.PerformPause();
                activity.PerformDestroy();
                return activity;
            });
            MainThread.WaitIdle(TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Runs the activity's step on the main thread; what it throws crashes the app
        /// (AndroidEnvironment.UnhandledExceptionRaiser) and is thrown to the caller.
        /// </summary>
        static Activity Run(Func<Activity> step)
        {
            var done = new TaskCompletionSource<Activity>();
            MainThread.Post(() =>
            {
                try
                {
                    done.SetResult(step());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                    throw;
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }
    }
}
