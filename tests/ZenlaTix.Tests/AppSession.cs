using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xunit;
using ZenlaTix.Pages;

namespace ZenlaTix.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppSession>
    {
    }

    /// <summary>
    /// The app as the user runs it, once for all the tests of the collection: the launcher starts
    /// MainActivity on the stand-in device against the replacement back office, and the tests
    /// work it through the text screen's commands.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter screen = new StringWriter();
        private readonly Activity activity;
        private readonly string data = Path.Combine(Path.GetTempPath(), "zenlatix-app-" + Guid.NewGuid().ToString("N"));

        public BackOffice BackOffice { get; } = new BackOffice();

        /// <summary>
        /// All that the screen printed so far, also while no command ran (a sync's notification);
        /// read under the lock of the synchronized writer that Console.SetOut put around the screen.
        /// </summary>
        public string Printed
        {
            get { lock (Console.Out) return screen.ToString(); }
        }

        public AppSession()
        {
            Environment.SetEnvironmentVariable("ZENLATIX_DATA", data);
            Console.SetOut(screen);
            activity = Launcher.Launch(typeof(ZenlaTix.Droid.MainActivity).Assembly);
            Do();
        }

        /// <summary>
        /// Types the commands on the text screen and gives what it printed meanwhile.
        /// </summary>
        public string Do(params string[] commands)
        {
            int start;
            lock (Console.Out) start = screen.GetStringBuilder().Length;
            Launcher.Show(new StringReader(string.Concat(commands.Select(command => command + "\n"))));
            return Printed.Substring(start);
        }

        /// <summary>
        /// The number of the item shown last whose line matches, e.g. Item("[button] Settings").
        /// </summary>
        public int Item(string line)
        {
            string shown = Printed;
            string last = shown.Substring(shown.LastIndexOf("=== ", StringComparison.Ordinal));
            Match match = Regex.Match(last, @"(?m)^\s*(\d+)\. " + Regex.Escape(line));
            Assert.True(match.Success, $"no \"{line}\" on\n{last}");
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// Signs in with the seeded user on the seeded configuration, once, and waits for the
        /// first sync to end.
        /// </summary>
        public void SignIn()
        {
            if (Shared.LocalSettings?.bIsLoggedIn == true)
                return;
            Do($"tap {Item("[button] Settings")}");
            Do($"type {Item("[field]", after: "CSI Web Server Address:")} {BackOffice.Server}", $"type {Item("[field]", after: "Configuration Group:")} ZENLA");
            Do($"tap {Item("[button] more.png")}");
            Do($"pick {Item("[picker]", after: "Configuration:")} {BackOffice.Config}", "back");
            // A password left from a refused sign-in is cleared first: only a whole password
            // typed into the empty field signs in.
            Do($"type {Item("[field] ERP Username:")} {BackOffice.User}", $"type {Item("[field] Password:")} ");
            Synced($"type {Item("[field] Password:")} {BackOffice.Password}");
            Assert.True(Shared.LocalSettings.bIsLoggedIn && App.NavPage.CurrentPage is HomePage, "not signed in");
        }

        /// <summary>
        /// Types the commands and waits for the end of the sync that they start; gives what the
        /// screen printed meanwhile.
        /// </summary>
        public string Synced(params string[] commands)
        {
            string shown = null;
            Synced(() => shown = Do(commands));
            return shown + Do();
        }

        /// <summary>
        /// Runs the action and waits for the end of the sync that it starts.
        /// </summary>
        public void Synced(Action start)
        {
            using (var ended = new ManualResetEventSlim())
            {
                var subscriber = new object();
                MessagingCenter.Subscribe<string>(subscriber, "DoRefresh", sender => ended.Set(), "sync");
                start();
                ended.Wait(TimeSpan.FromMinutes(2));
                MessagingCenter.Unsubscribe<string>(subscriber, "DoRefresh");
            }
            for (int i = 0; i < 100 && Shared.InSync; i++)
                Thread.Sleep(100);
            // The home page takes the new counts after the sync's refresh.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Waits until the sync that runs has ended.
        /// </summary>
        public void WaitForSync()
        {
            var clock = Stopwatch.StartNew();
            while ((Shared.InSync || Shared.LocalSettings?.gLastSyncSeq == 0) && clock.Elapsed < TimeSpan.FromMinutes(2))
                Thread.Sleep(200);
            Do();
        }

        /// <summary>
        /// Back to the home page, as the user would with Back.
        /// </summary>
        public string Home()
        {
            for (int i = 0; i < 10 && !(App.NavPage?.CurrentPage is HomePage && App.NavPage.Navigation.ModalStack.Count == 0); i++)
                Do("back");
            return Do();
        }

        /// <summary>
        /// The number of the item of this kind shown last right after the label, e.g.
        /// Item("[picker]", after: "Theme:").
        /// </summary>
        public int Item(string kind, string after)
        {
            string shown = Printed;
            string last = shown.Substring(shown.LastIndexOf("=== ", StringComparison.Ordinal));
            Match match = Regex.Match(last, @"(?m)^\s*\d+\. \[label\] " + Regex.Escape(after) + @"\s*\n\s*(\d+)\. " + Regex.Escape(kind));
            Assert.True(match.Success, $"no {kind} after \"{after}\" on\n{last}");
            return int.Parse(match.Groups[1].Value);
        }

        public void Dispose()
        {
            Launcher.Close(activity);
            Console.SetOut(console);
            BackOffice.Dispose();
            Directory.Delete(data, true);
        }
    }
}
