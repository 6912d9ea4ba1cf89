/*
 * Checks the web service client directly against the back office, covering four things: the
 * security token, paged reads by bookmark, refusal of an update whose item id is out of date, and
 * a method call that fills its output parameters. Each test first signs in through the shared
 * AppSession. The client built without arguments then works with the session settings that sign-in
 * leaves behind. The token test instead passes its own user and password. Records are read back by
 * property name through BackOffice.Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static ZenlaTix.Tests.BackOffice;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The IDO web service client against the replacement back office, with the session settings
    /// the sign-in leaves in Shared.LocalSettings.
    /// </summary>
    [Collection("App")]
    public class RestServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so sign-in runs before each one. The "App"
        /// collection shares one AppSession and keeps these tests from running alongside the other
        /// tests of that collection.
        /// </summary>
        public RestServiceTests(AppSession app)
        {
            app.SignIn();
        }

        [Fact]
        public async Task TokenIsGivenForTheRightPasswordOnly()
        {
            // A wrong password must give a non-zero message code, no token and a non-empty
            // message.
            MGToken refused = await new RestService(BackOffice.User, "wrong").GetSecurityTokenAsync(BackOffice.Config, false);
            Assert.NotEqual(0, refused.MessageCode);
            Assert.Null(refused.Token);
            Assert.False(string.IsNullOrEmpty(refused.Message));

            MGToken granted = await new RestService(BackOffice.User, BackOffice.Password).GetSecurityTokenAsync(BackOffice.Config, false);
            Assert.Equal(0, granted.MessageCode);
            Assert.False(string.IsNullOrEmpty(granted.Token));
        }

        [Fact]
        public async Task FilteredLoadComesInPagesByBookmark()
        {
            var rs = new RestService();
            var items = new List<List<IDOProperties>>();
            // The first request carries no bookmark. Each later one adds the bookmark of the page
            // before and asks for the NEXT page.
            string bookmark = null;
            DataSync page;
            // With rowcap 3 and eight matching items, the pages hold 3, 3, 2 and then 0 items.
            // Only the empty fourth page ends the loop.
            do
            {
                // The path as RESTIntegration.BuildRestString writes it.
                string path = "json/SLItems/RowPointer%2CItem%2CUM/adv/?readonly=false&rowcap=3"
                    + (bookmark == null ? "" : $"&bookmark={bookmark}&loadtype=NEXT") + "&filter=UM='EA'";
                page = await rs.RefreshData("SLItems", path);
                Assert.Equal(0, page.MessageCode);
                Assert.True(page.Items.Count <= 3);
                items.AddRange(page.Items);
                bookmark = page.Bookmark;
            } while (page.Items.Count > 0);

            // The seed holds eight items stocked in EA, each once, each with its item id.
            Assert.Equal(8, items.Count);
            Assert.All(items, item => Assert.Equal("EA", Value(item, "UM")));
            // As many distinct item values as items shows that no item was read twice across
            // pages.
            Assert.Equal(8, items.Select(item => Value(item, "Item")).Distinct().Count());
            Assert.All(items, item => Assert.False(string.IsNullOrEmpty(Value(item, "_ItemId"))));
        }

        [Fact]
        public async Task UpdateWithAStaleItemIdIsRefused()
        {
            var rs = new RestService();
            // A fresh RowPointer identifies the inserted line, so it can be read back by filter.
            string rowPointer = Guid.NewGuid().ToString();
            DataResponse inserted = await rs.SaveAsync(Upload("1", null, ("RowPointer", rowPointer), ("SroNum", "S000001001"), ("SroLine", "0"), ("Description", "Added on the device")), "FSSROLines", "1");
            Assert.True(inserted.MessageCode < 300, inserted.Message);

            // The item id read back here is the one the first update carries.
            string itemId = Value((await rs.RefreshData("FSSROLines", $"json/FSSROLines/RowPointer%2CSroLine%2CDescription/adv/?readonly=false&rowcap=1&filter=RowPointer='{rowPointer}'")).Items.Single(), "_ItemId");
            DataResponse updated = await rs.SaveAsync(Upload("2", itemId, ("Description", "Changed on the device")), "FSSROLines", "2");
            Assert.True(updated.MessageCode < 300, updated.Message);

            // The first update changed the record, so the same item id no longer matches it and
            // the back office answers 472.
            DataResponse stale = await rs.SaveAsync(Upload("2", itemId, ("Description", "Changed again")), "FSSROLines", "2");
            Assert.Equal(472, stale.MessageCode);
        }

        [Fact]
        public async Task MethodFillsItsOutputs()
        {
            // SSSFSSROTransCstPrcTaxSp: the material defaults of an item on an operation.
            string[] names = "SroNum,SroLine,SroOper,Item,Whse,Loc,Lot,BillCode,TransDate,Pricecode,MatlQtyConv,PartnerId,UM,MatlCostConv,PriceConv,Disc,TaxCode1,TaxCode2,Infobar,Cost,CustItem,RefType".Split(',');
            var values = new string[names.Length];
            // Unset entries stay null and string.Join writes them as empty. The argument reads
            // "S000001001,1,10,CAP-35,,,,,,,1" followed by eleven more empty places, one per
            // parameter.
            values[0] = "S000001001"; values[1] = "1"; values[2] = "10"; values[3] = "CAP-35"; values[10] = "1";

            MethodResponse response = await new RestService().MethodAsync("FSSROMatls", "SSSFSSROTransCstPrcTaxSp", string.Join(",", values));

            Assert.Equal(0, response.MessageCode);
            // The response gives one value per parameter in the order sent, so each output is
            // found by the position of its name.
            Assert.Equal(names.Length, response.Parameters.Length);
            Assert.Equal("S000001001", response.Parameters[0]);
            Assert.Equal("EA", response.Parameters[Array.IndexOf(names, "UM")]);
            // The invariant culture makes the decimal point read the same whatever culture the
            // test machine uses.
            Assert.Equal(8.5M, decimal.Parse(response.Parameters[Array.IndexOf(names, "MatlCostConv")], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(24M, decimal.Parse(response.Parameters[Array.IndexOf(names, "PriceConv")], System.Globalization.CultureInfo.InvariantCulture));
        }

    }
}
