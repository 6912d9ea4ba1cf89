using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;
using System.Reflection;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Database;
using ExtensionMethods;
using SQLite;
using SQLitePCL;

namespace ZenlaTix.REST
{
    /// <summary>
    /// Database Interface class - base class for all IDO Database Interfaces
    /// </summary>
    /// <typeparam name="T">The Interface must be a SQLLIte table class that has a properly constructed key set (PK, AI, IgnoreAttributes)</typeparam>
    public class DatabaseIntegration<T> : IDatabaseIntegration<T>, IDisposable
        where T : new()
    {
        #region Variable declarations

        /// <summary>
        /// The IDO associated with the interface.
        /// </summary>
        public readonly string _IDO = "";

        /// <summary>
        /// Whether to do logging or not.  Not usually used.
        /// </summary>
        private readonly bool DoLog = true;

        /// <summary>
        /// Properties for the current type.  Built to make reflection token free.
        /// </summary>
        protected PropertyInfo[] properties;

        /// <summary>
        /// IF this is a "Local" only table.
        /// </summary>
        protected bool bLocal;

        /// <summary>
        /// A filter for the interface.
        /// </summary>
        private readonly Dictionary<string, string> _filter;

        /// <summary>
        /// Points at the target table of the IDO (mostly).
        /// </summary>
        private string _AlternateIDO;

        /// <summary>
        /// Property for iDisposable.
        /// </summary>
        private bool disposedValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new DatabaseIntegration interface of a specific Database IDO.  The type T parameter specifies both the interface class (should inherit from BaseModel)
        /// to be used as well as the actual IDO.
        /// </summary>
        /// <param name="doLog">If Logging is to occur.  Usually set to false when logging would result in a stack overflow or recursion.</param>
        /// <param name="configOverride">Overrides the database config name</param>
        public DatabaseIntegration(bool doLog = true, string configOverride = null, string alternateIDO = null)
        {
            try
            {
                DoLog = doLog;
                _filter = null;
                SQLite.TableAttribute srslt = typeof(T).GetTypeInfo().GetCustomAttribute<SQLite.TableAttribute>(false);
                if (srslt != null) _IDO = srslt.Name;
                else
                {
                    Shared.DoToast("IDO not set for: " + this.GetType().ToString());
                    return;
                }
                
                Setup(configOverride);
                if (alternateIDO != null)
                    _AlternateIDO = alternateIDO;
                else
                    _AlternateIDO = _IDO;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration", "Error Initializing for " + _IDO + " with no filter " + ex.Message, DoLog);
            }
        }

        /// <summary>
        /// Constructs a new DatabaseIntegration interface of a specific Database IDO.  The type T parameter specifies both the interface class (should inherit from BaseModel)
        /// to be used as well as the actual IDO.
        /// </summary>
        /// <param name="filter">A dictionary filter on the data</param>
        /// <param name="doLog">If Logging is to occur.  Usually set to false when logging would result in a stack overflow or recursion.</param>
        /// <param name="configOverride">Overrides the database config name</param>
        public DatabaseIntegration(Dictionary<string, string> filter, bool doLog = true, string configOverride = null)
        {
            try
            {
                DoLog = doLog;
                _filter = filter;
                SQLite.TableAttribute srslt = typeof(T).GetTypeInfo().GetCustomAttribute<SQLite.TableAttribute>(false);
                if (srslt != null)
                    _IDO = srslt.Name;
                else
                {
                    Shared.DoToast("IDO not set for: " + GetType().ToString());
                    return;
                }

                Setup(configOverride);
                _AlternateIDO = _IDO;
                AllRecords = GetRecords(filter);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration", "Error Initializing for " + _IDO + " " + ex.Message, DoLog);
            }
        }

        #endregion

        #region Common methods

        /// <summary>
        /// Set to check if the desired database has been created.
        /// </summary>
        /// <param name="config">The name of the config being looked for.</param>
        /// <returns>True if a Database exists.</returns>
        public bool DbExists(string config)
        {
            try
            {
                return DependencyService.Get<IDatabaseConnection>().DbExists(config);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DbExists", "Database check for " + config + " " + ex.Message, DoLog);
                return false;
            }
        }



        /// <summary>
        /// Initial setup for the current object id.  Opens up the appropriate config or creates it if it doesn't exist.  Allows for preserver a single database object throughout
        /// the life of the Interface.
        /// </summary>
        /// <param name="configOverride">Overrides the database config name.</param>
        private void Setup(string configOverride)
        {
            try
            {
                if (configOverride != null)
                {
                    DataHelper.DbName = configOverride;
                }
                else if (Shared.LocalSettings != null && Shared.LocalSettings.gConfig != null)
                {
                    DataHelper.DbName = Shared.LocalSettings.gConfig;
                }
                else if (string.IsNullOrEmpty(DataHelper.DbName))
                    DataHelper.DbName = "MobileDb";

                Shared.WriteToLog(false, "DatabaseIntegration.Setup", "Initializing for " + _IDO, DoLog);
                if (_filter != null && _filter.Count > 0)
                {
                    foreach (string ss in _filter.Keys)
                    {
                        if (_filter[ss] != null)
                            Shared.WriteToLog(false, "DatabaseIntegration.Setup", "Filter:  " + ss + "  =  " + _filter[ss], DoLog);
                    }
                }
                // Cache properties for copy / reduce reflection via MethodInfo invokve.
                properties = typeof(T).GetRuntimeProperties().ToArray();
                if (_IDO.StartsWith("LOCAL_"))
                {
                    bLocal = true;
                }

                AllRecords = new List<T>();


            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.Setup", "Setup " + _IDO + " " + ex.Message, DoLog);
                AllRecords = new List<T>();
            }
        }
        public List<T> AllRecords { get; set; }


        #endregion

        #region Select Methods

        /// <summary>
        /// Returns a collection of records based on passed or none passed filters.
        /// </summary>
        /// <param name="keys">Collection of filters</param>
        /// <param name="distinct">A field to do a distinct filter</param>
        /// <param name="top">The top count of records to return</param>
        /// <param name="orderBy">The column(s) to order the records by</param>
        /// <returns>List of table objects.</returns>
        public List<T> GetRecords(Dictionary<string, string> keys = null, string distinct = "", int top = 0, String orderBy = "")
        {
            try
            {
                List<T> rslt = new List<T>();

                Task.Run(async () =>
                {
                    rslt = await GetRecordsAsync(keys, distinct, top, orderBy);
                }).Wait();

                return rslt;
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecords", _IDO + " " + ex.Message, DoLog, null, ex);
                return new List<T>();
            }
        }

        /// <summary>
        /// Does the actual Async call for Select statements.  Builds the filter (where) based on the input.  If Null do a select *
        /// </summary>
        /// <param name="keys">Collection of filters</param>
        /// <param name="distinct">if the result is distinct - pass a field to distinct on</param>
        /// <param name="top">How many records to return</param>
        /// <param name="orderBy">if order by is required</param>
        /// <returns>List of T's</returns>
        public async Task<List<T>> GetRecordsAsync(Dictionary<string, string> keys = null, string distinct = "", int top = 0, String orderBy = "")
        {
            try
            {
                string sFilter = BuildWhere(keys);
                string topfilter = "";
                string orderFilter = "";
                if (top > 0)
                    topfilter = " LIMIT " + top.ToString();
                if (orderBy != "")
                    orderFilter = " ORDER BY " + orderBy;
                if (sFilter == "")
                {
                    if (distinct == "")
                        return await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT * FROM {0}{1}{2}", SQLQuoted(_IDO), orderFilter, topfilter));
                    else
                        return await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT DISTINCT {0} FROM {1}{2}{3}", distinct, SQLQuoted(_IDO), orderFilter, topfilter));
                }
                else
                {
                    if (distinct == "")
                        return await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT * FROM {0} WHERE {1}{2}{3}", SQLQuoted(_IDO), sFilter, orderFilter, topfilter));
                    else
                        return await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT DISTINCT {0} FROM {1} WHERE {2}{3}{4}", distinct, SQLQuoted(_IDO), sFilter, orderFilter, topfilter));
                }
            }
            catch (SQLiteException ex)
            {
                if (await Shared.DbSemaphore.WaitAsync(15000))
                {
                    if (!Shared.TablesInitialized)
                    {
                        if (!SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion).SetupTables())
                        {
                            Shared.DbSemaphore.Release();
                            Shared.DoToast(ex.Message);
                            return new List<T>();
                        }
                        Shared.DbSemaphore.Release();
                        return await GetRecordsAsync(keys, distinct, top, orderBy);
                    }
                    Shared.DbSemaphore.Release();
                }
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecords", _IDO + " " + ex.Message, DoLog, null, ex);
                return new List<T>();
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecords", _IDO + " " + ex.Message, DoLog, null, ex);
                return new List<T>();
            }
        }

        /// <summary>
        /// Returns the first record of a set of records based on the collection of filters.
        /// </summary>
        /// <param name="keys">Collection of filters</param>
        /// <returns>Returns only the first record matching the filters.</returns>
        public async Task<T> GetRecordAsync(Dictionary<string, string> keys = null)
        {
            try
            {
                string sFilter = BuildWhere(keys);
                List<T> recs;
                if (sFilter == "")
                {
                    recs = await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT * FROM {0}", SQLQuoted(_IDO)));
                }
                else
                {
                    recs = await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT * FROM {0} WHERE {1}", SQLQuoted(_IDO), sFilter));
                }
                return recs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecordsAsync", _IDO + " " + ex.Message, DoLog, null);
                return default(T);
            }

        }

        /// <summary>
        /// Gets a record based on a field name and value to match on.
        /// </summary>
        /// <param name="name">field name</param>
        /// <param name="value">value of the field</param>
        /// <returns>the first value matching the passed value.</returns>
        public async Task<T> GetRecordAsync(String name, string value)
        {
            try
            {
                List<T> Recs = await DataHelper.connectionAsync.QueryAsync<T>(string.Format("SELECT * FROM {0} WHERE {1} = {2}", SQLQuoted(_IDO), SQLQuoted(name), Shared.ValueQuoted(value)));
                return Recs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecordAsync(NoFilter)", _IDO + " " + ex.Message, DoLog, null);
                return default(T);
            }
        }

        #endregion

        #region Insert / Update / Change Methods

        #region Untested/UnUsed

        /// <summary>
        /// Changes the value of a field based on a filter
        /// </summary>
        /// <param name="tablename">table in which the filter is done</param>
        /// <param name="column">Column to update</param>
        /// <param name="NewValue">new value</param>
        /// <param name="filter">filter to find the proper record</param>
        /// <returns>The updated record</returns>
        public async Task<int> RemapKeyAsync(string tablename, string column, string NewValue, Dictionary<string, string> filter)
        {
            try
            {
                string sql = BuildWhere(filter);
                if (sql == "")
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET {1} = ?", SQLQuoted(tablename), SQLQuoted(column), sql), NewValue);
                }
                else
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET {1} = ? WHERE {2}", SQLQuoted(tablename), SQLQuoted(column), sql), NewValue);
                }
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.RemapKey", tablename + " " + column + " " + ex.Message, DoLog, null);
                return 0;
            }
        }

        /// <summary>
        /// Changes the value of a field based on a filter
        /// </summary>
        /// <param name="tablename">table in which the filter is done</param>
        /// <param name="column">Column to update</param>
        /// <param name="NewValue">new value</param>
        /// <param name="filter">filter to find the proper record</param>
        /// <returns>The updated record</returns>
        public async Task<int> UpdateRecordAsync(string tablename, string column, object NewValue, Dictionary<string, string> filter)
        {
            try
            {
                string sql = BuildWhere(filter);
                if (sql == "")
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET {1} = ?", SQLQuoted(tablename), SQLQuoted(column)), NewValue);
                }
                else
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET {1} = ? WHERE {2}", SQLQuoted(tablename), SQLQuoted(column), sql), NewValue);
                }
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.RemapKey", tablename + " " + column + " " + ex.Message, DoLog, null);
                return 0;
            }
        }

        /// <summary>
        /// Deletes a record from a filter and set of data.
        /// </summary>
        /// <param name="tablename">Where the filter should be done</param>
        /// <param name="rowPointer">Row Pointer to delete</param>
        /// <returns></returns>
        public async Task<int> DeleteRecordAsync(string tablename, string rowPointer)
        {
            try
            {
                return await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} WHERE RowPointer = ?", SQLQuoted(tablename)), rowPointer);
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.DeleteRecord", tablename + " " + rowPointer + " " + ex.Message, DoLog, null);
                return 0;
            }
        }

        /// <summary>
        /// Runs simple SQL against the Sqlite database.  Returns an list of key/value pair objects.  This is to both simplify and allow access to
        /// COUNT or other stored procedures, which otherwise would require the messiness of reflection to complete.
        /// </summary>
        /// <param name="query">Query to execute.</param>
        /// <param name="args">Any arguments</param>
        /// <returns>Returns a list of set of Keys and Values in a KeyValuePair format.</returns>
        public List<KeyValuePair<string, object>[]> RunCustomSql(string query, params object[] args)
        {
            try
            {
                SQLiteCommand cmd = DataHelper.connection.CreateCommand(query, args);
                return ExecuteCustomQuery(cmd.CommandText, args);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RunCustomSQL", ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// For custom queries.  Cycles through SQLIte query columns and builds a set of key value pairs for each row
        /// back to the query
        /// </summary>
        /// <param name="query">The string query to execute.  Should be fully qualified.</param>
        /// <param name="args">Values for the query's ? placeholders, in order.</param>
        /// <returns>Returns a list of set of Keys and Values in a KeyValuePair format.</returns>
        public List<KeyValuePair<string, object>[]> ExecuteCustomQuery(string query, params object[] args)
        {
            var stmt = SQLite3.Prepare2(DataHelper.connection.Handle, query);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] is int number)
                        SQLite3.BindInt(stmt, i + 1, number);
                    else
                        SQLite3.BindText(stmt, i + 1, args[i]?.ToString(), -1, new IntPtr(-1));
                }
                var cols = SQLite3.ColumnCount(stmt);
                var results = new List<KeyValuePair<string, object>[]>();

                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    var rowKeyValue = new KeyValuePair<string, object>[cols];
                    results.Add(rowKeyValue);

                    for (int i = 0; i < cols; i++)
                    {
                        var colType = SQLite3.ColumnType(stmt, i);

                        switch (colType)
                        {
                            case SQLite3.ColType.Blob:
                                rowKeyValue[i] = new KeyValuePair<string, object>(SQLite3.ColumnName(stmt, i), SQLite3.ColumnBlob(stmt, i));
                                break;
                            case SQLite3.ColType.Float:
                                rowKeyValue[i] = new KeyValuePair<string, object>(SQLite3.ColumnName(stmt, i), SQLite3.ColumnDouble(stmt, i));
                                break;
                            case SQLite3.ColType.Integer:
                                rowKeyValue[i] = new KeyValuePair<string, object>(SQLite3.ColumnName(stmt, i), SQLite3.ColumnInt(stmt, i));
                                break;
                            case SQLite3.ColType.Null:
                                rowKeyValue[i] = new KeyValuePair<string, object>(SQLite3.ColumnName(stmt, i), null);
                                break;
                            case SQLite3.ColType.Text:
                                rowKeyValue[i] = new KeyValuePair<string, object>(SQLite3.ColumnName(stmt, i), SQLite3.ColumnString(stmt, i));
                                break;
                            default:
                                break;
                        }
                    }
                }

                return results;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        public SaveResult<T> Save(T record, T originalRecord = default, bool bInSync = false, bool bSkipPrompt = false, bool uploadReset = false, bool bSkipUpload = false)
        {
            try
            {
                SaveResult<T> rslt = new SaveResult<T>();
                Task.Run(async () =>
                {
                    rslt = await SaveAsync(record, originalRecord, bInSync, bSkipPrompt, uploadReset, bSkipUpload);
                }).Wait();
                return rslt;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.Save", _IDO + " " + ex.Message, DoLog, null);
                return new SaveResult<T>();
            }
        }

        #endregion

        public bool IsModified(object value, object value2, Type type)
        {
            // if either is null and the other is not - its always updated
            if ((value == null && value2 != null) || (value != null && value2 == null))
                return true;

            if (value != null)
            {
                // ignore case on strings, sequence on byte arrays, and round on decimal.
                if (type == typeof(string) || type == typeof(byte[]) || type == typeof(DateTime) || type == typeof(decimal) || type == typeof(decimal?))
                {
                    if (type == typeof(string) && value.ToString().ToLower() != value2.ToString().ToLower())
                        return true;
                    if (type == typeof(byte[]) && (!((byte[])value).SequenceEqual((byte[])value2)))
                        return true;
                    if (type == typeof(DateTime) && !((DateTime)value).TrimMilliseconds().Equals(((DateTime)value2).TrimMilliseconds()))
                        return true;
                    if (type == typeof(decimal) && (!((decimal)value).RoundPlaces(2).Equals(((decimal)value2).RoundPlaces(2))))
                        return true;
                    if (type == typeof(decimal?) && (!((decimal?)value).RoundPlaces(2).Equals(((decimal?)value2).RoundPlaces(2))))
                        return true;
                    return false;
                }
                else
                {
                    if (!value.Equals(value2))
                        return true;
                    else
                        return false;
                }
            }
            // both are null
            return false;
        }

        /// <summary>
        /// Updates records and preserves original values in the Modified Fields and conflict tables
        /// </summary>
        /// <param name="record">Updated record</param>
        /// <param name="originalRecord">the orignal record</param>
        /// <param name="bInSync">Is in sync or not - this changes how records are processed and what tables are effected.</param>
        /// <param name="bSkipPrompt">For upload conflict resolution automatically does an update</param>
        /// <param name="uploadReset">Forces a reset of previously marked updates when uploading</param>
        /// <returns>A Save Result Object</returns>
        public async Task<SaveResult<T>> SaveAsync(T record, T originalRecord = default, bool bInSync = false, bool bSkipPrompt = false, bool uploadReset = false, bool bSkipUpload = false)
        {
            bool IsUpdated = false;
            bool bConfirm = true;
            bool bAllowAdd = false;
            bool bAllowUpdate = false;
            SaveResult<T> result = new SaveResult<T>();
            string RowPointer = "";
            DatabaseIntegration<LOCAL_ModifiedFields> fields = null;
            Dictionary<string, string> filter = new Dictionary<string, string>();

            // Set the screen to busy when the import not from Sync
            if (!bInSync && !bLocal)
                Shared.SetBusy(true);

            try
            {
                // if user does not want to be prompted for saves, do the save
                if (bSkipPrompt)
                {
                    bAllowAdd = true;
                    bAllowUpdate = true;
                }

                // get the row pointer for later use
                var rp = properties[properties.IndexOf("RowPointer")].GetValue(record);
                if (rp != null)
                    RowPointer = rp.ToString();
                result.record = record;

                // determine if we actually can do auditing.
                if (!bLocal)
                    fields = new DatabaseIntegration<LOCAL_ModifiedFields>(true);
                else
                    fields = null;

                // Temp object and check if exists (Update) or doesn't exist (Insert)
                T tmpRecord = await GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(RowPointer) } });
                if (tmpRecord != null)
                {
                    bool bIsTmpUpdated = Shared.GetBoolean(properties[properties.IndexOf("IsUpdated")].GetValue(tmpRecord));
                    bool bEffRemovePost = Shared.GetBoolean(properties[properties.IndexOf("RemovePostUpload")].GetValue(record));
                    var tItemId = properties[properties.IndexOf("_ItemId")].GetValue(tmpRecord);
                    var RItemId = properties[properties.IndexOf("_ItemId")].GetValue(record);
                    // if this a sync and an update and the temp version of the record is already marked as updated, it means its been edited post sending the update.
                    // or it was conflicted so we don't want to overwrite any changes made on the device since those are still pending.
                    // so update the current record with the mobileid/rowpointer or if it needs to be marked to be removed after upload
                    if (bInSync && bIsTmpUpdated)
                    {
                        bool updatetemp = false;
                        if (tItemId != null && tItemId.ToString() == "uploaded")
                        {
                            properties[properties.IndexOf("_ItemId")].SetValue(tmpRecord, RItemId);
                            updatetemp = true;
                        }
                        if (bEffRemovePost)
                        {
                            properties[properties.IndexOf("RemovePostUpload")].SetValue(tmpRecord, true);
                            updatetemp = true;
                        }
                        if (updatetemp)
                        {
                            record = tmpRecord;
                        }
                        else
                        {
                            if (!uploadReset)
                            {
                                result.result = true;
                                return result;
                            }
                        }
                    }
                    if (bInSync && !bIsTmpUpdated)
                    {
                        if (bEffRemovePost)
                        {
                            properties[properties.IndexOf("RemovePostUpload")].SetValue(record, true);
                        }
                    }
                    else if (!bInSync && tItemId != null && RItemId == null)
                        properties[properties.IndexOf("_ItemId")].SetValue(record, tItemId);

                    // if this is NOT in sync, we want to check the individual columns for any changes to preserver in the modified fields table.
                    // which is then used to control updates for server updating since we want to only send changes back to the server.
                    // the modified fields table also controls the amount of columns returned from the server on updates / inserts
                    // However, we do NOT preserve on Local tables, or updates in sync.
                    if (!bInSync && !bLocal)
                    {
                        foreach (PropertyInfo prop in properties)
                        {
                            if (prop.GetCustomAttribute(typeof(IgnoreAttribute), false) == null)
                                if ((prop.Name != "IsUpdated"))
                                {
                                    // the value of the updated record field
                                    var val = properties[properties.IndexOf(prop.Name)].GetValue(record);
                                    // the value of the existing temp record
                                    var val2 = properties[properties.IndexOf(prop.Name)].GetValue(tmpRecord);
                                    // default to the existing value;
                                    var origValue = val2;
                                    // is modified returns if the data is changed between the record from the UI and an existing record
                                    if (IsModified(val, val2, prop.PropertyType))
                                    {
                                        // if the record passed is not null - it will be the record from the before the current changes and the IDO value should prevail if not the same as current.
                                        // the temp record is recursive and represents the current state.
                                        if (originalRecord != null)
                                            origValue = properties[properties.IndexOf(prop.Name)].GetValue(originalRecord); // we want the original value - but dont want to write to the records collection
                                        // this second check is if the modified value was because our conflict code adjusted the records id (on modified or custom)
                                        if (originalRecord == null || IsModified(val, origValue, prop.PropertyType))
                                        {
                                            if (Shared.LocalSettings.gPromptOnUpdate && !bAllowUpdate && !bLocal && !bInSync)
                                            {
                                                bAllowUpdate = await DependencyService.Get<ICustomAlert>().ShowAlert(false,
                                                    null, AppResources.sSSSFSDoyouwanttoSave,
                                                    AppResources.sYes, AppResources.sNo);
                                            }
                                            else
                                            {
                                                bAllowUpdate = true;
                                            }
                                            if (!bAllowUpdate)
                                            {
                                                result.record = tmpRecord;
                                                break;
                                            }
                                            // Get an existing record and check, otherwise create
                                            filter.Clear();
                                            filter.Add("TableName", Shared.ValueQuoted(_AlternateIDO));
                                            filter.Add("RefRowPointer", Shared.ValueQuoted(RowPointer));
                                            filter.Add("ColumnName", Shared.ValueQuoted(prop.Name));
                                            LOCAL_ModifiedFields tmp = await fields.GetRecordAsync(filter);
                                            if (tmp == null || tmp.RowPointer == null)
                                            {
                                                tmp = new LOCAL_ModifiedFields
                                                {
                                                    RowPointer = Guid.NewGuid().ToString(),
                                                    TableName = _AlternateIDO,
                                                    ColumnName = prop.Name,
                                                    RefRowPointer = RowPointer
                                                };
                                                if (val2 != null)
                                                {
                                                    if (prop.PropertyType == typeof(System.DateTime) || prop.PropertyType == typeof(System.DateTime?))
                                                        tmp.OrigValue = Shared.JSONDate(Convert.ToDateTime(val2));
                                                    else
                                                        tmp.OrigValue = val2.ToString();
                                                }

                                                await fields.SaveAsync(tmp, tmp, bInSync, false);
                                            }

                                            Attribute childProp = prop.GetCustomAttribute(typeof(UploadInclude), false);
                                            if (childProp != null)
                                            {
                                                val = properties[properties.IndexOf(((UploadInclude)childProp)._dependant)].GetValue(record);
                                                val2 = properties[properties.IndexOf(((UploadInclude)childProp)._dependant)].GetValue(tmpRecord);

                                                filter.Clear();
                                                filter.Add("TableName", Shared.ValueQuoted(_AlternateIDO));
                                                filter.Add("RefRowPointer", Shared.ValueQuoted(RowPointer));
                                                filter.Add("ColumnName", Shared.ValueQuoted(((UploadInclude)childProp)._dependant));
                                                tmp = await fields.GetRecordAsync(filter);
                                                if (tmp == null || tmp.RowPointer == null)
                                                {
                                                    tmp = new LOCAL_ModifiedFields
                                                    {
                                                        RowPointer = Guid.NewGuid().ToString(),
                                                        TableName = _AlternateIDO,
                                                        ColumnName = ((UploadInclude)childProp)._dependant,
                                                        RefRowPointer = RowPointer
                                                    };
                                                    if (val2 != null)
                                                    {
                                                        if (prop.PropertyType == typeof(System.DateTime) || prop.PropertyType == typeof(System.DateTime?))
                                                            tmp.OrigValue = Shared.JSONDate(Convert.ToDateTime(val2));
                                                        else
                                                            tmp.OrigValue = val2.ToString();
                                                    }

                                                    await fields.SaveAsync(tmp, tmp, bInSync, false);
                                                }
                                            }
                                            IsUpdated = true;
                                        }
                                        else // otherwise change back to the current value.
                                            properties[properties.IndexOf(prop.Name)].SetValue(record, val2);
                                    }
                                }
                        }
                        // if any fields where changed across the record set the update and mark that the updates should be confirmed with the user for entry into the modified fields
                        // table.  If the record was imported in sync - the fields table should already exist.
                        if (IsUpdated)
                        {
                            properties[properties.IndexOf("IsUpdated")].SetValue(record, true);
                        }
                    }
                    else
                    {
                        bAllowUpdate = true;
                    }
                    if ((bInSync || bLocal || IsUpdated) && bAllowUpdate)
                    {
                        // Set the total of updated records.
                        if (Shared.CurrentSyncStatus != null && Shared.InSync && Shared.CurrentSyncStatus != null && !bLocal && !Shared.InUpload)
                        {
                            Shared.CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sProcessing, _IDO);
                            Shared.CurrentSyncStatus.UpdatedRecordCount++;
                        }
                        // update the record
                        Shared.WriteToLog(false, "DatabaseIntegration.SaveAsync", "Updating" + " " + _IDO + " " + "with RowPointer" + " " + RowPointer, DoLog, null);
                        await UpdateAsync(record);
                        if (!bInSync && !bLocal)
                            MessagingCenter.Send<string>("save", "DoRefresh");
                        // remove any existing conflicts for the record.
                        if (!bLocal && !bInSync)
                        {
                            filter.Clear();
                            filter.Add("RefRowPointer", Shared.ValueQuoted(RowPointer));
                            using (DatabaseIntegration<LOCAL_Conflicts> conflicts = new DatabaseIntegration<LOCAL_Conflicts>())
                            {
                                List<LOCAL_Conflicts> recs = await conflicts.GetRecordsAsync(filter);
                                await ClearConflictsAsync(recs);
                            }
                        }
                    }
                }
                else
                {
                    // record is not already in the system
                    if (Shared.LocalSettings.gPromptOnAdd && !bLocal && !bInSync && !bAllowAdd)
                    {
                        bAllowAdd = await DependencyService.Get<ICustomAlert>().ShowAlert(false, "",
                            AppResources.sSSSFSDoyouwanttoSave,
                            AppResources.sYes, AppResources.sNo);
                        result.skipSave = !bAllowAdd;
                    }
                    else
                    {
                        bAllowAdd = true;
                    }

                    if (bAllowAdd)
                    {
                        // Set the total of inserted records.
                        if (Shared.CurrentSyncStatus != null && Shared.InSync && Shared.CurrentSyncStatus != null && !bLocal && !Shared.InUpload)
                        {
                            Shared.CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sProcessing, _IDO);
                            Shared.CurrentSyncStatus.InsertedRecordCount++;
                        }
                        // insert the record.
                        Shared.WriteToLog(false, "DatabaseIntegration.SaveAsync", "Adding" + " " + _IDO + " " + "with RowPointer" + " " + RowPointer, DoLog, null);
                        await InsertAsync(record);
                        result.insert = true;
                        if (!bInSync && !bLocal)
                            MessagingCenter.Send<string>("save", "DoRefresh");
                    }
                }
                // if this a sync, remap local mappings to the server RowPointers.
                if (bInSync && !bLocal)
                {
                    try
                    {
                        var savedRP = properties[properties.IndexOf("RowPointer")].GetValue(record);
                        var itemId = properties[properties.IndexOf("_ItemId")].GetValue(record);

                        if (itemId != null
                            && itemId.ToString() != "uploaded"
                            && !string.IsNullOrEmpty(itemId.ToString()))
                        {
                            using (DatabaseIntegration<LOCAL_RemapFields> recs = new DatabaseIntegration<LOCAL_RemapFields>())
                            {
                                List<LOCAL_RemapFields> rfields = await recs.GetRecordsAsync(new Dictionary<string, string>
                                {
                                    { "TableName", Shared.ValueQuoted(_AlternateIDO)},
                                    { "RefRowPointer", Shared.ValueQuoted((string)savedRP)}
                                }
                                );
                                bool cnt = false;
                                foreach (LOCAL_RemapFields rr in rfields)
                                {
                                    // Get the Remap record and check if the status is already different and we have a new value.
                                    // if the new value is different that what we have recorded (shows it was updated due to a update from an assignment) - update the new value with the impacted value.
                                    if (rr.NewValue == null || (rr.NewValue != null && rr.NewValue == rr.OriginalValue))
                                    {
                                        // get the new value
                                        var val = properties[properties.IndexOf(rr.ColumnName)].GetValue(record);
                                        if (val != null && (rr.NewValue == null || (rr.NewValue != null && rr.NewValue != val.ToString())))
                                        {
                                            rr.NewValue = val.ToString();
                                            await recs.SaveAsync(rr, rr, false, true, false);
                                            cnt = true;
                                        }
                                    }
                                }
                                // Send the remap records for the ViewModel to do the remap processing.
                                if (cnt)
                                {
                                    MessagingCenter.Send<string, List<LOCAL_RemapFields>>(_IDO, "Remap", rfields);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "DatabaseIntegration.SaveAsyncRemap", _IDO + " " + ex.Message, DoLog);
                    }
                }

                // if a save happened and the intent is not in sync - perform the Sync operations. 
                if (!bInSync && !bLocal && bConfirm && !bSkipUpload && (bAllowAdd || bAllowUpdate) && !Shared.InSync)
                {
                    // Send pending uploads to the server -
                    // since we are no longer doing this on page exit we want to do when we change records (as the user may not return)
                    Task.Factory.StartNew(async () =>
                    {
                        await DependencyService.Get<IIntent>().DoSync(false, true);
                        // The upload replaces uploaded rows (the host's keys, a note's new row), so
                        // the lists reload, as after the conflict commands' uploads.
                        MessagingCenter.Send<string>("save", "DoRefresh");
                    });
                }

                if (fields != null)
                    fields.Dispose(true);
                result.result = true;

                if (!bInSync && !bLocal)
                    Shared.SetBusy(false);

                return result;
            }
            catch (Exception ex)
            {
                if (!bInSync && !bLocal)
                    Shared.SetBusy(false);
                Shared.WriteToLog(true, "DatabaseIntegration.SaveAsync", _IDO + " " + ex.Message, DoLog, null);
                if (fields != null)
                    fields.Dispose(true);
                result.result = false;
                return result;
            }
        }

        /// <summary>
        /// Determines if the an operation during an archive process should be an update or insert into the database and call that method appropriately.
        /// </summary>
        /// <param name="rec">Record to insert or update.</param>
        /// <param name="RowPointer">Row Pointer of either the new or existing record</param>
        /// <param name="ToInsert">True if the record should be insrt (i.e. it is Active)</param>
        /// <param name="ToRemove">True if the record should be removed (i.e. it is not active)</param>
        /// <param name="NativeGetImage">A Native Get Image property, if there is one</param>
        /// <param name="inserts">A collection of records to insert</param>
        /// <param name="updates">A collection of records to updates</param>
        /// <param name="deletes">A collection of records to delete</param>
        /// <param name="files">Any files to upload if the transaction supports native get</param>
        /// <param name="syncStatus">Status object for reporting place</param>
        /// <returns></returns>
        public async Task<bool> SyncPreProcessAsync(T rec, String RowPointer, bool ToInsert, bool ToRemove, string NativeGetImage, List<T> inserts, List<T> updates,
                                        List<LOCAL_PendingDeletes> deletes, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            try
            {
                // Add to native get files
                if (!String.IsNullOrEmpty(NativeGetImage))
                {
                    files.Add(new LOCAL_FilesToProcess
                    {
                        IDO = _IDO,
                        Property = NativeGetImage,
                        RefRowPointer = RowPointer
                    });
                }

                // add or update the records
                if (ToRemove)
                {
                    if (deletes.Count > 4999)
                    {
                        int ido_deletecnt = await DeleteByPending(deletes);
                        deletes.Clear();
                        StringBuilder rep = new StringBuilder();
                        rep.Append(AppResources.sProcessing + ": " + _IDO);
                        if (ido_deletecnt > 0)
                        {
                            syncStatus.DeletedRecordCount += ido_deletecnt;
                            rep.AppendLine();
                            rep.Append(string.Format("{0}: {1}", AppResources.sRemoved, ido_deletecnt));
                            syncStatus.Detail = rep.ToString();
                        }
                    }
                    deletes.Add(LocalPendingDeletesFactory.Create(_IDO, RowPointer));
                }
                else if (ToInsert)
                    inserts.Add(rec);
                else
                    await SyncPreSaveAsync(RowPointer, rec, inserts, updates);
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.SyncPreProcessAsync", _IDO + " " + ex.Message, DoLog, null);
                return false;
            }
        }

        /// <summary>
        /// Called after a sync archive process is completed for a list of records.  Based on the response from SyncPreProcessAsync, completes the inserts, updates, deletes
        /// </summary>
        /// <param name="inserts">List of inserted records</param>
        /// <param name="updates">List of updated records</param>
        /// <param name="deletes">List of deletes</param>
        /// <param name="syncStatus">A reporting Object</param>
        /// <param name="start">A timer for logger reporting</param>
        /// <returns>True if the process completes or false if there are errors</returns>
        public async Task<bool> SyncPostProcessAsync(List<T> inserts, List<T> updates,
                                            List<LOCAL_PendingDeletes> deletes, SyncStatus syncStatus, DateTime start)
        {
            try
            {

                // inserts first
                StringBuilder rep = new StringBuilder();
                if (syncStatus.CountIDOName != _IDO)
                {
                    if (syncStatus.IDODeletedRecordCount > 0)
                        rep.Append(string.Format("{0}: {1}", AppResources.sRemoved, syncStatus.IDODeletedRecordCount));
                    if (syncStatus.IDOInsertedRecordCount > 0)
                        rep.Append(string.Format("{0}: {1}", AppResources.sInserted, syncStatus.IDOInsertedRecordCount));
                    if (syncStatus.IDOUpdatedRecordCount > 0)
                        rep.Append(string.Format("{0}: {1}", AppResources.sUpdated, syncStatus.IDOUpdatedRecordCount));
                    if (rep.Length > 0)
                        syncStatus.Detail = rep.ToString();
                    rep.Length = 0;
                    syncStatus.IDODeletedRecordCount = 0;
                    syncStatus.IDOInsertedRecordCount = 0;
                    syncStatus.IDOUpdatedRecordCount = 0;
                    syncStatus.CountIDOName = _IDO;
                }
                rep.Append(AppResources.sProcessing + ": " + _IDO);
                syncStatus.StatusNoDetail = rep.ToString();
                
                if (deletes.Count > 0)
                {
                    int cnt = await DeleteByPending(deletes);
                    syncStatus.DeletedRecordCount += cnt;
                    syncStatus.IDODeletedRecordCount += cnt;
                }
                if (inserts.Count > 0)
                {
                    int preIns = syncStatus.InsertedRecordCount;
                    int preUpd = syncStatus.UpdatedRecordCount;
                    var recs = await InsertAllAsync(inserts);
                    if (syncStatus.InsertedRecordCount > preIns)
                    {
                        syncStatus.IDOInsertedRecordCount += (syncStatus.InsertedRecordCount - preIns);
                    }
                    if (syncStatus.UpdatedRecordCount > preUpd)
                    {
                        syncStatus.IDOUpdatedRecordCount += (syncStatus.UpdatedRecordCount - preUpd);
                    }
                    if (recs.Item1 > 0)
                    {
                        syncStatus.InsertedRecordCount += recs.Item1;
                        syncStatus.IDOInsertedRecordCount += recs.Item1;
                    }
                    if (recs.Item2 > 0)
                    {
                        syncStatus.UpdatedRecordCount += recs.Item2;
                        syncStatus.IDOUpdatedRecordCount += recs.Item2;
                    }
                }
                // then updates
                if (updates.Count > 0)
                {
                    var recs = await UpdateAllAsync(updates);
                    syncStatus.UpdatedRecordCount += recs;
                    syncStatus.IDOUpdatedRecordCount += recs;
                }
                // report status
                if (Shared.LocalSettings.gLogDetailLevel == 2)
                {
                    rep.AppendLine();
                    rep.Append(string.Format("{0}: {1}", AppResources.sDuration, (DateTime.Now - start).TotalMilliseconds));
                }
                syncStatus.Detail = rep.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.SyncPostProcessAsync", _IDO + " " + ex.Message, DoLog, null);
                return false;
            }
        }

        /// <summary>
        /// When records are completed in a Sync Process and ToInsert is True - determines if we need to insert or update.  If its on the device update instead of inserting
        /// </summary>
        /// <param name="rowPointer">The key to use for checking if its an update</param>
        /// <param name="record">The record to save the insert to the inserts or updates collections for later processing</param>
        /// <param name="inserts">A collection of records to insert</param>
        /// <param name="updates">A collection of records to update</param>
        /// <returns></returns>
        public async Task<bool> SyncPreSaveAsync(string rowPointer, T record, List<T> inserts, List<T> updates)
        {
            try
            {
                // if the record is already present and in device - add it to the updates
                T rec = await GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(rowPointer) } });
                if (rec != null)
                {
                    bool bIsTmpUpdated = Shared.GetBoolean(properties[properties.IndexOf("IsUpdated")].GetValue(rec));
                    bool bEffRemovePost = Shared.GetBoolean(properties[properties.IndexOf("RemovePostUpload")].GetValue(record));
                    var tItemId = properties[properties.IndexOf("_ItemId")].GetValue(rec);
                    var RItemId = properties[properties.IndexOf("_ItemId")].GetValue(record);
                    // if this a sync and an update and the temp version of the record is already marked as updated, it means its been edited post sending the update.
                    // or it was conflicted so we don't want to overwrite any changes made on the device since those are still pending.
                    // so update the current record with the mobileid/rowpointer or if it needs to be marked to be removed after upload
                    if (bIsTmpUpdated)
                    {
                        bool updatetemp = false;
                        if (tItemId != null && tItemId.ToString() == "uploaded")
                        {
                            properties[properties.IndexOf("_ItemId")].SetValue(rec, RItemId);
                            updatetemp = true;
                        }
                        if (bEffRemovePost)
                        {
                            properties[properties.IndexOf("RemovePostUpload")].SetValue(rec, true);
                            updatetemp = true;
                        }
                        if (updatetemp)
                        {
                            record = rec;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else if (bEffRemovePost)
                    {
                        properties[properties.IndexOf("RemovePostUpload")].SetValue(record, true);
                    }

                    updates.Add(record);
                }
                else //otherwise its a new insert
                    inserts.Add(record);

                // save the remaps (if any)
                Task.Run(async () =>
                {
                    try
                    {
                        var savedRP = properties[properties.IndexOf("RowPointer")].GetValue(record);
                        var itemId = properties[properties.IndexOf("_ItemId")].GetValue(record);

                        if (itemId != null
                            && itemId.ToString() != "uploaded"
                            && !string.IsNullOrEmpty(itemId.ToString()))
                        {
                            using (DatabaseIntegration<LOCAL_RemapFields> recs = new DatabaseIntegration<LOCAL_RemapFields>())
                            {
                                List<LOCAL_RemapFields> rfields = await recs.GetRecordsAsync(new Dictionary<string, string>
                                {
                                    { "TableName", Shared.ValueQuoted(_AlternateIDO)},
                                    { "RefRowPointer", Shared.ValueQuoted((String)savedRP)}
                                }
                                );
                                bool cnt = false;
                                foreach (LOCAL_RemapFields rr in rfields)
                                {
                                    // Get the Remap record and check if the status is already different and we have a new value.
                                    // if the new value is different that what we have recorded (shows it was updated due to a update from an assignment) - update the new value with the impacted value.
                                    if (rr.NewValue == null || (rr.NewValue != null && rr.NewValue == rr.OriginalValue))
                                    {
                                        // get the new value
                                        var val = properties[properties.IndexOf(rr.ColumnName)].GetValue(record);
                                        if (val != null && (rr.NewValue == null || (rr.NewValue != null && rr.NewValue != val.ToString())))
                                        {
                                            rr.NewValue = val.ToString();
                                            await recs.SaveAsync(rr, rr, false, true, false);
                                            cnt = true;
                                        }
                                    }
                                }
                                // Send the remap records for the ViewModel to do the remap processing.
                                if (cnt)
                                {
                                    MessagingCenter.Send<string, List<LOCAL_RemapFields>>(_IDO, "Remap", rfields);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "DatabaseIntegration.SyncPreSaveAsync_Remap", _IDO + " " + ex.Message, DoLog);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.SyncPreSaveAsync", _IDO + " " + ex.Message, DoLog);
                return false;
            }

        }

        /// <summary>
        /// Inserts a record
        /// </summary>
        /// <param name="record">Record to Insert</param>
        /// <returns>Count of records inserted</returns>
        public async Task<int> InsertAsync(T record)
        {
            try
            {
                return await DataHelper.connectionAsync.InsertAsync(record);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await InsertAsync(record);
                }
                else if (ex.Result == SQLite3.Result.Constraint)
                {
                    Shared.WriteToLog(false, "DatabaseIntegration.InsertAsyncSQL", _IDO + " " + ex.Message, DoLog);
                    return 0;
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.InsertAsyncSQL", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.InsertAsync", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
        }

        /// <summary>
        /// Updates a record
        /// </summary>
        /// <param name="record">Record to Update</param>
        /// <returns>count of records updated</returns>
        public async Task<int> UpdateAsync(T record)
        {
            try
            {
                return await DataHelper.connectionAsync.UpdateAsync(record);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await UpdateAsync(record);
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.UpdateAsyncSQL", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.UpdateAsync", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
        }

        #endregion

        #region Deletes / Remove / ClearOut

        /// <summary>
        /// Removes a conflict from the conflicts table that matches the passed Row Pointer.  Is called when a record is updated in a conflict scenario
        /// </summary>
        /// <param name="RefRowPointer">The conflict related item to remove.</param>
        /// <returns>True or False based on success of the clear</returns>
        public async Task<bool> ClearConflictsAsync(String RefRowPointer)
        {
            try
            {
                using (DatabaseIntegration<LOCAL_Conflicts> conflicts = new DatabaseIntegration<LOCAL_Conflicts>())
                {
                    conflicts.AllRecords = await conflicts.GetRecordsAsync(new Dictionary<string, string>
                    { { "TableName", Shared.ValueQuoted(_AlternateIDO)}, { "RefRowPointer", Shared.ValueQuoted(RefRowPointer) }});
                    if (conflicts.AllRecords.Count > 0)
                    {
                        foreach (LOCAL_Conflicts conf in conflicts.AllRecords)
                            await conflicts.DeleteRecordAsync(conf.RowPointer);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ClearConflicts", _IDO + " " + ex.Message, DoLog);
                return false;
            }
        }

        /// <summary>
        /// Removes a conflict from the conflicts table that matches the passed Row Pointer.  Is called when a record is updated in a conflict scenario
        /// if multiple fields from the same record are being cleared.
        /// </summary>
        /// <param name="confs">A collection of conflicts that are related to the solved conflict.</param>
        /// <returns>True or False based on success of the clear</returns>
        public async Task<bool> ClearConflictsAsync(IEnumerable<LOCAL_Conflicts> confs)
        {
            using (DatabaseIntegration<LOCAL_Conflicts> conflicts = new DatabaseIntegration<LOCAL_Conflicts>())
            {
                foreach (LOCAL_Conflicts conf in confs)
                    await conflicts.DeleteRecordAsync(conf.RowPointer);
            }
            return true;
        }

        /// <summary>
        /// Sets a field to NULL
        /// </summary>
        /// <param name="column">field to set to NULL</param>
        /// <param name="table">Table in which to set the field to NULL</param>
        public int ClearCustomField(string column, string table)
        {
            try
            {
                Shared.WriteToLog(false, "DatabaseIntegration.ClearCustomField", "Clearing Field" + " " + column + " " + "for table" + " " + table, DoLog);
                return DataHelper.connection.Execute(string.Format("UPDATE {0} SET {1}=null", SQLQuoted(table), SQLQuoted(column)));
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration " + _IDO + " ClearCustomField", ex.Message, DoLog);
                return 0;
            }
        }

        /// <summary>
        /// Deletes all records based on the passed collection of pending deletes.
        /// </summary>
        /// <param name="keys">Collection of deletes to perform.</param>
        /// <returns>Count of deleted records.</returns>
        public async Task<int> DeleteByPending(List<LOCAL_PendingDeletes> keys)
        {
            try
            {
                if (keys != null)
                {
                    int rslt = 0;
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecordsAsync", "Deleting" + " " + _IDO, DoLog);
                    await DataHelper.connectionAsync.InsertAllAsync(keys, true);
                    string sSQL = string.Format("DELETE FROM {0} WHERE IsUpdated = 0 AND RowPointer IN (SELECT RefRowPointer FROM LOCAL_PendingDeletes WHERE IDO = {1})", SQLQuoted(_IDO),
                                Shared.ValueQuoted(_IDO));
                    rslt += await DataHelper.connectionAsync.ExecuteAsync(sSQL);
                    await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET RemovePostUpload = 1 WHERE IsUpdated = 1 AND RowPointer IN (SELECT RefRowPointer FROM LOCAL_PendingDeletes WHERE IDO = {1})", SQLQuoted(_IDO),
                                Shared.ValueQuoted(_IDO)));
                    await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM LOCAL_PendingDeletes WHERE IDO = {0} ", Shared.ValueQuoted(_IDO)));
                    await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM LOCAL_Conflicts WHERE TableName = {0} AND RefRowPointer NOT IN (SELECT RowPointer FROM {1})", Shared.ValueQuoted(_IDO), SQLQuoted(_IDO)));
                    return rslt;
                }
                else
                {
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecordsAsync", "No RowPointers passed to method.", DoLog);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration " + _IDO + " DeleteAllRecordsAsync", ex.Message, DoLog);
                return 0;
            }
        }

        /// <summary>
        /// Deletes all records based on the passed collection of keys.
        /// </summary>
        /// <param name="keys">Collection of rowpointers to delete.</param>
        /// <returns>Count of deleted records.</returns>
        public async Task<int> DeleteAllRecordsAsync(List<string> keys)
        {
            try
            {
                if (keys != null)
                {
                    int rslt = 0;
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecordsAsync", "Deleting" + " " + _IDO, DoLog);
                    rslt += await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} WHERE IsUpdated = 0 AND RowPointer IN ({1})", SQLQuoted(_IDO), string.Join(",", keys)));
                    await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM LOCAL_Conflicts WHERE TableName = {0} AND RefRowPointer NOT IN (SELECT RowPointer FROM {1})", Shared.ValueQuoted(_IDO), SQLQuoted(_IDO)));
                    return rslt;
                }
                else
                {
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecordsAsync", "No RowPointers passed to method.", DoLog);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration " + _IDO + " DeleteAllRecordsAsync", ex.Message, DoLog);
                return 0;
            }
        }

        /// <summary>
        /// Deletes all records based on the passed collection of keys.
        /// </summary>
        /// <param name="keys">Collection of rowpointers to delete.</param>
        /// <returns>Count of deleted records.</returns>
        public async Task<int> DeleteAllRecordsAsync(Dictionary<string, string> keys = null)
        {
            try
            {
                if (keys != null)
                {
                    string sql = BuildWhere(keys);
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecords", "Deleting" + " " + _IDO + " " + "where" + " " + sql, DoLog);
                    if (sql == "")
                        return await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0}", SQLQuoted(_IDO)));
                    else
                        return await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} WHERE {1}", SQLQuoted(_IDO), sql));
                }
                else
                {
                    int cnt = 0;
                    Shared.WriteToLog(false, "DatabaseIntegration.DeleteAllRecords", "Deleting" + " " + _IDO, DoLog);
                    foreach (T record in await GetRecordsAsync(null))
                        cnt += await DataHelper.connectionAsync.DeleteAsync(record);
                    return cnt;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration " + _IDO + " DeleteAllRecords", ex.Message, DoLog);
                return 0;
            }
        }

        /// <summary>
        /// Deletes a record based on the passed key and if in sync records the deletion.
        /// </summary>
        /// <param name="key">Key to delete</param>
        /// <returns>Count of deleted records.</returns>
        public int DeleteRecord(string key)
        {
            int rslt;
            try
            {
                rslt = 0;
                Task.Run(async () =>
                {
                    rslt = await DeleteRecordAsync(key);
                }).Wait();
                return rslt;
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Constraint)
                {
                    return DeleteRecord(key);
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.DeleteRecord", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.DeleteRecord", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
        }

        #endregion

        #region String and DB Helpers

        /// <summary>
        /// Does the actual Async Delete
        /// </summary>
        /// <param name="key">Key to delete</param>
        /// <returns>The count of remove attempt.</returns>
        public async Task<int> DeleteRecordAsync(string key)
        {
            T tmp = default(T);
            try
            {

                if (Shared.InSync && Shared.CurrentSyncStatus != null && !bLocal && !Shared.InUpload)
                {
                    Shared.CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sProcessing, _IDO);
                    Shared.CurrentSyncStatus.DeletedRecordCount++;
                }
                tmp = await GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(key) } });
                Shared.WriteToLog(false, "DatabaseIntegration.DeleteRecordAsync", "Deleting record from" + " " + _IDO + " " + "where RowPointer =" + " " + key, DoLog);
                if (!bLocal)
                    await ClearConflictsAsync(key);
                if (tmp != null)
                    return await DataHelper.connectionAsync.DeleteAsync(tmp);
                return 0;
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await DeleteRecordAsync(key);
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.DeleteRecordAsync", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.DeleteRecordAsync", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
        }
        /// <summary>
        /// Builds the a SQL WHERE to insert into the existing query.  First field is WHERE, remainder are AND.
        /// </summary>
        /// <param name="keys">Collection of key/constraint pairs</param>
        /// <returns>Finished and properly formatted SQL Where.</returns>
        public String BuildWhere(Dictionary<string, string> keys)
        {
            string sFilter = "";
            if (keys == null) return "";
            foreach (KeyValuePair<string, string> ss in keys)
            {
                if (sFilter == "")
                {
                    if (string.IsNullOrEmpty(ss.Value))
                        sFilter = String.Format("{0} IS NULL", ss.Key);
                    else if (ss.Value.StartsWith("("))
                        sFilter = String.Format("{0} IN {1}", ss.Key, ss.Value);
                    else if (ss.Value.StartsWith("IS NOT"))
                        sFilter = String.Format("{0} {1}", ss.Key, ss.Value);
                    else if (ss.Value.StartsWith("'%") || ss.Value.EndsWith("%'"))
                        sFilter = String.Format("{0} LIKE {1}", ss.Key, ss.Value);
                    else
                        sFilter = String.Format("{0}={1}", ss.Key, ss.Value);
                }
                else
                {
                    if (string.IsNullOrEmpty(ss.Value))
                        sFilter = String.Format("{0} AND {1} IS NULL", sFilter, ss.Key);
                    else if (ss.Value.StartsWith("("))
                        sFilter = String.Format("{0} AND {1} IN {2}", sFilter, ss.Key, ss.Value);
                    else if (ss.Value.StartsWith("IS NOT"))
                        sFilter = String.Format("{0} AND {1} {2}", sFilter, ss.Key, ss.Value);
                    else if (ss.Value.StartsWith("'%") || ss.Value.EndsWith("%'"))
                        sFilter = String.Format("{0} AND {1} LIKE {2}", sFilter, ss.Key, ss.Value);
                    else
                        sFilter = String.Format("{0} AND {1}={2}", sFilter, ss.Key, ss.Value);
                }
            }
            return sFilter;
        }                 

        #endregion

        #region Database Cleanup

        /// <summary>
        /// Clears the Local Database (all tables).  Is called when the user chooses to disconnect.  Clears out information.
        /// </summary>
        /// <returns>A Boolean on the result of tests for clearing.</returns>
        public async Task<bool> ClearLocalDatabaseAsync()
        {
            try
            {
                List<sqlite_master> recs = await DataHelper.connectionAsync.QueryAsync<sqlite_master>("SELECT name FROM sqlite_master WHERE type='table'");
                foreach (sqlite_master ss in recs)
                {
                    if (ss.name != "LOCAL_Settings" && ss.name != "LOCAL_mgConfigs")
                    {
                        // When insync - we leave all required Local tables, but remove all Couch data.
                        // Also leave the sites and partners - as those are building-block IDOS
                        if (Shared.InSync || (!Shared.InSync && ss.name != "SLSites" && ss.name != "FSPartners"))
                        {
                            Shared.WriteToLog(false, "DatabaseIntegration.ClearLocalDatabase", String.Format("Clearing table {0}", ss.name), DoLog);
                            if (Shared.InSync)
                            {
                                if (ss.name != "SLMobileDeviceFields" && ss.name != "LOCAL_PendingResults" && ss.name != "LOCAL_SyncStatus")
                                {
                                    if (ss.name.StartsWith("LOCAL_"))
                                        await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} ", SQLQuoted(ss.name)));
                                    else
                                        await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} WHERE _ItemId IS NOT NULL AND IsUpdated = 0", SQLQuoted(ss.name)));
                                }
                            }
                            else
                                await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} ", SQLQuoted(ss.name)));
                        }
                    }
                }
                if (!Shared.InSync)
                    Shared.DoToast(AppResources.sCompletionStatus0);
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ClearLocalDatabase", ex.Message, DoLog);
                return false;
            }
        }

        #endregion

        #region Update an image from BLOB
        public async Task<bool> UpdateImageAsync(string ido, string prop, string rowpointer, byte[] image)
        {
            try
            {
                if (await DataHelper.connectionAsync.ExecuteAsync(string.Format("UPDATE {0} SET {1} = ? WHERE RowPointer=?", SQLQuoted(ido), SQLQuoted(prop)), image, rowpointer) != 1)
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ClearLocalDatabase", ex.Message, DoLog);
                return false;
            }
        }
        #endregion

        #region Table Exists

        /// <summary>
        /// Checks if a table exists in the SQLite Database
        /// </summary>
        /// <param name="TableName">The table to check the existence of.  Returns true if it does.</param>
        /// <returns>Boolean that the table exists or false that it does not.</returns>
        public async Task<bool> TableExistsAsync(string TableName)
        {
            try
            {
                List<sqlite_master> recs = await DataHelper.connectionAsync.QueryAsync<sqlite_master>("SELECT name FROM sqlite_master WHERE type='table' AND name = ?", TableName);
                if (recs != null && recs.Count > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.TableExists", ex.Message, DoLog);
                return false;
            }
        }

        public async Task<bool> RecordExistsAsync(string rowpointer)
        {
            try
            {
                T tmp = await GetRecordAsync(new Dictionary<string, string>
                { { "RowPointer", Shared.ValueQuoted(rowpointer) }}
                );
                if (tmp != null)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.RecordExists", ex.Message, DoLog);
                return false;
            }
        }

        #endregion

        #region MultiRecord Transactions

        /// <summary>
        /// Updates a collection of records in a transaction - to speed process up.
        /// </summary>
        /// <param name="recs">List of record objects to update.</param>
        /// <returns>Count of the number of records updated.</returns>
        public async Task<int> UpdateAllAsync(List<T> recs, bool skipCount = false)
        {
            try
            {
                return await DataHelper.connectionAsync.UpdateAllAsync(recs);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await UpdateAllAsync(recs, true);
                }
                else if (ex.Result == SQLite3.Result.Constraint)
                {
                    Shared.WriteToLog(false, "UpdateAllAsync", ex.Message, true);
                    return 0;
                }
                else if (ex.Result == SQLite3.Result.Error)
                {
                    if (ex.Message != null && (ex.Message.ToLower().Contains("savepoint") || ex.Message == "not an error"))
                        return await UpdateAllAsync(recs, false);
                }
                Shared.WriteToLog(true, "DatabaseIntegration.UpdateAllAsync", _IDO + " " + ex.Message, DoLog);
                return 0;
            }
            catch (Exception ex)
            {
                if (ex.Message != null && ex.Message.ToLower().Contains("savepoint"))
                    return await UpdateAllAsync(recs, false);
                Shared.WriteToLog(true, "DatabaseIntegration.UpdateAllAsync", ex.Message, DoLog);
                return 0;
            }
        }

        /// <summary>
        /// Inserts a collection of records in a transaction - to speed process up.
        /// </summary>
        /// <param name="recs">List of record objects to insert.</param>
        /// <returns>Count of the number of records inserted.</returns>
        public async Task<Tuple<int, int>> InsertAllAsync(List<T> recs, bool skipCount = false)
        {
            try
            {
                return new Tuple<int, int>(await DataHelper.connectionAsync.InsertAllAsync(recs), 0);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await InsertAllAsync(recs, true);
                }
                else if (ex.Result == SQLite3.Result.Constraint)
                {
                    if (_IDO == "SLMobileDeviceIDOs")
                    {
                        foreach (T n in recs)
                        {
                            try
                            {
                                await SaveAsync(n, n, true, true, false, true);
                            }
                            catch (Exception)
                            { }
                        }
                        return new Tuple<int, int>(0,0);
                    }
                    else
                    {
                        Shared.WriteToLog(false, "InsertAllAsync", ex.Message, true);
                        List<T> ins = new List<T>();
                        List<T> upd = new List<T>();
                        List<String> Processed = new List<string>();
                        foreach (T record in recs)
                        {
                            try
                            {
                                string rp = properties[properties.IndexOf("RowPointer")].GetValue(record)?.ToString();
                                T macroRec = GetRecordByRP(rp);
                                if (macroRec == null)
                                {
                                    if (Processed.Contains(rp))
                                        continue;
                                    ins.Add(record);
                                    Processed.Add(rp);
                                }
                                else
                                {
                                    string tmprp = properties[properties.IndexOf("RowPointer")].GetValue(macroRec)?.ToString();
                                    bool bIsTmpUpdated = Shared.GetBoolean(properties[properties.IndexOf("IsUpdated")].GetValue(macroRec));
                                    if (string.IsNullOrEmpty(tmprp))
                                        ins.Add(record);
                                    else
                                    {
                                        if (!bIsTmpUpdated)
                                            upd.Add(record);
                                        else
                                            await SaveAsync(record, record, true, true, false, true);
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                        }

                        var count1 = await InsertAllAsync(ins, true);
                        int count2 = await UpdateAllAsync(upd, true);
                        return new Tuple<int, int>(count1.Item1, count2);
                    }
                }
                else if (ex.Result == SQLite3.Result.Error)
                {
                    if (ex.Message != null && (ex.Message.ToLower().Contains("savepoint") || ex.Message == "not an error"))
                        return await InsertAllAsync(recs, false);
                }
                Shared.WriteToLog(true, "DatabaseIntegration.InsertAllAsync", _IDO + " " + ex.Message, DoLog);
                return new Tuple<int, int>(0, 0);
            }
            catch (Exception ex)
            {
                if (ex.Message != null && ex.Message.ToLower().Contains("savepoint"))
                    return await InsertAllAsync(recs, false);
                Shared.WriteToLog(true, "DatabaseIntegration.InsertAllAsync", ex.Message, DoLog);
                return new Tuple<int, int>(0, 0);
            }
        }
        #endregion

        #region Misc Calls
        public int GetCount(string sSQL, params object[] args)
        {
            try
            {
                if (args == null)
                    args = new object[0];
                return DataHelper.connection.ExecuteScalar<int>(sSQL, args);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.GetCount", ex.Message, DoLog);
                return 0;
            }
        }

        public async Task<int> GetCountAsync(string sSQL, params object[] args)
        {
            try
            {
                if (args == null)
                    args = new object[0];
                return await DataHelper.connectionAsync.ExecuteScalarAsync<int>(sSQL, args);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.GetCount", ex.Message, DoLog);
                return 0;
            }
        }

        public int ExecuteSQL(string sSQL, params object[] args)
        {
            try
            {
                if (args == null)
                    args = new object[0];
                return DataHelper.connection.Execute(sSQL, args);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return ExecuteSQL(sSQL, args);
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.ExecuteSQL", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ExecuteSQL", ex.Message, DoLog);
                return 16;
            }
        }

        public async Task<int> ExecuteSQLAsync(string sSQL, params object[] args)
        {
            try
            {
                return await DataHelper.connectionAsync.ExecuteAsync(sSQL, args);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.Busy)
                {
                    return await ExecuteSQLAsync(sSQL, args);
                }
                else
                    Shared.WriteToLog(true, "DatabaseIntegration.ExecuteSQLAsync", _IDO + " " + ex.Message, DoLog);
                return 16;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ExecuteSQLAsync", ex.Message, DoLog);
                return 16;
            }
        }

        public Boolean TableExists(string TableName)
        {
            try
            {
                List<sqlite_master> recs = (DataHelper.connection)?.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE type='table' AND name = ?", TableName);
                if (recs != null && recs.Count > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DatabaseIntegration.ClearLocalDatabase", ex.Message, DoLog);
                return false;
            }
        }

        public T GetRecord(Dictionary<string, string> keys = null)
        {
            try
            {
                string sFilter = BuildWhere(keys);
                List<T> recs;
                if (sFilter == "")
                {
                    recs = DataHelper.connection.Query<T>(string.Format("SELECT * FROM {0}", SQLQuoted(_IDO)));
                }
                else
                {
                    recs = DataHelper.connection.Query<T>(string.Format("SELECT * FROM {0} WHERE {1}", SQLQuoted(_IDO), sFilter));
                }
                return recs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecordsAsync", _IDO + " " + ex.Message, DoLog, null);
                return default(T);
            }

        }

        public T GetRecordByRP(string rp)
        {
            try
            {
                List<T> recs = DataHelper.connection.Query<T>(string.Format("SELECT * FROM {0} WHERE RowPointer = {1}", SQLQuoted(_IDO), Shared.ValueQuoted(rp)));
                return recs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (!disposedValue)
                    Shared.WriteToLog(true, "DatabaseIntegration.GetRecordsAsync", _IDO + " " + ex.Message, DoLog, null);
                return default(T);
            }
        }

        public String SQLQuoted(string value)
        {
            if (String.IsNullOrEmpty(value))
                return "";
            value = value.Replace("[", "[[");
            value = value.Replace("]", "]]");
            value = "[" + value + "]";
            return value;
        }

        #endregion

        #region IDisposable Support

        public virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    AllRecords = null;
                }

                // set large fields to null.
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        #endregion

    }
}
