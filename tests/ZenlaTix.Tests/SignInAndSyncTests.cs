/*
 * Works through sign-in, the first and later syncs, upload conflicts and the settings page on the
 * shared app session. The tests check the local encrypted database, the back office's REST reads
 * and what the screens print. Server-side edits go through RestService with JSON built by Upload.
 * ServerValue and Local read one appointment by its RowPointer on each side, so the two can be
 * compared. Await prints the screen again until a text appears, and Network raises the
 * connectivity event that the app listens to. One test starts a second app process with its own
 * data folder, drives it over standard input and feeds it a QR code built here as a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using static ZenlaTix.Tests.BackOffice;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// Sign-in, the sync and the user settings, as the user works them on the shared session;
    /// each test leaves it signed in and synced on the home page.
    /// </summary>
    [Collection("App")]
    public class SignInAndSyncTests
    {
        /// <summary>
        /// The same session object that OrdersTests uses, shared through the "App" collection.
        /// </summary>
        private readonly AppSession app;

        /// <summary>
        /// Runs before each test, so a test that ended signed out or elsewhere does not affect the
        /// next one.
        /// </summary>
        public SignInAndSyncTests(AppSession app)
        {
            this.app = app;
            app.SignIn();
            app.Home();
        }

        [Fact]
        public void ChosenConfigurationWorksInItsOwnEncryptedDatabase()
        {
            // SignIn fetched the server's list (more.png) and picked the configuration.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), BackOffice.Config + "_encrypted.db3");
            // Only the first 16 bytes are read, the length of the SQLite header string.
            byte[] header = new byte[16];
            using (FileStream stream = File.OpenRead(file))
                stream.Read(header, 0, header.Length);

            // The database is named after the configuration chosen at sign-in.
            Assert.Equal(BackOffice.Config, DataHelper.DbName);
            // A plain SQLite file starts with "SQLite format 3" and a zero byte. Any other header
            // shows the file is encrypted.
            Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
            // The list of configurations fetched from the server is stored locally and includes
            // the chosen one.
            using (var configs = new DatabaseIntegration<LOCAL_mgConfigs>(true))
                Assert.Contains(configs.GetRecords(), config => config.Config == BackOffice.Config);
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheServersMessage()
        {
            app.Do("menu");
            // Sign Out returns to the sign-in page and clears the signed-in flag.
            Assert.Contains("=== SignInPage", app.Do($"tap {app.Item("[row] Sign Out")}"));
            Assert.False(Shared.LocalSettings.bIsLoggedIn);

            // Typing the wrong password leads to the server's refusal, which Await waits for.
            app.Do($"type {app.Item("[field] Password:")} not-{BackOffice.Password}");
            Await("The user ID or password is not valid.");
            // Answers the alerts until none comes up for a second.
            for (int quiet = 0; quiet < 5; quiet++, Thread.Sleep(200))
            {
                // Each pass waits 200 ms, from the for's increment. An alert is answered with its
                // first item and the count starts again, so the loop ends after about a second of
                // quiet.
                if (app.Do().Contains("=== Alert"))
                {
                    app.Do("answer 1");
                    quiet = 0;
                }
            }

            Assert.False(Shared.LocalSettings.bIsLoggedIn);
            // The sign-in page must be the first screen printed.
            Assert.StartsWith("=== SignInPage", app.Do().TrimStart());
            // Signs in again so that the next test finds the session as usual.
            app.SignIn();
        }

        [Fact]
        public void IonSetUpFromTheApiFileAndFromTheQrCodeSignsIn()
        {
            // The ION setup stays with the device, so it runs on a device of its own.
            string data = Path.Combine(Path.GetTempPath(), "zenlatix-ion-" + Guid.NewGuid().ToString("N"));
            // The setup file that the back office wrote to its data folder. The QR code carries
            // its full text.
            string ionApi = Path.Combine(app.BackOffice.Data, "zenlatix.ionapi");
            string qr = data + ".png";
            // QrCode builds the PNG image, which the device reads through ZENLATIX_BARCODE_IMAGE.
            File.WriteAllBytes(qr, QrCode(File.ReadAllText(ionApi)));
            string bin = AppContext.BaseDirectory;
            // The app's build sits beside this project's, under the same configuration folder,
            // taken from the parent of bin.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { ArgumentList = { Path.GetFullPath(Path.Combine(bin, "../../../../../002_ZenlaTixDroid/bin", new DirectoryInfo(bin).Parent.Name, "net10.0/ZenlaTix.Droid.dll")) }, RedirectStandardInput = true, RedirectStandardOutput = true };
            // A data folder of its own, so the setup cannot touch the shared session's database.
            start.Environment["ZENLATIX_DATA"] = data;
            start.Environment["ZENLATIX_DOCUMENT"] = ionApi;
            start.Environment["ZENLATIX_BARCODE_IMAGE"] = qr;
            start.Environment["ZENLATIX_ION_USER"] = BackOffice.User;
            start.Environment["ZENLATIX_ION_PASSWORD"] = BackOffice.Password;
            // Collects everything the process prints. Each helper below reads from an offset into
            // this text.
            var shown = new StringBuilder();
            using (var process = System.Diagnostics.Process.Start(start))
            {
                // Output arrives on another thread, so every read and write of the builder takes
                // its lock.
                process.OutputDataReceived += (sender, e) => { lock (shown) shown.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // What the device printed after from, once it holds the text.
                string Shown(int from, string text)
                {
                    // Polls up to 300 times at 100 ms apart, about 30 s. It returns the text even
                    // if the wait runs out, so the assertion shows what was printed.
                    for (int i = 0; i < 300 && !Since(from).Contains(text); i++)
                        Thread.Sleep(100);
                    return Since(from);
                }
                string Since(int from)
                {
                    lock (shown)
                        return shown.ToString(from, shown.Length - from);
                }
                string Await(string command, string text)
                {
                    // The length is taken before the command is written, so output from earlier
                    // commands is never searched.
                    int from;
                    lock (shown)
                        from = shown.Length;
                    process.StandardInput.WriteLine(command);
                    return Shown(from, text);
                }
                try
                {
                    // The wait lasts until the new process prints its sign-in page.
                    Shown(0, "[button] camera.png");
                    // The sign-in page then asks for no user and password.
                    Assert.Contains("Sign-in page: https://127.0.0.1:", Await("tap 7", " 1. [picker] Configuration:"));
                    // The number of the Yes item is read from the question's output and used for
                    // the answer.
                    string yes = System.Text.RegularExpressions.Regex.Match(Await("tap 6", "Yes"), @"(\d+)\. Yes").Groups[1].Value;
                    // Answering Yes makes the process read the barcode image, and the sign-in page
                    // address follows.
                    string scanned = Await("answer " + yes, "Sign-in page:");
                    Assert.Contains("Scanner: QR_CODE read", scanned);
                    Assert.Contains("Sign-in page: https://127.0.0.1:", scanned);
                    // The setup signs in to the ION API, whose configurations fill the picker.
                    for (int i = 0; i < 50 && Await("pick 1 " + BackOffice.Config, "===").Contains("has no item"); i++)
                        Thread.Sleep(200);
                    Assert.Contains("[label] Site: Zenla Field Services", Await("tap 3", "Site: "));
                }
                finally
                {
                    // The process is told to quit and given ten seconds before its image and data
                    // folder are deleted.
                    process.StandardInput.WriteLine("quit");
                    process.WaitForExit(10000);
                    File.Delete(qr);
                    Directory.Delete(data, true);
                }
            }
        }

        [Fact]
        public void FirstSyncFillsTheTablesThatTheHomePageCounts()
        {
            // A call with no command prints the current home page.
            string home = app.Do();
            // The local tables are counted with the filters the home page's counts must match: the
            // partner's open appointments, owned incidents not yet closed, and orders with status
            // O or E.
            int appointments = new DatabaseIntegration<FSSchedules>(true).GetRecords(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "Complete", "0" } }).Count;
            int incidents = new DatabaseIntegration<FSIncidents>(true).GetRecords(new Dictionary<string, string> { { "Owner", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "DerClosed", "0" } }).Count;
            int orders = new DatabaseIntegration<FSSROs>(true).GetRecords(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "SroStat", "('O','E')" } }).Count;

            // The first sync must have filled each of the three tables.
            Assert.True(appointments > 0 && incidents > 0 && orders > 0);
            Assert.Contains($"[label] {Shared.LocalSettings.gPartnerDetail.Name}\n", home);
            Assert.Contains($"[label] Site: {new DatabaseIntegration<SLSites>(true).GetRecords().Single().SiteName}\n", home);
            Assert.Contains("[label] On Line\n", home);
            // Each count appears as the button that follows its label.
            Assert.Matches($@"\[label\] Appointments\n\s*\d+\. \[button\] {appointments}\n", home);
            Assert.Matches($@"\[label\] Incidents\n\s*\d+\. \[button\] {incidents}\n", home);
            Assert.Matches($@"\[label\] Service Orders\n\s*\d+\. \[button\] {orders}\n", home);
            // The document of the partner's open order comes down with its content, as the
            // attachments of active records do.
            using (var documents = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                Assert.NotNull(documents.GetRecords(new Dictionary<string, string> { { "DocumentName", "'cooler-temperatures'" } }).Single().DocumentObject);
        }

        [Fact]
        public async Task SavedChangeIsUploadedAndAStaleOneShowsTheConflictWarning()
        {
            var rs = new RestService();
            // A new GUID keys the appointment on both sides. Its first eight characters make the
            // description unique.
            string rowPointer = Guid.NewGuid().ToString(), description = "Upload " + rowPointer.Substring(0, 8);
            await Insert(rs, rowPointer, description);
            // The sync started from Options brings the appointment to the device.
            app.Synced($"tap {app.Item("[toolbar] Options")}", "answer 1");

            // Each save is sent to the server at once; the device takes the server's new item id.
            Hours(description, "2.5");
            // itemId starts as null, so the loop runs while the server still shows the old hours
            // or the device's item id differs from the server's. It polls up to 100 times at 100
            // ms apart.
            string itemId = null;
            for (int i = 0; i < 100 && (Number(await ServerValue(rs, rowPointer, "Hrs")) != 2.5M || Local(rowPointer)._ItemId != itemId); i++)
            {
                await Task.Delay(100);
                itemId = await ServerValue(rs, rowPointer, "_ItemId");
            }
            // The save reached the server, and the device took over the item id that the server
            // issued.
            Assert.Equal(2.5M, Number(await ServerValue(rs, rowPointer, "Hrs")));
            Assert.Equal(itemId, Local(rowPointer)._ItemId);

            // Changed on the server meanwhile: the device's next change is refused as stale.
            Assert.True((await rs.SaveAsync(Upload("2", itemId, ("Hrs", "4")), "FSSchedules", "2")).MessageCode < 300);
            // This save still sends the old item id, which the server's own edit made stale, so
            // the upload is refused.
            Hours(description, "3");
            using (var conflicts = new DatabaseIntegration<LOCAL_Conflicts>(true))
            {
                // Conflicts are matched by the appointment's RowPointer.
                var mine = new Dictionary<string, string> { { "RefRowPointer", Shared.ValueQuoted(rowPointer) } };
                Await("Upload Failed Check Conflicts");
                app.Do("answer 1");
                // The refused upload was recorded as a conflict on the device.
                Assert.NotEmpty(conflicts.GetRecords(mine));
                app.Home();
                // The home page reports that conflicts exist.
                Await("[label] Synchronization Conflicts Exists");

                // Leaves no conflict behind: the appointment goes from the server and the device.
                await rs.DeleteAsync(JsonConvert.SerializeObject(new[] { new DataUpload { Action = "4", ItemId = await ServerValue(rs, rowPointer, "_ItemId") } }), "FSSchedules");
                // Removes the conflict rows and the local appointment, so later tests see neither.
                await conflicts.DeleteAllRecordsAsync(mine);
                await conflicts.DeleteRecordAsync("FSSchedules", rowPointer);
            }
            // A final sync leaves the session synced.
            app.Synced($"tap {app.Item("[toolbar] Options")}", "answer 1");
        }

        [Fact]
        public async Task SyncNowAndTheNetworksReturnBringTheServersChanges()
        {
            var rs = new RestService();
            string rowPointer = Guid.NewGuid().ToString(), description = "Sync " + rowPointer.Substring(0, 8);
            await Insert(rs, rowPointer, description);

            app.Synced($"tap {app.Item("[toolbar] Options")}", "answer 1");
            // The first sync brings the server's appointment down.
            Assert.Equal(description, Local(rowPointer).Description);
            // Only what changed since the last sync comes down.
            Assert.DoesNotContain(AppResources.sClearOldRecords, Shared.CurrentSyncStatus.Detail);

            // The description is changed on the server by the current item id.
            Assert.True((await rs.SaveAsync(Upload("2", await ServerValue(rs, rowPointer, "_ItemId"), ("Description", description + " changed")), "FSSchedules", "2")).MessageCode < 300);
            // The device loses its network, and the server with it.
            app.BackOffice.Down(() =>
            {
                // While the back office is stopped, the device reports no network and the home
                // page shows Off Line.
                Network(NetworkAccess.None);
                Await("[label] Off Line");
            });
            // Synced waits for the sync that the returning network starts.
            app.Synced(() => Network(NetworkAccess.Internet));
            // The server's change made while the device was offline has come down.
            Assert.Equal(description + " changed", Local(rowPointer).Description);
            Await("[label] On Line");

            // The status of the last sync, which the user can share.
            Assert.Contains($"[label] {AppResources.sComplete}", app.Do($"tap {app.Item("[image] info.png")}"));
            // Share prints an e-mail of the sync status, including the table it processed.
            string shared = app.Do($"tap {app.Item("[button] Share")}");
            Assert.Contains("E-mail to", shared);
            Assert.Contains("Processing: FSSchedules", shared);
        }

        [Fact]
        public void UserSettingsAreSavedAndTakeEffect()
        {
            using (var customers = new DatabaseIntegration<SLCustomers>(true))
            {
                // The customer count under the current filter, used as the baseline for the
                // partner filter.
                int all = customers.GetRecords().Count;
                // Dark theme, tablet display, 31 days of history, the partner's customers only and
                // debug logging.
                Settings(AppResources.sDark, AppResources.sTablet, "31", AppResources.sAssignedToPartner, AppResources.sDebug);

                LOCAL_Settings saved = new DatabaseIntegration<LOCAL_Settings>(true).GetRecord();
                // Each picked option is stored as 2, and the typed 31 is stored as the number of
                // history days.
                Assert.Equal((2, 2, 31, 2, 2), (saved.gThemeDefault, saved.gDisplayType, saved.gDaysToSyncHistory, saved.gCustomerFilterInt, saved.gLogDetailLevel));
                // The theme and display type take effect at once in the app's resources and device
                // idiom.
                Assert.IsType<DarkResource>(Application.Current.Resources);
                Assert.Equal(TargetIdiom.Tablet, Device.Idiom);
                // The save resynced with the partner's customers only.
                List<SLCustomers> partners = customers.GetRecords();
                // Filtering by partner leaves fewer customers, but not none.
                Assert.True(partners.Count > 0 && partners.Count < all);
                Assert.All(partners, customer => Assert.Equal(Shared.LocalSettings.gPartner, customer.PartnerId));

                // Restores the default theme, phone display, 30 days, all customers and exception
                // logging for later tests.
                Settings(AppResources.sDefault, AppResources.sPhone, "30", AppResources.sAll, AppResources.sExceptions);
                Assert.IsType<DefaultResource>(Application.Current.Resources);
                Assert.Equal(TargetIdiom.Phone, Device.Idiom);
                // Showing all customers again brings back the full count.
                Assert.Equal(all, customers.GetRecords().Count);
            }
        }

        [Fact]
        public void SettingsValidateTheUserAndShowTheLogTheTableCountsAndANewLogo()
        {
            OpenSettings();
            // Validate checks the signed-in user, and its answer comes up as an alert.
            app.Do($"tap {app.Item("[button] Validate")}");
            Await("Valid User");
            app.Do("answer 1");

            // Opening the log file starts an activity for result with request code 20.
            Assert.Contains("Start activity for result 20", app.Do($"tap {app.Item("[button] Log File")}"));
            Assert.StartsWith("Logfile_", Path.GetFileName(((ZenlaTix.Droid.MainActivity)ZenlaTix.Droid.MainActivity.gContext).lastLogFile));
            // Deletes the log. The rows go in the background, so they are polled for up to five
            // seconds.
            app.Do($"tap {app.Item("[button] Delete")}", "answer 2");
            using (var logs = new DatabaseIntegration<LOCAL_Log>(true))
            {
                for (int i = 0; i < 50 && logs.GetRecords().Count > 0; i++)
                    Thread.Sleep(100);
                Assert.Empty(logs.GetRecords());
            }

            int appointments = new DatabaseIntegration<FSSchedules>(true).GetRecords().Count;
            // The record count page lists each table with its total, which must match the local
            // count.
            Assert.Matches($@"\[row\] FSSchedules \| Total: \| {appointments} \|", app.Do($"tap {app.Item("[button] Record Count")}"));
            app.Do("back");

            // The logo is dropped, and the next sync brings it again.
            app.Do($"tap {app.Item("[button] Refresh")}", "back");
            // Refresh drops the stored company logo.
            Assert.Null(new DatabaseIntegration<LOCAL_Settings>(true).GetRecord().gCompanyLogo);
            app.Home();
            // The next sync fetches the logo again.
            app.Synced($"tap {app.Item("[toolbar] Options")}", "answer 1");
            Assert.NotNull(Shared.LocalSettings.gCompanyLogo);
        }

        [Fact]
        public void ClearingTheLocalDataSignsOutAndTheNextSignInFillsItAgain()
        {
            OpenSettings();
            // Clearing the local database is confirmed from the question, and the completion
            // message follows.
            app.Do($"tap {app.Item("[button] Clear Local Database")}", "answer 2");
            Await(AppResources.sCompletionStatus0);
            app.Do("answer 1");
            // Clearing signs out and empties both the data tables and the table of IDOs the device
            // syncs.
            Assert.False(Shared.LocalSettings.bIsLoggedIn);
            Assert.Empty(new DatabaseIntegration<FSSchedules>(true).GetRecords());
            Assert.Empty(new DatabaseIntegration<SLMobileDeviceIDOs>(true).GetRecords());

            // Signing in again runs a full sync that fills the tables.
            app.SignIn();
            Assert.NotEmpty(new DatabaseIntegration<FSSchedules>(true).GetRecords());
            // The custom forms that came down join the menu.
            Assert.Contains("[row] Safety Checks", app.Do("menu"));
            // Closes the menu so that the session is back on its page.
            app.Do("back");
        }

        [Fact]
        public void MenuGoesHomeAndChangesTheSite()
        {
            // Opens the Appointments list through the button that follows its label.
            app.Do($"tap {app.Item("[button]", after: "Appointments")}");
            Assert.Contains($"[label] {Shared.LocalSettings.gPartnerDetail.Name}", app.Do("menu"));
            // The menu's home button goes back to the home page, which is also the navigation
            // page's current page.
            Assert.Contains("=== HomePage", app.Do($"tap {app.Item("[button] home.png")}"));
            Assert.IsType<HomePage>(App.NavPage.CurrentPage);

            app.Do("menu");
            // Changing sites returns to the sign-in page signed out. The test then signs in again.
            Assert.Contains("=== SignInPage", app.Do($"tap {app.Item("[row] Change Sites")}"));
            Assert.False(Shared.LocalSettings.bIsLoggedIn);
            app.SignIn();
        }

        private void OpenSettings()
        {
            app.Do("menu");
            app.Do($"tap {app.Item("[row] Settings")}");
        }

        /// <summary>
        /// Sets theme, display type, history days, customer filter and log level on the settings
        /// page and leaves it (which saves), waiting for the resync that the save starts.
        /// </summary>
        private void Settings(string theme, string display, string days, string customers, string log)
        {
            OpenSettings();
            // Each picker or field is found by the label before it.
            app.Do($"pick {app.Item("[picker]", after: "Theme:")} {theme}", $"pick {app.Item("[picker]", after: "Display:")} {display}",
                $"type {app.Item("[field]", after: "Days of History:")} {days}", $"pick {app.Item("[picker]", after: "Customer Filter:")} {customers}",
                $"pick {app.Item("[picker]", after: "Logging Level:")} {log}");
            // Leaving the page saves the settings and starts a resync, which Synced waits for.
            app.Synced("back");
        }

        /// <summary>
        /// Types the hours of the appointment on its page and leaves it, which saves it.
        /// </summary>
        private void Hours(string description, string hours)
        {
            // A save during a sync is sent with the next one.
            for (int i = 0; i < 100 && Shared.InSync; i++)
                Thread.Sleep(100);
            // The appointment is opened from the home page and its list. Leaving the page with
            // back saves the hours.
            app.Home();
            app.Do($"tap {app.Item("[button]", after: "Appointments")}");
            app.Do($"tap {app.Item("[row] " + description)}");
            app.Do($"type {app.Item("[field]", after: "Hours:")} {hours}", "back");
        }

        /// <summary>
        /// Waits for the text on the screen.
        /// </summary>
        private string Await(string text)
        {
            string shown = "";
            // Polls up to 100 times at 100 ms apart, about ten seconds. The assertion then reports
            // the last screen if the text never came.
            for (int i = 0; i < 100 && !shown.Contains(text); i++)
            {
                Thread.Sleep(100);
                shown = app.Do();
            }
            Assert.Contains(text, shown);
            return shown;
        }

        /// <summary>
        /// The device reports that its network changed.
        /// </summary>
        internal static void Network(NetworkAccess access)
        {
            // Reads the private static delegate behind Connectivity's change event. It is null
            // when nothing subscribes, and the call then throws.
            var changed = (EventHandler<ConnectivityChangedEventArgs>)typeof(Connectivity).GetField("changed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Creates the event arguments through their non-public constructor and raises the
            // event as if the device's network had changed.
            changed(null, (ConnectivityChangedEventArgs)Activator.CreateInstance(typeof(ConnectivityChangedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { access }, null));
        }

        private static decimal Number(string value)
        {
            // With the invariant culture, "2.5" parses as 2.5 whatever the locale, and "2.50"
            // still equals 2.5M.
            return decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static FSSchedules Local(string rowPointer)
        {
            // Reads the device's copy of the appointment by its quoted RowPointer.
            return new DatabaseIntegration<FSSchedules>(true).GetRecord(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(rowPointer) } });
        }

        /// <summary>
        /// An appointment of the signed-in partner, added on the server.
        /// </summary>
        private static async Task Insert(RestService rs, string rowPointer, string description)
        {
            // Action "1" inserts with no item id. The appointment belongs to the signed-in
            // partner, is open and is scheduled at 09:00 three days ahead, in the format yyyyMMdd
            // HH:mm:ss.fff.
            string json = Upload("1", null, ("RowPointer", rowPointer), ("PartnerId", Shared.LocalSettings.gPartner), ("Description", description), ("Hrs", "1"),
                ("RefType", "S"), ("RefNum", "S000001001"), ("SchedDate", DateTime.Today.AddDays(3).ToString("yyyyMMdd 09:00:00.000")), ("ApptStat", "SCHED"), ("Complete", "0"));
            // A message code below 300 means that the server accepted the save.
            Assert.True((await rs.SaveAsync(json, "FSSchedules", "1")).MessageCode < 300);
        }

        /// <summary>
        /// The property of the appointment on the server.
        /// </summary>
        private static async Task<string> ServerValue(RestService rs, string rowPointer, string name)
        {
            // rowcap=1 with the RowPointer filter reads at most the one appointment. Single throws
            // when it is missing.
            DataSync read = await rs.RefreshData("FSSchedules", $"json/FSSchedules/RowPointer%2CHrs%2CDescription/adv/?readonly=false&rowcap=1&filter=RowPointer='{rowPointer}'");
            return read.Items.Single().Single(property => property.Name == name).Value;
        }


        /// <summary>
        /// The text as a QR code in a greyscale PNG image.
        /// </summary>
        private static byte[] QrCode(string text)
        {
            // Encodes the text as a 300 by 300 module matrix.
            ZXing.Common.BitMatrix matrix = new ZXing.QrCode.QRCodeWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, 300, 300);
            var rows = new MemoryStream();
            for (int y = 0; y < matrix.Height; y++)
            {
                // Each PNG scanline starts with filter byte 0, "none", followed by one byte per
                // pixel: 0 for a dark module and 255 for a light one.
                rows.WriteByte(0);
                for (int x = 0; x < matrix.Width; x++)
                    rows.WriteByte(matrix[x, y] ? (byte)0 : (byte)255);
            }
            var data = new MemoryStream();
            // The compressed stream is left open, so data can still be read after disposing
            // flushes the zlib output.
            using (var zlib = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionLevel.Optimal, true))
                rows.WriteTo(zlib);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            // The header holds width and height, then bit depth 8, colour type 0 (greyscale), and
            // compression, filter and interlace methods 0.
            Chunk(png, "IHDR", BigEndian(matrix.Width).Concat(BigEndian(matrix.Height)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", data.ToArray());
            // An image ends with an empty IEND chunk.
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the chunk type and its data, but not the length.
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // Bitwise CRC-32 as PNG defines it: start at all ones, shift per bit with the
            // reflected polynomial, and invert at the end.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The length field counts only the data bytes.
            png.Write(BigEndian(data.Length));
            png.Write(typed);
            png.Write(BigEndian((int)~crc));
        }

        private static byte[] BigEndian(int value)
        {
            // Most significant byte first, as PNG requires. Example: 300 gives 0, 0, 1, 44.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
