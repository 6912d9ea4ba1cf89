/*
 * Drives the app's screens through the shared session with text commands, then checks through the
 * back office's REST reads that each appointment, incident, reason, service order, line and
 * operation added, edited or deleted there has arrived. Each test marks its records with an
 * eight-character tag, so tests that run against the same back office find only their own rows. Do
 * sends commands and keeps what they printed in shown. At and After read item numbers from the
 * last screen in shown, so each command is built only after the one before it has run. Host waits
 * for the app's sync, polls the back office until its condition holds, then prints the screen
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZenlaTix.REST;
using static ZenlaTix.Tests.BackOffice;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// Appointments, incidents and their reasons, service orders with their lines, operations and
    /// reasons, worked on the screen; each change reaches the back office.
    /// </summary>
    [Collection("App")]
    public class OrdersTests
    {
        /// <summary>
        /// The session is shared by every class in the "App" collection, so xUnit runs these tests
        /// one after another on the same signed-in app.
        /// </summary>
        private readonly AppSession app;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own eight hex digits
        /// from a new GUID to put in descriptions and notes.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Holds the text printed by the last command or group of commands. Last cuts the final
        /// screen out of it.
        /// </summary>
        private string shown = "";

        /// <summary>
        /// Runs before every test. It signs in and prints the home page, whatever screen the
        /// previous test left.
        /// </summary>
        public OrdersTests(AppSession app)
        {
            this.app = app;
            app.SignIn();
            shown = app.Home();
        }

        [Fact]
        public void AppointmentIsAddedEditedCompletedAndDeleted()
        {
            Open("Appointments");
            // Type SRO is picked in its own Do, because the next group starts by looking for a
            // picker under an SRO label.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("Type:", "picker")} SRO");
            Do(() => $"pick {After("SRO", "picker")} S000001001", () => $"type {After("Description:", "field")} Appt {tag}",
                () => $"type {After("Hours:", "field")} 2.5", () => $"pick {After("Status:", "picker")} ENRT", () => $"type {After("Notes:", "field")} Bring fan motor");
            // Leaving the new appointment saves it, and the save starts its upload.
            SaveAndBack();
            // Exactly one host row must carry the typed hours, read back as "2.5", and the picked
            // status.
            Host("FSSchedules", $"Description='Appt {tag}'", rows => rows.Count == 1 && Value(rows[0], "Hrs") == "2.5" && Value(rows[0], "ApptStat") == "ENRT");

            shown = app.Home();
            Open("Appointments");
            // The trailing space in the pattern keeps the tag from matching inside a longer
            // description.
            Do(() => $"tap {At($@"\[row\] Appt {tag} ")}");
            // The second button after the SRO label (skip 1) opens the customer. The first opens
            // the service order. Each page is left with back before the next tap.
            Assert.Contains("Harbor Foods - Cold Storage", Do(() => $"tap {After("SRO", "button", 1)}"));
            // shown still holds everything that tap printed, so the customer page's header must
            // appear in it.
            Assert.Contains("=== CustomerDetail", shown);
            Assert.Contains("=== ServiceOrderDetail", Do(() => "back", () => $"tap {After("SRO", "button")}"));
            Assert.Contains("Map: Harbor Foods - Cold Storage", Do(() => "back", () => $"tap {At(@"\[button\] mappin.png")}"));
            Assert.Contains("Dial: 5551101", Do(() => $"tap {At(@"\[button\] phone.png")}"));
            // Picks another partner and turns the completion switch on. Leaving with back saves
            // both changes.
            Do(() => $"pick {After("Partner:", "picker")} P200", () => $"toggle {At(@"\[switch\] off")}", () => "back");
            Host("FSSchedules", $"Description='Appt {tag}'", rows => Value(rows[0], "PartnerId") == "P200" && Value(rows[0], "Complete") == "1");

            // My current only: the partner's own appointments; the switch off shows all.
            if (Last().Contains("[switch] off"))
                Do(() => $"toggle {At(@"\[switch\] off")}");
            // The appointment now belongs to partner P200 and is complete, so the filtered list
            // leaves it out.
            Assert.DoesNotContain($"Appt {tag}", Last());
            // Turns the filter off so the row is listed again. Holding the row opens its menu,
            // which offers Delete.
            Do(() => $"toggle {At(@"\[switch\] on")}", () => $"hold {At($@"\[row\] Appt {tag} ")}", () => $"answer {At("Delete")}");
            // The delete reaches the host, so no row with the description is left.
            Host("FSSchedules", $"Description='Appt {tag}'", rows => rows.Count == 0);
            shown = app.Home();
        }

        [Fact]
        public void IncidentIsAddedEditedAndDeleted()
        {
            // Picking CLOSED on a record that has never been saved brings up an alert instead of
            // setting the status.
            Open("Incidents");
            // A new incident can't be closed.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("Status:", "picker")} CLOSED");
            // Do keeps the output of both commands in shown, so the alert printed after the pick
            // can be found there.
            Assert.Contains("=== Alert ===\nNo data exists.", shown);
            // The second field after the Customer label takes the ship-to number, 1, and the first
            // field takes the customer number.
            Do(() => $"answer {At("OK")}", () => $"type {After("Description:", "field")} Inc {tag}", () => $"type {At(@"\[field\] Unit:")} WIC-1001",
                () => $"type {After("Customer", "field")} C000100", () => $"type {After("Customer", "field", 1)} 1", () => $"pick {After("Status:", "picker")} WAIT");
            SaveAndBack();
            // The host numbers the incident, so the wait lasts until IncNum starts with "I". [0]
            // is the single row.
            var incident = Host("FSIncidents", $"Description='Inc {tag}'", rows => rows.Count == 1 && Value(rows[0], "IncNum").StartsWith("I"))[0];
            // The ship-to name comes from the customer and ship-to number. CloseDate stays null
            // because the incident was never closed.
            Assert.Equal(("WIC-1001", "WAIT", "Harbor Foods - Cold Storage", null), (Value(incident, "SerNum"), Value(incident, "StatCode"), Value(incident, "ShpToName"), Value(incident, "CloseDate")));

            shown = app.Home();
            Open("Incidents");
            // The pattern also holds the host's incident number, so only this incident's row can
            // match.
            Do(() => $"tap {At($@"\[row\] Inc {tag} .*\| {Value(incident, "IncNum")} ")}");
            Assert.Contains("=== UnitDetail", Do(() => $"tap {After("Unit", "button")}"));
            Assert.Contains("=== CustomerDetail", Do(() => "back", () => $"tap {After("Customer", "button")}"));
            Assert.Contains("Map: Harbor Foods - Cold Storage", Do(() => "back", () => $"tap {At(@"\[button\] mappin.png")}"));
            Assert.Contains("Dial: 5551101", Do(() => $"tap {At(@"\[button\] phone.png")}"));
            Assert.Contains("E-mail to coldstorage@harborfoods.example", Do(() => $"tap {At(@"\[button\] mail.png")}"));
            // Leaving the page after the pick saves the new priority.
            Do(() => $"pick {After("Priority Code:", "picker")} P1", () => "back");
            Host("FSIncidents", $"Description='Inc {tag}'", rows => Value(rows[0], "PriorCode") == "P1");

            // Holding the row and answering Delete removes the incident from the device and from
            // the host.
            Do(() => $"hold {At($@"\[row\] Inc {tag} ")}", () => $"answer {At("Delete")}");
            Host("FSIncidents", $"Description='Inc {tag}'", rows => rows.Count == 0);
            shown = app.Home();
        }

        [Fact]
        public void IncidentReasonIsAddedEditedAndDeleted()
        {
            Open("Incidents");
            // The new incident is described and Options is opened before it has been saved.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"type {After("Description:", "field")} Reasons {tag}", () => $"tap {At(@"\[toolbar\] Options")}");
            Do(() => $"answer {At("Reason/Resolutions")}");
            // Leaving an unsaved record asks whether to save it. Answering Yes stores the incident
            // before its reasons list opens.
            if (Last().Contains("Do you want to save?"))
                Do(() => $"answer {At("Yes")}");
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("General:", "picker")} Electrical failure");
            // The specific reasons are those of the general reason.
            Assert.Contains("has no item Worn belt", Do(() => $"pick {After("Specific:", "picker")} Worn belt"));
            // The first field on the reason form takes its notes, which Host later filters on.
            Do(() => $"pick {After("Specific:", "picker")} Failed capacitor", () => $"type {At(@"\[field\]")} Reason {tag}");
            SaveAndBack();
            // The reason is found by its notes. The wait lasts until the reason carries an
            // incident number.
            var reason = Host("FSIncReasons", $"ReasonNotes='Reason {tag}'", rows => rows.Count == 1 && Value(rows[0], "IncNum").StartsWith("I"))[0];
            // The reason carries the number that the host gave the incident it was added under.
            Assert.Equal(Value(Host("FSIncidents", $"Description='Reasons {tag}'", rows => rows.Count == 1)[0], "IncNum"), Value(reason, "IncNum"));

            // The row is labelled with the general reason's code. The two pickers after the
            // Resolution label take the general resolution, then the specific one.
            Do(() => $"tap {At(@"\[row\] General Reason: \| ELEC")}", () => $"pick {After("Resolution", "picker")} Replaced part", () => $"pick {After("Resolution", "picker", 1)} Replaced capacitor", () => "back");
            // The specific resolution arrives on the host as the code CAP.
            Host("FSIncReasons", $"ReasonNotes='Reason {tag}'", rows => Value(rows[0], "ResolutionSpec") == "CAP");

            Do(() => $"hold {At(@"\[row\] General Reason: \| ELEC")}", () => $"answer {At("Delete")}");
            Host("FSIncReasons", $"ReasonNotes='Reason {tag}'", rows => rows.Count == 0);
            shown = app.Home();
        }

        [Fact]
        public void ServiceOrderIsAddedEditedAndDeleted()
        {
            // As with incidents, picking the Closed status on an unsaved order raises the alert.
            Open("Service Orders");
            // A new order can't be closed.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("Status:", "picker")} Closed");
            Assert.Contains("=== Alert ===\nNo data exists.", shown);
            // Ship-to number 0 is typed into the second field after the Customer label.
            Do(() => $"answer {At("OK")}", () => $"type {After("Description:", "field")} SRO {tag}", () => $"type {After("Customer", "field")} C000200",
                () => $"type {After("Customer", "field", 1)} 0", () => $"pick {After("Working Status:", "picker")} WAIT");
            SaveAndBack();
            // The ?. and == true let the check return false instead of throwing while SroNum is
            // still null before the host numbers the order.
            var order = Host("FSSROs", $"Description='SRO {tag}'", rows => rows.Count == 1 && Value(rows[0], "SroNum")?.StartsWith("S") == true)[0];
            // The host fills the ship-to name from customer C000200 and ship-to 0.
            Assert.Equal(("WAIT", "Lakeside Clinic"), (Value(order, "StatCode"), Value(order, "ShpToName")));

            shown = app.Home();
            Open("Service Orders");
            // The order is opened by its tag and number. Then its partner, ship-to number and
            // contact are changed, and back saves them.
            Do(() => $"tap {At($@"\[row\] SRO {tag} .*\| {Value(order, "SroNum")} ")}", () => $"pick {After("Partner:", "picker")} P300",
                () => $"type {After("Customer", "field", 1)} 1", () => $"type {After("Contact:", "field")} Sam {tag}", () => "back");
            // The contact is the last field changed, so the wait lasts until it arrives. The row
            // is then read again.
            order = Host("FSSROs", $"Description='SRO {tag}'", rows => Value(rows[0], "Contact") == $"Sam {tag}")[0];
            // ShpToName follows CustSeq: changing ship-to from 0 to 1 changed the name the host
            // reports.
            Assert.Equal(("P300", "1", "Lakeside Clinic North"), (Value(order, "PartnerId"), Value(order, "CustSeq"), Value(order, "ShpToName")));
            // Uploaded, the order is no longer marked as changed, so the host's next changes come down.
            using (var local = new DatabaseIntegration<FSSROs>(new Dictionary<string, string> { { "SroNum", $"'{Value(order, "SroNum")}'" } }))
                Assert.False(local.AllRecords.Single().IsUpdated);

            // My current only: the orders of the partner; the switch off shows all.
            if (Last().Contains("[switch] off"))
                Do(() => $"toggle {At(@"\[switch\] off")}");
            // With the filter on, the order, now with partner P300, is not listed.
            Assert.DoesNotContain($"SRO {tag}", Last());
            Do(() => $"toggle {At(@"\[switch\] on")}", () => $"hold {At($@"\[row\] SRO {tag} ")}", () => $"answer {At("Delete")}");
            // The delete reaches the host, so no row with the description remains.
            Host("FSSROs", $"Description='SRO {tag}'", rows => rows.Count == 0);
            shown = app.Home();
        }

        [Fact]
        public void LinesOperationsAndReasonsOfANewOrderGetItsNumber()
        {
            // NewOrder leaves the order saved and its Lines list open.
            NewOrder($"Lines {tag}");
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"type {At(@"\[field\] Item:")} FLT-2020", () => $"type {After("Quantity:", "field")} 3", () => $"pick {After("Inspection Type:", "picker")} PM-RTU");
            SaveAndBack();
            // A line number can't be entered twice.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"type {After("Line:", "field")} 1", () => "back");
            Assert.Contains("Line has already been entered (for SRO).", shown);
            // After the alert, the line gets number 2 and only a unit.
            Do(() => $"answer {At("OK")}", () => $"type {After("Line:", "field")} 2", () => $"type {At(@"\[field\] Unit:")} RTU-2001");
            SaveAndBack();
            // The order's host number is read so that its lines, operations and reasons can be
            // filtered on it.
            string sroNum = Value(Host("FSSROs", $"Description='Lines {tag}'", rows => rows.Count == 1)[0], "SroNum");
            // The wait lasts until both lines have arrived.
            var lines = Host("FSSROLines", $"SroNum='{sroNum}'", rows => rows.Count == 2);
            // Each line becomes "line|item|qty|inspection" and the strings are sorted. The second
            // line, given only unit RTU-2001, is stored with item HV-UNIT-300, quantity 1 and an
            // empty inspection type.
            Assert.Equal(new[] { "1|FLT-2020|3|PM-RTU", "2|HV-UNIT-300|1|" }, lines.Select(l => $"{Value(l, "SroLine")}|{Value(l, "Item")}|{Value(l, "QtyConv")}|{Value(l, "InspectType")}").OrderBy(l => l));

            // An operation added from the order is put on one of its lines.
            Do(() => "back", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Operations")}");
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("Line:", "picker")} 2", () => $"pick {After("Operation Code:", "picker")} DIAG", () => $"type {After("Description:", "field")} Oper {tag}");
            SaveAndBack();
            // The saved operation is listed with number 10. Opening it and its Options leads to
            // its reasons.
            Do(() => $"tap {At($@"\[row\] Operation: \| 10 .*Oper {tag}")}", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Reason/Resolutions")}");
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("General:", "picker")} Mechanical failure", () => $"pick {After("Specific:", "picker")} Fan motor seized", () => $"type {At(@"\[field\]")} Seized {tag}");
            SaveAndBack();
            Assert.Equal("2|10", Host("FSSROReasons", $"ReasonNotes='Seized {tag}'", rows => rows.Count == 1).Select(r => $"{Value(r, "SroLine")}|{Value(r, "SroOper")}").Single());
            // The row already exists, so the condition accepts the first read.
            Assert.Equal(sroNum, Value(Host("FSSROReasons", $"ReasonNotes='Seized {tag}'", rows => true)[0], "SroNum"));

            // Back on the operation: its description edited, then the reason and the first line deleted.
            Do(() => "back", () => $"type {After("Description:", "field")} Oper {tag} done", () => "back");
            // Single also checks that the order has only one operation.
            Host("FSSROOpers", $"SroNum='{sroNum}'", rows => Value(rows.Single(), "Description") == $"Oper {tag} done");
            Do(() => $"tap {At($@"\[row\] Operation: \| 10 ")}", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Reason/Resolutions")}");
            // Holding the reason row and answering Delete removes it.
            Do(() => $"hold {At(@"\[row\] General Reason: \| MECH")}", () => $"answer {At("Delete")}");
            Host("FSSROReasons", $"ReasonNotes='Seized {tag}'", rows => rows.Count == 0);
            Do(() => "back", () => "back", () => "back", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Lines")}", () => $"hold {At(@"\[row\] Line: \| 1 ")}", () => $"answer {At("Delete")}");
            // The wait lasts until only one line is left on the host.
            Host("FSSROLines", $"SroNum='{sroNum}'", rows => rows.Count == 1);
            shown = app.Home();
        }

        [Fact]
        public void ChangesMadeOfflineUploadOnTheNextSyncAndADeleteNeedsTheNetwork()
        {
            NewOrder($"Kept {tag}");
            // The first order is uploaded and numbered before the network goes, so the refused
            // delete concerns a record the host already holds.
            Host("FSSROs", $"Description='Kept {tag}'", rows => rows.Count == 1);
            shown = app.Home();
            // The real server address is kept, and the finally block restores it even when an
            // assertion fails, so later tests reach the back office.
            string server = Shared.LocalSettings.gServer;
            try
            {
                // Offline: nothing listens at the port.
                Shared.LocalSettings.gServer = "127.0.0.1:9";
                // The time of the last online check is set to its lowest value both here and in
                // the finally block, so no earlier check's time carries over into this offline
                // part.
                Shared.lastOnlineCheck = DateTime.MinValue;
                Open("Service Orders");
                Do(() => $"hold {At($@"\[row\] Kept {tag} ")}", () => $"answer {At("Delete")}");
                // A delete needs the network. Offline it is refused with this alert, and the order
                // stays on the device.
                Assert.Contains("Delete Failed: Your mobile device has no communications capability.", shown);
                // An edit made offline is saved locally and waits for the next sync.
                Do(() => $"answer {At("OK")}", () => $"tap {At($@"\[row\] Kept {tag} ")}", () => $"pick {After("Working Status:", "picker")} WAIT", () => "back");
                shown = app.Home();
                NewOrder($"Offline {tag}");
                Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"type {At(@"\[field\] Item:")} BLT-A42");
                SaveAndBack();
                // An order made offline has no host number yet, so its group shows TBD.
                Assert.Contains("[group] SRO: | TBD", shown);
                // A charge on its work order, which stays open while the network returns.
                Do(() => "back", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Operations")}", () => $"tap {At(@"\[toolbar\] New")}", () => $"pick {After("Operation Code:", "picker")} DIAG");
                SaveAndBack();
                // From the order, the screen behind the signature image is opened. Its Options
                // lead to Miscellaneous, where New adds the charge.
                Do(() => "back", () => $"tap {At(@"\[image\] signature.png")}", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Miscellaneous")}", () => $"tap {At(@"\[toolbar\] New")}");
                SaveAndBack();
                Do(() => "back");
            }
            finally
            {
                // Restores the server, so the sync that follows reaches the back office.
                Shared.LocalSettings.gServer = server;
                Shared.lastOnlineCheck = DateTime.MinValue;
            }

            // The sync numbers the order, and its work order lists the charge under the number.
            app.Synced(() => SignInAndSyncTests.Network(Xamarin.Essentials.NetworkAccess.Internet));
            // more.png lists the work order's charges. The list is printed again, up to 50 times
            // at 100 ms apart, until the charge appears.
            Do(() => $"tap {At(@"\[button\] more.png")}");
            for (int i = 0; i < 50 && !shown.Contains("Travel charge"); i++)
            {
                Thread.Sleep(100);
                shown = app.Do();
            }
            // The sync replaced TBD with the host's number on the screen that stayed open.
            Assert.DoesNotContain("TBD", shown);
            Assert.Contains("Travel charge", shown);

            shown = app.Home();
            // An explicit sync from Options. Its answer is chosen by its text.
            Do(() => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Synchronization")}");
            app.WaitForSync();
            // The offline status edit of the first order has reached the host.
            Assert.Equal("WAIT", Value(Host("FSSROs", $"Description='Kept {tag}'", rows => rows.Count == 1 && Value(rows[0], "StatCode") == "WAIT")[0], "StatCode"));
            string sroNum = Value(Host("FSSROs", $"Description='Offline {tag}'", rows => rows.Count == 1)[0], "SroNum");
            Assert.StartsWith("S", sroNum);
            // The line added offline sits on the host under the order's new number.
            Assert.Equal("BLT-A42", Value(Host("FSSROLines", $"SroNum='{sroNum}'", rows => rows.Count == 1)[0], "Item"));
            // Exactly one local line with that item now carries the host's order number.
            using (var lines = new DatabaseIntegration<FSSROLines>(new Dictionary<string, string> { { "Item", "'BLT-A42'" }, { "SroNum", $"'{sroNum}'" } }))
                Assert.Single(lines.AllRecords);
            shown = app.Home();
        }

        /// <summary>
        /// A new service order for a customer, saved, and its lines opened.
        /// </summary>
        private void NewOrder(string description)
        {
            Open("Service Orders");
            // Customer C000100 with ship-to 1. Options then opens the Lines list.
            Do(() => $"tap {At(@"\[toolbar\] New")}", () => $"type {After("Description:", "field")} {description}", () => $"type {After("Customer", "field")} C000100",
                () => $"type {After("Customer", "field", 1)} 1", () => $"tap {At(@"\[toolbar\] Options")}", () => $"answer {At("Lines")}");
            // The order is still unsaved, so opening Lines asks to save it first.
            if (Last().Contains("Do you want to save?"))
                Do(() => $"answer {At("Yes")}");
        }

        private void Open(string list)
        {
            // On the home page, each list's label is followed by a button showing its count.
            // Tapping that button opens the list.
            Do(() => $"tap {After(list, "button")}");
        }

        /// <summary>
        /// Types the commands one after the other, each made from the screen that the one before
        /// left; gives what they printed.
        /// </summary>
        private string Do(params Func<string>[] commands)
        {
            string printed = "";
            // Each command's function runs only after the previous output is in shown, so any At
            // or After inside it reads the screen that command left.
            foreach (Func<string> command in commands)
                printed += shown = app.Do(command());
            // shown ends up holding the output of every command. Assertions can then find an alert
            // printed midway, and Last still finds the final screen.
            return shown = printed;
        }

        /// <summary>
        /// Back from a new or changed record, saving it when asked.
        /// </summary>
        private void SaveAndBack()
        {
            Do(() => "back");
            // The question only comes up when something is unsaved. If it doesn't appear, back
            // alone is enough.
            if (Last().Contains("Do you want to save?"))
                Do(() => $"answer {At("Yes")}");
        }

        private string Last()
        {
            // Each screen starts with a "=== " header. Example: for "=== List ===\n...=== Alert
            // ===\nNo data exists.", Last returns "=== Alert ===\nNo data exists.". With no
            // header, the whole text is returned.
            return shown.Substring(Math.Max(0, shown.LastIndexOf("=== ", StringComparison.Ordinal)));
        }

        /// <summary>
        /// The number of the item on the last screen whose line matches the pattern.
        /// </summary>
        private int At(string pattern)
        {
            string last = Last();
            // (?m) lets ^ match at every line, and pattern is a regex, so callers escape brackets.
            // Example: "  12. [toolbar] New" with @"\[toolbar\] New" gives 12.
            Match match = Regex.Match(last, @"(?m)^\s*(\d+)\. " + pattern);
            // A failing match reports the pattern and the screen it searched.
            Assert.True(match.Success, $"no {pattern} on\n{last}");
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// The number of the item of this kind that follows the label (skip passes over others).
        /// </summary>
        private int After(string label, string kind, int skip = 0)
        {
            string last = Last();
            string[] lines = last.Split('\n');
            // The label line must match exactly, from the number to the end of the line, and the
            // label is escaped. kind is inserted as it is.
            int start = Array.FindIndex(lines, line => Regex.IsMatch(line, @"^\s*\d+\. \[label\] " + Regex.Escape(label) + "$"));
            Assert.True(start >= 0, $"no label {label} on\n{last}");
            var following = lines.Skip(start + 1).Select(line => Regex.Match(line, @"^\s*(\d+)\. \[" + kind + @"\]")).Where(match => match.Success);
            // Example: with "4. [label] Hours:", "5. [field] 2" and "6. [field] x",
            // After("Hours:", "field", 1) gives 6. First throws when fewer items follow.
            return int.Parse(following.Skip(skip).First().Groups[1].Value);
        }

        /// <summary>
        /// The back office's rows of the IDO that pass the filter, once the upload that the last
        /// save started has ended and the condition holds, or after ten seconds; then the screen.
        /// </summary>
        private List<List<IDOProperties>> Host(string ido, string filter, Func<List<List<IDOProperties>>, bool> until)
        {
            // Waiting for the app's sync first makes sure the upload started by the last save has
            // ended before the host is read.
            app.WaitForSync();
            // 50 tries at 200 ms apart give roughly ten seconds. .Result blocks this test thread
            // until Rows returns.
            List<List<IDOProperties>> rows = Rows(ido, string.Join(",", Columns[ido]), filter, until, 50).Result;
            // Printing the screen again lets later At and After calls read it as it stands after
            // the sync.
            shown = app.Do();
            return rows;
        }

        /// <summary>
        /// The properties each IDO's read asks for. Value finds only these. Host throws for any IDO
        /// missing here.
        /// </summary>
        private static readonly Dictionary<string, string[]> Columns = new Dictionary<string, string[]>
        {
            ["FSSchedules"] = new[] { "Description", "Hrs", "ApptStat", "PartnerId", "Complete" },
            ["FSIncidents"] = new[] { "IncNum", "Description", "SerNum", "StatCode", "PriorCode", "ShpToName", "CloseDate" },
            ["FSIncReasons"] = new[] { "IncNum", "Seq", "ReasonNotes", "ResolutionSpec" },
            ["FSSROs"] = new[] { "SroNum", "Description", "StatCode", "PartnerId", "CustSeq", "ShpToName", "Contact" },
            ["FSSROLines"] = new[] { "SroNum", "SroLine", "Item", "QtyConv", "InspectType" },
            ["FSSROOpers"] = new[] { "SroNum", "SroOper", "Description" },
            ["FSSROReasons"] = new[] { "SroNum", "SroLine", "SroOper", "ReasonNotes" },
        };
    }
}
