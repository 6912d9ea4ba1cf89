/*
 * Starts the built app as its own dotnet process, drives its text screen through standard input
 * and checks what standard output shows. It expects the sign-in page first, its Settings button
 * opening the user settings, and back returning to sign-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The app starts as on the device: `dotnet run --project 002_ZenlaTixDroid` runs the
    /// stand-in launcher, which creates MainActivity, whose OnCreate loads App; the screen then
    /// takes the user's commands.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheSignInPageWhoseSettingsOpenUserSettings()
        {
            // Each run gets a fresh data directory, handed over in ZENLATIX_DATA and removed in
            // finally, so no data is left from earlier runs.
            string data = Path.Combine(Path.GetTempPath(), "zenlatix-start-" + Guid.NewGuid().ToString("N"));
            string bin = AppContext.BaseDirectory;
            // Climbs from the test binaries to the app project's bin folder. It reuses the
            // directory name above the tests' own folder, so the app comes from the same build
            // configuration.
            string app = Path.GetFullPath(Path.Combine(bin, "../../../../../002_ZenlaTixDroid/bin", new DirectoryInfo(bin).Parent.Name, "net10.0/ZenlaTix.Droid.dll"));
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { app }, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["ZENLATIX_DATA"] = data;
            try
            {
                using (var process = System.Diagnostics.Process.Start(start))
                {
                    // All commands go in at once and input is then closed, so the app reaches quit
                    // and exits. Reading output to its end before WaitForExit keeps a full pipe
                    // from blocking both processes.
                    process.StandardInput.Write("tap 6\nback\nquit\n");
                    process.StandardInput.Close();
                    string shown = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    Assert.Equal(0, process.ExitCode);
                    Assert.StartsWith("=== SignInPage", shown.Substring(shown.IndexOf("===", StringComparison.Ordinal)));
                    Assert.Matches(@"(?m)^ 6\. \[button\] Settings$", shown);
                    string afterTap = shown.Substring(shown.IndexOf("> tap 6", StringComparison.Ordinal));
                    Assert.Contains("=== UserSettings", afterTap);
                    // Skips the echoed back command and the character after it; the screen that
                    // follows must again be the sign-in page.
                    Assert.StartsWith("=== SignInPage", afterTap.Substring(afterTap.IndexOf("> back", StringComparison.Ordinal) + 7).TrimStart());
                }
            }
            finally
            {
                if (Directory.Exists(data))
                    Directory.Delete(data, true);
            }
        }
    }
}
