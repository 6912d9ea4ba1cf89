/*
 * Drives the app's record screens end to end through the AppSession that the whole collection
 * shares: each test signs in (once per session), starts from the home page and types commands on
 * the text screen, then finds item numbers by matching lines of the screen printed last. Saved
 * changes are checked on the back office through BackOffice.Rows and on the device's SQLite tables
 * through Local; both poll, because uploads and syncs run on their own after the screen returns.
 * The private helpers wrap the screen's commands (tap, type, pick, hold, answer) and the Options
 * sheet, so a test reads as the steps a user takes. The ZENLATIX_ environment variables that some
 * tests set for the picker, the camera and the location are cleared again in finally blocks,
 * because later tests run in the same process. Dispose goes back home so the next test starts
 * where the constructor expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;
using ZenlaTix.REST;
using static ZenlaTix.Tests.BackOffice;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The record jobs as the user runs them on the screen: customers, units, partners, item
    /// availability, notes, documents, custom forms, the advanced lookup, sync conflicts and the
    /// background location log and work-queue notification.
    /// </summary>
    [Collection("App")]
    public class RecordsTests : IDisposable
    {
        /// <summary>
        /// One session for every test of the collection, so screens, local data and host data carry
        /// over from one test to the next.
        /// </summary>
        private readonly AppSession app;
        /// <summary>
        /// Eight hex digits from a fresh GUID, put into the texts this test creates so that filters
        /// such as Inspector='Inspector {unique}' select only this test's rows among those other
        /// tests left on the host.
        /// </summary>
        private readonly string unique = Guid.NewGuid().ToString("N").Substring(0, 8);
        private string shown;

        /// <summary>
        /// xUnit builds a new instance for each test; SignIn returns at once after the first
        /// sign-in, and Home puts the screen back on the home page.
        /// </summary>
        public RecordsTests(AppSession app)
        {
            this.app = app;
            app.SignIn();
            app.Home();
        }

        [Fact]
        public void CustomersAreFoundByNameWithTheirShipTosContactsUnitsAndHistory()
        {
            Menu("Customers");
            // No label: the text goes into the first field, the list's search box.
            Type(null, "lake");
            Assert.DoesNotContain("Harbor Foods", Last());
            // The trailing " |" keeps the match on this customer's own row, because Item matches
            // from the start of a line and "[row] Lakeside Clinic" alone would also match the
            // ship-to row.
            Tap("[row] Lakeside Clinic |");
            Assert.Contains("[row] Lakeside Clinic North |", Last());

            // The north ship-to has no ship-to contact: its phone dials nothing.
            Tap("[row] Lakeside Clinic North |");
            // The second phone button on the screen, taken by its place in screen order.
            Assert.DoesNotContain("Dial:", Do($"tap {Nrs("[button] phone.png")[1]}"));
            Do("back");
            Tap("[row] Lakeside Clinic |");
            int[] phones = Nrs("[button] phone.png"), mails = Nrs("[button] mail.png");
            // The button numbers are read once, before any tap, and all seven taps go in one Do,
            // so contacts holds everything the taps printed.
            string contacts = Do($"tap {Nr("[button] mappin.png")}", $"tap {phones[0]}", $"tap {mails[0]}", $"tap {phones[1]}", $"tap {mails[1]}", $"tap {phones[2]}", $"tap {mails[2]}");
            Assert.Contains("Map: Lakeside Clinic at Lakeside Clinic, 400 Lake Avenue, Burlington, VT 05401", contacts);
            foreach (string told in new[] { "Dial: 5552200", "E-mail to facilities@lakeside.example", "Dial: 5552210", "E-mail to dock@lakeside.example", "Dial: 5552220", "E-mail to billing@lakeside.example" })
                Assert.Contains(told, contacts);

            // Option gives the screen that the chosen option opens; "back" returns to the customer
            // before the next option.
            Assert.Contains("RTU-2001", Option("Units"));
            Do("back");
            Assert.Contains("I000000501", Option("Incidents"));
            Do("back");
            Assert.Contains("S000001002", Option("Service Orders"));
        }

        [Fact]
        public async Task UnitsAreFilteredOpenedAndTheirMeterReadingUploaded()
        {
            Menu("Units");
            Type("Item:", "RF");
            Assert.Contains("WIC-1001", Last());
            Assert.DoesNotContain("RTU-2001", Last());
            // The item filter is emptied first; left at RF, it would keep RTU-2001 out of the
            // list.
            Type("Item:", "");
            Type("Unit:", "2001");
            Tap("[row] RTU-2001");
            Assert.Contains("I000000501", Option("Incidents"));
            Do("back");
            Assert.Contains("[row] Drive belt", Option("Configuration"));
            Do("back", "back");
            Type("Unit:", "WIC");
            Tap("[row] WIC-1001");

            // Text that is no number leaves the reading as it was.
            Type("Last Meter Amt:", "many");
            // Unit reads the device's own FSUnits row, so this checks that the local value stayed
            // unchanged, not the host's.
            Assert.Equal(1250.5M, (await Unit("WIC-1001")).LastMeterAmt);
            Type("Last Meter Amt:", "1310.25");
            Pick("Last Meter Date:", "12/1/2026");
            Assert.Contains("Harbor Foods - Cold Storage", Tap("[button] more.png"));
            Assert.Contains("=== CustomerDetail", Last());
            Do("back");
            Assert.Contains("S000001001", Option("Service Orders"));
            Do("back");

            // The configuration as of a date before the install hides the parts, which show again
            // with the future and removed ones; a part opens its own parts and "<" goes back up.
            Option("Configuration");
            Assert.Contains("[row] Condenser fan motor", Last());
            Pick("As Of:", "1/1/2023");
            Assert.DoesNotContain("[row] Condenser fan motor", Last());
            Option("Show Future/Removed");
            Tap("[row] Condenser fan motor");
            Assert.Contains("[row] Run capacitor", Last());
            Tap("[label] <");
            Assert.Contains("[row] Door gasket", Last());
            Option("Refresh");
            Assert.Contains("[row] Door gasket", Last());
            // The refresh replaces this unit's parts only; the other unit's stay on the device.
            Assert.NotEmpty(await Local<FSConfigs>("ParentId = 10"));

            // The host takes the upload some time after the edit, so Rows asks again until the new
            // reading shows there.
            List<IDOProperties> unit = (await Rows("FSUnits", "SerNum,LastMeterAmt,LastMeterDate", "SerNum='WIC-1001'", rows => Value(rows[0], "LastMeterAmt") == "1310.25"))[0];
            Assert.StartsWith("20261201", Value(unit, "LastMeterDate"));
        }

        [Fact]
        public void PartnersAreFoundAndCalledMailedAndShownOnTheMap()
        {
            Menu("Partners");
            // Part of the partner's name typed into the search box must be enough to find the
            // partner.
            Type(null, "lop");
            Assert.DoesNotContain("John Smith", Last());
            Tap("[row] Maria Lopez");
            string told = Do($"tap {Nr("[button] phone.png")}", $"tap {Nr("[button] mail.png")}", $"tap {Nr("[button] mappin.png")}");
            Assert.Contains("Dial: 5550200", told);
            Assert.Contains("E-mail to mlopez@zenla.example", told);
            Assert.Contains("Map: Maria Lopez at 39.7392, -104.9903", told);

            // A partner without a last known location shows no map.
            Do("back");
            Type(null, "smith");
            Tap("[row] John Smith");
            // Tap gives what the tap printed, so the missing "Map:" line is checked only in that
            // output.
            Assert.DoesNotContain("Map:", Tap("[button] mappin.png"));
            Assert.Contains("=== ObjectNotes", Tap("[image] notes"));
        }

        [Fact]
        public void ItemAvailabilityIsShownByWarehouse()
        {
            Menu("Item Availability");
            Type("Item:", "FLT");
            // Each row prints its cells separated by " | ", label and value alike, and here there
            // is one row for each warehouse that holds the item.
            Assert.Contains("FLT-2020 | Description: | Air filter 20x20x2 | Whse: | MAIN - Main warehouse", Last());
            Assert.Contains("FLT-2020 | Description: | Air filter 20x20x2 | Whse: | VAN1 - Service van 1", Last());
            Assert.DoesNotContain("BLT-A42", Last());
            Pick("Whse:", "VAN1");
            Assert.DoesNotContain("MAIN - Main warehouse", Last());
            // An item that matches nothing leaves the list empty, which the screen reports as "No
            // Data Available".
            Type("Item:", "NOSUCH");
            Assert.Contains("No Data Available", Last());
        }

        [Fact]
        public async Task NotesAreAddedEditedAndDeleted()
        {
            Menu("Partners");
            Type(null, "adams");
            Tap("[row] Ken Adams");
            Tap("[image] notes");
            Tap("[toolbar] New");
            // The labelled field takes the note's title (DerDesc); the content field is filled
            // later by its place on the screen.
            Type("Note:", $"Van {unique}");

            // A note without text is not saved.
            Assert.Contains("Note may not be blank.", Do("back"));
            // Dismisses the blank-note alert, which leaves the note open for its text.
            Answer("OK");
            // The second field on the screen is the note's content (DerContent).
            Do($"type {Nrs("[field]")[1]} First text {unique}");
            Saved("back");
            string filter = $"DerDesc='Van {unique}'";
            // Waits until the host has exactly one note with this title before it is edited.
            await Rows("SLObjectNotes", "DerDesc,DerContent", filter, rows => rows.Count == 1);

            // Edited right after the add, the note is the host's and changes there.
            Tap($"[row] Van {unique}");
            Do($"type {Nrs("[field]")[1]} Second text {unique}", "back");
            var notes = await Rows("SLObjectNotes", "DerDesc,DerContent", filter, rows => rows.Any(row => Value(row, "DerContent") == $"Second text {unique}"));
            // One row shows that the edit changed the host's note and did not upload a second one.
            Assert.Single(notes);

            // Hold brings up the row's actions, and Delete is answered on the sheet that follows.
            Hold($"[row] Van {unique}", "Delete");
            await Rows("SLObjectNotes", "DerDesc", filter, rows => rows.Count == 0);
        }

        [Fact]
        public async Task DocumentsAreAttachedOpenedDeletedAndPhotosTaken()
        {
            string document = Path.Combine(Path.GetTempPath(), $"pressures-{unique}.txt"), photo = Path.ChangeExtension(document, "png");
            File.WriteAllText(document, $"Suction pressure log {unique}");
            // The bytes of the image that the camera returns as the photo.
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGOQi1oAAAGyARnBUHQ0AAAAAElFTkSuQmCC"));
            try
            {
                // Documents are tied to their record by its RowPointer, which the host filters on
                // as TableRowPointer.
                string unit = (await Unit("RTU-3001")).RowPointer;
                Menu("Units");
                Tap("[row] RTU-3001");
                Tap("[image] attach");

                // Backing out of the file picker adds nothing.
                Environment.SetEnvironmentVariable("ZENLATIX_DOCUMENT", null);
                // Only output printed after this point counts when waiting for the picker's
                // result.
                int start = app.Printed.Length;
                Tap("[toolbar] New");
                // The picker's result comes after Tap has returned, so this waits up to 50 × 100
                // ms = 5 s for the cancellation to be printed.
                for (int i = 0; i < 50 && !app.Printed.Substring(start).Contains("Activity result 105: Canceled"); i++)
                    Thread.Sleep(100);
                // A Do with no commands reprints the current screen, so Last shows the list after
                // the cancellation.
                Do();
                Assert.Contains("No Data Available", Last());
                Environment.SetEnvironmentVariable("ZENLATIX_DOCUMENT", document);
                Tap("[toolbar] New");
                string filter = $"TableRowPointer='{unit}'";
                // Text decodes DocumentObject from Base64, so the file's contents pick out this
                // test's document whatever name it was given.
                var docs = await Rows("DocumentObjectAndRefViews", "DocumentName,DocumentObject", filter, rows => rows.Any(row => Text(row) == $"Suction pressure log {unique}"));
                string name = Value(docs.Single(row => Text(row) == $"Suction pressure log {unique}"), "DocumentName");

                // Opening the document hands it to a VIEW intent, whose action the tap prints.
                Assert.Contains("act=android.intent.action.VIEW", Tap($"[row] {name}"));
                Hold($"[row] {name}", "Delete");
                await Rows("DocumentObjectAndRefViews", "DocumentName", filter, rows => rows.All(row => Value(row, "DocumentName") != name));

                Environment.SetEnvironmentVariable("ZENLATIX_PHOTO", photo);
                Do("back");
                Tap("[image] camera.png");
                // A taken photo is stored with the DocumentType Picture.
                await Rows("DocumentObjectAndRefViews", "DocumentType", filter, rows => rows.Any(row => Value(row, "DocumentType") == "Picture"));
            }
            finally
            {
                // Cleared even when an assert fails, so that a later test's picker or camera does
                // not get these files.
                Environment.SetEnvironmentVariable("ZENLATIX_DOCUMENT", null);
                Environment.SetEnvironmentVariable("ZENLATIX_PHOTO", null);
                File.Delete(document);
                File.Delete(photo);
            }
        }

        [Fact]
        public async Task CustomFormsAreListedAddedWithChildListsNotesAndDocumentsAndDeleted()
        {
            string document = Path.Combine(Path.GetTempPath(), $"permit-{unique}.txt");
            File.WriteAllText(document, $"Roof permit {unique}");
            try
            {
                Menu("Safety Checks");
                Tap("[toolbar] New");
                Type("Inspector:", $"Inspector {unique}");
                Type("Service order:", "S000001001");
                Pick("Area:", "Loading dock");
                // The switch is flipped with the toggle command rather than tapped.
                Tap("[switch]", "toggle");
                // Opening the notes of an unsaved record asks whether to save it; Saved answers
                // Yes, and the notes page opens.
                Saved($"tap {Nr("[image] notes")}");
                Assert.Contains("=== ObjectNotes", Last());
                List<IDOProperties> check = (await Rows("ue_SafetyChecks", "Inspector,SroNum,Area,Passed", $"Inspector='Inspector {unique}'", rows => rows.Count == 1))[0];
                // The picker shows Loading dock, but the host stores the area's code; the switch
                // that was turned on is stored as "1".
                Assert.Equal(("S000001001", "DOCK", "1"), (Value(check, "SroNum"), Value(check, "Area"), Value(check, "Passed")));

                Do("back");
                Assert.Contains("S000001001", Option("Service Orders"));
                Do("back");

                // The documents of a custom record stay on the device over a sync.
                Environment.SetEnvironmentVariable("ZENLATIX_DOCUMENT", document);
                Tap("[image] attach");
                Tap("[toolbar] New");
                // Custom records hold their IDO properties in generic local columns, so Column
                // looks up which one holds Inspector.
                string record = (await Local<LocalCustomRecords>($"{await Column("Inspector")}='Inspector {unique}'"))[0].RowPointer;
                await Rows("DocumentObjectAndRefViews", "DocumentName", $"TableRowPointer='{record}'", rows => rows.Count == 1);
                app.Home();
                // The home page's Options sheet starts a sync with its first choice, and Synced
                // waits for that sync to end.
                Synced($"tap {Nr("[toolbar] Options")}", "answer 1");
                Assert.Single(await Local<DocumentObjectAndRefViews>($"TableRowPointer='{record}'"));

                Menu("Safety Checks");
                // Row finds the first row that holds the text anywhere, since the inspector's name
                // need not begin the row.
                Hold(Row($"Inspector {unique}"), "Delete");
                await Rows("ue_SafetyChecks", "Inspector", $"Inspector='Inspector {unique}'", rows => rows.Count == 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZENLATIX_DOCUMENT", null);
                File.Delete(document);
            }
        }

        [Fact]
        public void AdvancedLookupFillsAFieldAndClearEmptiesPickers()
        {
            Menu("Units");
            // The field's number comes from its label; holding the field brings up its actions,
            // Lookup among them.
            Hold(app.Item("[field]", "Unit:"), "Lookup");
            Assert.Contains("=== LookUp", Last());
            Type(null, "3001");
            Assert.DoesNotContain("WIC-1001", Last());
            // In the lookup, the row for the Unit: field carries the chosen value back into that
            // field.
            Tap("[row] Unit:");
            Assert.Contains("[field] RTU-3001", Last());
            Assert.DoesNotContain("[row] RTU-2001", Last());

            Menu("Safety Checks");
            Tap("[toolbar] New");
            Hold(app.Item("[picker]", "Area:"), "Lookup");
            Type(null, "plant");
            Do($"tap {Row("Plant room")}");
            Assert.Contains("[picker] Plant room", Last());
            Hold(app.Item("[picker]", "Area:"), "Clear");
            // A cleared picker prints its kind with nothing after it, so the line ends right after
            // "[picker]".
            Assert.Matches(@"(?m)Area:\s*\n\s*\d+\. \[picker\]$", Last());
            Pick("Date:", "12/2/2026");
            Hold(app.Item("[picker]", "Date:"), "Clear");
            // A cleared date picker prints underscores in place of a date.
            Assert.Contains("[picker] __________", Last());
            Do("back");
            // No declines the save prompt, so the new safety check is not kept.
            Answer("No");
        }

        [Fact]
        public async Task SyncConflictsAreListedAndResolved()
        {
            // The meter reading changed on the host and here: the host's value, then this one.
            foreach (bool host in new[] { true, false })
            {
                // Each pass uses its own values, so the second pass cannot pass on values left
                // over from the first.
                string hostValue = host ? "7100" : "7300", localValue = host ? "7200" : "7400";
                // A check that is always true returns the first read; _ItemId is what the host
                // needs to update the row.
                string itemId = Value((await Rows("FSUnits", "SerNum", "SerNum='RTU-2001'", rows => true))[0], "_ItemId");
                // An update ("2") sent straight to the host plays another user's change, made
                // before the device's own edit uploads.
                Assert.True((await new RestService().SaveAsync(Upload("2", itemId, ("LastMeterAmt", hostValue)), "FSUnits", "2")).MessageCode < 300);
                Menu("Units");
                Tap("[row] RTU-2001");
                Type("Last Meter Amt:", localValue);
                Do("back");
                string unit = (await Unit("RTU-2001")).RowPointer;
                // More than one conflict row for the unit shows that the upload met the host's
                // change.
                await Uploaded(unit, rows => rows.Count > 1);
                Menu("Synchronization Conflicts");
                Tap("[row] Unit | RTU-2001");
                Assert.Contains($"LastMeterAmt | Host Value: | {hostValue} | Local Value: | {localValue}", Last());
                Hold("[row] Field Name:", host ? "Use Host Value" : "Use Local Value");
                // Resolving the conflict removes the unit's conflict rows once the following
                // upload ends.
                await Uploaded(unit, rows => rows.Count == 0);
                if (host)
                    Assert.Equal(decimal.Parse(hostValue), (await Unit("RTU-2001")).LastMeterAmt);
                else
                    await Rows("FSUnits", "LastMeterAmt", "SerNum='RTU-2001'", rows => Value(rows[0], "LastMeterAmt") == localValue);
            }

            // A record deleted on the host and changed here: an error to correct or revert.
            Menu("Safety Checks");
            Tap("[toolbar] New");
            Type("Inspector:", $"Gone {unique}");
            Type("Notes:", "As made");
            Saved("back");
            string gone = Value((await Rows("ue_SafetyChecks", "Inspector", $"Inspector='Gone {unique}'", rows => rows.Count == 1))[0], "_ItemId");
            // A delete ("4") sent straight to the host removes the record before the device's
            // change to it is uploaded.
            Assert.Equal(202, (await new RestService().DeleteAsync(JsonConvert.SerializeObject(new[] { new DataUpload { Action = "4", ItemId = gone, Properties = new IDOProperties[0] } }), "ue_SafetyChecks")).MessageCode);
            Do($"tap {Row($"Gone {unique}")}");
            Type("Notes:", "Changed here");
            Do("back");
            string record = (await Local<LocalCustomRecords>($"{await Column("Inspector")}='Gone {unique}'"))[0].RowPointer;
            // The upload of the change to the deleted record leaves at least one conflict row for
            // it.
            await Uploaded(record, rows => rows.Count > 0);
            Menu("Synchronization Conflicts");

            // Clearing the warnings leaves the errors.
            Option("Clear all warnings");
            Tap("[row] Safety Check");
            // Correct Local opens the record as it stands on the device, showing the local change.
            Hold("[row] Safety Check", "Correct Local");
            Assert.Contains("[field] Changed here", Last());
            Do("back");
            Hold("[row] Safety Check", "Revert Local");
            Assert.Contains("No Data Available", Last());

            // The change had no field to take back: the record goes, as on the host.
            Assert.Empty(await Local<LocalCustomRecords>($"RowPointer='{record}'"));
        }

        [Fact]
        public async Task LocationFixesAreLoggedAndChangedWorkIsNotified()
        {
            // The number of digits in unique makes the last digit of the latitude: with unique
            // "a1b2c3d4", for example, four digits give 47.64.
            string latitude = "47.6" + unique.Count(char.IsDigit);
            Environment.SetEnvironmentVariable("ZENLATIX_LOCATION", $"{latitude},-122.33");
            try
            {
                // Runs on the main thread, as the device's location code would.
                Device.BeginInvokeOnMainThread(() => DependencyService.Get<IIntent>().MainPartnerChanged());
                // Waits up to 5 s for the prompt to save the logged location.
                for (int i = 0; i < 50 && !Last().Contains("Do you want to save?"); i++)
                    Thread.Sleep(100);
                // No commands: Saved only answers Yes to the prompt already on the screen.
                Saved();
                await Rows("FSPartnerLocs", "PartnerId,Latitude", $"Latitude={latitude}", rows => rows.Any(row => Value(row, "PartnerId") == "P100"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZENLATIX_LOCATION", null);
                // A fix comes each minute; the device stops them, as when the app is paused, so that no later test is asked to save one.
                ZenlaTix.Droid.MainActivity.locMgr.RemoveUpdates((ZenlaTix.Droid.MainActivity)ZenlaTix.Droid.MainActivity.gContext);
            }

            // An insert ("1") has no item id yet; SchedDate is tomorrow at nine in the host's date
            // format.
            string appointment = Upload("1", null, ("PartnerId", "P100"), ("Description", $"Freezer alarm {unique}"), ("Hrs", "1"), ("RefType", "S"), ("RefNum", "S000001001"),
                ("SchedDate", DateTime.Today.AddDays(1).ToString("yyyyMMdd 09:00:00.000")), ("ApptStat", "SCHED"), ("Complete", "0"));
            Assert.True((await new RestService().SaveAsync(appointment, "FSSchedules", "1")).MessageCode < 300);
            // The first sync after the host gains the appointment reports new work with
            // notification 1000.
            Assert.Contains("Notification 1000 (Mobile): New work tasks are available.", Synced($"tap {Nr("[toolbar] Options")}", "answer 1"));
            // The second sync finds no new work, so nothing is notified.
            Assert.DoesNotContain("Notification", Synced($"tap {Nr("[toolbar] Options")}", "answer 1"));
        }

        public void Dispose()
        {
            // Runs after each test, even a failed one, so the next test starts on the home page.
            app.Home();
        }

        /// <summary>
        /// Keeps the last output in shown as well as returning it.
        /// </summary>
        private string Do(params string[] commands)
        {
            shown = app.Do(commands);
            return shown;
        }

        /// <summary>
        /// The menu is opened from the home page, so each entry is found from the same starting
        /// point.
        /// </summary>
        private void Menu(string entry)
        {
            app.Home();
            Do("menu");
            Tap("[row] " + entry);
        }

        /// <summary>
        /// The command can be other than tap, such as "toggle" for a switch.
        /// </summary>
        private string Tap(string line, string command = "tap")
        {
            return Do($"{command} {Nr(line)}");
        }

        /// <summary>
        /// Types the text into the field after the label (the first field without one).
        /// </summary>
        private string Type(string label, string text)
        {
            // A null label means the first field on the screen, found without a label.
            return Do($"type {(label == null ? Nr("[field]") : app.Item("[field]", label))} {text}");
        }

        private string Pick(string label, string item)
        {
            return Do($"pick {app.Item("[picker]", label)} {item}");
        }

        private string Answer(string choice)
        {
            // The choice is found by its text on the alert or sheet shown last and answered by its
            // number.
            return Do($"answer {Nr(choice)}");
        }

        private string Hold(string line, string choice)
        {
            return Hold(Nr(line), choice);
        }

        private string Hold(int item, string choice)
        {
            // Hold brings up the item's actions, and Answer then picks one of them by its text.
            Do($"hold {item}");
            return Answer(choice);
        }

        /// <summary>
        /// Chooses the option of the page's Options action sheet; gives what then shows.
        /// </summary>
        private string Option(string option)
        {
            // Options is the toolbar item that opens the page's action sheet.
            Tap("[toolbar] Options");
            return Answer(option);
        }

        /// <summary>
        /// Types the commands and answers Yes when the save is asked for (Prompt On Add).
        /// </summary>
        private void Saved(params string[] commands)
        {
            Do(commands);
            // Only an alert asking to save is answered; with no prompt, as when Prompt On Add is
            // off, the commands' output stands alone.
            if (Last().StartsWith("=== Alert") && Last().Contains("Do you want to save?"))
                Answer("Yes");
        }

        /// <summary>
        /// Waits for the end of the upload after which the record's conflicts pass the check, and
        /// closes its "check conflicts" alert.
        /// </summary>
        private async Task Uploaded(string record, Func<List<LOCAL_Conflicts>, bool> check)
        {
            // Waits until the record's LOCAL_Conflicts rows, found by RefRowPointer, pass the
            // check.
            await Local($"RefRowPointer='{record}'", check);
            // The conflict rows can appear before the upload's sync has ended, so the sync is
            // waited for before the screen is read.
            app.WaitForSync();
            // A failed upload leaves an alert that would otherwise cover the next command's
            // screen.
            if (Last().Contains("Upload Failed Check Conflicts"))
                Answer("OK");
        }

        /// <summary>
        /// Types the commands, waits for the sync that they start and gives all that the screen
        /// printed meanwhile.
        /// </summary>
        private string Synced(params string[] commands)
        {
            // Unlike AppSession.Synced(string[]), this keeps everything printed after this point,
            // notifications printed between commands included.
            int start = app.Printed.Length;
            app.Synced(() => Do(commands));
            return app.Printed.Substring(start);
        }

        /// <summary>
        /// The screen shown last.
        /// </summary>
        private string Last()
        {
            string printed = app.Printed;
            // A screen's output begins with "=== " and its name, so the text from the last such
            // header is the current screen.
            return printed.Substring(printed.LastIndexOf("=== ", StringComparison.Ordinal));
        }

        private int Nr(string line)
        {
            return app.Item(line);
        }

        /// <summary>
        /// The number of the first row shown last that holds the text.
        /// </summary>
        private int Row(string holding)
        {
            // The first row shown last that holds the text anywhere after its "[row]" tag.
            Match match = Regex.Match(Last(), @"(?m)^\s*(\d+)\. \[row\].*" + Regex.Escape(holding));
            Assert.True(match.Success, $"no row with {holding} on\n{Last()}");
            return int.Parse(match.Groups[1].Value);
        }

        private int[] Nrs(string line)
        {
            // The numbers come in screen order, which is what tests index into, as Nrs(...)[1] for
            // the second match.
            int[] found = Regex.Matches(Last(), @"(?m)^\s*(\d+)\. " + Regex.Escape(line)).Select(match => int.Parse(match.Groups[1].Value)).ToArray();
            Assert.True(found.Length > 0, $"no \"{line}\" on\n{Last()}");
            return found;
        }

        /// <summary>
        /// The column of LocalCustomRecords that holds the property of the safety checks.
        /// </summary>
        private static async Task<string> Column(string property)
        {
            // SLMobileDeviceFields maps each ue_SafetyChecks property to the LocalCustomRecords
            // column that holds it.
            return (await Local<SLMobileDeviceFields>($"IDO='ue_SafetyChecks' AND Property='{property}'"))[0].LocalProperty;
        }

        private static async Task<FSUnits> Unit(string serNum)
        {
            // Indexing [0] throws when the device holds no unit with this serial number.
            return (await Local<FSUnits>($"SerNum='{serNum}'"))[0];
        }

        /// <summary>
        /// The device's rows of the table that the SQL condition selects, once they pass the check.
        /// </summary>
        private static async Task<List<T>> Local<T>(string where, Func<List<T>, bool> check = null) where T : new()
        {
            // Reads up to 101 times, 200 ms apart (about 20 s); after the last read the rows are
            // returned even when the check fails, so the caller's assert shows what was there.
            for (int i = 0; ; i++)
            {
                List<T> rows = await DataHelper.connectionAsync.QueryAsync<T>($"SELECT * FROM {typeof(T).Name} WHERE {where}");
                // Without a check, the first read is returned.
                if (check == null || check(rows) || i == 100)
                    return rows;
                await Task.Delay(200);
            }
        }

        private static string Text(List<IDOProperties> document)
        {
            // A document with no DocumentObject gives an empty text.
            return Encoding.UTF8.GetString(Convert.FromBase64String(Value(document, "DocumentObject") ?? ""));
        }

    }
}
