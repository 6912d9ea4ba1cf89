using System;
using System.IO;
using System.Text.RegularExpressions;
using Activity = Android.App.Activity;
using Launcher = Android.App.Launcher;
using Xamarin.Forms;
using Xunit;
using ZenlaTix.Pages;
using ZenlaTix.Views;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The app starts as on the device: the stand-in launcher creates MainActivity, whose
    /// OnCreate loads App; the screen then drives it as the user would.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheSignInPageWhoseSettingsOpenUserSettings()
        {
            string data = Path.Combine(Path.GetTempPath(), "zenlatix-start-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ZENLATIX_DATA", data);
            TextWriter console = Console.Out;
            var screen = new StringWriter();
            Console.SetOut(screen);
            try
            {
                Activity activity = Launcher.Launch(typeof(ZenlaTix.Droid.MainActivity).Assembly);
                var menu = Assert.IsType<MenuDetailPage>(Application.Current.MainPage);
                Assert.IsType<SignInPage>(Assert.IsAssignableFrom<NavigationPage>(menu.Detail).CurrentPage);

                Launcher.Show(new StringReader(""));
                string settings = Regex.Match(screen.ToString(), @"(\d+)\. \[button\] Settings").Groups[1].Value;
                Launcher.Show(new StringReader($"tap {settings}\nback\n"));
                Launcher.Close(activity);

                string shown = screen.ToString();
                int userSettings = shown.IndexOf("=== UserSettings", StringComparison.Ordinal);
                Assert.True(userSettings > 0, shown);
                Assert.Contains("=== SignInPage", shown.Substring(userSettings));
                Assert.IsType<SignInPage>(((NavigationPage)menu.Detail).CurrentPage);
            }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(data, true);
            }
        }
    }
}
