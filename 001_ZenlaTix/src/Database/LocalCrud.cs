/*
 * Gives generic create, read, update and delete access to one local SQLite table for record type
 * T, over the shared connections that DataHelper exposes. WHERE clauses come from the injected
 * helper's BuildWhere, and an empty clause means the statement runs against the whole table. Most
 * methods catch their own exceptions, log them and return 0, 16, null, false, an empty list or
 * default(T) instead of throwing. Busy errors are retried by the method calling itself again. The
 * synchronous wrappers run the async versions on the thread pool and block until they finish.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenlaTix.Interfaces;
using ZenlaTix;
using ZenlaTix.REST;

namespace ZenlaTix.Database
{
    /// <summary>
    /// Each instance is bound to one table name, and T must be constructible so the SQLite mapper
    /// can build rows. Some methods take their own table name and ignore the bound one.
    /// </summary>
    public class LocalCrud<T> : IDatabaseCrud<T> where T : ILocalBase, new()
    {

        /// <summary>
        /// Supplies BuildWhere for turning key dictionaries into SQL conditions, and SQLQuoted,
        /// which is applied to every table and column name placed into the SQL text.
        /// </summary>
        private readonly IDatabaseHelper _helper;
        public ILogger Logger { get; }
        /// <summary>
        /// Table name used in every generated statement and in log lines, unless a method takes its
        /// own table name.
        /// </summary>
        private readonly string _table;
        
        public LocalCrud(string table, IDatabaseHelper helper, ILogger logger)
        {
            _helper = helper;
            Logger = logger;
            _table = table;
        
        }
        /// <summary>
        /// Returns the number of rows deleted, or 0 after logging any exception.
        /// </summary>
        public async Task<int> DeleteAllRecordsAsync(Dictionary<string, string> keys)
        {
            try
            {
                // With keys, the delete is one statement. With null or empty keys, the else branch
                // loads all records and deletes them one at a time.
                if (keys != null && keys.Count > 0)
                {
                    string sWhere;

                    sWhere = _helper.BuildWhere(keys);

                    Logger.WriteToLogAsync(false, "Deleting" + " " + _table + " " + "where" + " " + sWhere);

                    // BuildWhere can still return an empty string for a non-empty dictionary, and
                    // then every row in the table is deleted.
                    if (sWhere == "")
                    {
                        return await DataHelper.connectionAsync.ExecuteAsync(
                        string.Format("DELETE FROM {0}", _helper.SQLQuoted(_table)));
                    }
                    else
                    {
                        return await DataHelper.connectionAsync.ExecuteAsync(
                        string.Format("DELETE FROM {0} WHERE {1}", _helper.SQLQuoted(_table), sWhere));
                    }
                }
                else
                {
                    int cnt = 0;

                    Logger.WriteToLogAsync(false, "Deleting" + " " + _table);
                    // Passing null keys to GetRecordsAsync yields every row of the table.
                    var recs = await GetRecordsAsync(null);
                    foreach (var r in recs)
                    {
                        // DeleteAsync deletes by the record's primary key, and the per-row counts
                        // are summed. For example, three rows give 1 + 1 + 1 = 3.
                        cnt = cnt + await DataHelper.connectionAsync.DeleteAsync(r);
                    }

                    return cnt;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Each entry is joined into the IN list as it stands, so entries must already be SQL
        /// literals. For example, "'a'" and "'b'" become RowPointer IN ('a','b').
        /// </summary>
        public async Task<int> DeleteAllRecordsAsync(List<string> keys)
        {
            try
            {
                if (keys != null )
                {
                    int cnt = 0;

                    Logger.WriteToLogAsync(false, "Deleting" + " " + _table);
                    cnt = cnt + await DataHelper.connectionAsync.ExecuteAsync(string.Format("DELETE FROM {0} WHERE RowPointer IN ({1})", _helper.SQLQuoted(_table), String.Join(",", keys)));

                    return cnt;
                }
                else
                {
                    Logger.WriteToLogAsync(false, "No RowPointers passed to method.");
                    return 0;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Works on the given table rather than the bound one. The row pointer is bound to the ?
        /// placeholder, and the result is the number of rows removed.
        /// </summary>
        public async Task<int> DeleteRecordAsync(string tablename, string rowPointer)
        {
            try
            {
                return await DataHelper.connectionAsync.ExecuteAsync(
                    string.Format("DELETE FROM {0} WHERE RowPointer = ?", _helper.SQLQuoted(tablename)), rowPointer);
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, tablename + " " + rowPointer + " " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Blocks on DeleteRecordAsync(key). Because that method already catches its own errors,
        /// the result here is normally its return value: 0 when nothing matched, 16 on error, or
        /// the delete count.
        /// </summary>
        public int DeleteRecord(string key)
        {
            int rslt;

            try
            {
                rslt = 0;
                // Running the async call inside Task.Run and waiting on it keeps the await off the
                // calling thread.
                Task.Run(async () =>
                {
                    rslt = await DeleteRecordAsync(key);
                }).Wait();
                return rslt;
            }
            catch (SQLiteException e)
	        {
                // Busy and constraint results start the delete again from the top, and any other
                // SQLite result is logged and reported as 16.
                if (e.Result == SQLite.SQLite3.Result.Busy || e.Result == SQLite.SQLite3.Result.Constraint)
                {
                    return DeleteRecord(key);
                }
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
        }
        /// <summary>
        /// Looks the record up first, then deletes the loaded object. The row count is the result;
        /// 0 means no record matched, and 16 means an error.
        /// </summary>
        public async Task<int> DeleteRecordAsync(string key)
        {
            T rsl = default(T);
            try
            {
                // The key is run through Shared.ValueQuoted before it goes in the dictionary, so
                // BuildWhere receives an already quoted value.
                rsl = await GetRecordAsync(new Dictionary<string, string> { {"RowPointer",Shared.ValueQuoted( key)} });
                Logger.WriteToLogAsync(false, "Deleting record from" + " " + _table + " " + "where RowPointer =" + " " + key);

                // A missing row is not an error here; it returns 0 without touching the table.
                if (rsl == null)
                {
                    return 0;
                }
                else
                {
                     return await DataHelper.connectionAsync.DeleteAsync(rsl);
                }
            }
            catch (SQLiteException e)
            {
                // A busy result repeats the whole lookup and delete.
                if (e.Result == SQLite.SQLite3.Result.Busy)
                {
                    return await this.DeleteRecordAsync(key);
                }
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
        }
        /// <summary>
        /// Blocking form of GetRecordsAsync. The list starts empty, so an empty list comes back if
        /// the task fails before assigning a result.
        /// </summary>
        public List<T> GetRecords(Dictionary<string, string> keys, string distinct = "", int top = 0, string orderBy = "")
        {
            List<T> rslt;

            try
            {
                rslt = new List<T>();
                Task.Run(async () =>
                {
                    rslt = await GetRecordsAsync(keys, distinct, top, orderBy);
                }).Wait();
                return rslt;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return new List<T>();
            }
        }
        /// <summary>
        /// Builds SELECT [DISTINCT cols] FROM table [WHERE ...] [ORDER BY ...] [LIMIT n]. For
        /// example, keys = null, top = 5 and orderBy = "Name" produce SELECT * FROM &lt;table&gt;
        /// ORDER BY Name LIMIT 5.
        /// </summary>
        public async Task<List<T>> GetRecordsAsync(Dictionary<string, string> keys, string distinct = "", int top = 0, string orderBy = "")
        {
            try
            {
                // Without an open async connection there is nothing to query, so an empty list is
                // returned instead of an exception.
                if (DataHelper.connectionAsync == null)
                {
                    return new List<T>();
                }
                string sWhere;
                string sLimit;
                string sOrderBy;

                sWhere = _helper.BuildWhere(keys);

                sLimit = "";
                // A top of 0 or below adds no LIMIT, which returns all matching rows.
                if (top > 0)
                {
                    sLimit = " LIMIT " + top.ToString();
                }

                sOrderBy = "";
                if (orderBy != "")
                {
                    sOrderBy = " ORDER BY " + orderBy;
                }
                
                if (sWhere == "")
                {
                    List<T> rt;
                    if (distinct == "")
                    {
                        rt = await DataHelper.connectionAsync.QueryAsync<T>(
                                string.Format("SELECT * FROM {0}{1}{2}", _helper.SQLQuoted(_table), sOrderBy, sLimit));
                    }
                    else
                    {
                        // With distinct set, only the listed columns are selected. Properties of T
                        // that are not in that list keep their default values in each mapped
                        // record.
                        rt = await DataHelper.connectionAsync.QueryAsync<T>(
                                string.Format("SELECT DISTINCT {0} FROM {1}{2}{3}", distinct, _helper.SQLQuoted(_table), sOrderBy, sLimit));
                    }
                    return rt;
                }
                else
                {
                    if (distinct == "")
                    {
                        return await DataHelper.connectionAsync?.QueryAsync<T>(String.Format("SELECT * FROM {0} WHERE {1}{2}{3}", _helper.SQLQuoted(_table), sWhere, sOrderBy, sLimit));
                    }
                    else
                    {
                        return await DataHelper.connectionAsync?.QueryAsync<T>(String.Format("SELECT DISTINCT {0} FROM {1} WHERE {2}{3}{4}", distinct, _helper.SQLQuoted(_table), sWhere, sOrderBy, sLimit));
                    }
                }
            }
            catch (SQLiteException e)
            {
                // Waits up to 15 seconds for the shared semaphore. If it cannot be taken, the
                // setup step is skipped and the error is only logged.
                if (await Shared.DbSemaphore.WaitAsync(15000))
                {
                    if (!Shared.TablesInitialized)
                    {
                        // The setup object is chosen by the schema version held in the local
                        // settings.
                        var dbSetup = SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion); 
                        if (!dbSetup.SetupTables())
                        {
                            // Every path that took the semaphore releases it before returning. The
                            // retry below relies on this, because the recursive call may need the
                            // semaphore again.
                            Shared.DbSemaphore.Release(); // So don't deadlock
                            Shared.DoToast(e.Message);
                            return new List<T>();
                        }
                        Shared.DbSemaphore.Release(); // So don't deadlock
                        // Runs the same query again now that the tables have been set up.
                        return await GetRecordsAsync(keys, distinct, top, orderBy);
                    }
                    Shared.DbSemaphore.Release(); // So don't deadlock
                }
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return new List<T>();
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return new List<T>();
            }
   
        }

        /// <summary>
        /// Returns the first matching row, or default(T) when nothing matches or an error is
        /// logged. Extra matches are read but discarded.
        /// </summary>
        public async Task<T> GetRecordAsync(Dictionary<string, string> keys)
        {
            T rslt;

            try
            {
                string sWhere;
                List<T> records;

                sWhere = _helper.BuildWhere(keys);

                if (sWhere == "")
                {
                    records = await DataHelper.connectionAsync.QueryAsync<T>(
                        string.Format("SELECT * FROM {0}", _helper.SQLQuoted(_table)));
                }
                else
                {
                    records = await DataHelper.connectionAsync.QueryAsync<T>(
                        string.Format("SELECT * FROM {0} WHERE {1}", _helper.SQLQuoted(_table), sWhere));
                }

                rslt = records.FirstOrDefault();

                return rslt;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return default(T);
            }
        }
        /// <summary>
        /// Matches a single column against a single value. The column name goes through SQLQuoted,
        /// and the value goes through Shared.ValueQuoted and is written into the SQL text.
        /// </summary>
        public async Task<T> GetRecordAsync(String name, string value)
        {
            T rslt;

            try
            {
                List<T> records;

                records = await DataHelper.connectionAsync.QueryAsync<T>(
                    string.Format("SELECT * FROM {0} WHERE {1} = {2}", _helper.SQLQuoted(_table), _helper.SQLQuoted(name), Shared.ValueQuoted(value)));

                rslt = records.FirstOrDefault();

                return rslt;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Sets one column to NewValue on every row matching the filter, in the named table. The
        /// value is bound as a parameter, the result is the number of changed rows, and an empty
        /// filter changes every row.
        /// </summary>
        public async Task<int> RemapKeyAsync(string tablename, string column, string NewValue, Dictionary<string, string> filter)
        {
            try
            {
                string sWhere = _helper.BuildWhere(filter);

                if (sWhere == "")
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(
                                        string.Format("UPDATE {0} SET {1} = ?", _helper.SQLQuoted(tablename), _helper.SQLQuoted(column), sWhere), NewValue);
                }
                else
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(
                                        string.Format("UPDATE {0} SET {1} = ? WHERE {2}", _helper.SQLQuoted(tablename), _helper.SQLQuoted(column), sWhere), NewValue);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, tablename + " " + column + " " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Same pattern as RemapKeyAsync, but NewValue is any object, so SQLite-net binds it by its
        /// runtime type.
        /// </summary>
        public async Task<int> UpdateRecordAsync(string tablename, string column, object NewValue, Dictionary<string, string> filter)
        {
            try
            {
                string sWhere = _helper.BuildWhere(filter);

                if (sWhere == "")
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(
                                        string.Format("UPDATE {0} SET {1} = ?", _helper.SQLQuoted(tablename), _helper.SQLQuoted(column)), NewValue);
                }
                else
                {
                    return await DataHelper.connectionAsync.ExecuteAsync(
                                        string.Format("UPDATE {0} SET {1} = ? WHERE {2}", _helper.SQLQuoted(tablename), _helper.SQLQuoted(column), sWhere), NewValue);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, tablename + " " + column + " " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Prepares the query and arguments through the synchronous connection's command object,
        /// then hands its text and the same arguments to ExecuteCustomQuery. Exceptions are logged
        /// and turned into a null result, while ExecuteCustomQuery itself throws.
        /// </summary>
        public List<KeyValuePair<string, object>[]> RunCustomSql(string query, params object[] args)
        {
            try
            {
                SQLite.SQLiteCommand dbQry = DataHelper.connection.CreateCommand(query, args);

                return ExecuteCustomQuery(dbQry.CommandText, args);
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Steps a raw prepared statement and returns each row as an array of column name and value
        /// pairs, in column order. The values are typed from each cell's SQLite storage class.
        /// </summary>
        public List<KeyValuePair<string, object>[]> ExecuteCustomQuery(string query, params object[] args)
        {
            System.Collections.Generic.List<KeyValuePair<string, object>[]> data = new System.Collections.Generic.List<KeyValuePair<string, object>[]>();

            // The statement is finalized in the finally block even if binding or stepping throws.
            var stmt = SQLite.SQLite3.Prepare2(DataHelper.connection.Handle, query);
            try
            {
                // The arguments bind to the query's ? placeholders in order.
                for (int i = 0; i < args.Length; i++)
                {
                    // SQLite parameter indexes start at 1, so argument i is bound to index i + 1.
                    // Ints are bound as integers, and every other value is bound as its ToString
                    // text, so a null argument binds a null string.
                    if (args[i] is int number)
                        SQLite.SQLite3.BindInt(stmt, i + 1, number);
                    else
                        SQLite.SQLite3.BindText(stmt, i + 1, args[i]?.ToString(), -1, new IntPtr(-1));
                }
                // The column count is read once, because every row of a prepared statement has the
                // same number of columns.
                var cols = SQLite.SQLite3.ColumnCount(stmt);

                while (SQLite.SQLite3.Step(stmt) == SQLite.SQLite3.Result.Row)
                {
                    // The row array is added to the list before it is filled. Arrays are reference
                    // types, so filling it afterwards changes the entry already in the list.
                    KeyValuePair<string, object>[] row = new KeyValuePair<string, object>[cols];
                    data.Add(row);
                    for (int i = 0; i < cols; i++)
                    {
                        switch (SQLite.SQLite3.ColumnType(stmt, i))
                        {
                            case SQLite.SQLite3.ColType.Blob:
                                row[i] = new KeyValuePair<string,object>(SQLite.SQLite3.ColumnName(stmt, i), SQLite.SQLite3.ColumnBlob(stmt, i));
                                break;
                            case SQLite.SQLite3.ColType.Float:
                                row[i] = new KeyValuePair<string, object>(SQLite.SQLite3.ColumnName(stmt, i), SQLite.SQLite3.ColumnDouble(stmt, i));
                                break;
                            case SQLite.SQLite3.ColType.Integer:
                                // Integer cells are read with ColumnInt and boxed as int.
                                row[i] = new KeyValuePair<string, object>(SQLite.SQLite3.ColumnName(stmt, i), SQLite.SQLite3.ColumnInt(stmt, i));
                                break;
                            case SQLite.SQLite3.ColType.Null:
                                row[i] = new KeyValuePair<string, object>(SQLite.SQLite3.ColumnName(stmt, i), null);
                                break;
                            case SQLite.SQLite3.ColType.Text:
                                row[i] = new KeyValuePair<string, object>(SQLite.SQLite3.ColumnName(stmt, i), SQLite.SQLite3.ColumnString(stmt, i));
                                break;
                        }
                    }
                }
            }
            finally
            {
                SQLite.SQLite3.Finalize(stmt);
            }

            return data;
        }
        /// <summary>
        /// Blocking form of SaveAsync. A failure before the task assigns its result yields a new
        /// SaveResult with default fields.
        /// </summary>
        public SaveResult<T> Save(T record)
        {
            SaveResult<T> rslt;

            try
            {
                rslt = new SaveResult<T>();
                Task.Run(async () =>
                {
                    rslt = await SaveAsync(record);
                }).Wait();
                return rslt;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return new SaveResult<T>();
            }
        }
        /// <summary>
        /// Inserts or replaces the record. result.result is true on success and false when the
        /// settings rule below rejects the record or an exception is logged.
        /// </summary>
        public async Task<SaveResult<T>> SaveAsync(T record)
        {
            SaveResult<T> result = new SaveResult<T>();

            try
            {
                // LOCAL_Settings may hold only one row. The record is refused if any stored row
                // pointer differs from the record's own. For example, with "A" stored, saving "A"
                // replaces it, while saving "B" returns false.
                if (typeof(T) == typeof(LOCAL_Settings))
                {
                    var rslt = ExecuteCustomQuery("SELECT RowPointer FROM LOCAL_Settings");
                    if (rslt.Count > 0)
                    {
                        // find record
                        foreach (var v in rslt)
                        {
                            // Column 0 is the only selected column, RowPointer. A null value
                            // compares as null and so also counts as a different record.
                            if (v[0].Value?.ToString() != record.RowPointer)
                            {
                                Logger.WriteToLogAsync(false, "Trying to insert more than one settings record");
                                result.result = false;
                                return result;
                            }
                        }
                    }

                }

                // InsertOrReplace overwrites an existing row that has the same primary key, so
                // Save works for both new and existing records.
                await DataHelper.connectionAsync.InsertOrReplaceAsync(record);

                result.result = true;

                return result;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                result.result = false;
                return result;
            }
        }

        /// <summary>
        /// Returns the insert count, or 16 after logging an error. A busy result repeats the
        /// insert.
        /// </summary>
        public async Task<int> InsertAsync(T record)
        {
            try
            {
                return await DataHelper.connectionAsync.InsertAsync(record);
            }
	        catch (SQLiteException e)
	        {
                if (e.Result == SQLite.SQLite3.Result.Busy)
                {
                    return await this.InsertAsync(record);
                }
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
        }

        /// <summary>
        /// Returns the number of updated rows, or 16 after logging an error. The update matches the
        /// stored row by the record's primary key.
        /// </summary>
        public async Task<int> UpdateAsync(T record)
        {
            try
            {
                return await DataHelper.connectionAsync.UpdateAsync(record);
            }
	        catch (SQLiteException e)
	        {
                if (e.Result == SQLite.SQLite3.Result.Busy)
                {
                    return await UpdateAsync(record);
                }
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return 16;
            }
        }

        /// <summary>
        /// Checks the sqlite_master catalog for a table with this exact name. The name is bound as
        /// a parameter, and any error is reported as false.
        /// </summary>
        public async Task<bool> TableExistsAsync(string TableName)
        {
            try
            {
                var exists = await DataHelper.connectionAsync.QueryAsync<sqlite_master>("SELECT name FROM sqlite_master WHERE type='table' AND name = ?", TableName);

                if (exists != null && exists.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }
        /// <summary>
        /// True when GetRecordAsync finds a row with this row pointer. Because GetRecordAsync
        /// returns default(T) on error, a failed lookup also reads as false.
        /// </summary>
        public async Task<bool> RecordExistsAsync(string rowpointer)
        {
            try
            {
                var rslt = await GetRecordAsync(new Dictionary<string, string> { {"RowPointer", Shared.ValueQuoted(rowpointer)} });

                if (rslt != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }
        /// <summary>
        /// The true argument runs the whole batch in one transaction, so a failure rolls back every
        /// row in the batch. On success the result is the number of rows inserted.
        /// </summary>
        public async Task<int> InsertAllAsync(List<T> recs, Boolean skipCount = false)
        {
            try
            {
                int rslt = 0;
                rslt = await DataHelper.connectionAsync.InsertAllAsync(recs, true);
                return rslt;
            }
            catch (SQLiteException e)
            {
                // A busy result retries the whole batch.
                if (e.Result == SQLite.SQLite3.Result.Busy)
                {
                    // Database busy
                    return await InsertAllAsync(recs, true);
                }
                else if (e.Result == SQLite.SQLite3.Result.Constraint)
                {
                    Logger.WriteToLogAsync(false, e.Message);
                    Logger.WriteToLogAsync(false, "Processing Individual records. This may take longer.");
                    // Shows the slower per-record mode in the shared sync status.
                    Shared.CurrentSyncStatus.Status = "Processing Individual records. This may take longer.";

                    foreach (T rec in recs)
                    {
                        try
                        {
                            await DataHelper.connectionAsync.InsertOrReplaceAsync(rec);
                        }
                        catch (Exception subE)
                        {
                            Logger.WriteToLogAsync(false, subE.Message);
                        }
                    }
                    return 0;
                }
                else
                {           
                    Logger.WriteToLogAsync(true, _table + " " + e.Message);
                    return 0;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Runs a scalar query and returns the first column of the first row as an int, for example
        /// from SELECT COUNT(*). A null args array is replaced with an empty one before the call.
        /// </summary>
        public async Task<int> GetCount(string sSQL, params Object[] args)
        {
            try
            {
                if (args == null)
                {
                    args = new object[0];
                }

                return await DataHelper.connectionAsync.ExecuteScalarAsync<int>(sSQL, args);
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Runs any non-query SQL and returns the affected row count, or 16 after logging an error.
        /// Busy results repeat the call with the same arguments.
        /// </summary>
        public async Task<int> ExecuteSQLAsync(string sSQL, params Object[] args)
        {
            try
            {
                return await DataHelper.connectionAsync.ExecuteAsync(sSQL, args);
            }
            catch (SQLiteException e)
            {
                if (e.Result == SQLite.SQLite3.Result.Busy)
                {
                    // Database busy
                    return await ExecuteSQLAsync(sSQL, args);
                }
                else
                {
                    Logger.WriteToLogAsync(true, _table + " " + e.Message);
                    return 16;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return 16;
            }
        }
        /// <summary>
        /// Synchronous form of TableExistsAsync, using the blocking connection.
        /// </summary>
        public bool TableExists(string TableName)
        {
            try
            {
                var exists = DataHelper.connection.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE type='table' AND name = ?", TableName);

                if (exists != null && exists.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }



        /// <summary>
        /// Synchronous counterpart of GetRecordAsync(keys). It uses the blocking connection, so no
        /// task is created.
        /// </summary>
        public T GetRecord(Dictionary<string, string> keys)
        {
            T rslt;

            try
            {
                string sWhere;
                List<T> records;

                sWhere = _helper.BuildWhere(keys);

                if (sWhere == "")
                {
                   records = DataHelper.connection.Query<T>(
                        string.Format("SELECT * FROM {0}", _helper.SQLQuoted(_table)));
                }
                else
                {
                    records = DataHelper.connection.Query<T>(
                        string.Format("SELECT * FROM {0} WHERE {1}", _helper.SQLQuoted(_table), sWhere));
                }

       
                rslt = records.FirstOrDefault();
                return rslt;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, _table + " " + e.Message);
                return default(T);
            }
        }


    }


}
