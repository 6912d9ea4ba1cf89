/*
 * Collects keys of records that other downloaded data refers to, then fetches from the REST
 * service only those missing from the local database. CacheValue checks the table name against
 * four supported tables, builds a key (one value, or two joined with '~'), and stores it once per
 * table in DependentData. ProcessCachedRecordsAsync later reads those keys table by table, checks
 * the local store for each through the database factory, and requests absent ones through the REST
 * factory, returning the fetched rows in four lists. Keys must be cached before processing, and
 * nothing in this class removes them, so a second run sees the same keys again.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.Wrappers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.REST
{
    public class DependentDataDownload : IDependentDataDownload
    {
        /// <summary>
        /// Maps each supported table name to its distinct cached keys in insertion order; a key is
        /// either one value or value1 and value2 joined as value1~value2.
        /// </summary>
        private readonly IDictionary<string, IList<string>> _dependentData;
        public IDictionary<string, IList<string>> DependentData => _dependentData;

        private readonly ILogger Logger;
        private readonly IDatabaseIntegrationFactory DatabaseIntegrationFactory;
        private readonly IRESTIntegrationFactory RESTIntegrationFactory;
        private readonly IEssentialsWrapper EssentialsWrapper;

        /// <summary>
        /// The factories and logger are required; the EssentialsWrapper is created here rather than
        /// injected and is used only to read the device ID when unit configuration is downloaded.
        /// </summary>
        public DependentDataDownload(IDatabaseIntegrationFactory databaseIntegrationFactory, IRESTIntegrationFactory rESTIntegrationFactory, ILogger logger)
        {
            _dependentData = new Dictionary<string, IList<string>>();
            DatabaseIntegrationFactory = databaseIntegrationFactory ?? throw new ArgumentNullException(nameof(DatabaseIntegrationFactory));
            RESTIntegrationFactory = rESTIntegrationFactory ?? throw new ArgumentNullException(nameof(RESTIntegrationFactory));
            Logger = logger ?? throw new ArgumentNullException(nameof(Logger));
            EssentialsWrapper = new EssentialsWrapper();
        }

        /// <summary>
        /// Rejects unknown tables with a logged ArgumentException, ignores a null first value, and
        /// for SLCustomers and FSUnits also ignores a missing second value, since those lookups
        /// split the key into two parts.
        /// </summary>
        public void CacheValue(string Table, string value1, string value2)
        {
            if ((Table != "SLCustomers" && Table != "SLItems" && Table != "FSUnits" && Table != "FSSROInspects"))
            {
                string message = Table + " is not a supported table to download dependent data.";
                Logger.WriteToLogAsync(false, message);
                throw new ArgumentException(message);
            }

            if (value1 == null)
            {
                return;
            }

            if (value2 == null && (Table == "SLCustomers" || Table == "FSUnits"))
            {
                return;
            }

            string value;

            // Example: value1 "C100" with value2 "1" is stored as "C100~1"; with value2 null, for
            // SLItems, only value1 is stored.
            if (value2 != null)
            {
                value = value1 + "~" + value2;
            }
            else
            {
                value = value1;
            }

            if (!DependentData.ContainsKey(Table))
            {
                DependentData.Add(Table, new List<string>() { value });
            }
            else
            {
                // Duplicates are skipped with a linear search, so each key is looked up at most
                // once per processing run.
                if (!DependentData[Table].Contains(value))
                {
                    DependentData[Table].Add(value);
                }
            }
        }

        /// <summary>
        /// Tables are handled in the fixed order customers, units, items, inspections, awaiting
        /// each REST call one at a time; each returned list is empty when its table has no keys or
        /// nothing was fetched.
        /// </summary>
        public async Task<(List<FSUnits> units, List<SLItems> items, List<SLCustomers> customers, List<FSSROInspects> inspections)> ProcessCachedRecordsAsync()
        {
            List<FSUnits> units = new List<FSUnits>();
            List<SLItems> items = new List<SLItems>();
            List<SLCustomers> customers = new List<SLCustomers>();
            List<FSSROInspects> inspections = new List<FSSROInspects>();

            // With no cached keys the four empty lists are returned without creating any database
            // or REST integration.
            if (DependentData?.Count == 0)
            {
                return (units, items, customers, inspections);
            }

            if (DependentData.ContainsKey("SLCustomers"))
            {
                // The database integration is disposed at the end of this block; the REST
                // integration is not wrapped in a using.
                using (var db = DatabaseIntegrationFactory.Create<SLCustomers>())
                {
                    var rest = RESTIntegrationFactory.Create<SLCustomers>();

                    foreach (string x in DependentData["SLCustomers"])
                    {
                        // Key parts come back by splitting on '~'; for "C100~1", custNum is "C100"
                        // and custSeq is "1". CacheValue only stores customer keys that have a
                        // second value, so index 1 exists.
                        string [] xyz = x.Split('~');
                        string custNum = xyz[0];
                        string custSeq = xyz[1];

                        // Only customers absent locally are requested; CustNum is quoted with
                        // Shared.ValueQuoted while CustSeq is passed as is, in both the local and
                        // the remote filter.
                        if (db.GetRecord(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(custNum) }, { "CustSeq", custSeq } }) == null)
                        {
                            var t = await rest.GetRecordsAsync(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(custNum) }, { "CustSeq", custSeq } });

                            if (t.Count > 0)
                            {
                                customers.AddRange(t);
                            }
                        }
                    }
                }
            }

            if (DependentData.ContainsKey("FSUnits"))
            {
                using (var db = DatabaseIntegrationFactory.Create<FSUnits>())
                {
                    var rest = RESTIntegrationFactory.Create<FSUnits>();
                    // A separate REST integration for FSConfigs is used below to fetch
                    // configuration for units that were newly found.
                    var restConfig = RESTIntegrationFactory.Create<FSConfigs>();

                    foreach (string x in DependentData["FSUnits"])
                    {
                        string[] xyz = x.Split('~');
                        string serNum = xyz[0];
                        string item = xyz[1];

                        if (db.GetRecord(new Dictionary<string, string>() { { "SerNum", Shared.ValueQuoted(serNum) }, { "Item", Shared.ValueQuoted(item) } }) == null)
                        {
                            var t = await rest.GetRecordsAsync(new Dictionary<string, string>() { { "SerNum", Shared.ValueQuoted(serNum) }, { "Item", Shared.ValueQuoted(item) } });

                            if (t.Count > 0)
                            {
                                units.AddRange(t);
                                // Only the first returned unit's CompId is checked; configuration
                                // is downloaded when no local FSConfigs row has that CompId.
                                List<KeyValuePair<string, object>[]> results = db.RunCustomSql("SELECT * FROM FSConfigs WHERE CompId = ?", t[0].CompId);

                                if (results == null || results.Count == 0)
                                {
                                    string DeviceId = await EssentialsWrapper.GetValueAsync(Constant.SecureKeys.DeviceID);

                                    // The device ID and CompId go as one comma-separated argument
                                    // string with a trailing comma, followed by a sync of
                                    // MobileConfigs filtered by that device ID; a failed sync is
                                    // only logged, and the unit stays in the result.
                                    await restConfig.RunMethodAsync("SLMobileDeviceDatas", "MobilePrepConfigListSp", $"{DeviceId},{t[0].CompId},", null);

                                    if (!await restConfig.SyncRecordsAsync(new Dictionary<string, string>() { { "DeviceId", Shared.ValueQuoted(DeviceId) } }, 600, "MobileConfigs"))
                                    {
                                        Logger.WriteToLogAsync(false, $"Unable to download configuration for Unit with CompId {t[0].CompId}");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (DependentData.ContainsKey("SLItems"))
            {
                using (var db = DatabaseIntegrationFactory.Create<SLItems>())
                {
                    var rest = RESTIntegrationFactory.Create<SLItems>();

                    foreach (string x in DependentData["SLItems"])
                    {
                        // SLItems keys are used whole as the Item filter, without splitting on
                        // '~'.
                        if (db.GetRecord(new Dictionary<string, string>() { { "Item", Shared.ValueQuoted(x) } }) == null)
                        {
                            var t = await rest.GetRecordsAsync(new Dictionary<string, string>() { { "Item", Shared.ValueQuoted(x) } });

                            if (t.Count > 0)
                            {
                                items.AddRange(t);
                            }
                        }
                    }
                }
            }

            if (DependentData.ContainsKey("FSSROInspects"))
            {
                using (var inspects = DatabaseIntegrationFactory.Create<FSSROInspects>())
                {
                    var inspectsRest = RESTIntegrationFactory.Create<FSSROInspects>();
                    foreach (string x in DependentData["FSSROInspects"])
                    {
                        var tbl = inspects.GetRecord(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(x) } });

                        // Unlike the other tables, an inspection is refetched only when it already
                        // exists locally but has SecCdSequence 0 or an empty SerNum; row pointers
                        // with no local record are skipped.
                        if (tbl != null && (tbl.SecCdSequence == 0 || string.IsNullOrEmpty(tbl.SerNum)))
                        {
                            var t = await inspectsRest.GetRecordsAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(x) } });

                            if (t.Count > 0)
                            {
                                // Remote rows are returned only when the first one differs from
                                // the local record in SerNum or SecCdSequence, so an unchanged
                                // server copy adds nothing.
                                if (t[0].SerNum != tbl.SerNum || t[0].SecCdSequence != tbl.SecCdSequence)
                                {
                                    inspections.AddRange(t);
                                }
                            }
                        }
                    }
                }
            }

            return (units, items, customers, inspections);
        }

    }
}
