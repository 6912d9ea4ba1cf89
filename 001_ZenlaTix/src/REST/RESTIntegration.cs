/*
 * Moves records of one local table type T between the device's local database and a host REST
 * service, where each T maps to an IDO name resolved in the constructor. The constructor fixes the
 * state every other member reads: the IDO name, the custom-field name map, custom insert/update
 * and pre-upload methods, the parent link and the list of properties to sync. Downloads go through
 * SyncRecordsAsync or GetRecordsCheckAsync. Both page with bookmarks, split wide column lists into
 * several URLs with BuildRestString and join the pieces by RowPointer in RebuildSplitRecords, then
 * either write rows locally in ProcessResults or return typed objects from GetResults. Uploads go
 * from UploadChanges into UploadRecordAsync, which chooses insert or update, swaps placeholder
 * parent keys for host keys, runs pre-upload methods, sends the save and, on failure, records
 * conflicts through ConflictCheck, CreateConflict and CreateInformationalConflict.
 */
using ExtensionMethods;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using Newtonsoft.Json;
using static SQLite.SQLite3;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZenlaTix.REST
{
    /// <summary>
    /// T needs a public parameterless constructor because ProcessResults and GetResults build each
    /// downloaded row with new T() before filling its properties by reflection. If the constructor
    /// hits an exception, the instance keeps only the fields set before it, so later calls may find
    /// a null properties array or an empty _IDO.
    /// </summary>
    public class RESTIntegration<T> : IRESTIntegration<T> where T : new()
    {
        /// <summary>
        /// Created once in the constructor from the user name and password held in
        /// Shared.LocalSettings at that moment. Every download, save, delete and method call in
        /// this class goes through it, and UploadRecordAsync also hands it to RunPreUploadMethod.
        /// </summary>
        private RestService _rs;
        /// <summary>
        /// Host resource name used in every request and as the TableName key for local conflict,
        /// modified-field and remap rows. It stays empty if the constructor cannot resolve it. A
        /// name starting with LOCAL_ sets bLocal.
        /// </summary>
        protected string _IDO = "";
        /// <summary>
        /// Every runtime property of T, including SyncIgnore ones. UploadRecordAsync and
        /// ProcessResults read it as properties[properties.IndexOf(name)], so for uploads T is
        /// expected to expose RowPointer, _ItemId, IsPending, IsUpdated and RemovePostUpload.
        /// </summary>
        protected PropertyInfo[] properties;
        /// <summary>
        /// Properties actually requested from and sent to the host. It is properties minus the
        /// SyncIgnore ones that have no custom-field mapping, and minus those whose MinimumVersion
        /// the host does not meet. Its order decides where BuildRestString splits the column list
        /// and the order of properties in an upload.
        /// </summary>
        protected List<PropertyInfo> _idoProperties;
        /// <summary>
        /// WHERE text used by SyncRecordsAsync and GetRecordsCheckAsync when no override dictionary
        /// is given. It is set from the constructor's filter argument and replaced by SetFilter.
        /// </summary>
        protected string _filter = "";
        /// <summary>
        /// True for LOCAL_ tables, which exist only on the device. For them SyncRecordsAsync
        /// returns true, GetRecordsCheckAsync returns an empty result and UploadRecordAsync returns
        /// an empty response, all without contacting the host.
        /// </summary>
        protected bool bLocal = false;
        /// <summary>
        /// Parent IDO name and the columns that link a child to it. When a parent is known,
        /// UploadRecordAsync loads the remap rows of all ancestor records so that placeholder key
        /// values can be swapped for host-assigned ones. For LocalCustomRecords the parent name is
        /// found in the constructor but _linkBy is left unset.
        /// </summary>
        protected string _parentIDO;
        protected string[] _linkBy;
        /// <summary>
        /// Row cap for GetRecordsCheckAsync and for the single-row refreshes inside
        /// UploadRecordAsync and DeleteRecord. It starts at 0 and is sent as rowcap=0.
        /// SyncRecordsAsync uses its own rowCap argument instead.
        /// </summary>
        protected int _rowCap = 0;
        /// <summary>
        /// Maps a local property name to the host property name for custom fields that are not
        /// download-only. Requests and uploads translate local names to host names through it;
        /// ProcessResults and ConflictCheck search its values to map host names back. A repeated
        /// LocalProperty makes Dictionary.Add throw in the constructor, whose catch logs the error
        /// and skips all later setup.
        /// </summary>
        private Dictionary<string, string> CustomFieldMap = new Dictionary<string, string>();
        /// <summary>
        /// Custom insert and update parameters, keyed by the upload property whose value fills the
        /// slot. When no upload property has that key, the dictionary value itself is sent. Entry
        /// order is the order of the comma-separated method arguments.
        /// </summary>
        public Dictionary<string, string> _CustomInsertParms;
        public Dictionary<string, string> _CustomUpdateParms;
        /// <summary>
        /// IDO that owns the custom insert or update method. If it is null at upload time it is set
        /// to _IDO and keeps that value for later uploads.
        /// </summary>
        public string _CustomInsertIDO;
        public string _CustomUpdateIDO;
        /// <summary>
        /// When set, inserts (or updates) call this method through _rs.MethodAsync instead of the
        /// standard JSON save.
        /// </summary>
        public string _CustomInsertMethod;
        public string _CustomUpdateMethod;
        /// <summary>
        /// Methods run in list order before each record is sent. Each may change or add upload
        /// values, and later methods and the final save see those changes.
        /// </summary>
        public List<PreUploadMethod> _PreUploadMethods;
        /// <summary>
        /// Position in the custom insert method's returned Parameters that holds its message text.
        /// It is read only when the method returns a non-zero ReturnValue.
        /// </summary>
        public int? _CustomInsertInfobarIndex;
        /// <summary>
        /// Host field passed to LocalConflictFactory for every conflict row. Any custom field with
        /// FieldStyle H sets it, so the last H field wins. Without an H field, the first field seen
        /// with Sequence 1 is used. Example: fields (Sequence 1, style X) then (Sequence 2, style
        /// H) give the second; two fields with Sequence 1 and no H give the first.
        /// </summary>
        private readonly string CustomHeaderField;
        private readonly IReflectionHelper reflectionHelper;
        private readonly IVersionSupport versionSupport;
        /// <summary>
        /// Quoted RowPointers of every ancestor of the record being uploaded, filled by
        /// GetAllParents. There is one list per instance, and UploadRecordAsync clears it before
        /// each fill.
        /// </summary>
        private readonly List<string> ParentRefRowPointers;
        /// <summary>
        /// Set once by a host version check in the constructor. When true, downloaded decimals are
        /// parsed with the invariant format; otherwise they are parsed with the device culture.
        /// </summary>
        private readonly bool bUseInvariant;
        private List<SLMobileDeviceIDOLinks> customParentLinks;

        /// <summary>
        /// Raised once per downloaded record in ProcessResults, with the new T as sender, before
        /// the batch is inserted locally. A handler therefore works on the same object that is then
        /// stored.
        /// </summary>
        public event EventHandler PostProcess;
        /// <summary>
        /// Raised on the main thread after a download batch, an empty result, a failed request or a
        /// failed pre-upload method. Message is null on success, and RecordCount holds the number
        /// of rows the host returned.
        /// </summary>
        public event PostProcessEventHandler PostProcessAll;

        /// <summary>
        /// Resolves, in this order, the IDO name, the custom-field map and custom methods, the
        /// parent link, the synced property list and finally the filter. The order matters because
        /// the later steps depend on _IDO and CustomFieldMap. Any exception is logged and ends
        /// setup early, leaving the remaining fields at their defaults. Values in the filter
        /// dictionary follow BuildWhere's rules, so text values must already be quoted.
        /// </summary>
        public RESTIntegration(Dictionary<string, string> filter = null, IVersionSupport versionSupport = null, string IDO = null)
        {
            try
            {

                this.versionSupport = versionSupport;
                // The credentials passed here are whatever Shared.LocalSettings holds when the
                // instance is built.
                _rs = new RestService(Shared.LocalSettings.gUserName, Shared.LocalSettings.gPwd);
                var logger = LoggerFactory.Create(DatabaseHelperFactory.Create());
                reflectionHelper = ReflectionHelperFactory.Create(logger);
                // versionSupport defaults to null but is dereferenced here, so a null value throws
                // and the catch below leaves every later field unset. The result of this version
                // test fixes bUseInvariant for decimal parsing in ProcessResults and GetResults.
                bUseInvariant = versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9);
                // Created before the IDO check, so the list exists even when the constructor
                // returns early because no IDO name was found.
                ParentRefRowPointers = new List<string>(); 
                // Name precedence: first the explicit IDO argument, then the SQLite Table
                // attribute on T. With neither, the constructor logs and returns, leaving _IDO
                // empty and properties null.
                if (IDO != null)
                {
                    _IDO = IDO;
                }
                else if (typeof(T).GetTypeInfo().GetCustomAttribute<SQLite.TableAttribute>() is SQLite.TableAttribute attr)
                {
                    _IDO = attr.Name;
                }
                else
                { Shared.WriteToLog(true, "RESTIntegration", $"IDO not set for: {GetType().ToString()}"); return; }

                // Only custom fields that have both a local and a host name and are not
                // download-only enter the map. The same pass picks CustomHeaderField.
                var fields = Shared.GetCustomFields(_IDO);
                foreach (var field in fields)
                {
                    if (field.LocalProperty != null && field.Property != null && field.DownloadOnly == false)
                    {
                        CustomFieldMap.Add(field.LocalProperty, field.Property);
                        if (field.FieldStyle == "H")
                            CustomHeaderField = field.Property;
                        else if (CustomHeaderField == null && field.Sequence == 1)
                            CustomHeaderField = field.Property;
                    }
                }

                // Fills the pre-upload list and the custom insert and update settings for this IDO
                // through out parameters. They are public fields, so callers may change them
                // afterwards.
                Shared.GetCustomMethods(_IDO, out _PreUploadMethods, out _CustomUpdateIDO, out _CustomUpdateMethod, out _CustomUpdateParms, out _CustomInsertIDO, out _CustomInsertMethod, out _CustomInsertParms, out _CustomInsertInfobarIndex);

                Shared.WriteToLog(false, "RESTIntegration", $"Initializing RESTIntegration for {_IDO}");

                // A ParentTable attribute on T supplies the parent IDO and the link columns
                // directly.
                var parentTable = typeof(T).GetTypeInfo().GetCustomAttribute(typeof(ParentTable)) as ParentTable;
                if (parentTable != null)
                {
                    _parentIDO = parentTable._name;
                    _linkBy = parentTable._linkby;
                }
                else if (typeof(T) == typeof(LocalCustomRecords))
                {
                    // For LocalCustomRecords the parent comes from the locally stored child-IDO
                    // row for this IDO. When there is no such row, _parentIDO stays null and
                    // uploads skip parent remapping.
                    var childIdo = new DatabaseIntegrationFactory().Create<SLMobileDeviceChildIDOs>(true, null, null).GetRecord(new Dictionary<string, string>() { { "IdoName", Shared.ValueQuoted(_IDO) } });
                    _parentIDO = childIdo?.ParentIdoName;
                    if (_parentIDO != null)
                    {
                        var idoLinks = new DatabaseIntegrationFactory().Create<SLMobileDeviceIDOLinks>(true, null, null);
                        customParentLinks = idoLinks.GetRecords(new Dictionary<string, string>() { { "IdoName", Shared.ValueQuoted(childIdo.IdoName) }, { "ParentIdoName", Shared.ValueQuoted(childIdo.ParentIdoName) } }, "", 0, "");
                    }
                }

                // All runtime properties of T, including inherited ones. _idoProperties keeps this
                // order.
                properties = typeof(T).GetRuntimeProperties().ToArray();
                _idoProperties = new List<PropertyInfo>();

                for (int i = 0; i < properties.Length; i++)
                {
                    // A SyncIgnore property is still synced when it has a custom-field mapping,
                    // because that mapping ties it to a host field.
                    if (properties[i].GetCustomAttribute(typeof(SyncIgnore)) is SyncIgnore ignore && !CustomFieldMap.ContainsKey(properties[i].Name))
                        continue;
                    // Properties that need a newer host version than the one connected are left
                    // out, so they are never requested or sent.
                    if (properties[i].GetCustomAttribute(typeof(MinimumVersion)) is MinimumVersion minVersion)
                    {
                        if (!versionSupport.IsSyteLineMinimumSupported(minVersion._Major10, minVersion._Minor10, minVersion._Release10, minVersion._Build10, minVersion._Major9, minVersion._Minor9, minVersion._Release9, minVersion._Build9))
                            continue;
                    } 
                    _idoProperties.Add(properties[i]);
                }

                // This check comes after the property list is built, so a LOCAL_ table still has
                // full metadata even though it never contacts the host.
                if (_IDO.StartsWith("LOCAL_"))
                    bLocal = true;

                //Build Filter
                _filter = BuildWhere(filter);
                Shared.WriteToLog(false, "RESTIntegration", $"Filter Set to {_filter}");
            }
            catch (Exception ex)
            {
                // Setup errors are only logged. The object is still returned, and its later calls
                // work with whatever was set before the failure.
                Shared.WriteToLog(true, "RESTIntegration" + _IDO, ex.Message);
            }
        }
        /// <summary>
        /// Walks up the parent chain through IChildTable.GetParent and appends each ancestor's
        /// quoted RowPointer, nearest first. It stops when GetParent returns null or the parent
        /// record is not an IChildTable. It only appends, so callers clear ParentRefRowPointers
        /// first. Example: a line whose parent is an order, whose parent is a customer, yields the
        /// order's RowPointer and then the customer's.
        /// </summary>
        public void GetAllParents(IChildTable record)
        {
            if (record == null)
                return;
            var parent = record.GetParent(record);
            if (parent == null)
                return;

            // Quoted here because UploadRecordAsync joins these values into an IN list for the
            // RefRowPointer filter on remap rows.
            ParentRefRowPointers.Add(Shared.ValueQuoted(parent.RowPointer));

            if (parent.Record.GetType().GetInterfaces().Contains(typeof(IChildTable)))
                GetAllParents((IChildTable)parent.Record);
        }

        /// <summary>
        /// Replaces the stored WHERE clause used by later syncs that pass no override. A null or
        /// empty dictionary clears it to no filter.
        /// </summary>
        public void SetFilter(Dictionary<string, string> FilterDict)
        {
            //Build Filter
            _filter = BuildWhere(FilterDict);
            Shared.WriteToLog(false, "RESTIntegration", $"Filter Set to {_filter}");
        }

        /// <summary>
        /// Build SQL 'WHERE' section for REST request
        /// </summary>
        /// <param name="keys">Keys for Equality check</param>
        /// <returns>Built filter statement</returns>
        public string BuildWhere(Dictionary<string, string> keys)
        {
            string where = "";

            if (keys == null)
                return "";

            foreach (KeyValuePair<string, string> keyValuePair in keys)
            {
                if (where == "")
                {
                    if (string.IsNullOrEmpty(keyValuePair.Value))
                        where = string.Format("{0} IS NULL", keyValuePair.Key);
                    else if (keyValuePair.Value.StartsWith("("))
                        where = string.Format("{0} IN {1}", keyValuePair.Key, keyValuePair.Value);
                    else
                        where = string.Format("{0}={1}", keyValuePair.Key, keyValuePair.Value);
                }
                else
                {
                    if (string.IsNullOrEmpty(keyValuePair.Value))
                        where = string.Format("{0} AND {1} IS NULL", where, keyValuePair.Key);
                    else if (keyValuePair.Value.StartsWith("("))
                        where = string.Format("{0} AND {1} IN {2}", where, keyValuePair.Key, keyValuePair.Value);
                    else
                        where = string.Format("{0} AND {1}={2}", where, keyValuePair.Key, keyValuePair.Value);
                }
            }
            return where;
        }

        /// <summary>
        /// Build REST request
        /// </summary>
        /// <param name="ido">Requested IDO</param>
        /// <param name="properties">IDO Properties to retrieve</param>
        /// <param name="filter">Filter to build the WHERE statement</param>
        /// <returns>String REST request</returns>
        public string BuildRestString(string ido, List<string> properties, string filter, int rowcap)
        {
            string _restString = "json/";

            //Set ido
            _restString += ido;
            _restString += "/";

            //Set properties
            var prePropLen = _restString.Length;
            _restString += "RowPointer";
            for (int i = 0; i < properties.Count; i++)
            {
                if (properties[i] == "RowPointer")
                    continue;

                // The check adds the encoded column segment so far, the next name, and one. At 260
                // or more the loop ends, and that name and all after it are not requested.
                // Example: a 250-character segment plus a 9-character name gives 260, so that name
                // is left out.
                var propString = properties[i];

                //Ensure 'Uri' is less than 260 characters or w8HttpWebRequest.CreateHttp errors out
                if (_restString.Length - prePropLen + propString.Length + 1 >= 260)//"%2C".Length == 1
                    break;

                _restString = _restString + "%2C" + propString;
            }

            _restString += "/";
            _restString += "adv/?readonly=false";

            //Set Row Cap
            _restString += $"&rowcap={rowcap}";

            //Set Filter
            if (!string.IsNullOrEmpty(filter))
                _restString += "&filter=" + filter.Replace(" ", "+");

            return _restString;
        }

        /// <summary>
        /// Returns one or more URLs that together request every property in order. Each URL starts
        /// with RowPointer so RebuildSplitRecords can join their rows. Local names are swapped for
        /// host names from CustomFieldMap. When a URL's column list would reach the limit, the
        /// stopping index goes into prevPos and the do-while builds another URL starting there.
        /// Every URL carries the same rowcap, bookmark and filter, so all of them ask for the same
        /// page of rows.
        /// </summary>
        public List<string> BuildRestString(string ido, List<PropertyInfo> properties, string filter, int rowcap, string bookmark = null)
        {
            var list = new List<string>();
            // Index of the first property not yet placed in a URL. A value of 0 means every
            // property is placed and ends the do-while.
            var prevPos = 0;
            do
            {
                var i = 0;
                string _restString = "json/";

                //Set ido
                _restString += ido;
                _restString += "/";

                //Set properties
                var prePropLen = _restString.Length;
                _restString += "RowPointer";
                i = 0;
                for (int j = 0; j < properties.Count; j++)
                {
                    // On a continuation pass the loop jumps straight to the index where the
                    // previous URL stopped. prevPos is reset so the jump happens only once per
                    // URL.
                    if(prevPos > 0)
                    {
                        j = prevPos;
                        prevPos = 0;
                    }

                    if (properties[j].Name == "RowPointer")
                        continue;

                    // The limit counts each %2C separator as one character. After i separators,
                    // subtracting 2*i turns their encoded length of 3 back into 1. Example: after
                    // RowPointer, A and B the segment RowPointer%2CA%2CB is 18 long, and minus 4
                    // gives 14. A further name of length 5 then gives 14+5+2=21, well under 260.
                    var propString = properties[j].Name;
                    if (CustomFieldMap.ContainsKey(propString))
                        propString = CustomFieldMap[propString];

                    //Ensure 'Uri' is less than 260 characters or w8HttpWebRequest.CreateHttp errors out
                    if (_restString.Length - prePropLen - (2 * i) + propString.Length + 2 >= 260)//"%2C".Length == 1
                    {
                        // This property becomes the first of the next URL, so no property is lost
                        // when the list is split.
                        prevPos = j;
                        break;
                    }

                    _restString = _restString + "%2C" + propString;
                    i++;
                }

                _restString += "/";
                _restString += "adv/?readonly=false";

                //Set Row Cap
                _restString += $"&rowcap={rowcap}";

                //Set bookmark
                if (!string.IsNullOrEmpty(bookmark))
                {
                    // The bookmark is appended as given, so callers escape it with
                    // Uri.EscapeDataString first, as SyncRecordsAsync and GetRecordsCheckAsync do.
                    _restString += $"&bookmark={bookmark}";
                    _restString += $"&loadtype=NEXT";
                }

                //Set Filter
                if (!string.IsNullOrEmpty(filter))
                    _restString += "&filter=" + filter.Replace(" ", "+");

                list.Add(_restString);
            } while (prevPos > 0);

            return list;
        }


        /// <summary>
        /// Delete record from host with the provided ItemID/RowPointer
        /// </summary>
        /// <param name="itemID">Item to delete</param>
        /// <returns>Operation Result</returns>
        public async Task<bool> DeleteRecord(string itemID, string rowPointer)
        {
            try
            {
                Shared.WriteToLog(false, "RESTIntegration.DeleteRecord", $"Deleting {_IDO} record with RowPointer {rowPointer}");

                // The payload is a JSON array holding one DataUpload. Its only property is
                // _ItemId, marked not modified, and ItemId identifies the row.
                DataUpload[] data = new DataUpload[1];
                var response = new DataResponse();

                data[0] = new DataUpload();
                data[0].ItemId = itemID;
                data[0].Action = "4";
                data[0].Properties = new IDOProperties[1];
                data[0].Properties[0] = new IDOProperties()
                {
                    Name = "_ItemId",
                    IsNull = "false",
                    Modified = "false"
                };

                string restRow = JsonConvert.SerializeObject(data);

                //Request deletion
                response = await _rs.DeleteAsync(restRow, _IDO);

                // Result handling has three outcomes. Code 472 with a RowPointer starts the
                // refresh-and-retry path. Any code other than 202 that carries a message is a
                // failure. Everything else, including a non-202 code with a null message, is
                // logged as success.
                if(response.MessageCode == 472 && rowPointer != "")
                {
                    Shared.WriteToLog(false, "RESTIntegration.DeleteRecord", $"Delete Failed: {response.Message}");
                    Shared.WriteToLog(false, "RESTIntegration.DeleteRecord", $"Download the latest: {BuildRestString(_IDO, _idoProperties, BuildWhere(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rowPointer) } }), _rowCap, null)[0]}");
                    // Only the first URL of the split list is sent. The retry needs just the row's
                    // _ItemId from that answer.
                    var results = await _rs.RefreshData(_IDO, BuildRestString(_IDO, _idoProperties, BuildWhere(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rowPointer) } }), _rowCap, null)[0]);
                    if (results.MessageCode > 300 && results.Message != null)
                    {
                        Shared.WriteToLog(true, "RESTIntegration.DeleteRecord", $"Delete Failed: {results.Message}");
                        return false;
                    }
                    // No rows means the host no longer holds this record, so the delete is treated
                    // as done.
                    if (results.Items == null || results.Items.Count == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return await DeleteRecord(results.Items[0].Find(x => x.Name == "_ItemId").Value, "");
                    }
                }
                else if(response.MessageCode != 202 && response.Message != null)
                {
                    Shared.WriteToLog(true, "RESTIntegration.DeleteRecord", $"Delete Failed: {response.Message}");
                    return false;
                }

                Shared.WriteToLog(false, "RESTIntegration.DeleteRecord", $"Delete Succeeded");

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.DeleteRecord" + _IDO, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uploads records one at a time in list order through UploadRecordAsync. A 602 response,
        /// which the log reports as offline, stops the loop; other failures are logged and the loop
        /// goes on. The method returns the last failure seen, or an empty DataResponse when none
        /// failed; the 602 response itself is not what gets returned. Example: three records where
        /// the second fails with 460 and the third succeeds return the 460 response.
        /// </summary>
        public async Task<DataResponse> UploadChanges(List<T> records)
        {
            var response = new DataResponse();
            var result = new DataResponse();
            try
            {
                Shared.WriteToLog(false, "RESTIntegration.UploadChanges", $"Uploading {_IDO} Records.");

                for (int i = 0; i < records.Count; i++)
                {
                    response = await UploadRecordAsync(records[i]);
                    if (response.MessageCode == 602)
                    {
                        Shared.WriteToLog(false, "RESTIntegration.UploadChanges", $"Uploading {_IDO} failed: Offline.");
                        break;
                    }
                    if (response.MessageCode >= 300)
                    {
                        Shared.WriteToLog(false, "RESTIntegration.UploadChanges", $"Uploading {_IDO} failed: {response.Message}.");
                        result = response;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.UploadChanges", ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Synchronize records from host to device
        /// </summary>
        /// <param name="FilterOveride">Override _filter</param>
        /// <returns>Operation Result</returns>
        public async Task<bool> SyncRecordsAsync(Dictionary<string, string> FilterOveride = null, int rowCap = 0, string IDOOverride = null)
        {
            try
            {
                string bookmark = null;
                bool IsFirst = true;
                var TotalCount = 0;

                if (bLocal)
                    return true;

                List<string> p_String;

                IDOOverride = IDOOverride ?? _IDO;
                try
                {
                    // tmpFilter takes the override when one is given. The stored _filter is left
                    // unchanged for later calls.
                    var tmpFilter = _filter;
                    if (FilterOveride != null)
                    {
                        tmpFilter = BuildWhere(FilterOveride);
                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordsAsync", $"Filter Override: {tmpFilter}");
                    }
                    string priorBookmark = null;
                    // Runs once unconditionally, then again while the previous page returned rows
                    // and a bookmark. The non-short-circuit | evaluates both operands and gives
                    // the same result as ||.
                    while (!string.IsNullOrEmpty(bookmark) | IsFirst)
                    {
                        // A fresh DataSync for each page, so RebuildSplitRecords adopts the first
                        // URL's response as the page's starting rows.
                        var result = new DataSync(_IDO);
                        IsFirst = false;
                        // bookmark and priorBookmark hold the raw bookmark. It is escaped only
                        // when it is placed in the URLs.
                        p_String = BuildRestString(IDOOverride, _idoProperties, tmpFilter, rowCap, bookmark == null ? null : Uri.EscapeDataString(bookmark));
                        foreach(var p in p_String)
                        {
                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordsAsync", $"REST Request: {p}");
                            var tmpResult = await _rs.RefreshData(_IDO, p);
                            // A failed request replaces the page result with the error response
                            // instead of being merged. The next URL of the same page is then
                            // merged onto that response.
                            if (tmpResult.MessageCode != 0 && !string.IsNullOrEmpty(tmpResult.Message))
                            {
                                Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", $"{tmpResult.Message}");
                                result = tmpResult;
                            }
                            else
                            {
                                result = RebuildSplitRecords(result, tmpResult);
                            }
                        }
                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordsAsync", $"Process Results for {_IDO}");
                        // Paging stops when the host returns the bookmark just used, and that
                        // repeated page is not passed to ProcessResults.
                        if (priorBookmark != null && priorBookmark == result.Bookmark)
                        {
                            //We've hit the same bookmark again...
                            bookmark = null;
                        }
                        else
                        {
                            // When ProcessResults succeeds, TotalCount adds the whole page size,
                            // including rows it skipped because a local edit is pending.
                            if (await ProcessResults(result))
                                TotalCount += result.Items.Count;
                            // An empty page ends paging even if it carries a bookmark.
                            bookmark = result.Items?.Count > 0 ? result.Bookmark : null;
                            priorBookmark = bookmark;
                        }
                    }
                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordsAsync", $"Downloaded {TotalCount} {_IDO} records.");
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, $"RESTIntegration.SyncRecordsAsync", ex.Message);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (Shared.UploadInProgress.Contains(_IDO))
                    Shared.UploadInProgress.Remove(_IDO);

                Shared.WriteToLog(true, "RESTIntegration.SyncRecordsAsync", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Joins the rows of one split URL's response onto the rows already collected for the same
        /// page, matching rows by RowPointer value. The fragment's RowPointer and _ItemId entries
        /// are removed before its columns are appended, so each joined row keeps one of each.
        /// Fragment rows with no match are dropped. The page's Bookmark, Message and MessageCode
        /// are taken from the later fragment. Example: {RowPointer r1, _ItemId x, A 1} joined with
        /// {RowPointer r1, B 2} gives {RowPointer r1, _ItemId x, A 1, B 2}.
        /// </summary>
        private DataSync RebuildSplitRecords(DataSync result, DataSync tmpResult)
        {
            string RP;
            try
            {
                // The first fragment of a page is adopted as it is. An empty later fragment leaves
                // the collected rows unchanged.
                if (result.Items == null || result.Items.Count == 0)
                    return tmpResult;
                if (tmpResult.Items == null || tmpResult.Items.Count == 0)
                    return result;

                foreach (var record in result.Items)
                {
                    RP = record.Find(x => x.Name == "RowPointer").Value;
                    foreach (var tmpRecord in tmpResult.Items)
                    {
                        if (tmpRecord.Exists(y => y.Name == "RowPointer" && y.Value == RP))
                        {
                            // These removals change the fragment's own lists in place. When the
                            // entry is absent, Find returns null and Remove changes nothing.
                            tmpRecord.Remove(tmpRecord.Find(x => x.Name == "RowPointer"));
                            tmpRecord.Remove(tmpRecord.Find(x => x.Name == "_ItemId"));
                            record.AddRange(tmpRecord);
                            break;
                        }
                    }
                }
                result.Bookmark = tmpResult.Bookmark;
                result.Message = tmpResult.Message;
                result.MessageCode = tmpResult.MessageCode;
                return result;
            }
            catch (Exception)
            {
                // On any exception the rows collected so far are returned without the later
                // fragment.
                return result;
            }
        }

        /// <summary>
        /// Retrieves records based on the filter and properties parameters.
        /// </summary>
        /// <param name="filter">Key Value pair of the filter to apply</param>
        /// <returns>List of Results for the class type</returns>
        public async Task<List<T>> GetRecordsAsync(Dictionary<string, string> FilterOveride = null)
        {
            List<T> records = new List<T>();
            try
            {
                Shared.WriteToLog(false, "RESTIntegration.GetRecordsAsync", $"Process Results for {_IDO}");
                records = GetResults(await GetRecordsCheckAsync(FilterOveride));
                return records;
            }
            catch (Exception ex)
            {
                if (Shared.UploadInProgress.Contains(_IDO))
                    Shared.UploadInProgress.Remove(_IDO);

                Shared.WriteToLog(true, "RESTIntegration.GetRecordsAsync", ex.Message);
                return records;
            }
        }

        /// <summary>
        /// Collects every page of raw rows for the stored filter, or FilterOveride, into one list
        /// without writing anything locally. It returns the last page's DataSync, with its
        /// Bookmark, Message and MessageCode, and with Items replaced by all rows gathered. Paging
        /// uses _rowCap and stops on an empty page, a null Items or a repeated bookmark.
        /// UploadRecordAsync calls it to ask whether a RowPointer already exists on the host.
        /// </summary>
        public async Task<DataSync> GetRecordsCheckAsync(Dictionary<string, string> FilterOveride = null)
        {
            DataSync result = new DataSync(_IDO);
            try
            {
                string bookmark = null;
                bool IsFirst = true;

                // LOCAL_ tables get back the DataSync created above, without any request being
                // made.
                if (bLocal)
                    return result;

                List<string> p_String;

                DataSync results = new DataSync();
                var records = new List<List<IDOProperties>>();

                try
                {
                    var tmpFilter = _filter;
                    if (FilterOveride != null)
                    {
                        tmpFilter = BuildWhere(FilterOveride);
                        Shared.WriteToLog(false, "RESTIntegration.GetRecordsCheckAsync", $"Filter Override: {tmpFilter}");
                    }
                    string priorBookmark = null;
                    while (!string.IsNullOrEmpty(bookmark) | IsFirst)
                    {
                        IsFirst = false;
                        result = new DataSync(_IDO);
                        if (!string.IsNullOrEmpty(bookmark))
                        {
                            // The bookmark is escaped here because it goes straight into the query
                            // string. SyncRecordsAsync escapes its bookmark the same way.
                            bookmark = Uri.EscapeDataString(bookmark);
                        }
                        p_String = BuildRestString(_IDO, _idoProperties, tmpFilter, _rowCap, bookmark);
                        foreach (var p in p_String)
                        {
                            Shared.WriteToLog(false, "RESTIntegration.GetRecordsCheckAsync", $"REST Request: {p}");
                            results = await _rs.RefreshData(_IDO, p);
                            // An error response replaces the page result. Its Items then decides
                            // below whether paging continues.
                            if (results.MessageCode != 0 && !string.IsNullOrEmpty(results.Message))
                            {
                                Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", $"{results.Message}");
                                result = results;
                            }
                            else
                            {
                                result = RebuildSplitRecords(result, results);
                            }
                        }
                        Shared.WriteToLog(false, "RESTIntegration.GetRecordsCheckAsync", $"Process Results for {_IDO}");
                        // Rows are kept on the first page, or when the bookmark has moved. A null
                        // Items, as on an error response, ends paging.
                        if (result.Items != null && (priorBookmark == null || priorBookmark != result.Bookmark))
                        {
                            records.AddRange(result.Items);
                            bookmark = result.Items.Count > 0 ? result.Bookmark : null;
                            priorBookmark = bookmark;
                        }
                        else
                        {
                            bookmark = null;
                        }
                    }
                    // Items becomes every row collected across pages, while MessageCode and
                    // Message still describe only the last page.
                    result.Items = records;
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", ex.Message);
                }
                return result;
            }
            catch (Exception ex)
            {
                if (Shared.UploadInProgress.Contains(_IDO))
                    Shared.UploadInProgress.Remove(_IDO);

                Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Passes the request straight to RestService.DownloadFileStream for one property of the
        /// row identified by refRowPointer.
        /// </summary>
        public async Task<DownloadFileResult> DownLoadFileStream(string ido, string property, string refRowPointer)
        {
            return await _rs.DownloadFileStream(ido, property, refRowPointer);
        }


        /// <summary>
        /// Sends one local record to the host and updates local state from the outcome. It first
        /// decides whether the record is new (no host _ItemId), updated (IsUpdated) or unchanged.
        /// It then builds a DataUpload property by property, applying conflict resolutions, type
        /// formatting and parent key remapping, runs the pre-upload methods, and sends either a
        /// custom method call or the standard JSON save. Success clears change tracking and
        /// re-reads the row from the host; a failed update is refreshed and compared. Early exits
        /// jump to L1.
        /// </summary>
        public async Task<DataResponse> UploadRecordAsync(T record)
        {
            bool IsNew = false;
            bool IsUpdated = false;
            bool IsPending = false;
            bool RemovePostUpload = false;
            DataResponse result = new DataResponse();
            var methodResult = new MethodResponse();

            if (bLocal)
                return result;
            if (record == null)
                return result;

            string _ItemId = "";
            string RowPointer = "";
            IDOProperties Prop;
            DataUpload Data = new DataUpload();
            DataUpload ConflictData = new DataUpload();
            Dictionary<string, IDOProperties> uploadValues = new Dictionary<string, IDOProperties>();

            Dictionary<string, string> filter = new Dictionary<string, string> { };
            DatabaseIntegration<LOCAL_RemapFields> parentRemapFields = null;
            List<LOCAL_RemapFields> parentRemapFieldList = null;
            LOCAL_RemapFields remapField = null;
            // Stays true unless some property is marked modified: every property of an insert is,
            // and only the changed columns of an update. The remap checks may set it back to true
            // to postpone a child whose parent key is not known yet.
            bool skipRecord = true;
            // Holds the full TBD placeholder text of the last remapped property and is passed to
            // every conflict row created during this upload.
            var ConflictAltReference = (string)null;
            // Method arguments are sent as one comma-separated string, so commas inside values
            // have to change. On toolsets older than the checked version they become spaces;
            // otherwise they become the escape text \x2c.
            var removeComma = !versionSupport.IsToolsetMinimumSupported(2021, 4, 0, 0, 9, 3, 0, 81);

            // One local table handle for T serves every read, save and delete in this method and
            // is disposed at the end.
            using (var db = new DatabaseIntegration<T>())
            {
                try
                {
                    try
                    {
                        // Reads RowPointer, _ItemId and IsPending by name. A missing property or a
                        // bad value lands in the inner catch, which sets code 603 and jumps to L1.
                        RowPointer = properties[properties.IndexOf("RowPointer")].GetValue(record)?.ToString();
                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Syncing Record with RowPointer {RowPointer} for IDO {_IDO}");

                        if (properties[properties.IndexOf("_ItemId")].GetValue(record) != null)
                            _ItemId = properties[properties.IndexOf("_ItemId")].GetValue(record).ToString();
                        IsPending = Convert.ToBoolean(properties[properties.IndexOf("IsPending")].GetValue(record));
                        // An _ItemId of uploaded marks a record whose insert was sent but whose
                        // host id is not known locally. The local table copy is read first in case
                        // it already has the id. If it does not, the host is asked whether the
                        // RowPointer exists. A host row for a record marked uploaded means the
                        // insert completed, so nothing is sent. In any other case a host row
                        // supplies the id, so the record is updated rather than inserted again.
                        if (_ItemId == "uploaded" || string.IsNullOrEmpty(_ItemId))
                        {
                            var RpFilter = new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(RowPointer) } };
                            db.AllRecords = await db.GetRecordsAsync(RpFilter);
                            if (db.AllRecords.Count > 0 && properties[properties.IndexOf("_ItemId")].GetValue(db.AllRecords[0]) != null)
                                _ItemId = properties[properties.IndexOf("_ItemId")].GetValue(db.AllRecords[0]).ToString();

                            if (_ItemId == "uploaded" || string.IsNullOrEmpty(_ItemId))
                            {
                                var exists = await GetRecordsCheckAsync(RpFilter);
                                if (exists.Items != null && exists.Items.Count > 0)
                                {
                                    if (_ItemId == "uploaded")
                                    {
                                        Shared.WriteToLog(false, "RESTIntegration.UploadRecordAsync", "Record with RowPointer" + RowPointer + "for IDO" + _IDO + "already uploaded.");
                                        return result;
                                    }
                                    _ItemId = exists.Items[0].Find(x => x.Name == "_ItemId")?.Value;
                                }
                                else
                                    _ItemId = "";

                            }

                            // A new record that is not pending is marked uploaded and saved before
                            // the insert is sent, so a later attempt that finds the mark checks
                            // the host first. L1 clears the mark when this insert does not
                            // complete.
                            if (string.IsNullOrEmpty(_ItemId) && IsPending == false)
                            {
                                properties[properties.IndexOf("_ItemId")].SetValue(record, "uploaded");
                                await db.SaveAsync(record, record, true, false, true, false);
                            }

                        }
                        // IsNew depends only on the absence of a host item id.
                        IsNew = string.IsNullOrEmpty(_ItemId);
                        IsUpdated = Convert.ToBoolean(properties[properties.IndexOf("IsUpdated")].GetValue(record));
                        RemovePostUpload = Convert.ToBoolean(properties[properties.IndexOf("RemovePostUpload")].GetValue(record));
                        // An item id containing DT=[...] has the bracketed date text reparsed with
                        // Shared.GetDate and rewritten as yyyy-MM-dd HH:mm:ss.fff before use. The
                        // bracketed text may contain digits, slashes, colons, dots, spaces and the
                        // letters P, A and M.
                        var DT = Regex.Match(_ItemId, @"DT=\[(?<dt>[\d\/\:\. PAM]*)\]")?.Groups["dt"]?.Value;
                        if (!string.IsNullOrEmpty(DT))
                            _ItemId = Regex.Replace(_ItemId, DT, Shared.GetDate(DT).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the record's tracking fields gives code 603 and
                        // skips the upload. L1 still runs.
                        result.MessageCode = 603;
                        result.Message = ex.Message;
                        Shared.WriteToLog(true, "RESTIntegration.SyncRecordAsync", ex.Message);
                        goto L1;
                    }
                    // Pending records are never sent. They fall through to L1, where Data.Action
                    // is still null, so nothing is reset.
                    if (IsPending)
                    {
                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Record is pending with RowPointer {RowPointer} for IDO {_IDO}");
                    }
                    else
                    {
                        // Action 1 is sent for inserts and 2 for updates. These strings also
                        // decide which pre-upload methods run and how failures are handled.
                        if (IsNew)
                        {
                            Data.Action = "1";
                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Inserting Record with RowPointer {RowPointer} for IDO {_IDO}");
                        }

                        else if (IsUpdated)
                        {
                            Data.Action = "2";
                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Updating Record with RowPointer {RowPointer} for IDO {_IDO}");
                        }
                        else
                        {
                            //No changes, do nothing 
                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"No Changes for Record with RowPointer {RowPointer} for IDO {_IDO}");
                            goto L1;
                        }

                        IEnumerable<LOCAL_Conflicts> confs;
                        using (var tmpConfs = new DatabaseIntegration<LOCAL_Conflicts>())
                        {
                            // A conflict for this row whose ResolutionMethod is unset and that is
                            // not informational blocks the upload with code 601.
                            confs = await tmpConfs.GetRecordsAsync(new Dictionary<string, string>() { { "RefRowPointer", Shared.ValueQuoted(RowPointer) }, { "TableName", Shared.ValueQuoted(_IDO) }, { "ResolutionMethod", "" }, { "IsInformational", "0" } });
                            if (confs.Count() != 0)
                            {
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"UN-Resolved Conflicts for Record with RowPointer {RowPointer} for IDO {_IDO}");
                                result.MessageCode = 601;
                                goto L1;
                            }
                            // This second query loads every conflict row for the record, including
                            // resolved and informational ones. The chosen resolutions then replace
                            // property values below, and the failure paths can clear all of them.
                            confs = await tmpConfs.GetRecordsAsync(new Dictionary<string, string>() { { "RefRowPointer", Shared.ValueQuoted(RowPointer) }, { "TableName", Shared.ValueQuoted(_IDO) } });
                        }
                        IEnumerable<LOCAL_ModifiedFields> mFields;
                        using (var tmpMFields = new DatabaseIntegration<LOCAL_ModifiedFields>())
                        {
                            // Rows naming the columns changed locally. On an update only these
                            // columns are sent as modified, and their OrigValue is compared later
                            // with host values to tell a host change from a local one.
                            mFields = await tmpMFields.GetRecordsAsync(new Dictionary<string, string>() { { "RefRowPointer", Shared.ValueQuoted(RowPointer) }, { "TableName", Shared.ValueQuoted(_IDO) } });
                        }

                        using (var remapFields = new DatabaseIntegration<LOCAL_RemapFields>())
                        {
                            // The item id may still be replaced below, either by a conflict's
                            // _ItemId or by the record's own value.
                            Data.ItemId = _ItemId;

                            //Get IDO list for parent link
                            if (_parentIDO != null && (_linkBy != null || typeof(T) == typeof(LocalCustomRecords)))
                            {
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Child Record of {_parentIDO}");

                                filter.Clear();
                                // Ancestor RowPointers are gathered only for IChildTable records.
                                // Other records get no remap list, and only the no-remap rule
                                // further down can postpone them.
                                if (record.GetType().GetInterfaces().Contains(typeof(IChildTable)))
                                {
                                    ParentRefRowPointers.Clear();
                                    GetAllParents((IChildTable)record);
                                    if (ParentRefRowPointers.Count > 0)
                                    {
                                        // The ancestors' RowPointers form an IN filter on
                                        // RefRowPointer, which loads every remap row recorded for
                                        // any ancestor.
                                        filter.Add("RefRowPointer", "(" + string.Join(",", ParentRefRowPointers) + ")");
                                        parentRemapFields = new DatabaseIntegration<LOCAL_RemapFields>();
                                        parentRemapFieldList = await parentRemapFields.GetRecordsAsync(filter, "", 0, "");
                                    }
                                }
                            }
                            var tmpProps = new List<IDOProperties>();
                            // Builds one IDOProperties per synced property, applying the same
                            // MinimumVersion test as the constructor.
                            for (int i = 0; i < _idoProperties.Count; i++)
                            {
                                if (_idoProperties[i].GetCustomAttribute(typeof(MinimumVersion)) is MinimumVersion minVersion)
                                {
                                    if (!versionSupport.IsSyteLineMinimumSupported(minVersion._Major10, minVersion._Minor10, minVersion._Release10, minVersion._Build10, minVersion._Major9, minVersion._Minor9, minVersion._Release9, minVersion._Build9))
                                        continue;
                                }
                                Prop = new IDOProperties();
                                // Inserts send every property as modified. Updates mark only the
                                // columns listed in LOCAL_ModifiedFields, matched by local
                                // property name.
                                if (IsNew)
                                {
                                    Prop.Modified = "true";
                                    skipRecord = false;
                                }
                                else
                                {
                                    Prop.Modified = "false";
                                    foreach (var mFld in mFields)
                                    {
                                        if (mFld.ColumnName == _idoProperties[i].Name)
                                        {
                                            Prop.Modified = "true";
                                            skipRecord = false;
                                            break;
                                        }
                                    }
                                }
                                // From here Prop.Name holds the host name. That name is the key
                                // for conflicts, uploadValues and pre-upload parameters.
                                Prop.Name = _idoProperties[i].Name;
                                if (CustomFieldMap.ContainsKey(Prop.Name) && CustomFieldMap[Prop.Name] != Prop.Name)
                                    Prop.Name = CustomFieldMap[Prop.Name];

                                // A resolved conflict on this column overrides the local value: H
                                // takes the stored host value and L the stored local value.
                                var conflict = confs.FirstOrDefault(x => x.ColumnName == Prop.Name);
                                if (conflict != null && conflict.ResolutionMethod == "H")
                                {
                                    Prop.Value = conflict.HostValue;
                                }
                                else if (conflict != null && conflict.ResolutionMethod == "L")
                                {
                                    Prop.Value = conflict.LocalValue;
                                }
                                else if (_idoProperties[i].Name == "_ItemId")
                                {
                                    // The first conflict row's _ItemId, when present, wins over
                                    // the record's own value. An item id is never sent as null,
                                    // only as an empty string.
                                    if (confs.Count() != 0 && !string.IsNullOrEmpty(confs.First()._ItemId))
                                        Prop.Value = confs.First()._ItemId;
                                    else
                                        Prop.Value = _idoProperties[i].GetValue(record)?.ToString();

                                    if (Prop.Value == null)
                                        Prop.Value = "";
                                    // Applies the same DT=[...] rewrite used for the record's item
                                    // id, and Data.ItemId follows the result.
                                    var DT = Regex.Match(Prop.Value, @"DT=\[(?<dt>[\d\/\:\. PAM]*)\]")?.Groups["dt"]?.Value;
                                    if (!string.IsNullOrEmpty(DT))
                                        Prop.Value = Regex.Replace(Prop.Value, DT, Shared.GetDate(DT).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                    Data.ItemId = Prop.Value;
                                }
                                else if (_idoProperties[i].PropertyType == typeof(DateTime) || _idoProperties[i].PropertyType == typeof(DateTime?))
                                {
                                    // Dates are sent as yyyyMMdd HH:mm:ss.fff in the invariant
                                    // culture, the same layout ProcessResults and ConflictCheck
                                    // parse.
                                    if (_idoProperties[i].GetValue(record) != null)
                                        Prop.Value = ((DateTime)(_idoProperties[i].GetValue(record))).ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                                }
                                else if (_idoProperties[i].PropertyType == typeof(bool))
                                    Prop.Value = Convert.ToInt32((bool)(_idoProperties[i].GetValue(record))).ToString();
                                else if (_idoProperties[i].PropertyType == typeof(byte[]))
                                {
                                    // Booleans are sent as 1 or 0 by the branch above. Byte arrays
                                    // are sent as Base64 and decoded with Convert.FromBase64String
                                    // on download.
                                    if (_idoProperties[i].GetValue(record) != null)
                                        Prop.Value = (Convert.ToBase64String((byte[])(_idoProperties[i].GetValue(record))));
                                }
                                else if (_idoProperties[i].PropertyType == typeof(decimal) || _idoProperties[i].PropertyType == typeof(decimal?))
                                {
                                    // Decimals use the invariant number format, so a device whose
                                    // culture uses a comma decimal separator still sends 12.5
                                    // rather than 12,5.
                                    if (_idoProperties[i].GetValue(record) != null)
                                        Prop.Value = ((decimal)(_idoProperties[i].GetValue(record))).ToString(CultureInfo.InvariantCulture.NumberFormat);
                                }
                                else
                                {
                                    // Every other type uses ToString(). A null value leaves
                                    // Prop.Value null, which is sent with IsNull true.
                                    if (_idoProperties[i].GetValue(record) != null)
                                        Prop.Value = _idoProperties[i].GetValue(record).ToString();
                                }

                                remapField = null;
                                // Remapping applies to properties marked Remap and, for
                                // LocalCustomRecords, to any value starting with TBD. A
                                // placeholder here is text starting with TBD or an integer of 0 or
                                // less, as tested with IsInteger and int.Parse.
                                if (_idoProperties[i].GetCustomAttribute(typeof(Remap)) is Remap || (typeof(T) == typeof(LocalCustomRecords) && Prop.Value != null && Prop.Value.StartsWith("TBD")))
                                {
                                    if (_parentIDO != null &&
                                        parentRemapFieldList?.Count > 0)
                                    {
                                        // Prefers a remap row of the parent table for this column
                                        // whose old or new value equals the current value, and
                                        // otherwise takes such a row from any table. Example: a
                                        // child holding TBD-5 in its parent key finds the parent's
                                        // row with OriginalValue TBD-5 and, once the parent is
                                        // uploaded, its NewValue.
                                        remapField = parentRemapFieldList.FirstOrDefault(x => x.TableName == _parentIDO && x.ColumnName == Prop.Name && (x.OriginalValue == Prop.Value || x.NewValue == Prop.Value));
                                        if(remapField == null)
                                        {
                                            remapField = parentRemapFieldList.FirstOrDefault(x => x.ColumnName == Prop.Name && (x.OriginalValue == Prop.Value || x.NewValue == Prop.Value));
                                        }
                                        if (remapField != null)
                                        {
                                            // A known NewValue replaces the placeholder, so the
                                            // child is sent with the key the host gave its parent.
                                            if (remapField.NewValue != null)
                                            {
                                                if (Prop.Value != remapField.NewValue)
                                                {
                                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Remapping {Prop.Name} Old Value {Prop.Value} New Value {remapField.NewValue}");
                                                    Prop.Value = remapField.NewValue;
                                                }
                                            }
                                            else if (_linkBy.Contains(Prop.Name) && (Prop.Value.StartsWith("TBD") || (IsInteger(Prop.Value) && int.Parse(Prop.Value) <= 0)))//Linked By. New one's are always TBD or 0 or less. 
                                            {
                                                // With no NewValue yet, a link column still holding
                                                // a placeholder reads that column's current value
                                                // straight from the local row the remap entry points
                                                // to (RefRowPointer) in its table. A value there
                                                // that differs from the placeholder is taken as the
                                                // new key and stored on the remap row.
                                                var TbdAddonVals = remapFields.ExecuteCustomQuery("SELECT " + remapFields.SQLQuoted(remapField.ColumnName) + " FROM " + remapFields.SQLQuoted(remapField.TableName) + " WHERE RowPointer = " + Shared.ValueQuoted(remapField.RefRowPointer));
                                                if (TbdAddonVals?.Count > 0)
                                                {
                                                    if (TbdAddonVals?[0][0].Value != null)
                                                    {
                                                        if (TbdAddonVals?[0][0].Value.ToString() != Prop.Value)
                                                        {
                                                            Prop.Value = TbdAddonVals[0][0].Value.ToString();
                                                            remapField.NewValue = Prop.Value;
                                                        }
                                                    }
                                                }
                                                // With a key found, the remap row is saved. Without
                                                // one, the record is postponed through L1 and tried
                                                // again on a later upload.
                                                if (remapField.NewValue != null)
                                                {
                                                    await remapFields.SaveAsync(remapField, remapField, false, false, false, false);
                                                }
                                                else
                                                {
                                                    skipRecord = true;
                                                    goto L1;
                                                }
                                            }
                                        }
                                    }
                                    else if (_parentIDO != null &&
                                        (parentRemapFields == null || parentRemapFieldList?.Count == 0) &&
                                        (Prop.Value.StartsWith("TBD") || (IsInteger(Prop.Value) && int.Parse(Prop.Value) <= 0)) &&
                                        Type.GetType("ZenlaTix." + _parentIDO)?.GetProperty(Prop.Name) != null)
                                    {
                                        // If there are no ancestor remap rows while a placeholder
                                        // sits in a column that the parent type also declares, the
                                        // record is postponed. The parent type is looked up with
                                        // Type.GetType("ZenlaTix." + _parentIDO); when no such
                                        // type is found the result is null and this rule never
                                        // postpones.
                                        skipRecord = true;
                                        goto L1;
                                    }

                                    // On insert, each remapped column gets a remap row under a
                                    // fresh RowPointer. The row points at this table and record
                                    // and holds the value before placeholder replacement.
                                    // ProcessResults later fills its NewValue from the host's
                                    // answer so that children can use it.
                                    if (Data.Action == "1")
                                    {
                                        if (remapField == null)
                                        {
                                            remapField = new LOCAL_RemapFields();
                                            remapField.ColumnName = _idoProperties[i].Name;
                                            remapField.TableName = _IDO;
                                            remapField.RefRowPointer = RowPointer;
                                            remapField.OriginalValue = Prop.Value;
                                            remapField.RowPointer = Guid.NewGuid().ToString();
                                        }
                                        else
                                        {
                                            // A matched parent remap row object is reused here,
                                            // but it is retargeted to this table and record and
                                            // saved under a new RowPointer.
                                            remapField.TableName = _IDO;
                                            remapField.RefRowPointer = RowPointer;
                                            remapField.RowPointer = Guid.NewGuid().ToString();
                                        }
                                        await remapFields.SaveAsync(remapField, remapField, false, false, false, false);
                                    }
                                    // The host receives only the bare placeholder. Example: TBD-17
                                    // is sent as TBD, with TBD-17 kept in ConflictAltReference,
                                    // and -3 is sent as 0.
                                    if (Prop.Value.StartsWith("TBD"))
                                    {
                                        ConflictAltReference = Prop.Value;
                                        Prop.Value = "TBD";
                                    }
                                    else if (IsInteger(Prop.Value) && int.Parse(Prop.Value) <= 0)
                                    {
                                        Prop.Value = "0";
                                    }
                                }
                                if (Prop.Value == null)
                                    Prop.IsNull = "true";
                                else
                                    Prop.IsNull = "false";
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Adding Property {Prop.Name} with value {Prop.Value}");
                                tmpProps.Add(Prop);
                                // Keyed by host name. If two local properties map to the same host
                                // name, Add throws and the outer catch returns code 603.
                                uploadValues.Add(Prop.Name, Prop);
                            }
                            Data.Properties = tmpProps.ToArray();
                        }

                        // When nothing is modified, the record is not sent. A RemovePostUpload
                        // record is deleted locally. An update with no LOCAL_ModifiedFields rows
                        // has IsUpdated cleared and is saved.
                        if (skipRecord)
                        {
                            if(RemovePostUpload)
                                await db.DeleteRecordAsync(RowPointer);
                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"No Properties modified for Record with RowPointer {RowPointer} for IDO {_IDO}");
                            //Mark not Updated
                            if (mFields.Count() == 0 & IsUpdated && Data.Action == "2")

                            {
                                properties[properties.IndexOf("IsUpdated")].SetValue(record, false);
                                await db.SaveAsync(record, record, true, false, true, false);
                            }
                        }
                        else
                        {
                            // The progress counters of a running sync count records that reach the
                            // send stage, before the pre-upload methods run.
                            if (Shared.InSync && Shared.CurrentSyncStatus != null)
                            {
                                Shared.CurrentSyncStatus.Status = $"{AppResources.sUploading}: {_IDO}";
                                Shared.CurrentSyncStatus.UploadedRecordCount++;
                            }

                            /**
                            *   PreUpload processing
                            **/
                            string conflictHeaderRowPointer = null;
                            // Methods run in list order and see earlier methods' changes through
                            // Data.Properties and uploadValues. Update-only methods are skipped
                            // for inserts and insert-only ones for updates. For updates, a method
                            // with an UpdateDependentProperty runs only when that property is
                            // being sent as modified.
                            foreach (var preUploadMethod in _PreUploadMethods)
                            {
                                //Should PreUpload this field
                                if (preUploadMethod.Activation == MethodActivation.Update && Data.Action == "1") continue;
                                if (preUploadMethod.Activation == MethodActivation.Insert && Data.Action == "2") continue;

                                if(Data.Action == "2" && preUploadMethod.UpdateDependentProperty != null)
                                {
                                    if (uploadValues[preUploadMethod.UpdateDependentProperty]?.Modified == "false")
                                        continue;
                                }

                                // LOCALQUERY runs a SELECT against the local database. The output
                                // parameter names form the column list, the method's IDO is the
                                // table, and the input parameters form the WHERE clause through
                                // db.BuildWhere.
                                if (preUploadMethod.MethodName == "LOCALQUERY")
                                {
                                    var parms = new Dictionary<string, string>();
                                    var outParms = "";
                                    string val = null;
                                    foreach (var methodParam in preUploadMethod.MethodParms)
                                    {
                                        if (methodParam.IsOutput)
                                        {
                                            outParms = outParms + "," + methodParam.Name;
                                            continue;
                                        }
                                        // An input's Value names the upload property that supplies
                                        // it, with an optional P~ prefix that is stripped. A found
                                        // value is quoted; a null value stays null.
                                        var propName = methodParam.Value;
                                        if (methodParam.Value != null && methodParam.Value.StartsWith("P~"))
                                            propName = methodParam.Value.Substring(2);
                                        if (uploadValues.ContainsKey(propName))
                                            val = uploadValues[propName].Value;
                                        if(val != null)
                                            val = Shared.ValueQuoted(val);
                                        parms.Add(methodParam.Name, val);
                                    }
                                    // Each output was added with a leading comma, so trimming
                                    // leaves a plain column list. Example: ,CustNum,Terms becomes
                                    // CustNum,Terms.
                                    outParms = outParms.TrimStart(new char[] { ',' });

                                    var _filter = db.BuildWhere(parms);
                                    var results = db.ExecuteCustomQuery("SELECT " + outParms + " FROM " + preUploadMethod.IDO + " WHERE " + _filter);
                                    if (results.Count > 0)
                                    {
                                        var i = 0;

                                        // Only the first returned row is used. Each output column
                                        // that matches a method parameter does one of three
                                        // things: it fills an empty upload value, overrides a
                                        // differing value when OverrideNullOnly is false, or is
                                        // appended as a new upload property.
                                        foreach (var prop in results[0])
                                        {
                                            //Loop through all properties that are specified.
                                            var localParmInfo = preUploadMethod.MethodParms.Find(x => x.Name == prop.Key);
                                            if (localParmInfo != null)
                                            {
                                                IDOProperties oldProp = Data.Properties.FirstOrDefault(x => x.Name == prop.Key);
                                                if (oldProp != null && oldProp.Name != null)
                                                {
                                                    //check if we should just take the local property 
                                                    var oldPropPos = Data.Properties.IndexOf(oldProp);
                                                    // An upload value that is still null simply takes
                                                    // the query's value, formatted for the parameter's
                                                    // type by reflectionHelper. No conflict is recorded.
                                                    if (Data.Properties[oldPropPos].Value == null && prop.Value != null)
                                                    {
                                                        Data.Properties[oldPropPos].Value = reflectionHelper.GetFormattedValue(localParmInfo.ParmType, prop.Value);
                                                        if (Data.Properties[oldPropPos].Value != null)
                                                            Data.Properties[oldPropPos].IsNull = "false";
                                                        Data.Properties[oldPropPos].Modified = "true";
                                                        uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                                    }
                                                    //Check if we should just take the pre-upload method value
                                                    else if (!localParmInfo.OverrideNullOnly && !reflectionHelper.IsEqualTo(localParmInfo.ParmType, Data.Properties[oldPropPos].Value, prop.Value))
                                                    {
                                                        // A differing value overrides the local one. When
                                                        // the host name maps back to a property of T,
                                                        // directly or through CustomFieldMap, an
                                                        // informational conflict records the change: a
                                                        // header row, created once per upload, plus one row
                                                        // for the field.
                                                        var formattedValue = reflectionHelper.GetFormattedValue(localParmInfo.ParmType, prop.Value);

                                                        //Check if the value was modified locally
                                                        var f = properties.FirstOrDefault(x => x.Name == oldProp.Name);
                                                        if(f == null && CustomFieldMap != null && CustomFieldMap.ContainsValue(oldProp.Name))
                                                        {
                                                            var p = CustomFieldMap.FirstOrDefault(x => x.Value  == oldProp.Name);
                                                            f = properties.FirstOrDefault(x => x.Name == p.Key);
                                                        }
                                                        if (f != null)
                                                        {
                                                            if (conflictHeaderRowPointer == null)
                                                            {
                                                                conflictHeaderRowPointer = Guid.NewGuid().ToString();
                                                                CreateInformationalConflict(uploadValues, null, formattedValue, AppResources.sLocalValueOverridden, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                            }
                                                            CreateInformationalConflict(uploadValues, f, formattedValue, null, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                        }

                                                        Data.Properties[oldPropPos].Value = formattedValue;

                                                        if (Data.Properties[oldPropPos].Value != null)
                                                            Data.Properties[oldPropPos].IsNull = "false";
                                                        Data.Properties[oldPropPos].Modified = "true";
                                                        uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                                    }
                                                }
                                                else
                                                {
                                                    //PreUpload method is updating a parm that wasn't supplied by syteline defaults. We need to add it to the list.
                                                    var formattedValue = reflectionHelper.GetFormattedValue(localParmInfo.ParmType, prop.Value);

                                                    // Data.Properties is an array, so adding a property
                                                    // copies it into a new array one slot longer. The
                                                    // new entry starts with IsNull true, which flips to
                                                    // false when it has a value.
                                                    var newProps = new IDOProperties[Data.Properties.Length + 1];
                                                    Data.Properties.CopyTo(newProps, 0);
                                                    Data.Properties = newProps;
                                                    var pVal = Data.Properties.GetUpperBound(0);
                                                    Data.Properties[pVal] = new IDOProperties() { Name = prop.Key, Modified = "true", IsNull = "true", Value = formattedValue };
                                                    if (Data.Properties[pVal].Value != null)
                                                        Data.Properties[pVal].IsNull = "false";
                                                    uploadValues.Add(Data.Properties[pVal].Name, Data.Properties[pVal]);
                                                }

                                                i++;
                                            }
                                        }
                                    }
                                }
                                else if (preUploadMethod.MethodName == "QUERY")
                                {
                                    // QUERY asks the host for a single row (rowcap 1) of the
                                    // method's IDO, selecting the output parameters and filtering
                                    // on the input parameters. Input values come from uploadValues
                                    // by parameter name and are quoted.
                                    var parms = new Dictionary<string, string>();
                                    var outParms = new List<string>();
                                    foreach (var methodParam in preUploadMethod.MethodParms)
                                    {
                                        if (methodParam.IsOutput)
                                        {
                                            outParms.Add(methodParam.Name);
                                            continue;
                                        }
                                        var val = uploadValues[methodParam.Name].Value;
                                        if (val != null)
                                            val = Shared.ValueQuoted(val);
                                        parms.Add(methodParam.Name, val);
                                    }

                                    // This uses the single-URL BuildRestString, so output names
                                    // that would push the column list past its length limit are
                                    // not requested.
                                    string _restString = BuildRestString(preUploadMethod.IDO, outParms, BuildWhere(parms), 1);
                                    Shared.WriteToLog(false, "RESTIntegration.UploadRecordAsync ", $"PreUpload Query Request: {_restString}");
                                    DataSync queryResult = await _rs.RefreshData(preUploadMethod.IDO, _restString);

                                    // A failed query is only logged, and the upload goes on with
                                    // the values it already had.
                                    if (queryResult.MessageCode != 0 && !string.IsNullOrEmpty(queryResult.Message))
                                    {
                                        Shared.WriteToLog(false, "RESTIntegration.UploadRecordAsync", $"PreUpload Query Error: {_restString}");
                                        Shared.WriteToLog(false, "RESTIntegration.UploadRecordAsync", $"{queryResult.Message}");
                                    }
                                    else if (queryResult.Items?.Count > 0)
                                        foreach (var prop in queryResult.Items[0])
                                        {
                                            //Loop through all properties that are specified.
                                            var localParmInfo = preUploadMethod.MethodParms.Find(x => x.Name == prop.Name);
                                            if (localParmInfo != null)
                                            {
                                                IDOProperties oldProp = Data.Properties.FirstOrDefault(x => x.Name == prop.Name);
                                                if (oldProp != null && oldProp.Name != null)
                                                {
                                                    //check if we should just take the local property 
                                                    var oldPropPos = Data.Properties.IndexOf(oldProp);
                                                    // Merging follows the LOCALQUERY rules, except that
                                                    // values are copied exactly as the host returned
                                                    // them, without reflectionHelper formatting.
                                                    if (Data.Properties[oldPropPos].Value == null)
                                                    {
                                                        Data.Properties[oldPropPos].Value = prop.Value;
                                                        if (Data.Properties[oldPropPos].Value != null)
                                                            Data.Properties[oldPropPos].IsNull = "false";
                                                        Data.Properties[oldPropPos].Modified = "true";
                                                        uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                                    }
                                                    //Check if we should just take the pre-upload method value
                                                    else if (!localParmInfo.OverrideNullOnly && !reflectionHelper.IsEqualTo(localParmInfo.ParmType, Data.Properties[oldPropPos].Value, prop.Value))
                                                    {
                                                        //Check if the value was modified locally
                                                        var f = properties.FirstOrDefault(x => x.Name == oldProp.Name);
                                                        if (f == null && CustomFieldMap != null && CustomFieldMap.ContainsValue(oldProp.Name))
                                                        {
                                                            var p = CustomFieldMap.FirstOrDefault(x => x.Value == oldProp.Name);
                                                            f = properties.FirstOrDefault(x => x.Name == p.Key);
                                                        }
                                                        if (f != null)
                                                        {
                                                            if (conflictHeaderRowPointer == null)
                                                            {
                                                                conflictHeaderRowPointer = Guid.NewGuid().ToString();
                                                                CreateInformationalConflict(uploadValues, null, prop.Value, AppResources.sLocalValueOverridden, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                            }
                                                            CreateInformationalConflict(uploadValues, f, prop.Value, null, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                        }

                                                        Data.Properties[oldPropPos].Value = prop.Value;

                                                        if (Data.Properties[oldPropPos].Value != null)
                                                            Data.Properties[oldPropPos].IsNull = "false";
                                                        Data.Properties[oldPropPos].Modified = "true";
                                                        uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                                    }
                                                }
                                                else
                                                {
                                                    //PreUpload method is updating a parm that wasn't supplied by syteline defaults. We need to add it to the list.
                                                    var newProps = new IDOProperties[Data.Properties.Length + 1];
                                                    Data.Properties.CopyTo(newProps, 0);
                                                    Data.Properties = newProps;
                                                    var pVal = Data.Properties.GetUpperBound(0);
                                                    Data.Properties[pVal] = new IDOProperties() { Name = prop.Name, Modified = "true", IsNull = "true", Value = prop.Value };
                                                    if (Data.Properties[pVal].Value != null)
                                                        Data.Properties[pVal].IsNull = "false";
                                                    uploadValues.Add(Data.Properties[pVal].Name, Data.Properties[pVal]);
                                                }
                                            }
                                        }
                                }
                                else
                                {
                                    // Any other method name is called on the host. If the error
                                    // message mentions parameter, the call is retried once without
                                    // optional parameters. If the retry fails the same way, the
                                    // method is skipped and the next one runs.
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Running Pre Upload method {_PreUploadMethods}");
                                    var i = 0;
                                    // Trace: the first call includes optional parameters. If it
                                    // fails with a message containing parameter, includeOptional
                                    // turns false and the loop repeats. A second such failure sets
                                    // skipMethod and breaks. Any success breaks at once.
                                    var includeOptional = true;
                                    var skipMethod = false;
                                    do
                                    {
                                        methodResult = await RunPreUploadMethod(_rs, preUploadMethod, uploadValues, removeComma, includeOptional);
                                        result.Message = methodResult.Message;
                                        result.MessageCode = methodResult.MessageCode;

                                        // 602 is treated as offline: listeners are told there is
                                        // no network and the upload ends at L1.
                                        if (result != null && result.MessageCode == 602)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", "Pre Upload method failed: Offline");
                                            Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = AppResources.mSSSMSMENoNetworkConnectionAvailable, RecordCount = 0 }); });
                                            goto L1;
                                        }
                                        else if (result != null && result.MessageCode >= 300)
                                        {
                                            // Other failures drop this record's existing conflict
                                            // rows, log any message-type output parameters and
                                            // record one conflict carrying the host message, then
                                            // end at L1.
                                            ClearConflicts(confs);
                                            i = 0;
                                            // Outputs are matched by position: Parameters[i]
                                            // belongs to the i-th entry of MethodParms.
                                            if (methodResult.Parameters != null)
                                            {
                                                foreach (var methodParam in preUploadMethod.MethodParms)
                                                {
                                                    if (!methodParam.IsMessage) { i++; continue; }
                                                    if (!string.IsNullOrEmpty(methodResult.Parameters[i])) { Shared.WriteToLog(false, preUploadMethod.MethodName, methodResult.Parameters[i]); }
                                                    i++;
                                                }
                                            }
                                            if (result.Message != null)
                                            {
                                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", result.Message);
                                                if (result.Message.ToLower().Contains("parameter"))
                                                {
                                                    if (!includeOptional)
                                                    {
                                                        skipMethod = true;
                                                        break;
                                                    }
                                                    includeOptional = false;
                                                    continue;
                                                }
                                                // The conflict uses the item id from uploadValues,
                                                // which is the id being sent.
                                                CreateConflict(uploadValues, null, null, result.Message, uploadValues["_ItemId"].Value, ConflictAltReference, null);
                                            }
                                            break;
                                        }
                                        else { break; }
                                    } while (true);

                                    if (skipMethod)
                                        continue;

                                    // After a failure not about parameters, the message is also
                                    // shown to listeners on the main thread, and the record is not
                                    // sent.
                                    if (result != null && result.MessageCode >= 300)
                                    {
                                        Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = result.Message, RecordCount = 0 }); });
                                        goto L1;
                                    }

                                    // Copies method outputs back by position in MethodParms.
                                    // Message parameters become informational conflicts.
                                    // Input-only and empty outputs are skipped. Each remaining
                                    // output fills, overrides or is appended to the upload values.
                                    i = 0;
                                    //Update the object with out only modified parms from the method
                                    foreach (var parm in preUploadMethod.MethodParms)
                                    {
                                        if (parm.IsMessage)
                                        {
                                            if (!string.IsNullOrEmpty(methodResult.Parameters[i]))
                                                CreateInformationalConflict(uploadValues, null, null, methodResult.Parameters[i], _ItemId, null, ConflictAltReference);
                                            i++;
                                            continue;
                                        }
                                        if (!parm.IsOutput)
                                        {
                                            i++;
                                            continue;
                                        }
                                        if (string.IsNullOrEmpty(methodResult.Parameters[i]))
                                        {
                                            i++;
                                            continue;
                                        }
                                        IDOProperties oldProp = Data.Properties.FirstOrDefault(x => x.Name == parm.Name);
                                        if (oldProp != null && oldProp.Name != null)
                                        {
                                            //check if we should just take the local property 
                                            var oldPropPos = Data.Properties.IndexOf(oldProp);
                                            // An empty upload value, or a 0 in an int or decimal
                                            // parameter, counts as unset and takes the method's
                                            // value without a conflict.
                                            if (string.IsNullOrEmpty(Data.Properties[oldPropPos].Value) ||
                                                (Data.Properties[oldPropPos].Value == "0" && (parm.ParmType == typeof(decimal) || parm.ParmType == typeof(int))))
                                            {
                                                Data.Properties[oldPropPos].Value = methodResult.Parameters[i];
                                                if (Data.Properties[oldPropPos].Value != null)
                                                    Data.Properties[oldPropPos].IsNull = "false";
                                                Data.Properties[oldPropPos].Modified = "true";
                                                uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                            }
                                            //Check if we should just take the pre-upload method value
                                            else if (!parm.OverrideNullOnly && !reflectionHelper.IsEqualTo(parm.ParmType, Data.Properties[oldPropPos].Value, methodResult.Parameters[i]))
                                            {
                                                // On updates, a column the user changed keeps the
                                                // user's value when the method returns exactly the
                                                // OrigValue recorded for it. Example: with OrigValue
                                                // 5 and the user's value 7, a method result of 5
                                                // means 7 is sent, while a result of 6 means 6 is
                                                // sent.
                                                if (Data.Action == "2")
                                                {
                                                    //Let's check and see if the user modified this field value. If so, prompt about the change. Otherwise, update with host value.
                                                    var mod = mFields?.FirstOrDefault(x => x.ColumnName == oldProp.Name);
                                                    if (mod != null && reflectionHelper.IsEqualTo(parm.ParmType, mod.OrigValue, methodResult.Parameters[i]))
                                                    {
                                                        i++;
                                                        continue;
                                                    }
                                                }

                                                //Check if the value was modified locally
                                                var f = properties.FirstOrDefault(x => x.Name == oldProp.Name);
                                                if (f == null && CustomFieldMap != null && CustomFieldMap.ContainsValue(oldProp.Name))
                                                {
                                                    var p = CustomFieldMap.FirstOrDefault(x => x.Value == oldProp.Name);
                                                    f = properties.FirstOrDefault(x => x.Name == p.Key);
                                                }
                                                // Informational conflicts about overridden values
                                                // are written only for inserts.
                                                if (Data.Action == "1" && f != null)
                                                {//Only do this on Insert, on updates we do it when we don't find the conflict.
                                                    if (conflictHeaderRowPointer == null)
                                                    {
                                                        conflictHeaderRowPointer = Guid.NewGuid().ToString();
                                                        CreateInformationalConflict(uploadValues, null, methodResult.Parameters[i], AppResources.sLocalValueOverridden, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                    }
                                                    CreateInformationalConflict(uploadValues, f, methodResult.Parameters[i], null, _ItemId, conflictHeaderRowPointer, ConflictAltReference);
                                                }

                                                Data.Properties[oldPropPos].Value = methodResult.Parameters[i];
                                                if (Data.Properties[oldPropPos].Value != null)
                                                    Data.Properties[oldPropPos].IsNull = "false";
                                                Data.Properties[oldPropPos].Modified = "true";
                                                uploadValues[Data.Properties[oldPropPos].Name] = Data.Properties[oldPropPos];
                                            }
                                        }
                                        else
                                        {
                                            //PreUpload method is updating a parm that wasn't supplied by syteline defaults. We need to add it to the list.
                                            var newProps = new IDOProperties[Data.Properties.Length + 1];
                                            Data.Properties.CopyTo(newProps, 0);
                                            Data.Properties = newProps;
                                            var pVal = Data.Properties.GetUpperBound(0);
                                            Data.Properties[pVal] = new IDOProperties() { Name = parm.Name, Modified = "true", IsNull = "true", Value = methodResult.Parameters[i] };
                                            if (Data.Properties[pVal].Value != null)
                                                Data.Properties[pVal].IsNull = "false";
                                            uploadValues.Add(Data.Properties[pVal].Name, Data.Properties[pVal]);
                                        }

                                        i++;
                                    }
                                }
                            }
                            /**
                            *   End Pre Upload Processing
                            **/

                            string json;
                            // A custom insert method replaces the standard save. Its arguments are
                            // the _CustomInsertParms entries in order. Each is taken from the
                            // upload value with that key, or else from the entry's own value, and
                            // commas inside values are replaced according to removeComma. Example:
                            // Item from an upload value A,B and a literal 1 give A B,1 on older
                            // toolsets and A\x2cB,1 otherwise.
                            if (Data.Action == "1" && _CustomInsertMethod != null)
                            {
                                //Custom Insert Processing
                                var parms = "";
                                if (_CustomInsertIDO == null)
                                    _CustomInsertIDO = _IDO;
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Running Custom Insert method {_CustomInsertMethod}");
                                foreach (var parm in _CustomInsertParms)
                                {
                                    if (removeComma)
                                    {
                                        if (uploadValues.ContainsKey(parm.Key))
                                            parms = parms + "," + uploadValues[parm.Key].Value?.Replace(",", " ");
                                        else
                                            parms = parms + "," + parm.Value?.Replace(",", " ");
                                    }
                                    else
                                    {
                                        if (uploadValues.ContainsKey(parm.Key))
                                            parms = parms + "," + uploadValues[parm.Key].Value?.Replace(",", @"\x2c");
                                        else
                                            parms = parms + "," + parm.Value?.Replace(",", @"\x2c");
                                    }
                                }
                                parms = parms.TrimStart(new char[] { ',' });
                                methodResult = await _rs.MethodAsync(_CustomInsertIDO, _CustomInsertMethod, parms);
                                // A non-zero ReturnValue with a message at the configured infobar
                                // position becomes code 600 with that text. Otherwise the method's
                                // own Message and MessageCode are kept, and success or failure is
                                // judged from MessageCode as for the standard save.
                                if (methodResult.ReturnValue != 0 && methodResult.Parameters != null && (_CustomInsertInfobarIndex != null && methodResult.Parameters[_CustomInsertInfobarIndex.Value] != null))
                                {
                                    result.Message = methodResult.Parameters[_CustomInsertInfobarIndex.Value];
                                    result.MessageCode = 600;
                                }
                                else
                                {
                                    result.Message = methodResult.Message;
                                    result.MessageCode = methodResult.MessageCode;
                                }
                            }
                            else if (Data.Action == "2" && _CustomUpdateMethod != null)
                            {
                                //Custom Update Processing

                                var parms = "";
                                // Custom updates build their arguments the same way from
                                // _CustomUpdateParms, but always keep the method's own Message and
                                // MessageCode.
                                if (_CustomUpdateIDO == null)
                                    _CustomUpdateIDO = _IDO;
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Running Custom Update method {_CustomUpdateMethod}");
                                foreach (var parm in _CustomUpdateParms)
                                {
                                    if(removeComma)
                                    {
                                        if (uploadValues.ContainsKey(parm.Key))
                                            parms = parms + "," + uploadValues[parm.Key].Value?.Replace(",", " ");
                                        else
                                            parms = parms + "," + parm.Value?.Replace(",", " ");
                                    }
                                    else
                                    {
                                        if (uploadValues.ContainsKey(parm.Key))
                                            parms = parms + "," + uploadValues[parm.Key].Value?.Replace(",", @"\x2c");
                                        else
                                            parms = parms + "," + parm.Value?.Replace(",", @"\x2c");
                                    }
                                }
                                parms = parms.TrimStart(new char[] { ',' });
                                methodResult = await _rs.MethodAsync(_CustomUpdateIDO, _CustomUpdateMethod, parms);
                                result.Message = methodResult.Message;
                                result.MessageCode = methodResult.MessageCode;
                            }
                            else
                            {
                                // Standard path: the whole DataUpload, including the properties
                                // flagged Modified false, is serialized and saved with its Action.
                                json = JsonConvert.SerializeObject(Data);
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Running Standard IDO Insert/Update JSON {json}");
                                var response = await _rs.SaveAsync(json, _IDO, Data.Action);

                                result = response;
                            }


                            if (result != null)
                            {
                                // 602, or 460 with the text about the IDO Runtime service, is
                                // treated as offline. The record stays as it is, apart from L1's
                                // reset, for a later sync.
                                if (result.MessageCode == 602 || (result.MessageCode == 460 && result.Message == "Could not connect to IDO Runtime service."))
                                {
                                    //Offline, just exit
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Insert/Update for {_IDO} Failed: Offline.");
                                    goto L1;
                                }
                            }

                            if (result != null && result.MessageCode >= 300 && result.Message != null)
                            {
                                // A failure whose text mentions the session, either the literal
                                // word or the app's localized word, is recast as 602, so callers
                                // such as UploadChanges stop as if offline.
                                if (result.Message.ToLower().Contains("session") || result.Message.ToLower().Contains(AppResources.sSession.ToLower()))
                                {
                                    //App must have crashed/died or logged out during processing. We'll exit.
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", result.Message);
                                    result.MessageCode = 602;
                                    goto L1;
                                }
                            }
                            // For FSPartnerLocs any failure deletes the local row and reports
                            // success, so no conflict is created.
                            if (result != null && result.MessageCode >= 300 && _IDO == "FSPartnerLocs")
                            {
                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", result.Message);
                                await db.DeleteRecordAsync(RowPointer);
                                result.Message = null;
                                result.MessageCode = 0;

                            }
                            else
                            {
                                // Insert failures and custom-update failures are handled here.
                                // Standard updates fall through to the refresh-and-compare branch
                                // below.
                                if (Data.Action == "1" || (Data.Action == "2" && _CustomUpdateMethod != null))
                                {
                                    if (result != null && result.MessageCode >= 300)
                                    {
                                        // An insert rejected with a message starting Uncommittable
                                        // is checked against the host by reading the row back by
                                        // RowPointer. If the host has the row, the local copy is
                                        // deleted and success is reported, and ProcessResults then
                                        // writes the downloaded row locally. Outside a running
                                        // sync a SyncData message is sent. This path returns
                                        // directly, without reaching L1.
                                        if(result.MessageCode == 460 && result.Message != null && result.Message.StartsWith("Uncommittable"))
                                        {
                                            //Get the updated rp, it likely errored on because of the post upload method
                                            //Update it for next time, but don't prompt
                                            //Pull the latest record
                                            var _filter = "RowPointer='" + RowPointer + "'";
                                            var results = new DataSync(_IDO);
                                            List<string> _restStringList = BuildRestString(_IDO, _idoProperties, _filter, _rowCap, null);

                                            foreach (var _restString in _restStringList)
                                            {
                                                Shared.WriteToLog(false, "RESTIntegration.GetRecordsCheckAsync", $"REST Request: {_restString}");

                                                DataSync tmpResult = await _rs.RefreshData(_IDO, _restString);
                                                if (tmpResult.MessageCode != 0 && !string.IsNullOrEmpty(tmpResult.Message))
                                                {
                                                    Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", $"{tmpResult.Message}");
                                                    results = tmpResult;
                                                }
                                                else
                                                {
                                                    results = RebuildSplitRecords(results, tmpResult);
                                                }
                                            }
                                            if (results.Items?.Count > 0)
                                            {
                                                await db.DeleteRecordAsync(RowPointer);
                                                result.MessageCode = 0;
                                                result.Message = null;
                                            }
                                            await ProcessResults(results, RowPointer);
                                            if (!Shared.InSync)
                                                MessagingCenter.Send("sync", "SyncData");
                                            return result;
                                        }
                                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Upload for {_IDO} Failed");
                                        // Other insert or custom-update failures replace this
                                        // record's conflict rows with one conflict holding the
                                        // host message and set HasConflict. L1 then clears the
                                        // uploaded mark, so the insert is attempted again.
                                        ClearConflicts(confs);
                                        if (result.Message != null)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Upload for {_IDO} Failed: {result.Message}");
                                            CreateConflict(uploadValues, null, null, result.Message, uploadValues["_ItemId"].Value, ConflictAltReference, null);
                                            result.HasConflict = true;
                                        }
                                        goto L1;
                                    }
                                }

                                // A failed standard update reads back the host's current row. It
                                // then does one of three things: reports the read's error as a
                                // conflict, deletes a RemovePostUpload record the host no longer
                                // has, or compares host and local values in ConflictCheck and
                                // resends when they do not truly clash.
                                if (Data.Action == "2" && result != null && result.MessageCode >= 300)
                                {
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Update for {_IDO} Failed");
                                    ClearConflicts(confs);
                                    //Pull the latest record
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Pulling latest record for {_IDO} {RowPointer}");
                                    var _filter = "RowPointer='" + RowPointer + "'";
                                    var results = new DataSync(_IDO);
                                    List<string> _restStringList = BuildRestString(_IDO, _idoProperties, _filter, _rowCap, null);

                                    foreach (var _restString in _restStringList)
                                    {
                                        Shared.WriteToLog(false, "RESTIntegration.GetRecordsCheckAsync", $"REST Request: {_restString}");

                                        DataSync tmpResult = await _rs.RefreshData(_IDO, _restString);
                                        if (tmpResult.MessageCode != 0 && !string.IsNullOrEmpty(tmpResult.Message))
                                        {
                                            results = tmpResult;
                                        }
                                        else
                                        {
                                            results = RebuildSplitRecords(results, tmpResult);
                                        }
                                    }

                                    // A session error on the read-back is recast as 602 and
                                    // returned at once, without creating conflicts.
                                    if (results != null)
                                    {
                                        if (results.MessageCode >= 300 && results.Message != null)
                                        {
                                            if (results.Message.ToLower().Contains("session") || results.Message.ToLower().Contains(AppResources.sSession.ToLower()))
                                            {
                                                //App must have crashed/died or logged out during processing. We'll exit.
                                                Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", results.Message);
                                                result.MessageCode = 602;
                                                return result;
                                            }
                                        }
                                    }
                                    // The read-back's own message is used for the conflict when it
                                    // has one, and the update's message otherwise. The record is
                                    // flagged HasConflict and nothing is resent.
                                    if (results.MessageCode >= 300)
                                    {
                                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Pulling latest record for {_IDO} {RowPointer} Failed.");
                                        //Prompt with update result's error message as we know the pull likely failed for the same reason.
                                        if (results.Message != null)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Error {results.Message}");
                                            CreateConflict(uploadValues, null, null, results.Message, uploadValues["_ItemId"].Value, ConflictAltReference, null);
                                        }
                                        else
                                            CreateConflict(uploadValues, null, null, result.Message, uploadValues["_ItemId"].Value, ConflictAltReference, null);

                                        result.HasConflict = true;
                                        return result;
                                    }
                                    // A record flagged RemovePostUpload that the host no longer
                                    // returns is deleted locally, and the failed update is
                                    // reported as success.
                                    if (RemovePostUpload)
                                    {
                                        if (results.Items == null || results.Items.Count == 0)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Record flagged for removal with {_IDO} {RowPointer}.");
                                            await db.DeleteRecordAsync(RowPointer);
                                            result.Message = null;
                                            result.MessageCode = 0;
                                            return result;
                                        }
                                    }
                                    ClearConflicts(confs); //Do this again to ensure no informational one's are created if user decides to import.
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Compare latest record for {_IDO} {RowPointer} with Local Copy.");
                                    // ConflictCheck fills ConflictData with the host row, overlaid
                                    // by local values for columns only the user changed. True
                                    // means no column changed on both sides, so that merged row is
                                    // resent with the same action.
                                    if (await ConflictCheck(results, ConflictData, uploadValues, result.Message, mFields))
                                    {
                                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Confict not found for {_IDO} {RowPointer}. Resend.");
                                        //Resend update
                                        ConflictData.Action = Data.Action;
                                        json = JsonConvert.SerializeObject(ConflictData);
                                        var response = await _rs.SaveAsync(json, _IDO, ConflictData.Action);

                                        result = response;
                                        // A successful resend clears the modified-field rows and
                                        // IsUpdated, saves the record and, outside a running sync,
                                        // asks for a new sync through MessagingCenter.
                                        if (result.MessageCode < 300)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Resend for {_IDO} {RowPointer} Successful.");
                                            ClearModified(mFields);
                                            properties[properties.IndexOf("IsUpdated")].SetValue(record, false);
                                            await db.SaveAsync(record, record, true, false, true, false);
                                            if (!Shared.InSync)
                                                MessagingCenter.Send("sync", "SyncData");
                                        }
                                        else if (result.Message != null)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Resend for {_IDO} {RowPointer} Failed: {result.Message}");
                                            // A failed resend runs ConflictCheck again with the
                                            // new message. When it still finds no clash on any
                                            // column, one conflict holding that message is
                                            // recorded. In both cases HasConflict is set.
                                            if (await ConflictCheck(results, ConflictData, uploadValues, result.Message, mFields))
                                            {
                                                CreateConflict(uploadValues, null, null, result.Message, uploadValues["_ItemId"].Value, ConflictAltReference, null);
                                            }
                                            result.HasConflict = true;
                                        }
                                        return result;
                                    }
                                    else
                                    {
                                        // By this point ConflictCheck has already written one
                                        // conflict per clashing column plus a summary row.
                                        Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Conflict Found for {_IDO} {RowPointer}");
                                        result.HasConflict = true;
                                        return result;
                                    }
                                }
                                else
                                {
                                    // On success, change tracking and conflicts for the record are
                                    // cleared. The record is then either deleted
                                    // (RemovePostUpload) or marked as no longer updated, saved and
                                    // read back from the host so that host-assigned values come
                                    // back.
                                    Shared.WriteToLog(false, "RESTIntegration.SyncRecordAsync", $"Insert/Update for {_IDO} {RowPointer} Successful.");
                                    ClearModified(mFields);
                                    ClearConflicts(confs);

                                    if (RemovePostUpload)
                                    {
                                        await db.DeleteRecordAsync(RowPointer);
                                    }
                                    else
                                    {
                                        // Only inserts get the uploaded mark. It tells the next
                                        // upload attempt to look the record up on the host instead
                                        // of inserting it again.
                                        if (Data.Action == "1")
                                            properties[properties.IndexOf("_ItemId")].SetValue(record, "uploaded");

                                        properties[properties.IndexOf("IsUpdated")].SetValue(record, false);
                                        await db.SaveAsync(record, record, true, false, true, false);

                                        //Pull new RowPointer...
                                        var _filter = "RowPointer='" + RowPointer + "'";
                                        // For an inserted SLObjectNotes row, the read-back filters
                                        // on the record's RefRowPointer value instead of its
                                        // RowPointer.
                                        if (_IDO == "SLObjectNotes" && Data.Action == "1")
                                        {
                                            _filter = $"RefRowPointer='{properties[properties.IndexOf("RefRowPointer")].GetValue(record)}'";
                                        }

                                        var results = new DataSync(_IDO);
                                        List<string> _restStringList = BuildRestString(_IDO, _idoProperties, _filter, _rowCap, null);

                                        foreach (var _restString in _restStringList)
                                        {
                                            Shared.WriteToLog(false, "RESTIntegration.UploadRecordAsync", $"Pull Latest REST Request: {_restString}");

                                            DataSync tmpResult = await _rs.RefreshData(_IDO, _restString);
                                            if (tmpResult.MessageCode != 0 && !string.IsNullOrEmpty(tmpResult.Message))
                                            {
                                                Shared.WriteToLog(true, "RESTIntegration.GetRecordsCheckAsync", $"{tmpResult.Message}");
                                                results = tmpResult;
                                            }
                                            else
                                            {
                                                results = RebuildSplitRecords(results, tmpResult);
                                            }
                                        }

                                        //Sometimes the REST request works but the network drops while trying to return. We don't want to delete a valid record we can't confirm was created.
                                        //SLObjectNotes posts the attachment, gets a new RowPointer for the object the Notepad is RefRowPointered to. That's reflected back with the new rp. The child record is no longer usefull. Remove it.
                                        if (Data.Action == "1" && _IDO == "SLObjectNotes")
                                        {
                                            if (results.Items?.Count > 0)
                                            {
                                                await db.DeleteRecordAsync(RowPointer);
                                            }
                                        }

                                        // ProcessResults writes the host rows locally and fills
                                        // NewValue on remap rows for this record so that waiting
                                        // children can be remapped. If the read-back has no rows
                                        // and no bookmark, it deletes the local row with this
                                        // RowPointer.
                                        await ProcessResults(results, RowPointer);
                                    }
                                    // UIUpdate is sent after every successful upload, whether or
                                    // not a sync is running.
                                    MessagingCenter.Send("sync", "UIUpdate");
                                    return result;
                                }
                            }
                        }
                    }
                // Every early exit lands here. The uploaded mark is cleared and saved only for an
                // insert attempt (Action 1) whose record still carries it, so the next upload
                // tries the insert again. Pending, unchanged and blocked records are left as they
                // were.
                L1:
                    if (Data.Action == "1" && properties[properties.IndexOf("_ItemId")].GetValue(record) != null && properties[properties.IndexOf("_ItemId")].GetValue(record).ToString() == "uploaded") //We were in the process of inserting so we can update it again.
                    {
                        properties[properties.IndexOf("_ItemId")].SetValue(record, null);
                        await db.SaveAsync(record, record);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Any unexpected exception is returned as code 603 with its message.
                    result.MessageCode = 603;
                    result.Message = ex.Message;
                    Shared.WriteToLog(true, "RESTIntegration.UploadRecordAsync", ex.Message);
                    if (Data.Action == "1" && _ItemId == "uploaded")//We were in the process of inserting so we can update it again.
                    {
                        properties[properties.IndexOf("_ItemId")].SetValue(record, null);
                        await db.SaveAsync(record, record);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Calls a host method directly with an argument string the caller has already built. The
        /// optional token source is handed on to RestService.MethodAsync.
        /// </summary>
        public async Task<MethodResponse> RunMethodAsync(string ido, string preMethod, string parms, CancellationTokenSource cancellationToken = null)
        {
            var result = await _rs.MethodAsync(ido, preMethod, parms, cancellationToken);
            return result;
        }

        /// <summary>
        /// Builds the comma-separated argument string for one pre-upload method and calls it on the
        /// method's IDO. Each parameter, in MethodParms order, takes the upload value with the same
        /// name if there is one, and otherwise its own Value. Optional parameters are left out when
        /// includeOptional is false. Example, with comma escaping: A from the upload value x,y,
        /// optional B with literal 5, and C with no value give x\x2cy,5, with optional parameters
        /// and x\x2cy, without.
        /// </summary>
        public async Task<MethodResponse> RunPreUploadMethod(RestService _rs, PreUploadMethod preUploadMethod, Dictionary<string, IDOProperties> uploadValues, bool removeComma, bool includeOptional)
        {
            var parms = "";
            foreach (var methodParam in preUploadMethod.MethodParms)
            {
                if (methodParam.IsOptional && !includeOptional)
                    continue;
                if (removeComma)
                {
                    if (uploadValues.ContainsKey(methodParam.Name))
                        parms = parms + "," + uploadValues[methodParam.Name].Value?.Replace(",", " ");
                    else
                        parms = parms + "," + methodParam.Value?.Replace(",", " ");
                }
                else
                {
                    if (uploadValues.ContainsKey(methodParam.Name))
                        parms = parms + "," + uploadValues[methodParam.Name].Value?.Replace(",", @"\x2c");
                    else
                        parms = parms + "," + methodParam.Value?.Replace(",", @"\x2c");
                }
            }
            // Removes the comma placed before the first value. A trailing comma left by an empty
            // last value remains.
            parms = parms.TrimStart(new char[] { ',' });
            var methodResult = await _rs.MethodAsync(preUploadMethod.IDO, preUploadMethod.MethodName, parms);
            return methodResult;
        }

        /// <summary>
        /// Returns true for "0" and for any text that int.TryParse reads as a non-zero int. Text
        /// that does not parse, and zero written another way such as "00", returns false. Example:
        /// "-3" gives true, while "TBD" and "12.5" give false. The remap code pairs it with
        /// int.Parse to find keys of 0 or less.
        /// </summary>
        public bool IsInteger(string value)
        {
            if (value == "0")
                return true;

            int intValue;
            int.TryParse(value, out intValue);
            if (intValue != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Deletes each given LOCAL_ModifiedFields row by RowPointer after a successful upload, so
        /// the record's next update starts with no modified columns. Each call opens its own table
        /// handle.
        /// </summary>
        public async void ClearModified(IEnumerable<LOCAL_ModifiedFields> mFields)
        {
            var modified = new DatabaseIntegration<LOCAL_ModifiedFields>();
            foreach (var mField in mFields)
            {
                await modified.DeleteRecordAsync(mField.RowPointer);
            }
        }

        /// <summary>
        /// Deletes each given LOCAL_Conflicts row by RowPointer. UploadRecordAsync passes the rows
        /// it loaded for the record, including resolved and informational ones.
        /// </summary>
        public async void ClearConflicts(IEnumerable<LOCAL_Conflicts> confs)
        {
            var conflicts = new DatabaseIntegration<LOCAL_Conflicts>();
            foreach (var conf in confs)
            {
                await conflicts.DeleteRecordAsync(conf.RowPointer);
            }
        }

        /// <summary>
        /// After a failed update, compares the host's current row with the values that were sent
        /// and builds conflictData, the payload to resend. A column is a real clash only when host
        /// and upload differ, the user changed the column locally, and the host value also differs
        /// from the column's OrigValue; each clash gets a conflict row. Otherwise the column
        /// carries the host value when both sides agree and the sent value when they differ.
        /// Returns true when nothing clashes and the resend may go ahead.
        /// </summary>
        public Task<bool> ConflictCheck(DataSync result, DataUpload conflictData, Dictionary<string, IDOProperties> uploadValues, string message, IEnumerable<LOCAL_ModifiedFields> mFields)
        {
            IDOProperties prop;
            bool HasConflict = false;
            int p = 0;
            LOCAL_ModifiedFields mField;
            var itemId = "";
            var v = true;
            var serverChange = false;
            string conflictHeaderRowPointer = null;
            try
            {
                // A result with no Items at all, as after a failed read, returns false without
                // writing any conflict.
                if (result.Items == null)
                {
                    return Task.FromResult(false);
                }
                // Sized for the synced properties. p is the next free slot, and slots left
                // unfilled stay null in the resend.
                conflictData.Properties = new IDOProperties[_idoProperties.Count];

                if (result.Items.Count > 0)
                {
                    var records = result.Items[0];
                    var PropName = "";
                    // The host's item id is used for every conflict row created here, and
                    // conflictHeaderRowPointer groups those rows.
                    itemId = records.Find(x => x.Name == "_ItemId").Value;
                    conflictHeaderRowPointer = Guid.NewGuid().ToString();
                    foreach (var propInfo in properties)
                    {
                        if (propInfo.GetCustomAttribute(typeof(SyncIgnore)) is SyncIgnore ignore && !CustomFieldMap.ContainsKey(propInfo.Name))
                            continue;
                        if (CustomFieldMap.ContainsKey(propInfo.Name))
                            PropName = CustomFieldMap[propInfo.Name];
                        else
                            PropName = propInfo.Name;
                        // A column the host row does not return keeps the value that was sent.
                        if (!records.Exists(x => x.Name == PropName))
                        {
                            //take snapshot, RP is a guid.
                            if (uploadValues.ContainsKey(PropName))
                            {
                                conflictData.Properties[p] = uploadValues[PropName];
                                p++;
                            }
                            continue;
                        }

                        prop = new IDOProperties()
                        {
                            IsNull = uploadValues[PropName].IsNull,
                            Modified = uploadValues[PropName].Modified,
                            Name = PropName
                        };

                        var val = records.Find(x => x.Name == PropName).Value;
                        // RecordDate and _ItemId always take the host's value. The host _ItemId
                        // also becomes the resend's ItemId, so the resend targets the row as it
                        // now exists on the host.
                        if ((PropName == "RecordDate"))
                        {
                            prop.Value = DateTime.ParseExact(val, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture).ToString("yyyyMMdd HH:mm:ss.fff");
                            conflictData.Properties[p] = prop;
                            p++;
                            continue;
                        }
                        if ((PropName == "_ItemId"))
                        {
                            prop.Value = val;
                            conflictData.Properties[p] = prop;
                            conflictData.ItemId = prop.Value;
                            p++;
                            continue;
                        }
                        if (propInfo.PropertyType == typeof(DateTime))
                        {
                            prop.Value = DateTime.ParseExact(val, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture).ToString("yyyyMMdd HH:mm:ss.fff");
                        }
                        else if (propInfo.PropertyType == typeof(bool))
                        {
                            prop.Value = (Convert.ToInt32(val)).ToString();
                        }
                        else if (propInfo.PropertyType == typeof(byte[]))
                        {
                            prop.Value = val;
                        }
                        else
                            prop.Value = val;
                        // v starts true, meaning the values differ, and is set false when host and
                        // upload agree under a type-aware comparison. Numbers compare by value,
                        // dates after TrimMilliseconds, byte arrays by content and text without
                        // regard to case; two nulls count as equal. Example: host 1.50 and upload
                        // 1.5 agree for a decimal column.
                        v = true;
                        if (propInfo.PropertyType == typeof(double) || propInfo.PropertyType == typeof(double?))
                        {
                            if ((val != null && uploadValues[PropName].Value != null && Convert.ToDouble(val, CultureInfo.InvariantCulture.NumberFormat) == Convert.ToDouble(uploadValues[PropName].Value))
                                || (val == null && uploadValues[PropName].Value == null))
                                v = false;
                        }
                        if (propInfo.PropertyType == typeof(decimal) || propInfo.PropertyType == typeof(decimal?))
                        {
                            if ((val != null && uploadValues[PropName].Value != null && Convert.ToDecimal(val, CultureInfo.InvariantCulture.NumberFormat) == Convert.ToDecimal(uploadValues[PropName].Value, CultureInfo.InvariantCulture.NumberFormat))
                                || (val == null && uploadValues[PropName].Value == null))
                                v = false;
                        }
                        else if (propInfo.PropertyType == typeof(DateTime) || propInfo.PropertyType == typeof(DateTime?))
                        {
                            if ((val != null && uploadValues[PropName].Value != null && DateTime.ParseExact(val, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                                .TrimMilliseconds()
                                .Equals(DateTime.ParseExact(uploadValues[PropName].Value, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture).TrimMilliseconds()))
                                || (val == null && uploadValues[PropName].Value == null))
                                v = false;
                        }
                        else if (propInfo.PropertyType == typeof(byte[]))
                        {
                            if ((val != null && uploadValues[PropName].Value != null && Convert.FromBase64String(val).SequenceEqual(Convert.FromBase64String(uploadValues[PropName].Value)))
                                || (val == null && uploadValues[PropName].Value == null))
                                v = false;
                        }
                        else
                        {
                            if ((val != null && uploadValues[PropName].Value != null && val.ToLower() == uploadValues[PropName].Value.ToLower())
                                || (val == null && uploadValues[PropName].Value == null))
                                v = false;
                        }
                        // Columns that agree go into the resend with the host's value.
                        if (!v)
                        {
                            conflictData.Properties[p] = prop;
                            p++;
                            continue;
                        }
                        Shared.WriteToLog(false, "RESTIntegration.ConflictCheck", $"Conflict found for {_IDO} {PropName}");
                        // For a differing column, look for a local modification of this property
                        // by its local name.
                        mField = mFields?.FirstOrDefault(x => x.ColumnName == propInfo.Name);
                        // Only a locally modified column whose OrigValue differs from the host
                        // value can clash. serverChange is then decided by type: two empty values
                        // never clash, and a null on one side against a value on the other always
                        // does. Example: with OrigValue 10 and the user's value 12, a host value
                        // of 10 is no clash and 12 is resent, while a host value of 11 is a clash.
                        if (mField != null && mField.RowPointer != null && mField.OrigValue != val)
                        {
                            serverChange = false;
                            if (string.IsNullOrEmpty(mField.OrigValue) && string.IsNullOrEmpty(val))
                                serverChange = false;
                            else if (val != null && mField.OrigValue == null || val == null && mField.OrigValue != null)
                                serverChange = true;
                            else if (propInfo.PropertyType == typeof(double) || propInfo.PropertyType == typeof(double?))
                            {
                                if (val != null && mField.OrigValue != null && Convert.ToDouble(val, CultureInfo.InvariantCulture.NumberFormat) != Convert.ToDouble(mField.OrigValue))
                                    serverChange = true;
                            }
                            else if (propInfo.PropertyType == typeof(decimal) || propInfo.PropertyType == typeof(decimal?))
                            {
                                if (val != null && mField.OrigValue != null && Convert.ToDecimal(val, CultureInfo.InvariantCulture.NumberFormat) != Convert.ToDecimal(mField.OrigValue, CultureInfo.CurrentCulture.NumberFormat))
                                    serverChange = true;
                            }
                            else if (propInfo.PropertyType == typeof(DateTime) || propInfo.PropertyType == typeof(DateTime?))
                            {
                                if (val != null && mField.OrigValue != null && !(DateTime.ParseExact(val, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture).TrimMilliseconds()
                                        .Equals(DateTime.ParseExact(mField.OrigValue, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture).TrimMilliseconds())))
                                    serverChange = true;
                            }
                            else if (propInfo.PropertyType == typeof(byte[]))
                            {
                                if (val != null && mField.OrigValue != null && !(Convert.FromBase64String(val).SequenceEqual(Convert.FromBase64String(mField.OrigValue))))
                                    serverChange = true;
                            }
                            else if (propInfo.PropertyType == typeof(bool))
                            {
                                // For booleans, the host's 0/1 text is compared with OrigValue
                                // after Shared.GetBoolean and Shared.ToSQLBool turn it into an int
                                // string.
                                if (val != null && mField.OrigValue != null && (val != Convert.ToInt32(Shared.ToSQLBool(Shared.GetBoolean(mField.OrigValue))).ToString()))
                                    serverChange = true;
                            }
                            else
                            {
                                if (val != null && mField.OrigValue != null && val.ToLower() != mField.OrigValue.ToLower())
                                    serverChange = true;
                            }
                            if (serverChange)
                            {
                                CreateConflict(uploadValues, propInfo, val, null, itemId, null, conflictHeaderRowPointer);
                                HasConflict = true;
                            }
                            else
                            {
                                // No real clash, so the user's value is resent.
                                prop.Value = uploadValues[prop.Name].Value;
                                conflictData.Properties[p] = prop;
                                p++;
                            }
                        }
                        else
                        {
                            // Either the user did not change this column or the host still holds
                            // its OrigValue, so the sent value is kept in the resend.
                            prop.Value = uploadValues[prop.Name].Value;
                            conflictData.Properties[p] = prop;
                            p++;

                        }
                    }
                }
                else
                {
                    // When the host returned no row, a failure message alone makes it a conflict,
                    // using the item id that was sent.
                    itemId = uploadValues["_ItemId"].Value;
                    if (message != null)
                        HasConflict = true;
                }

                // Any clash adds a summary conflict row with the failure message under the same
                // header. False tells UploadRecordAsync not to resend.
                if (HasConflict)
                {
                    CreateConflict(uploadValues, null, null, message, itemId, null, conflictHeaderRowPointer);

                    return Task.FromResult(false);
                }

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.ConflictCheck", ex.Message);
                return Task.FromResult(false);
            }

        }

        /// <summary>
        /// Saves one informational LOCAL_Conflicts row built by LocalConflictFactory for a value
        /// that a pre-upload method or query put in place of a local one. Callers create a header
        /// entry with a null propInfo and a message, then one entry per field with the same
        /// rowPointer. Errors are only logged.
        /// </summary>
        public async void CreateInformationalConflict(Dictionary<string, IDOProperties> uploadValues, PropertyInfo propInfo, string hostValue, string message, string itemID, string rowPointer, string AltReference)
        {
            try
            {
                using (var confs = new DatabaseIntegration<LOCAL_Conflicts>())
                {
                    var conflictData = LocalConflictFactory.Create(_IDO, uploadValues, propInfo, hostValue, message, itemID, CustomFieldMap, CustomHeaderField, rowPointer, true, AltReference);

                    await confs.SaveAsync(conflictData);
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.CreateConflict", ex.Message);
            }
        }

        /// <summary>
        /// Deletes the record's informational conflict rows, then saves one non-informational
        /// conflict row. Such rows block later uploads of the record until they are resolved. Here
        /// AltReference comes before headerRowPointer, the reverse of CreateInformationalConflict,
        /// while LocalConflictFactory takes the header RowPointer first.
        /// </summary>
        public async void CreateConflict(Dictionary<string, IDOProperties> uploadValues, PropertyInfo propInfo, string hostValue, string message, string itemID, string AltReference, string headerRowPointer)
        {
            try
            {
                using (var confs = new DatabaseIntegration<LOCAL_Conflicts>())
                {
                    // uploadValues must contain RowPointer. A missing key throws, and only the log
                    // records it.
                    await confs.DeleteAllRecordsAsync(new Dictionary<string, string>() { { "RefRowPointer", Shared.ValueQuoted(uploadValues["RowPointer"].Value) }, { "IsInformational", "1" } });
                    var conflictData = LocalConflictFactory.Create(_IDO, uploadValues, propInfo, hostValue, message, itemID, CustomFieldMap, CustomHeaderField, headerRowPointer, false, AltReference);
                    await confs.SaveAsync(conflictData);
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.CreateConflict", ex.Message);
            }
        }

        /// <summary>
        /// Writes the rows of one download page into the local table as new T objects. Errors and
        /// empty pages return false after notifying PostProcessAll listeners. Rows whose RowPointer
        /// matches a local record still flagged IsUpdated are skipped, so pending local edits are
        /// not overwritten. Each host column is mapped back to a property of T, through
        /// CustomFieldMap where needed, and converted by type; Remap columns complete any waiting
        /// remap row. Returns true after InsertAllAsync.
        /// </summary>
        public async Task<bool> ProcessResults(DataSync result, string rowpointer = null)
        {
            string currentRowPointer;
            T record;
            List<string> DownLoadedRowPointers;

            using (var db = new DatabaseIntegration<T>())
            {
                using (var remapFields = new DatabaseIntegration<LOCAL_RemapFields>())
                {
                    try
                    {
                        if (result == null)
                        {
                            Shared.WriteToLog(false, "RESTIntegration.ProcessResults", $"{_IDO} No Result Returned.");
                            return false;
                        }
                        // 602 tells listeners there is no network connection.
                        if(result.MessageCode == 602)
                        {
                            Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = AppResources.mSSSMSMENoNetworkConnectionAvailable, RecordCount = 0 }); });
                            return false;
                        }
                        if (result.Message != null && result.MessageCode >= 300)
                        {
                            Shared.WriteToLog(false, "RESTIntegration.ProcessResults", $"{_IDO} No Response: {result.Message}");
                            Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = result.Message, RecordCount = 0 }); });
                            return false;
                        }
                        if (result.Items == null || result.Items.Count == 0)
                        {
                            // An empty page with no bookmark, or any empty page while logged out,
                            // is final. When a single record was asked for (rowpointer set), the
                            // local row is deleted, and listeners get a count of zero. An empty
                            // page with a bookmark while logged in returns false without notifying
                            // anyone.
                            if(result.Bookmark == null || (Shared.LocalSettings != null && !Shared.LocalSettings.bIsLoggedIn))
                            {
                                if(rowpointer != null)
                                    await db.DeleteRecordAsync(rowpointer);
                                Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = null, RecordCount = 0 }); });
                            }
                            return false;
                        }

                        List<T> NewRecords = new List<T>();

                        // Local records with IsUpdated set to 1 are loaded once per page. Each
                        // match removes one entry, so a RowPointer repeated within the page is
                        // skipped only once.
                        List<T> UpdatedRecords = await db.GetRecordsAsync(new Dictionary<string, string>() { { "IsUpdated", "1" } });

                        DownLoadedRowPointers = new List<string>();

                        foreach (var records in result.Items)
                        {
                            record = new T();

                            // A LocalCustomRecords object also records which IDO its row came
                            // from.
                            if (record.GetType() == typeof(LocalCustomRecords))
                            {
                                record.GetType().GetRuntimeProperty("IDO")?.SetValue(record, _IDO);
                            }

                            currentRowPointer = records.Find(x => x.Name == "RowPointer").Value;
                            if (currentRowPointer != null)
                                DownLoadedRowPointers.Add(currentRowPointer);
                            if (UpdatedRecords != null && UpdatedRecords.Count > 0)
                            {
                                var pos = UpdatedRecords.FindIndex(x => properties[properties.IndexOf("RowPointer")].GetValue(x)?.ToString() == currentRowPointer);
                                if(pos >= 0)
                                {
                                    //basically we dont' need this update. It 'refreshes' the updates we just uploaded. No point in overwriting with same data.
                                    UpdatedRecords.RemoveAt(pos);
                                    continue;
                                }
                            }

                            var PropertyName = "";
                            foreach (var idoprop in records)
                            {
                                try
                                {
                                    PropertyInfo prop;
                                    try
                                    {
                                        // Reverse mapping: a host column found among the
                                        // CustomFieldMap values goes to its local property, and
                                        // any other column to the property of the same name. A
                                        // column that T does not have makes First throw, which is
                                        // caught and the column skipped.
                                        if (CustomFieldMap.ContainsValue(idoprop.Name))
                                        {
                                            prop = properties.First(x => x.Name == CustomFieldMap.First(y => y.Value == idoprop.Name).Key);
                                        }
                                        else
                                            prop = properties.First(x => x.Name == idoprop.Name);
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                    if (prop.GetCustomAttribute(typeof(SyncIgnore)) is SyncIgnore ignore && !CustomFieldMap.ContainsKey(prop.Name))
                                        continue;
                                    if (CustomFieldMap.ContainsKey(prop.Name))
                                        PropertyName = CustomFieldMap[prop.Name];
                                    else
                                        PropertyName = prop.Name;
                                    // Conversions mirror the upload formats: bool from 0/1, dates
                                    // as yyyyMMdd HH:mm:ss.fff invariant, byte arrays from Base64,
                                    // and decimals invariant or by device culture according to
                                    // bUseInvariant. An empty value leaves the property at its
                                    // default. A conversion error is logged and skips only that
                                    // column.
                                    if (prop.PropertyType == typeof(bool))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                            prop.SetValue(record, Convert.ChangeType(Convert.ToInt32(records.Find(x => x.Name == PropertyName).Value), prop.PropertyType));
                                    }
                                    else if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                            prop.SetValue(record, DateTime.ParseExact(records.Find(x => x.Name == PropertyName).Value, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                                    }
                                    else if (prop.PropertyType == typeof(byte[]))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                            prop.SetValue(record, Convert.ChangeType(Convert.FromBase64String(records.Find(x => x.Name == PropertyName).Value), prop.PropertyType));
                                    }
                                    else if (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?))
                                    {
                                        // Doubles are parsed with the device culture.
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                            prop.SetValue(record, double.Parse(records.Find(x => x.Name == PropertyName).Value));
                                    }
                                    else if (prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(decimal?))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                        {
                                            if(bUseInvariant)
                                                prop.SetValue(record, decimal.Parse(records.Find(x => x.Name == PropertyName).Value, NumberFormatInfo.InvariantInfo));
                                            else
                                                prop.SetValue(record, decimal.Parse(records.Find(x => x.Name == PropertyName).Value, CultureInfo.CurrentCulture));
                                        }
                                    }
                                    else if (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                            prop.SetValue(record, int.Parse(records.Find(x => x.Name == PropertyName).Value));
                                    }
                                    else if (prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?))
                                    {
                                        if (!string.IsNullOrEmpty(records.Find(x => x.Name == prop.Name)?.Value))
                                            prop.SetValue(record, long.Parse(records.Find(x => x.Name == prop.Name).Value));
                                    }
                                    else if (!string.IsNullOrEmpty(records.Find(x => x.Name == PropertyName)?.Value))
                                        prop.SetValue(record, Convert.ChangeType(records.Find(x => x.Name == PropertyName).Value, prop.PropertyType));

                                    if (prop.PropertyType == typeof(byte[]))
                                        Shared.WriteToLog(false, "RESTIntegration.ProcessResults", $"Processing {_IDO} {PropertyName} Value:<ImageData>");
                                    else
                                        Shared.WriteToLog(false, "RESTIntegration.ProcessResults", $"Processing {_IDO} {PropertyName} Value:{records.Find(x => x.Name == PropertyName)?.Value}");

                                    //So far we only get here on Insert or UpdateScenarios where someone hasn't updated a record with changes, they must have used a REST service to update (only have Insert records)
                                    if (prop.GetCustomAttribute(typeof(Remap)) is Remap)
                                    {
                                        // For Remap properties, a remap row for this table, row
                                        // and column that still lacks NewValue receives the
                                        // downloaded value, is saved and is broadcast as a Remap
                                        // message. UploadRecordAsync reads NewValue to replace the
                                        // placeholder in child records.
                                        var remapField = await remapFields.GetRecordAsync(new Dictionary<string, string>() { { "TableName", Shared.ValueQuoted(_IDO) }, { "RefRowPointer", Shared.ValueQuoted(currentRowPointer) }, { "ColumnName", Shared.ValueQuoted(PropertyName) } });
                                        if (remapField != null && remapField.NewValue == null)
                                        {
                                            remapField.NewValue = records.Find(x => x.Name == PropertyName).Value;
                                            await remapFields.SaveAsync(remapField, remapField, false, false, false, false);
                                            MessagingCenter.Send(_IDO, "Remap", remapField);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Shared.WriteToLog(true, "RESTIntegration.ProcessResults", $"{_IDO} {PropertyName} {ex.Message}");
                                }

                            }
                            NewRecords.Add(record);
                            // PostProcess runs once per new record, before the batch is inserted.
                            PostProcess?.Invoke(record, new EventArgs());
                        }

                        // All new records of the page go to the local table in one InsertAllAsync
                        // call.
                        await db.InsertAllAsync(NewRecords, false);

                        int recCnt = 0;

                        if (result != null && result.Items != null)
                        {
                            // The count sent to listeners is the number of rows the host returned,
                            // including the skipped ones.
                            recCnt = result.Items.Count();
                        }

                        Device.BeginInvokeOnMainThread(() => { PostProcessAll?.Invoke(null, new PostProcessEventArgs() { Message = null, RecordCount = recCnt }); });

                        return true;

                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "RESTIntegration.ProcessResults", $"{_IDO} {ex.Message}");
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a download result to T objects without writing anything or raising events.
        /// Unlike ProcessResults, it walks T's properties and looks each one up in the row, so
        /// extra host columns are ignored and missing ones leave defaults. It does no IsUpdated
        /// skipping and no remap handling. Errors, an empty result or an error response give an
        /// empty list.
        /// </summary>
        public List<T> GetResults(DataSync result)
        {
            var records = new List<T>();
            T record;
            try
            {
                if (result == null)
                {
                    Shared.WriteToLog(false, "RESTIntegration.GetResults", $"{_IDO} No Result Returned.");
                    return records;
                }
                if (result.MessageCode == 602)
                {
                    return records;
                }
                if (result.Message != null && result.MessageCode >= 300)
                {
                    Shared.WriteToLog(false, "RESTIntegration.GetResults", $"{_IDO} No Response: {result.Message}");
                    return records;
                }
                if (result.Items == null || result.Items.Count == 0)
                {
                    return records;
                }

                var PropertyName = "";
                foreach (var recs in result.Items)
                {
                    record = new T();
                    foreach (var prop in properties)
                    {
                        try
                        {
                            if (prop.GetCustomAttribute(typeof(SyncIgnore)) is SyncIgnore ignore && !CustomFieldMap.ContainsKey(prop.Name))
                                continue;
                            if (CustomFieldMap.ContainsKey(prop.Name))
                                PropertyName = CustomFieldMap[prop.Name];
                            else
                                PropertyName = prop.Name;
                            // A property the row does not carry is left at its default value.
                            var recProp = recs.Find(x => x.Name == PropertyName);
                            if(recProp == null)
                            {
                                //Hmm, this means we requested a property that isn't on there...
                                continue;
                            }
                            // A bool column whose value is null converts through Convert.ToInt32
                            // to 0 and becomes false. An empty string fails to parse and is
                            // logged.
                            if (prop.PropertyType == typeof(bool))
                            {
                                prop.SetValue(record, Convert.ChangeType(Convert.ToInt32(recProp.Value), prop.PropertyType));
                            }
                            else if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
                            {
                                if (!string.IsNullOrEmpty(recProp.Value))
                                    prop.SetValue(record, DateTime.ParseExact(recProp.Value, "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                            }
                            else if (prop.PropertyType == typeof(byte[]))
                            {
                                if (!string.IsNullOrEmpty(recProp.Value))
                                    prop.SetValue(record, Convert.ChangeType(Convert.FromBase64String(recProp.Value), prop.PropertyType));
                            }
                            else if (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?))
                            {
                                if (!string.IsNullOrEmpty(recProp.Value))
                                    prop.SetValue(record, double.Parse(recProp.Value));
                            }
                            else if (prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(decimal?))
                            {
                                if (!string.IsNullOrEmpty(recProp.Value))
                                {
                                    // Without invariant parsing, decimal.Parse uses the device
                                    // culture.
                                    if (bUseInvariant)
                                        prop.SetValue(record, decimal.Parse(recProp.Value, NumberFormatInfo.InvariantInfo));
                                    else
                                        prop.SetValue(record, decimal.Parse(recProp.Value));
                                }
                            }
                            else if (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?))
                            {
                                if (!string.IsNullOrEmpty(recProp.Value))
                                    prop.SetValue(record, int.Parse(recProp.Value));
                            }
                            else if (prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?))
                            {
                                if (!string.IsNullOrEmpty(recs.Find(x => x.Name == prop.Name).Value))
                                    prop.SetValue(record, long.Parse(recs.Find(x => x.Name == prop.Name).Value));
                            }
                            else if (!string.IsNullOrEmpty(recProp.Value))
                                prop.SetValue(record, Convert.ChangeType(recProp.Value, prop.PropertyType));

                            if (prop.PropertyType == typeof(byte[]))
                                Shared.WriteToLog(false, "RESTIntegration.GetResults", $"Processing {_IDO} {PropertyName} Value:<ImageData>");
                            else
                                Shared.WriteToLog(false, "RESTIntegration.GetResults", $"Processing {_IDO} {PropertyName} Value:{recProp.Value}");
                        }
                        catch (Exception ex)
                        {
                            Shared.WriteToLog(true, "RESTIntegration.GetResults", $"{_IDO} {PropertyName} {ex.Message}");
                        }
                    }
                    // A record is added even when some of its columns failed to convert.
                    records.Add(record);
                }
                return records;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RESTIntegration.GetResults", $"{_IDO} {ex.Message}");
                return records;
            }
        }
    }
}
