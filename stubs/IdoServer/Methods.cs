// The IDO methods of the replacement back office (README, "Stand-ins"). The ERP's own logic behind
// them is not rebuilt: pricing rules, taxes, currency exchange and the validations beyond "the
// rows named exist" are plain stand-ins. Each method fills its outputs from the stored rows (the
// item's description, unit, cost and price; the bill code from the operation, line or order; the
// warehouse and department from the partner; tax codes from the order's customer) and gives back
// every other parameter as it came. A value the caller already set is kept, except for what the
// item itself decides (description and unit).
using System.Globalization;
using System.Text.Json.Nodes;

namespace IdoServer
{
    /// <summary>
    /// Invoke sends MobileServiceGetDataSp straight to SyncData.Build; any other method must be in
    /// Signatures, whose names turn the positional values into a dictionary p, where a name listed
    /// twice keeps its first value and a value past the list's end is given back unchanged. Run
    /// then picks the handler by method name alone, under store.Gate. Handlers fill p, mostly
    /// through Default, which writes only where the entry is empty or missing, and some insert or
    /// update rows. A handler's error text goes into Infobar before Invoke maps p back to the
    /// caller's positions.
    /// </summary>
    public static class Methods
    {
        /// <summary>
        /// The parameters of each method, in the order the client sends them (Shared.GetCustomMethods
        /// and the callers of RestService.MethodAsync).
        /// </summary>
        static readonly Dictionary<string, string> Signatures = new Dictionary<string, string>
        {
            ["SLMobileDeviceDatas.MobilePrepConfigListSp"] = "DeviceId,CompId,Infobar",
            ["FSPartners.MobileSROCreateSp"] = "RowPointer,Description,CustNum,CustSeq,PartnerId,Contact,Email,Phone,SroStat,StatCode,PriorCode,BillCode,BillType,OpenDate,CloseDate,Infobar",
            ["SLObjectNotes.CUNotesSp"] = "NhObjectName,RefRowPointer,DerType,NhNoteFlag,DerDesc,DerContent,ObjectNoteToken,SystemNoteToken,UserNoteToken,SpecificNoteToken",
            ["CCITrans.Portal_CCILogTransSp"] = "CustNum,GatewayTransNum,AuthCode,TransType,TotalAmt,Success,RefType,RefNum,CardType,Response,CardSystem,ForAmt,ExchRate,AutoPostOpenPayment,GatewayLongTransNum,GatewayStoredToken,CustRef,BackEndUserName,AuthBachID,ExpDate,CardLast4Digits,Infobar,CardSystemId,DomAmt,PaymentExchRate",
            ["CCITrans.CCITotalAmtChangedSp"] = "CustNum,CardSystemId,TotalAmt,DomAmt,ForAmt,ExchRate,PaymentExchRate,Infobar",
            ["FSIncidents.SSSFSIncGetUnitInfoSp"] = "IncNum,CustNum,CustSeq,SerNum,UnitDesc,UnitExists,UnitCustNum,UnitCustSeq,Item,ItemDesc,ItemExists,ItemUM,Region,RegionDesc,PromptMsgBadCust,PromptMsgNoUnit,Infobar,PriorCode,PriorCodeDesc,CustItem,PriorCode,UnitUsrNum,UnitUsrSeq",
            ["FSIncidents.SSSFSIncPriorityDatesSp"] = "PriorCode,IncDate,CustNum,SerNum,Item,FollowupDate,WarningDate,DueDate,Infobar",
            ["FSSROOpers.SSSFSSROOperDefaultsSp"] = "SroNum,SroLine,ProductCode,Whse,BillCode,BillType,Stat,CgsRevLocLabor,CgsRevLocMatl,CgsRevLocMisc,AccumWip,PlanReq,UseEst,PartnerId,Pricecode,ExtendMatlTrans,ExtendLbrTrans,ExtendMiscTrans,TaxCode1,TaxCode2,Dept,Infobar",
            ["FSSROMatls.SSSFSSROTransValidSROMatlSp"] = "Table,Level,SroNum,SroLine,SroOper,TransDate,PostDate,PartnerId,ReimbPartner,Dept,Whse,BillCode,TransType,RtnToStock,Item,Description,UM,Unit,MatlQtyConv,CostConv,PriceConv,Lot,Loc,TaxCode1,TaxCode2,VatLabel,ExchDate,UsageType,SerialTracked,LotTracked,MatlCostConv,LbrCostConv,FovhdCostConv,VovhdCostConv,OutCostConv,Disc,Pricecode,PriceCurrCode,Prompt,PromptButtons,Infobar,CustItem,SROCustNum,CurAmtFormat,CurCstPrcFormat,Type,ReimbTaxCode1,ReimbTaxCode2,ReimbMethod,ItemExists,TrxRestrictCode,Revision,TrackEcn",
            ["FSSROMatls.SSSFSSROTransCstPrcTaxSp"] = "SroNum,SroLine,SroOper,Item,Whse,Loc,Lot,BillCode,TransDate,Pricecode,MatlQtyConv,PartnerId,UM,MatlCostConv,PriceConv,Disc,TaxCode1,TaxCode2,Infobar,Cost,CustItem,RefType",
            ["FSSROMatls.SSSFSSROTransGetItemDefSp"] = "Item,Origin,CommCode,UnitWeight",
            ["FSSROMiscs.SSSFSSROTransValidSROMiscSp"] = "Table,Level,SroNum,SroLine,SroOper,TransDate,PostDate,PartnerId,PartnerCurrCode,Dept,Whse,BillCode,MiscCode,Description,Cost,Price,TaxCode1,TaxCode2,VatLabel,PriceCurrCode,Prompt,PromptButtons,Disc,Infobar,CurAmtFormat,CurCstPrcFormat,Type,ReimbTaxCode1,ReimbTaxCode2,ReimbMethod",
            ["FSSROMiscs.SSSFSSROTransMiscCstPrcTaxSp"] = "SroNum,SroLine,SroOper,MiscCode,BillCode,TransDate,PartnerId,Qty,Cost,Price,TaxCode1,TaxCode2,Infobar",
            ["FSSROLabors.SSSFSSROTransValidSROLaborSp"] = "Table,Level,SroNum,SroLine,SroOper,TransDate,PostDate,PartnerId,PartnerCurrCode,Dept,Whse,BillCode,WorkCode,Description,LbrCost,Rate,TaxCode1,TaxCode2,VatLabel,PriceCurrCode,Prompt,PromptButtons,Disc,Infobar,CurAmtFormat,CurCstPrcFormat,Type,ReimbTaxCode1,ReimbTaxCode2,ReimbMethod",
            ["FSSROLabors.SSSFSSROTransLaborCstPrcTaxSp"] = "SroNum,SroLine,SroOper,WorkCode,BillCode,TransDate,PartnerId,HrsWorked,HrsToBill,LbrCost,Rate,TaxCode1,TaxCode2,Infobar",
        };

        /// <summary>
        /// Runs ido.method with the positional values and answers the client's MethodResponse:
        /// every position given back, outputs filled; a failure has MessageCode 400, its text in
        /// Message and Infobar, and ReturnValue 16.
        /// </summary>
        public static IResult Invoke(Store store, JsonObject seed, string user, string ido, string method, string[] values)
        {
            if (ido == "SLMobileDeviceDatas" && method == "MobileServiceGetDataSp")
            {
                (string[] parameters, int returnValue) = SyncData.Build(store, seed, user, values);
                return Results.Json(new { Message = (string?)null, MessageCode = 0, Parameters = parameters, ReturnValue = returnValue });
            }
            if (!Signatures.TryGetValue(ido + "." + method, out string? signature))
                return Results.Json(new { Message = $"Method {method} of IDO {ido} does not exist.", MessageCode = 404 }, statusCode: 404);
            string[] names = signature.Split(',');
            // By name; the client leaves out trailing optional values on its second try.
            var p = new Dictionary<string, string>();
            for (int i = 0; i < values.Length && i < names.Length; i++)
                p.TryAdd(names[i], values[i]);
            string? error;
            lock (store.Gate)
            {
                error = Run(store, method, p);
            }
            if (error != null)
                p["Infobar"] = error;
            string[] outputs = values.Select((value, i) => i < names.Length ? p[names[i]] : value).ToArray();
            if (error != null)
                return Results.Json(new { Message = error, MessageCode = 400, Parameters = outputs, ReturnValue = 16 }, statusCode: 400);
            return Results.Json(new { Message = (string?)null, MessageCode = 0, Parameters = outputs, ReturnValue = 0 });
        }

        /// <summary>
        /// Fills the outputs in p; the failure's text, or null.
        /// </summary>
        static string? Run(Store store, string method, Dictionary<string, string> p)
        {
            switch (method)
            {
                case "MobilePrepConfigListSp":
                    return PrepareConfigs(store, p);
                case "MobileSROCreateSp":
                    return CreateSro(store, p);
                case "CUNotesSp":
                    return SaveNote(store, p);
                case "Portal_CCILogTransSp":
                    store.Insert("CCITrans", null, Values(p, p.Keys.Where(name => name != "Infobar")));
                    return null;
                case "CCITotalAmtChangedSp":
                    // Stand-in: the card and the customer share one currency.
                    p["DomAmt"] = p["ForAmt"] = Get(p, "TotalAmt");
                    p["ExchRate"] = p["PaymentExchRate"] = "1";
                    return null;
                case "SSSFSIncGetUnitInfoSp":
                    return UnitInfo(store, p);
                case "SSSFSIncPriorityDatesSp":
                    return PriorityDates(store, p);
                case "SSSFSSROOperDefaultsSp":
                    return OperationDefaults(store, p);
                case "SSSFSSROTransValidSROMatlSp":
                case "SSSFSSROTransValidSROMiscSp":
                case "SSSFSSROTransValidSROLaborSp":
                case "SSSFSSROTransCstPrcTaxSp":
                case "SSSFSSROTransMiscCstPrcTaxSp":
                case "SSSFSSROTransLaborCstPrcTaxSp":
                    return Transaction(store, p);
                case "SSSFSSROTransGetItemDefSp":
                    Row? item = store.FindBy("SLItems", ("Item", Get(p, "Item")));
                    Default(p, "Origin", item?.Get("Origin"));
                    Default(p, "CommCode", item?.Get("CommCode"));
                    Default(p, "UnitWeight", item?.Get("UnitWeight"));
                    return null;
            }
            return $"Method {method} is not served.";
        }

        /// <summary>
        /// Puts the configuration tree of the unit component CompId into MobileConfigs for the
        /// device, which then loads it by DeviceId.
        /// </summary>
        static string? PrepareConfigs(Store store, Dictionary<string, string> p)
        {
            string device = Get(p, "DeviceId");
            store.Purge("MobileConfigs", "DeviceId", device);
            List<Row> all = store.Rows("FSConfigs");
            var tree = all.Where(row => row.Get("CompId") == Get(p, "CompId")).ToList();
            for (int i = 0; i < tree.Count; i++)
                tree.AddRange(all.Where(row => row.Get("ParentId") == tree[i].Get("CompId") && !tree.Contains(row)));
            foreach (Row component in tree)
            {
                JsonObject values = component.Values.DeepClone().AsObject();
                values["DeviceId"] = device;
                store.Insert("MobileConfigs", component.RowPointer, values);
            }
            return null;
        }

        /// <summary>
        /// Opens a service order with the device's RowPointer and the next order number; the
        /// ship-to address and the contact come from the customer.
        /// </summary>
        static string? CreateSro(Store store, Dictionary<string, string> p)
        {
            if (store.Find("FSSROs", Get(p, "RowPointer")) != null)
                return $"Service order {Get(p, "RowPointer")} already exists.";
            Row? customer = store.FindBy("SLCustomers", ("CustNum", Get(p, "CustNum")), ("CustSeq", Get(p, "CustSeq")));
            if (customer == null)
                return $"Customer {Get(p, "CustNum")} ship-to {Get(p, "CustSeq")} does not exist.";
            Default(p, "Contact", customer.Get("Contact_1"));
            Default(p, "Phone", customer.Get("Phone_1"));
            Default(p, "Email", customer.Get("ExternalEmailAddr"));
            Default(p, "SroStat", "O");
            Default(p, "OpenDate", DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            JsonObject values = Values(p, new[] { "Description", "CustNum", "CustSeq", "PartnerId", "Contact", "Email", "Phone", "SroStat", "StatCode", "PriorCode", "BillCode", "BillType", "OpenDate", "CloseDate" });
            values["ShpToName"] = customer.Get("Name");
            values["ShpToAddr1"] = customer.Get("Addr_1");
            values["ShpToCity"] = customer.Get("City");
            values["ShpToState"] = customer.Get("State");
            values["ShpToZip"] = customer.Get("Zip");
            store.Insert("FSSROs", Get(p, "RowPointer"), values);
            p["Infobar"] = "";
            return null;
        }

        /// <summary>
        /// Changes the note with the ObjectNoteToken, or adds a note to the object row (under a new
        /// RowPointer, with new tokens).
        /// </summary>
        static string? SaveNote(Store store, Dictionary<string, string> p)
        {
            Row? note = store.FindBy("SLObjectNotes", ("ObjectNoteToken", Get(p, "ObjectNoteToken")));
            if (note != null)
            {
                store.Update(note, Values(p, new[] { "DerType", "NhNoteFlag", "DerDesc", "DerContent" }));
                return null;
            }
            p["ObjectNoteToken"] = Store.Next(store.Rows("SLObjectNotes", true).Select(row => row.Get("ObjectNoteToken")));
            p["SpecificNoteToken"] = p["ObjectNoteToken"];
            JsonObject values = Values(p, new[] { "NhObjectName", "RefRowPointer", "DerType", "NhNoteFlag", "DerDesc", "DerContent", "ObjectNoteToken", "SpecificNoteToken", "SystemNoteToken", "UserNoteToken" });
            values["UBTableName"] = Get(p, "NhObjectName");
            values["NoteHeaderToken"] = p["ObjectNoteToken"];
            store.Insert("SLObjectNotes", null, values);
            return null;
        }

        /// <summary>
        /// An incident's unit, item, customer region and default priority.
        /// </summary>
        static string? UnitInfo(Store store, Dictionary<string, string> p)
        {
            Row? customer = store.FindBy("SLCustomers", ("CustNum", Get(p, "CustNum")), ("CustSeq", Get(p, "CustSeq")));
            if (customer == null && Get(p, "CustNum") != "")
                p["PromptMsgBadCust"] = $"Customer {Get(p, "CustNum")} ship-to {Get(p, "CustSeq")} does not exist.";
            Row? unit = store.FindBy("FSUnits", ("SerNum", Get(p, "SerNum")));
            if (unit == null && Get(p, "SerNum") != "")
                p["PromptMsgNoUnit"] = $"Unit {Get(p, "SerNum")} does not exist.";
            p["UnitExists"] = unit == null ? "0" : "1";
            if (unit != null)
            {
                p["UnitDesc"] = unit.Get("Description") ?? "";
                p["UnitCustNum"] = unit.Get("CustNum") ?? "";
                p["UnitCustSeq"] = unit.Get("CustSeq") ?? "";
                p["Item"] = unit.Get("Item") ?? "";
            }
            Row? item = store.FindBy("SLItems", ("Item", Get(p, "Item")));
            p["ItemExists"] = item == null ? "0" : "1";
            p["ItemDesc"] = item?.Get("Description") ?? "";
            p["ItemUM"] = item?.Get("UM") ?? "";
            Default(p, "Region", customer?.Get("Region"));
            Default(p, "PriorCode", store.Rows("FSParms").FirstOrDefault()?.Get("PriorCode"));
            p["PriorCodeDesc"] = store.FindBy("FSPriorCodes", ("PriorCode", Get(p, "PriorCode")))?.Get("Description") ?? "";
            return null;
        }

        /// <summary>
        /// The follow-up, warning and due dates of an incident: its date plus the hours of its
        /// priority code.
        /// </summary>
        static string? PriorityDates(Store store, Dictionary<string, string> p)
        {
            Row? priority = store.FindBy("FSPriorCodes", ("PriorCode", Get(p, "PriorCode")));
            if (priority == null)
                return null;
            DateTime incidentDate = DateTime.TryParseExact(Get(p, "IncDate"), "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.Now;
            foreach (string name in new[] { "FollowupDate", "WarningDate", "DueDate" })
            {
                if (double.TryParse(priority.Get(name.Replace("Date", "Hours")), NumberStyles.Float, CultureInfo.InvariantCulture, out double hours))
                    p[name] = incidentDate.AddHours(hours).ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// A new operation takes its defaults from its line and order, its warehouse and
        /// department from the line's partner.
        /// </summary>
        static string? OperationDefaults(Store store, Dictionary<string, string> p)
        {
            Row? line = store.FindBy("FSSROLines", ("SroNum", Get(p, "SroNum")), ("SroLine", Get(p, "SroLine")));
            if (line == null)
                return $"Service order line {Get(p, "SroNum")}-{Get(p, "SroLine")} does not exist.";
            Row? sro = store.FindBy("FSSROs", ("SroNum", Get(p, "SroNum")));
            foreach (string name in new[] { "ProductCode", "BillCode", "BillType", "PartnerId" })
                Default(p, name, line.Get(name) ?? sro?.Get(name));
            Row? partner = store.FindBy("FSPartners", ("PartnerId", Get(p, "PartnerId")));
            Default(p, "Whse", partner?.Get("Whse"));
            Default(p, "Dept", partner?.Get("Dept"));
            Default(p, "Pricecode", sro?.Get("Pricecode"));
            TaxCodes(store, p, sro);
            return null;
        }

        /// <summary>
        /// Material, labor and miscellaneous transactions: the operation must exist; the defaults
        /// of the operation and partner; cost and price from the item, work code or misc code.
        /// </summary>
        static string? Transaction(Store store, Dictionary<string, string> p)
        {
            Row? oper = store.FindBy("FSSROOpers", ("SroNum", Get(p, "SroNum")), ("SroLine", Get(p, "SroLine")), ("SroOper", Get(p, "SroOper")));
            if (oper == null)
                return $"Service order operation {Get(p, "SroNum")}-{Get(p, "SroLine")}-{Get(p, "SroOper")} does not exist.";
            Row? line = store.FindBy("FSSROLines", ("SroNum", Get(p, "SroNum")), ("SroLine", Get(p, "SroLine")));
            Row? sro = store.FindBy("FSSROs", ("SroNum", Get(p, "SroNum")));
            Default(p, "PartnerId", oper.Get("PartnerId"));
            Row? partner = store.FindBy("FSPartners", ("PartnerId", Get(p, "PartnerId")));
            Default(p, "PostDate", Get(p, "TransDate"));
            Default(p, "BillCode", oper.Get("BillCode") ?? line?.Get("BillCode") ?? sro?.Get("BillCode"));
            Default(p, "Whse", partner?.Get("Whse"));
            Default(p, "Dept", partner?.Get("Dept"));
            Default(p, "ReimbPartner", partner?.Get("ReimbMatl"));
            Default(p, "Pricecode", sro?.Get("Pricecode"));
            Default(p, "Disc", "0");
            TaxCodes(store, p, sro);
            if (Get(p, "Item") != "")
            {
                Row? item = store.FindBy("SLItems", ("Item", Get(p, "Item")));
                if (item == null)
                    return $"Item {Get(p, "Item")} does not exist.";
                p["Description"] = item.Get("Description") ?? "";
                p["UM"] = item.Get("UM") ?? "";
                foreach (string name in new[] { "CostConv", "MatlCostConv", "Cost" })
                    Default(p, name, item.Get("UnitCost"));
                Default(p, "PriceConv", item.Get("UnitPrice"));
                Default(p, "RefType", "I");
                Row? location = store.Rows("SLItemLocs").Where(row => row.Get("Item") == item.Get("Item") && row.Get("Whse") == Get(p, "Whse"))
                    .OrderBy(row => int.TryParse(row.Get("Rank"), out int rank) ? rank : int.MaxValue).FirstOrDefault();
                Default(p, "Loc", location?.Get("Loc"));
                if (item.Get("LotTracked") == "1")
                    Default(p, "Lot", store.FindBy("SLLotLocs", ("Item", Get(p, "Item")), ("Whse", Get(p, "Whse")), ("Loc", Get(p, "Loc")))?.Get("Lot"));
            }
            if (p.ContainsKey("MiscCode"))
            {
                Default(p, "MiscCode", partner?.Get("MiscCode"));
                Row? misc = store.FindBy("FSMiscCodes", ("MiscCode", Get(p, "MiscCode")));
                Default(p, "Description", misc?.Get("Description"));
                Default(p, "Cost", misc?.Get("Cost"));
                Default(p, "Price", misc?.Get("Price"));
            }
            if (p.ContainsKey("WorkCode"))
            {
                Row? work = store.FindBy("FSWorkCodes", ("WorkCode", Get(p, "WorkCode")));
                Default(p, "Description", work?.Get("Description"));
                Default(p, "LbrCost", work?.Get("LbrCost"));
                Default(p, "Rate", work?.Get("Rate"));
            }
            return null;
        }

        /// <summary>
        /// Stand-in tax: the tax codes of the order's customer.
        /// </summary>
        static void TaxCodes(Store store, Dictionary<string, string> p, Row? sro)
        {
            Row? customer = store.FindBy("SLCustomers", ("CustNum", sro?.Get("CustNum")), ("CustSeq", sro?.Get("CustSeq")));
            Default(p, "TaxCode1", customer?.Get("TaxCode1"));
            Default(p, "TaxCode2", customer?.Get("TaxCode2"));
        }

        static string Get(Dictionary<string, string> p, string name)
        {
            return p.TryGetValue(name, out string? value) ? value : "";
        }

        /// <summary>
        /// Sets a value that the caller left empty.
        /// </summary>
        static void Default(Dictionary<string, string> p, string name, string? value)
        {
            if (Get(p, name) == "" && !string.IsNullOrEmpty(value))
                p[name] = value;
        }

        /// <summary>
        /// The named parameters as row values, an empty one as null.
        /// </summary>
        static JsonObject Values(Dictionary<string, string> p, IEnumerable<string> names)
        {
            var values = new JsonObject();
            foreach (string name in names)
                values[name] = Get(p, name) == "" ? null : p[name];
            return values;
        }
    }
}
