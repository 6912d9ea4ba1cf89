// MobileServiceGetDataSp of the replacement back office (README, "Stand-ins"): the device's
// download. For the partner of the signed-in user it answers the TransactionalDataResponse that
// the client's sync reads: the seed's settings, the company logo when the device asks for it, and
// one array per table of the rows that the partner works with (property names as in the client's
// table classes, dates as "yyyy-MM-dd HH:mm:ss.fff", binary values left for the device to download
// through NativeGetImage). Without a timestamp of this database (first or forced sync) it sends
// every such row with ToInsert and has the device clear its old data; with one, only the rows
// changed since, and ToRemove for those deleted or no longer the partner's. It answers in batches
// of about BatchSize records; the cursor is the index of the next table.
//   Parameters: 0 customer filter, 1 item filter, 2 unit filter, 3 slow-moving items, 4 obsolete
//   items, 5 history days, 6 device id, 7 user, 8 device name, 9 (out) clear old data, 10 (in/out)
//   timestamp, 11 (in/out) next table, 12 (in/out) sync sequence, 13 (in) options JSON, commas as
//   #COMMA# / (out) the response JSON, 14 (out) infobar.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IdoServer
{
    public static class SyncData
    {
        const int BatchSize = 100;

        /// <summary>
        /// The tables in the order sent: the custom field definitions before the records that use them.
        /// </summary>
        static readonly string[] Tables =
        {
            "SLMobileDeviceIDOs", "SLMobileDeviceFields", "SLMobileDeviceChildIDOs", "SLMobileDeviceIDOLinks", "SLSites", "FSParms",
            "SLInvparms", "SLUMs", "SLWhses", "SLReasons", "FSApptStats", "FSStatCodes", "FSUnitStatCodes", "FSPriorCodes", "FSOperCodes",
            "FSWorkCodes", "FSMiscCodes", "FSPayTypes", "FSInspectTypes", "FSMeasTypeResps", "DocumentTypes", "FSReasons", "FSReasonSpecs",
            "FSResolutions", "FSResolutionSpecs", "CCISystems", "CCIParms", "CCICards", "FSPartners", "FSPartnerAreas", "SLCustomers",
            "SLItems", "SLItemWhses", "SLItemLocs", "SLLotLocs", "FSUnits", "FSConfigs", "FSSROs", "FSSROLines", "FSSROOpers", "FSSROMatls",
            "FSSROLabors", "FSSROMiscs", "FSSROInspects", "FSSROSerials", "FSSROReasons", "FSIncidents", "FSIncReasons", "FSSchedules",
            "SLObjectNotes", "DocumentObjectAndRefViews", "LocalCustomRecords",
        };
        static readonly string[] SroFamily = { "FSSROs", "FSSROLines", "FSSROOpers", "FSSROMatls", "FSSROLabors", "FSSROMiscs", "FSSROInspects", "FSSROSerials", "FSSROReasons" };

        /// <summary>
        /// Binary properties, which the device downloads on its own: attachments when it asks for
        /// attachments, the pictures when it asks for images.
        /// </summary>
        static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            ["DocumentObjectAndRefViews"] = "DocumentObject",
            ["FSPartners"] = "DerPrimaryPicture",
            ["SLCustomers"] = "Picture",
            ["SLMobileDeviceIDOs"] = "Picture",
        };
        static readonly Regex IdoDate = new Regex(@"^(\d{4})(\d\d)(\d\d) (\d\d:\d\d:\d\d\.\d{3})$");

        public static (string[] Parameters, int ReturnValue) Build(Store store, JsonObject seed, string user, string[] values)
        {
            string[] p = Enumerable.Range(0, 15).Select(i => i < values.Length ? values[i] : "").ToArray();
            lock (store.Gate)
            {
                Row? partner = store.FindBy("FSPartners", ("UserName", user));
                if (partner == null)
                {
                    p[14] = $"User {user} is not a service partner.";
                    return (p, 16);
                }
                JsonObject options = Options(p[13]);
                // The timestamp: "database:change" after a complete sync; between the batches of
                // one, "database:since:upTo", since empty in a full sync. The device keeps the
                // first batch's stamp as the sync's own, so a new sync (cursor 0) goes on from upTo.
                string[] stamp = p[10].Split(':');
                int cursor = int.TryParse(p[11], out int table) ? table : 0;
                long since = stamp.Length > 1 && stamp[0] == store.DbId && long.TryParse(stamp[cursor == 0 ? stamp.Length - 1 : 1], out long changed) ? changed : -1;
                bool full = since < 0;
                long upTo = cursor > 0 && stamp.Length > 2 && long.TryParse(stamp[2], out long last) ? last : store.LastChange;
                var scope = new Scope(store, partner, p);
                JsonObject reply = seed["Settings"]!.DeepClone().AsObject();
                if (cursor == 0 && Flag(options, "IncludeLogo"))
                    reply["CompanyImage"] = (string?)seed["CompanyImage"];
                int count = 0, next = cursor;
                while (next < Tables.Length && count < BatchSize)
                {
                    string name = Tables[next++];
                    var records = new JsonArray();
                    foreach (Row row in scope.Rows(name))
                    {
                        bool included = !row.Deleted && scope.Includes(name, row);
                        if (full ? included : scope.Stamp(name, row) > since)
                            records.Add(Record(name, row, included, full, options));
                    }
                    if (records.Count > 0)
                        reply[name] = records;
                    count += records.Count;
                }
                reply["RecordCount"] = count;
                bool more = next < Tables.Length;
                p[9] = full && cursor == 0 ? "true" : "false";
                p[10] = more ? $"{store.DbId}:{(full ? "" : since.ToString())}:{upTo}" : $"{store.DbId}:{upTo}";
                p[11] = more ? next.ToString() : "0";
                p[12] = ((int.TryParse(p[12], out int sequence) ? sequence : 0) + 1).ToString();
                p[13] = reply.ToJsonString();
                p[14] = "";
                return (p, 0);
            }
        }

        /// <summary>
        /// A row as the device reads it; only its RowPointer and ToRemove when the partner no
        /// longer has it.
        /// </summary>
        static JsonObject Record(string table, Row row, bool included, bool full, JsonObject options)
        {
            var record = new JsonObject();
            // First: the device maps a custom record's fields by its IDO.
            if (table == "LocalCustomRecords")
                record["IDO"] = row.Ido;
            record["RowPointer"] = row.RowPointer;
            if (!included)
            {
                record["ToRemove"] = true;
                return record;
            }
            record["_ItemId"] = Store.ItemId(row);
            Files.TryGetValue(table, out string? file);
            foreach (KeyValuePair<string, JsonNode?> property in row.Values)
            {
                string? value = (string?)property.Value;
                if (string.IsNullOrEmpty(value))
                    continue;
                if (property.Key == file)
                {
                    if (Flag(options, table == "DocumentObjectAndRefViews" ? "IncludeAttachments" : "IncludeImages"))
                        record["NativeGetImage"] = file;
                    continue;
                }
                Match date = IdoDate.Match(value);
                record[property.Key] = date.Success ? $"{date.Groups[1]}-{date.Groups[2]}-{date.Groups[3]} {date.Groups[4]}" : value;
            }
            record["ToInsert"] = full;
            return record;
        }

        static JsonObject Options(string text)
        {
            try
            {
                return JsonNode.Parse(text.Replace("#COMMA#", ","))?.AsObject() ?? new JsonObject();
            }
            catch (Exception)
            {
                return new JsonObject();
            }
        }

        static bool Flag(JsonObject options, string name)
        {
            return options[name] is JsonValue value && value.TryGetValue(out bool flag) && flag;
        }

        /// <summary>
        /// Which rows the partner gets, and since when each has changed for the partner: a service
        /// order's rows change with its header, lines and operations (the partner may be on any of
        /// them), an incident's reasons with the incident, notes and attachments with their row.
        /// </summary>
        class Scope
        {
            readonly Store store;
            readonly Dictionary<string, List<Row>> rows = new Dictionary<string, List<Row>>();
            readonly Dictionary<string, Func<Row, bool>> includes = new Dictionary<string, Func<Row, bool>>();
            readonly Dictionary<string, long> sroStamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, long> incidentStamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, long> referenced = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            public Scope(Store store, Row partner, string[] p)
            {
                this.store = store;
                string? partnerId = partner.Get("PartnerId"), whse = partner.Get("Whse");
                DateTime cut = int.TryParse(p[5], out int days) ? DateTime.Today.AddDays(-days) : DateTime.MinValue;

                // Service orders with the partner on the order, a line or an operation; closed ones
                // only when opened within the history days.
                string[] assignable = { "FSSROs", "FSSROLines", "FSSROOpers" };
                HashSet<string?> assigned = Set(assignable.SelectMany(Live).Where(row => Same(row.Get("PartnerId"), partnerId)).Select(row => row.Get("SroNum")));
                HashSet<string?> sros = Set(Live("FSSROs").Where(row => assigned.Contains(row.Get("SroNum")) && (row.Get("SroStat") != "C" || Recent(row, "OpenDate", cut))).Select(row => row.Get("SroNum")));
                foreach (string table in SroFamily)
                    includes[table] = row => sros.Contains(row.Get("SroNum"));
                foreach (Row row in assignable.SelectMany(Rows))
                    sroStamps[row.Get("SroNum") ?? ""] = Math.Max(row.Changed, sroStamps.GetValueOrDefault(row.Get("SroNum") ?? ""));

                // The partner's incidents, closed ones within the history days; the partner's
                // appointments, completed ones within the history days.
                HashSet<string?> incidents = Set(Live("FSIncidents").Where(row => Same(row.Get("Owner"), partnerId) && (row.Get("DerClosed") != "1" || Recent(row, "IncDate", cut))).Select(row => row.Get("IncNum")));
                includes["FSIncidents"] = includes["FSIncReasons"] = row => incidents.Contains(row.Get("IncNum"));
                foreach (Row row in Rows("FSIncidents"))
                    incidentStamps[row.Get("IncNum") ?? ""] = row.Changed;
                includes["FSSchedules"] = row => Same(row.Get("PartnerId"), partnerId) && (row.Get("Complete") != "1" || Recent(row, "SchedDate", cut));

                // Customers by the customer filter: 1 those of the partner's work, 2 the partner's
                // own, 3 those in the partner's areas; else all.
                HashSet<string?> work = Set(Live("FSSROs").Where(includes["FSSROs"]).Select(row => row.Get("CustNum"))
                    .Concat(Live("FSIncidents").Where(includes["FSIncidents"]).Select(row => row.Get("CustNum")))
                    .Concat(Live("FSSchedules").Where(includes["FSSchedules"]).Select(row => row.Get("DerRefCustNum"))));
                HashSet<string?> areas = Set(Live("FSPartnerAreas").Where(row => Same(row.Get("PartnerId"), partnerId)).Select(row => row.Get("Region")));
                includes["SLCustomers"] = p[0] switch
                {
                    "1" => row => work.Contains(row.Get("CustNum")),
                    "2" => row => Same(row.Get("PartnerId"), partnerId),
                    "3" => row => areas.Contains(row.Get("Region")),
                    _ => row => true,
                };
                HashSet<string?> customers = Set(Live("SLCustomers").Where(includes["SLCustomers"]).Select(row => row.Get("CustNum")));

                // Units by the unit filter: 1 and 3 those on the partner's work, 2 those of the
                // customers sent; else all.
                HashSet<string?> workUnits = Set(Live("FSSROLines").Where(includes["FSSROLines"]).Select(row => row.Get("SerNum"))
                    .Concat(Live("FSIncidents").Where(includes["FSIncidents"]).Select(row => row.Get("SerNum"))));
                includes["FSUnits"] = p[2] switch
                {
                    "1" or "3" => row => workUnits.Contains(row.Get("SerNum")),
                    "2" => row => customers.Contains(row.Get("CustNum")),
                    _ => row => true,
                };

                // Items by the item filter (1: those stocked in the partner's warehouse); slow-moving
                // and obsolete ones only when asked for. Their stock rows with them.
                HashSet<string?> stocked = Set(Live("SLItemWhses").Where(row => Same(row.Get("Whse"), whse)).Select(row => row.Get("Item")));
                includes["SLItems"] = row => (p[1] != "1" || stocked.Contains(row.Get("Item")))
                    && (row.Get("Stat") != "S" || p[3] == "1") && (row.Get("Stat") != "O" || p[4] == "1");
                HashSet<string?> items = Set(Live("SLItems").Where(includes["SLItems"]).Select(row => row.Get("Item")));
                foreach (string table in new[] { "SLItemWhses", "SLItemLocs", "SLLotLocs" })
                    includes[table] = row => items.Contains(row.Get("Item")) && (p[1] != "1" || Same(row.Get("Whse"), whse));

                // Notes and attachments of the rows sent, the custom records' too.
                foreach (string table in Tables.Take(Array.IndexOf(Tables, "SLObjectNotes")).Append("LocalCustomRecords"))
                {
                    foreach (Row row in Live(table).Where(row => Includes(table, row)))
                        referenced[row.RowPointer] = Stamp(table, row);
                }
                includes["SLObjectNotes"] = row => referenced.ContainsKey(row.Get("RefRowPointer") ?? "");
                includes["DocumentObjectAndRefViews"] = row => referenced.ContainsKey(row.Get("TableRowPointer") ?? "");
            }

            /// <summary>
            /// The rows of a table with the deletion markers; the custom records are the rows of
            /// the site-defined IDOs.
            /// </summary>
            public List<Row> Rows(string table)
            {
                if (!rows.TryGetValue(table, out List<Row>? list))
                {
                    list = table == "LocalCustomRecords"
                        ? Live("SLMobileDeviceIDOs").Where(ido => ido.Get("IsSystem") != "1").SelectMany(ido => store.Rows(ido.Get("IdoName") ?? "", true)).ToList()
                        : store.Rows(table, true);
                    rows[table] = list;
                }
                return list;
            }

            public bool Includes(string table, Row row)
            {
                return !includes.TryGetValue(table, out Func<Row, bool>? include) || include(row);
            }

            /// <summary>
            /// The change number after which the row is to be sent again.
            /// </summary>
            public long Stamp(string table, Row row)
            {
                if (SroFamily.Contains(table))
                    return Math.Max(row.Changed, sroStamps.GetValueOrDefault(row.Get("SroNum") ?? ""));
                if (table == "FSIncidents" || table == "FSIncReasons")
                    return Math.Max(row.Changed, incidentStamps.GetValueOrDefault(row.Get("IncNum") ?? ""));
                if (table == "SLObjectNotes" || table == "DocumentObjectAndRefViews")
                    return Math.Max(row.Changed, referenced.GetValueOrDefault(row.Get(table == "SLObjectNotes" ? "RefRowPointer" : "TableRowPointer") ?? ""));
                return row.Changed;
            }

            IEnumerable<Row> Live(string table)
            {
                return Rows(table).Where(row => !row.Deleted);
            }

            static HashSet<string?> Set(IEnumerable<string?> values)
            {
                return new HashSet<string?>(values, StringComparer.OrdinalIgnoreCase);
            }

            static bool Same(string? a, string? b)
            {
                return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }

            static bool Recent(Row row, string name, DateTime cut)
            {
                return !DateTime.TryParseExact(row.Get(name), "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) || date >= cut;
            }
        }
    }
}
