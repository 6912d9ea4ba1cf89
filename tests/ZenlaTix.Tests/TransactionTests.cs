/*
 * Drives the running app through AppSession's text commands as a user would, then checks the
 * outcome in the local database or in the back office. Each test starts signed in on the home
 * page, opens a service order with OpenOrder and works its screens with Tap, Type, Pick, Answer
 * and Hold. These helpers turn shown text into item numbers through app.Item and Row. Uploads run
 * in the background, so results are polled: Until rereads local records, BackOffice.Rows reads the
 * back office and UntilShown rereads the screen. Settle waits out a sync before rows are tapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;
using ZenlaTix.REST;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The transaction jobs of a service order, worked on the text screen as the user does: the
    /// material, labor and miscellaneous transactions and serial numbers, clocking on and off,
    /// inspections, the work order and the card payment.
    /// </summary>
    [Collection("App")]
    public class TransactionTests
    {
        /// <summary>
        /// The shared session of the "App" collection; every helper sends its commands through it.
        /// </summary>
        private readonly AppSession app;

        public TransactionTests(AppSession app)
        {
            this.app = app;
            // Sign-in and Home run before every test, so each starts from the home page whatever
            // screen the previous test left open.
            app.SignIn();
            app.Home();
        }

        [Fact]
        public async Task MaterialIsAddedEditedCopiedFromPlannedAndDeleted()
        {
            OpenOrder("S000001001", "Material");
            // An actual transaction without an item asks first; No keeps the form open.
            Tap("[toolbar] New");
            Assert.Contains("Do you wish to continue?", app.Do("back"));
            Assert.StartsWith("=== ServiceOrderMatl:", Last(Answer("No")));
            // Nor do its notes open, as it isn't saved.
            Assert.Contains("Do you wish to continue?", Tap("[image] notes.png"));
            Assert.StartsWith("=== ServiceOrderMatl:", Last(Answer("No")));
            Type("Item:", "BLT-A42");
            Type("Description:", "J16 belt");
            Type("Quantity:", "3");
            Save(app.Do("back"));

            // The upload's methods price it; its quantity is then edited.
            FSSROMatls belt = (await Until<FSSROMatls>(recs => recs.Count == 1 && recs[0].PriceConv == 18, ("Description", "'J16 belt'"))).Single();
            Assert.Equal((6.75m, "EA", "VAN"), (belt.CostConv, belt.UM, belt.Loc));
            // Lets the sync and the list reload finish, so the row number read next still points
            // at the belt.
            Settle();
            Tap(Row("J16 belt"));
            Type("Quantity:", "4");
            Assert.Contains("J16 belt | 4.000", Save(app.Do("back")));
            // The extended price follows the new quantity: 4 × 18 = 72.
            await Until<FSSROMatls>(recs => recs.Single().MatlQtyConv == 4 && recs[0].ExtPrice == 72, ("Description", "'J16 belt'"));

            // Two planned ones: the first is copied alone, then both.
            Tap("[toolbar] Options");
            Assert.StartsWith("=== ServiceOrderMatlTrans: Planned Material", Last(Answer("Planned Transactions")));
            foreach (string description in new[] { "J16 planned A", "J16 planned B" })
            {
                Tap("[toolbar] New");
                Type("Item:", "REF-R134");
                Type("Description:", description);
                Save(app.Do("back"));
            }
            Hold(Row("J16 planned A"), "Copy to Actual");
            Tap("[toolbar] Options");
            Answer("Copy All to Actual");
            // Planned A is copied once alone and again by Copy All, and B once, so three actual
            // copies are expected.
            List<FSSROMatls> copies = await Until<FSSROMatls>(recs => recs.Count == 3 && recs.All(rec => rec._ItemId != null), ("Description", "('J16 planned A', 'J16 planned B')"), ("Type", "'A'"));
            Assert.All(copies, copy => Assert.Equal(("L2401", 22m), (copy.Lot, copy.PriceConv)));

            // Back on the actual list, the belt is deleted.
            Assert.Equal(3, Regex.Matches(Last(app.Do("back")), @"\[row\] REF-R134 \| J16 planned").Count);
            Hold(Row("J16 belt"), "Delete");
            await Until<FSSROMatls>(recs => recs.Count == 0, ("Description", "'J16 belt'"));
            // The delete must also reach the back office, not only the local records.
            await BackOffice.Rows("FSSROMatls", "Item", "Description='J16 belt'", rows => rows.Count == 0);
        }

        [Fact]
        public async Task SerialsOfAMaterialTransactionAreAddedAndDeleted()
        {
            OpenOrder("S000001001", "Material");
            Tap("[toolbar] New");
            Type("Item:", "RF-UNIT-100");
            Type("Description:", "J16 unit");
            Pick("Warehouse:", "MAIN");
            // Opening serials on an unsaved transaction asks to save it first, and Save answers
            // that prompt.
            Save(Tap("[button] Serials"));
            foreach (string serial in new[] { "J16S0001", "J16S0002" })
            {
                Tap("[toolbar] New");
                Type("Serial:", serial);
                Save(app.Do("back"));
            }
            Hold(Row("J16S0001"), "Delete");
            Assert.DoesNotContain("J16S0001", app.Do());

            // The transaction keeps its serial, so it can't be deleted.
            app.Do("back");
            app.Do("back");
            Hold(Row("J16 unit"), "Delete");
            // With J16S0002 still attached, the delete is refused and the transaction stays.
            Assert.Contains("Serial must exist for Transaction.", Last(app.Do()));
            Answer("OK");
            FSSROMatls unit = (await Until<FSSROMatls>(recs => recs.Count == 1 && recs[0]._ItemId != null, ("Description", "'J16 unit'"))).Single();
            // The serials are looked up by the transaction number that the saved transaction
            // received.
            List<FSSROSerials> serials = await Until<FSSROSerials>(recs => recs.Count == 1 && recs[0]._ItemId != null, ("SroNum", "'S000001001'"), ("TransNum", unit.TransNum.ToString()));
            Assert.Equal(("J16S0002", "RF-UNIT-100", "A"), (serials[0].SerNum, serials[0].Item, serials[0].Type));
        }

        [Fact]
        public async Task LaborIsAddedEditedCopiedFromPlannedAndDeleted()
        {
            OpenOrder("S000001001", "Labor");
            // Actual labor without a work code asks first.
            Tap("[toolbar] New");
            Assert.Contains("Do you wish to continue?", app.Do("back"));
            Answer("No");
            Pick("Work Code:", "OT");
            Type("Hours Worked:", "2.37");
            Type("Hours To Bill:", "1.83");
            Save(app.Do("back"));
            // The rate comes with the upload for the OT work code; the wait ends once it reads
            // 142.5.
            FSSROLabors overtime = (await Until<FSSROLabors>(recs => recs.Count == 1 && recs[0].Rate == 142.5m, ("HrsWorked", "2.37"))).Single();
            Assert.Equal((52.5m, 1.83m, "Overtime labor"), (overtime.LbrCost, overtime.HrsToBill, overtime.WorkCodeDescription));
            Settle();
            Tap(Row("Overtime labor | 1.830"));
            Type("Hours To Bill:", "2.11");
            Save(app.Do("back"));
            // 2.11 hours to bill × 142.5 = 300.675, so the extended price follows the edited
            // hours.
            await Until<FSSROLabors>(recs => recs.Single().HrsToBill == 2.11m && recs[0].ExtPrice == 300.675m, ("HrsWorked", "2.37"));

            // A planned one is copied to actual, and the copy deleted.
            Tap("[toolbar] Options");
            Answer("Planned Transactions");
            Tap("[toolbar] New");
            Pick("Work Code:", "TRV");
            Type("Hours Worked:", "1.19");
            Save(app.Do("back"));
            Hold(Row("Travel time | 1.190"), "Copy to Actual");
            FSSROLabors copy = (await Until<FSSROLabors>(recs => recs.Count == 1 && recs[0]._ItemId != null, ("HrsWorked", "1.19"), ("Type", "'A'"))).Single();
            // The copy carries the travel rate of 60, not the overtime one.
            Assert.Equal(60m, copy.Rate);
            app.Do("back");
            Hold(Row("Travel time | 1.190"), "Delete");
            // Deleting the copy leaves only the planned record with these hours.
            await Until<FSSROLabors>(recs => recs.Count == 1 && recs[0].Type == "P", ("HrsWorked", "1.19"));
        }

        [Fact]
        public async Task MiscellaneousIsAddedWithItsCostBreakdownAndCopiedFromPlanned()
        {
            OpenOrder("S000001001", "Miscellaneous");
            Tap("[toolbar] New");
            Pick("Misc Code:", "DISP");
            Type("Quantity:", "3.5");
            // The breakdown shows the cost parts; one more part adds to the cost.
            Assert.DoesNotContain("Lbr Cost:", app.Do());
            Tap("[button] more.png");
            Type("Lbr Cost:", "4");
            Assert.Equal("29.000", Value("Cost:"));
            Tap("[button] more.png");
            Assert.DoesNotContain("Lbr Cost:", app.Do());
            Save(app.Do("back"));
            FSSROMiscs disposal = (await Until<FSSROMiscs>(recs => recs.Count == 1 && recs[0]._ItemId != null, ("Qty", "3.5"))).Single();
            // The extended price is quantity × price: 3.5 × 25 = 87.5.
            Assert.Equal((25m, 29m, 4m, 87.5m), (disposal.Price.Value, disposal.Cost.Value, disposal.LbrCost.Value, disposal.ExtPrice.Value));
            Settle();

            // Edited, with a note that then keeps it from being deleted.
            Tap(Row("Disposal fee | 3.500"));
            Type("Price:", "27");
            // Notes open only on a saved record, so the price change is saved on the way in.
            Save(Tap("[image] notes.png"));
            Tap("[toolbar] New");
            // The note's text box is two items below its label, not one as Type assumes.
            app.Do($"type {app.Item("[label] Note:") + 2} J16 receipt kept");
            Save(app.Do("back"));
            app.Do("back");
            app.Do("back");
            // The note must be uploaded, tied to the record by its RowPointer, before the delete
            // can be refused because of it.
            await Until<SLObjectNotes>(recs => recs.Count == 1 && recs[0]._ItemId != null, ("RefRowPointer", Shared.ValueQuoted(disposal.RowPointer)));
            Settle();
            Hold(Row("Disposal fee | 3.500"), "Delete");
            Assert.Contains("Note must exist for Transaction.", Last(app.Do()));
            Answer("OK");
            // The refused delete keeps the edited price: 3.5 × 27 = 94.5.
            await Until<FSSROMiscs>(recs => recs.Single().Price == 27 && recs[0].ExtPrice == 94.5m, ("Qty", "3.5"));

            // Planned ones are all copied to actual.
            Tap("[toolbar] Options");
            Answer("Planned Transactions");
            foreach (string quantity in new[] { "5.25", "6.25" })
            {
                Tap("[toolbar] New");
                Pick("Misc Code:", "PARK");
                Type("Quantity:", quantity);
                Save(app.Do("back"));
            }
            Tap("[toolbar] Options");
            Answer("Copy All to Actual");
            // Both planned quantities must arrive as actual PARK records with item ids.
            await Until<FSSROMiscs>(recs => recs.Count == 2 && recs.All(rec => rec.MiscCode == "PARK" && rec._ItemId != null), ("Qty", "(5.25, 6.25)"), ("Type", "'A'"));
        }

        [Fact]
        public async Task ClockingOffOpensTheLaborOfTheTimeClockedOn()
        {
            OpenOrder("S000001001", null);
            Tap("[image] time.png");
            // Clocking on at the order keeps the time in local settings, with no line.
            DateTime clockedOn = Shared.LocalSettings.gClockedOn.Value;
            Assert.Equal(("S000001001", null), (Shared.LocalSettings.gClockedOnSRO, Shared.LocalSettings.gClockedOnLine));
            Assert.Contains("Clocked On:", app.Do());

            // Clocking on at a line meanwhile asks; the order stays clocked on.
            Tap("[toolbar] Options");
            Answer("Lines");
            Tap(Row("Line: | 1"));
            Tap("[image] time.png");
            Assert.Contains("Select Clock On Action: S000001001", Last(app.Do()));
            Answer("Remain Clocked On");
            // Remain Clocked On leaves both the time and the order-level clock-on untouched.
            Assert.Equal((clockedOn, null), (Shared.LocalSettings.gClockedOn.Value, Shared.LocalSettings.gClockedOnLine));

            // Clocking off opens the labor of that time, and the line is clocked on.
            Tap("[image] time.png");
            Assert.StartsWith("=== ServiceOrderLabor: Clock Off", Last(Answer("Clock Off")));
            Pick("Work Code:", "REG");
            Save(app.Do("back"));
            // After clock-off, the line itself is the one clocked on.
            Assert.Equal(("S000001001", 1), (Shared.LocalSettings.gClockedOnSRO, Shared.LocalSettings.gClockedOnLine));
            // The labor runs from the clock-on time (kept to the millisecond) to the clock-off.
            Func<FSSROLabors, bool> clocked = rec => Math.Abs((rec.StartDate - clockedOn)?.TotalMilliseconds ?? 1) < 1;
            // Any waits until the uploaded record is there; Single then requires exactly one labor
            // record with that start.
            FSSROLabors labor = (await Until<FSSROLabors>(recs => recs.Any(rec => clocked(rec) && rec._ItemId != null), ("SroNum", "'S000001001'"))).Single(clocked);
            Assert.Equal(("REG", "A", 1), (labor.WorkCode, labor.Type, labor.SroLine));
            Assert.True(labor.EndDate >= clockedOn);

            // The line's clock-on is cleared.
            Tap("[image] timegreen.png");
            Answer("Clear Clock On");
            Assert.Null(Shared.LocalSettings.gClockedOn);
        }

        [Fact]
        public async Task InspectionTasksAreMeasuredAdjustedOrMarkedNotApplicable()
        {
            OpenOrder("S000001002", "Lines");
            Tap(Row("Line: | 1"));
            Tap("[toolbar] Options");
            Answer("Inspections");
            // The row shows that none of the two tasks is done yet.
            Tap(Row("MECH | Completed Tasks: | 0 | of | 2"));
            Tap(Row("RTU-2001"));
            Tap(Row("Check belt tension"));
            // The Adjusted field appears only once a value has been picked, here Fail.
            Assert.DoesNotContain("Adjusted:", app.Do());
            Pick("Value:", "Fail");
            Pick("Adjusted:", "Pass");
            Assert.Contains("Check belt tension | Value: | Fail | Adjusted: | Pass", app.Do("back"));
            Tap(Row("Replace air filters"));
            // Toggles the switch on the task screen to mark the task not applicable.
            app.Do($"toggle {app.Item("[switch]")}");
            Assert.Contains("Replace air filters | Not Applicable", app.Do("back"));
            // Going back to the inspection list, both tasks now count as completed.
            Assert.Contains("Completed Tasks: | 2 | of | 2", Tap("[label] <"));

            // Marking a task not applicable is an inspection by the partner, as a reading is.
            List<List<IDOProperties>> tasks = await BackOffice.Rows("FSSROInspects", "InspectTask,InspReq,MeasValue,AdjValue,PartnerId,InspDate", "SroNum='S000001002'", rows => rows.Any(row => BackOffice.Value(row, "InspReq") == "0"));
            List<IDOProperties> measured = tasks.Single(row => BackOffice.Value(row, "InspectTask") == "Check belt tension");
            List<IDOProperties> notApplicable = tasks.Single(row => BackOffice.Value(row, "InspectTask") == "Replace air filters");
            Assert.Equal(("Fail", "Pass", "P100"), (BackOffice.Value(measured, "MeasValue"), BackOffice.Value(measured, "AdjValue"), BackOffice.Value(measured, "PartnerId")));
            Assert.Equal(("P100", null), (BackOffice.Value(notApplicable, "PartnerId"), BackOffice.Value(notApplicable, "MeasValue")));
            Assert.NotNull(BackOffice.Value(notApplicable, "InspDate"));
        }

        [Fact]
        public async Task WorkOrderTotalsFollowItsTransactionsAndItIsSignedAndShared()
        {
            OpenOrder("S000001001", null);
            // Opens the work order, then adds a miscellaneous line through its options with only a
            // quantity.
            Tap("[image] signature.png");
            Tap("[toolbar] Options");
            Answer("Miscellaneous");
            Tap("[toolbar] New");
            Type("Quantity:", "13");
            Save(app.Do("back"));
            app.Do("back");
            Tap("[button] more.png");
            Assert.Contains("Material:", app.Do());
            // The row is priced by the upload; opened and changed, it comes back with the change.
            UntilShown("Travel charge | Quantity: | 13.000 | Extended Price: | $585.00");
            Tap(Row("Quantity: | 13.000"));
            Type("Quantity:", "14");
            app.Do("back");
            UntilShown("Travel charge | Quantity: | 14.000 | Extended Price: | $630.00");
            // The old quantity must no longer appear anywhere on the screen.
            Assert.DoesNotMatch(@"Quantity: \| 13\.000", app.Do());

            // Submit waits for a signature; signed, it is sent with the signer's name.
            Tap("[button] more.png");
            // Without a signature, Submit stays on the work order.
            Assert.StartsWith("=== ServiceWorkOrder", Last(Tap("[button] Submit")));
            Type("Signature", "J16 Signer");
            Type("Signature Name", "J16 Signer");
            Assert.StartsWith("=== ServiceOrderDetail", Last(Tap("[button] Submit")));
            // The signature row is found by the signer's name and tied to the order by RefNum.
            List<IDOProperties> signature = (await BackOffice.Rows("FSSignatures", "RefNum,Signature", "Name='J16 Signer'", rows => rows.Count == 1)).Single();
            Assert.Equal("S000001001", BackOffice.Value(signature, "RefNum"));
            Assert.StartsWith("iVBORw0KGgo", BackOffice.Value(signature, "Signature"));

            // Shared, the report is written and handed to a viewer.
            Tap("[image] signature.png");
            string shared = Tap("[button] Share");
            // The share intent's content URI carries the file path; group 1 is the path after the
            // authority, which is then read from disk.
            Match pdf = Regex.Match(shared, @"dat=content://[^/]+(/\S+\.pdf) typ=application/pdf");
            Assert.True(pdf.Success, shared);
            string report = File.ReadAllText(pdf.Groups[1].Value);
            Assert.StartsWith("%PDF-", report);
            // Its date reads in the font, with a plain space before AM or PM.
            Assert.Matches(@"\(\d+/\d+/\d{4} \d+:\d\d:\d\d [AP]M\) Tj", report);
        }

        [Fact]
        public async Task CardPaymentIsCancelledOnTheDeviceAndLoggedWhenApproved()
        {
            OpenOrder("S000001001", "Pay With Credit Card");
            Assert.Equal("CENPOS-US", Value("Card System:"));
            Pick("Stored Card:", "XXXXXXXXXXXX4444");
            Type("Customer Reference:", "J16-PAY");
            // The payment app is left by the user: the request stays open, pending.
            string cancelled = Save(Tap("[button] Submit"));
            Assert.Contains("Activity result 103: Canceled", cancelled);
            Assert.Contains("[button] Submit", Last(cancelled));
            // The cancelled request is kept locally as pending, with the stored card's token.
            CCITrans pending = (await Until<CCITrans>(recs => recs.Count == 1 && recs[0].IsPending, ("CustRef", "'J16-PAY'"))).Single();
            Assert.Equal(("C", "cp-tok-4444", "zenlafield"), (pending.CardSystem, pending.GatewayStoredToken, pending.UserId));

            // The payment app approves.
            var response = new ZenlaTix.Droid.Data.ResponseVO { Result = 0, ResponseMsg = "APPROVED J16", Amount = pending.DomAmt.ToString(System.Globalization.CultureInfo.InvariantCulture), AuthorizationNumber = "J16A77", ReferenceNumber = "991677", CardType = "MC" };
            // OnActivityResult is not public on Activity, so it is reached by reflection. It is
            // called on the UI thread with an Ok result and the response as JSON in the Response
            // extra.
            Device.BeginInvokeOnMainThread(() => typeof(Android.App.Activity).GetMethod("OnActivityResult", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(ZenlaTix.Droid.MainActivity.gContext, new object[] { 0x67, Android.App.Result.Ok, new Android.Content.Intent().PutExtra("Response", JsonConvert.SerializeObject(response)) }));
            Assert.Contains("APPROVED J16", Last(app.Do()));
            // The approval is logged in the back office with the order number as RefNum.
            List<IDOProperties> logged = (await BackOffice.Rows("CCITrans", "Success,AuthCode,RefNum,CardSystemId", "CustRef='J16-PAY'", rows => rows.Count == 1)).Single();
            Assert.Equal(("1", "J16A77", "S000001001", "CENPOS-US"), (BackOffice.Value(logged, "Success"), BackOffice.Value(logged, "AuthCode"), BackOffice.Value(logged, "RefNum"), BackOffice.Value(logged, "CardSystemId")));
        }

        /// <summary>
        /// From the home page to the order's page and, unless null, the choice of its options.
        /// </summary>
        private void OpenOrder(string sroNum, string option)
        {
            // Every path starts from the home page's Service Orders list.
            Tap("[label] Service Orders");
            Tap(Row(sroNum));
            if (option != null)
            {
                Tap("[toolbar] Options");
                Answer(option);
            }
        }

        /// <summary>
        /// Each helper turns shown text into an item number with app.Item, sends the command and
        /// returns what app.Do gives back.
        /// </summary>
        private string Tap(string line) => app.Do($"tap {app.Item(line)}");

        private string Tap(int item) => app.Do($"tap {item}");

        /// <summary>
        /// The entry is the item right after its label, hence + 1; Pick follows the same rule.
        /// </summary>
        private string Type(string label, string text) => app.Do($"type {app.Item("[label] " + label) + 1} {text}");

        private string Pick(string label, string item) => app.Do($"pick {app.Item("[label] " + label) + 1} {item}");

        private string Answer(string choice) => app.Do($"answer {app.Item(choice)}");

        /// <summary>
        /// Holds the row to open its menu, then answers with the action.
        /// </summary>
        private string Hold(int item, string action)
        {
            app.Do($"hold {item}");
            return Answer(action);
        }

        /// <summary>
        /// Says Yes when the app asks whether to save.
        /// </summary>
        private string Save(string shown) => Last(shown).Contains("Do you want to save?") ? Answer("Yes") : shown;

        /// <summary>
        /// The value shown after the label on the screen.
        /// </summary>
        private string Value(string label)
        {
            // Matches a numbered label line and the numbered item on the next line, of any kind,
            // and captures that item's text.
            Match match = Regex.Match(Last(app.Do()), @"(?m)^\s*\d+\. \[label\] " + Regex.Escape(label) + @"\s*\n\s*\d+\. \[\w+\] (.*)$");
            Assert.True(match.Success, label);
            return match.Groups[1].Value;
        }

        /// <summary>
        /// The number of the list row shown whose line contains the text.
        /// </summary>
        private int Row(string text)
        {
            string shown = Last(app.Do());
            // The first matching row wins, so the text must single out the row on the screen.
            Match match = Regex.Match(shown, @"(?m)^\s*(\d+)\. \[row\] .*" + Regex.Escape(text));
            Assert.True(match.Success, $"no row \"{text}\" on\n{shown}");
            return int.Parse(match.Groups[1].Value);
        }

        private static string Last(string shown)
        {
            // Each screen starts with a "=== " header, so the text from the last one is the
            // current screen; without a header the whole text is kept.
            int start = shown.LastIndexOf("=== ", StringComparison.Ordinal);
            return start < 0 ? shown : shown.Substring(start);
        }

        /// <summary>
        /// Waits for the upload under way and the reload of the lists that follows it.
        /// </summary>
        private void Settle()
        {
            // Waits up to 150 × 100 ms = 15 s while a sync runs, then 300 ms more for the reload,
            // then refreshes the screen.
            for (int i = 0; i < 150 && Shared.InSync; i++)
                Thread.Sleep(100);
            Thread.Sleep(300);
            app.Do();
        }

        private void UntilShown(string text)
        {
            // Up to 100 tries 200 ms apart, about 20 s.
            for (int i = 0; i < 100 && !app.Do().Contains(text); i++)
                Thread.Sleep(200);
            Assert.Contains(text, Last(app.Do()));
        }

        /// <summary>
        /// The local records with the values given, once done holds for them (an upload may still
        /// be on its way).
        /// </summary>
        private static async Task<List<T>> Until<T>(Func<List<T>, bool> done, params (string Name, string Value)[] keys) where T : new()
        {
            List<T> records = null;
            // The first read comes at once, then up to 149 more 200 ms apart, about 30 s in all,
            // until done holds.
            for (int i = 0; i < 150 && (records == null || !done(records)); i++)
            {
                if (records != null)
                    await Task.Delay(200);
                using (var db = new DatabaseIntegration<T>(false))
                    records = await db.GetRecordsAsync(keys.ToDictionary(key => key.Name, key => key.Value));
            }
            // Checked once more, so a timeout fails naming the type, the keys and the count found.
            Assert.True(done(records), $"{typeof(T).Name} {JsonConvert.SerializeObject(keys)}: {records.Count} not as expected");
            return records;
        }
    }
}
