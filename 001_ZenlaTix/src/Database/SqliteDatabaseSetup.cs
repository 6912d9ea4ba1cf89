/*
 * Creates or upgrades the app's local SQLite database to schema version 24, starting from the
 * level passed to the constructor. SetupDatabase chooses one of two paths. A fresh install creates
 * every table in DataHelper.kTableList through SetupTables. Otherwise it may first copy a
 * plain-text database into a new one table by table (ConvertDatabase and EncryptTable), then run
 * ApplyPatches' cumulative version steps. Those steps rebuild tables with RecreateTable: rename,
 * recreate from the class mapping, copy the shared columns back, drop the copy. All work uses the
 * shared DataHelper.connection, locked during schema changes. Progress is kept in
 * Shared.LocalSettings.gSchemaVersion, which SetupDatabase saves only after every step succeeds.
 */
using ZenlaTix.Constant;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;

namespace ZenlaTix.Database
{
    public class SqliteDatabaseSetup : IDatabaseSetup
    {
        #region Fields

        /// <summary>
        /// The schema version found before this run, with 0 meaning none. Each patch step runs
        /// while this is below the step's target. For example, level 21 runs only the 22, 23 and 24
        /// steps, while level 0 reached through conversion runs them all.
        /// </summary>
        private readonly int SchemaLevel;

        #endregion
        #region Constructors

        public SqliteDatabaseSetup(int schemaLevel)
        {
            SchemaLevel = schemaLevel;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Returns false at the first failed step, and on any exception, without saving settings,
        /// so the stored schema version stays at its old value.
        /// </summary>
        public bool SetupDatabase(bool DoConversion)
        {
            try
            {
                if (DoConversion)
                {
                    // When a connection exists but LOCAL_Settings has no columns, the table is
                    // absent and conversion is dropped. When the connection is null, the
                    // comparison is false and conversion stays requested.
                    if(DataHelper.connection?.GetTableInfo("LOCAL_Settings")?.Count == 0)
                    {
                        //In the case where the user deleted the data then restarted the app without syncing, don't need to do the conversion
                        DoConversion = false;
                    }
                }

                // Only level 0 without conversion counts as a fresh install. Every other
                // combination goes through the patch branch.
                if ((SchemaLevel == 0) && (!DoConversion))
                {
                    //this is a completely new installation or a completely new auto config
                    DataHelper.CreateDatabase();
                    if (!SetupTables())
                    {
                        return false;
                    }
                    if ((Shared.LocalSettings.gIncludeAttachments) && (Shared.LocalSettings.gHandleAttachmentsInt == 0))
                    {
                        //Automatically set "Always Include" for new installations with "Include Attachments" (old fashioned ways)
                        Shared.LocalSettings.gHandleAttachmentsInt = (int)HandleBlobData.Include;
                    }
                }
                else
                {
                    //In these cases we either need to convert the database or apply some kind of patch
                    if ((DoConversion) && (!ConvertDatabase()))
                    {
                        return false;
                    }
                    // Patches run after any conversion, so converted data also receives the schema
                    // steps. ConvertDatabase is called only when DoConversion is still true,
                    // because of the short-circuit AND above.
                    if (!ApplyPatches())
                    {
                        return false;
                    }
                }

                //Save out the updated SchemaVersion
                Shared.LocalSettings.gSchemaVersion = 24;
                // Persists the version together with any attachment setting changed above. It is
                // reached only when every earlier step returned true.
                LocalCrudFactory<LOCAL_Settings>.Create().Save(Shared.LocalSettings);

                return true;
            }
            catch(Exception e)
            {
                //Setup failed. Likely corrupt (missing LOCAL_Settings record)
                Shared.WriteToLog(true, "SetupDatabase", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns at once if Shared.TablesInitialized is set. Otherwise it raises
        /// Shared.InitializingTables for the duration and clears it on every exit after that point.
        /// TablesInitialized is set only when all tables succeed, so a later call retries the whole
        /// list.
        /// </summary>
        public bool SetupTables()
        {
            try
            {
                if(Shared.TablesInitialized)
                {
                    return true;
                }
                Shared.InitializingTables = true;
                // The list is split on commas with no trimming, so each entry must exactly match a
                // class name in the ZenlaTix namespace and its table name.
                var tables = DataHelper.kTableList.Split(',');
                foreach (var table in tables)
                {
                    try
                    {
                        // Table names must match class names in the ZenlaTix namespace. If
                        // no class matches, GetType returns null and CreateTable throws, which
                        // aborts the whole setup.
                        var tableType = Type.GetType($"{nameof(ZenlaTix)}.{table}");
                        lock (DataHelper.connection)
                        {
                            try
                            {
                                // Each table gets its own transaction. A failure rolls back only
                                // the current table, and tables created earlier in the loop stay
                                // committed.
                                DataHelper.connection.BeginTransaction();
                                DataHelper.connection.CreateTable(tableType);
                                DataHelper.connection.GetTableInfo(table);
                                DataHelper.connection.Commit();
                            }
                            catch (Exception e)
                            {
                                Shared.WriteToLog(true, "DatabaseIntegration.Setup", string.Join(" ", "Setup Table for ", table, e.Message), false);
                                DataHelper.connection.Rollback();
                                Shared.InitializingTables = false;
                                return false;
                            }
                        }
                    }
                    catch (Exception tableException)
                    {
                        Shared.WriteToLog(true, "DatabaseIntegration.Setup", string.Join(" ", "Setup Table for ", table, tableException.Message), false);
                        Shared.InitializingTables = false;
                        return false;
                    }
                }
                Shared.InitializingTables = false;
                Shared.TablesInitialized = true;
                return true;
            }

            catch (Exception e)
            {
                //Setup failed
                Shared.WriteToLog(true, $"{nameof(SetupTables)}", e.Message);
                Shared.InitializingTables = false;
                return false;
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// This function will convert the plain-text database into a new encrypted
        /// database.  
        /// </summary>
        private bool ConvertDatabase()
        {
            try
            {
                DatabaseHelperFactory.Create();
                var dbName = DataHelper.DbName;
                // This name is used only to delete the new database file when a table copy fails.
                var encryptedDbName = DataHelper.DbName + "_encrypted";

                //Open plaintext database connection
                var plainConn = DependencyService.Get<IDatabaseConnection>().DbConnection(dbName, string.Empty);

                //Convert Data
                DataHelper.Reset();
                DataHelper.CreateDatabase();
                var tables = DataHelper.kTableList.Split(',');
                foreach (var table in tables)
                {
                    // Any failing table deletes the new file and aborts. The plain database has
                    // not been touched yet, because it is deleted only after every table has
                    // copied. A table missing from the plain database also makes its query throw,
                    // so it fails here too.
                    if (!EncryptTable(table, plainConn))
                    {
                        DependencyService.Get<IDatabaseConnection>().DeleteDb(encryptedDbName);
                        return false;
                    }
                }
                Shared.WriteToLog(false, "Convert Database", "Database Encrypted. Removing old database.");
                //Remove old database
                DependencyService.Get<IDatabaseConnection>().DeleteDb(dbName);
                DataHelper.Reset();

                //Refresh properties that may have new values
                using (var databaseIntegration = new DatabaseIntegration<LOCAL_Settings>(true))
                {
                    // Shared.LocalSettings still holds values read from the old database, so it is
                    // reloaded from the converted one.
                    Shared.LocalSettings = databaseIntegration.GetRecord();
                }
                return true;
            }
            catch (Exception e)
            {
                //Converting Database failed
                Shared.WriteToLog(true, "Encrypting Database", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Steps are cumulative and ordered 17, 19, 21, 22, 23, 24. Each step only sets
        /// gSchemaVersion in memory, and SetupDatabase saves it afterwards. Failures inside a step
        /// are logged and return false. Anything escaping to the outer catch is shown as a toast
        /// instead.
        /// </summary>
        public bool ApplyPatches()
        {
            try
            {
                //---------------------------------------------
                //  Schema 0/5 --> 17 Patch
                //---------------------------------------------
                if (SchemaLevel < 17)
                {
                    try
                    {
                        //check all tables
                        List<SQLiteConnection.ColumnInfo> dbColumns = null;
                        var tables = DataHelper.kTableList.Split(',');
                        foreach (var table in tables)
                        {
                            var tableType = Type.GetType($"{nameof(ZenlaTix)}.{table}");
                            dbColumns = DataHelper.connection.GetTableInfo(table);
                            // GetTableInfo returns an empty list for a table that does not exist,
                            // which is how a new table is recognised.
                            if (dbColumns?.Count == 0)
                            {
                                //Table is new in this schema, so create it
                                lock (DataHelper.connection)
                                {
                                    DataHelper.connection.CreateTable(tableType);
                                }
                                continue;
                            }
                            var properties = tableType.GetRuntimeProperties().ToArray();
                            for (var i = 0; i < properties.Length; i++)
                            {
                                if (dbColumns != null)
                                {
                                    //Modify any table that is missing columns
                                    if (dbColumns.FirstOrDefault(x => x.Name.ToLower() == properties[i].Name.ToLower()) == null)
                                    {
                                        if (properties[i].GetCustomAttribute(typeof(IgnoreAttribute), false) == null) // leaving out new columns marked with [Ignore]
                                        {
                                            //Anything else, just recreate it
                                            if (RecreateTable(table))
                                            {
                                                // RecreateTable rebuilds the whole table from the
                                                // class, so the remaining properties of this table
                                                // need no further check.
                                                break;
                                            }
                                            else
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        Shared.LocalSettings.gSchemaVersion = 17; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 17", e.Message);
                        return false;
                    }
                }

                //---------------------------------------------
                //  Schema 17 --> 19 Patch
                //---------------------------------------------
                if (SchemaLevel < 19)
                {
                    try
                    {
                        // This step and the steps for 22, 23 and 24 check RecreateTable's result,
                        // so a failed rebuild stops the patch chain.
                        if (!RecreateTable("DocumentTypes"))
                        {
                            return false;
                        }
                        Shared.LocalSettings.gSchemaVersion = 19; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 19", e.Message);
                        return false;
                    }
                }

                //---------------------------------------------
                //  Schema 19 --> 21 Patch
                //---------------------------------------------
                if (SchemaLevel < 21)
                {
                    try
                    {
                        RecreateTable("LOCAL_Settings");
                        //Backwards-compatibility for Attachment Options
                        if (Shared.LocalSettings.gIncludeAttachments)
                        {
                            // Maps the old boolean setting onto HandleBlobData: true becomes
                            // Include (1) and false becomes Exclude (0).
                            Shared.LocalSettings.gHandleAttachmentsInt = (int) HandleBlobData.Include;
                        }
                        else
                        {
                            Shared.LocalSettings.gHandleAttachmentsInt = (int) HandleBlobData.Exclude;
                        }

                        Shared.LocalSettings.gSchemaVersion = 21; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 21", e.Message);
                        return false;
                    }
                }

                //---------------------------------------------
                //  Schema 21 --> 22 Patch
                //---------------------------------------------
                if (SchemaLevel < 22)
                {
                    try
                    {
                        if (!RecreateTable("FSSROLabors"))
                        {
                            return false;
                        }
                        Shared.LocalSettings.gSchemaVersion = 22; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 22", e.Message);
                        return false;
                    }
                }

                //---------------------------------------------
                //  Schema 22 --> 23 Patch
                //---------------------------------------------
                if (SchemaLevel < 23)
                {
                    try
                    {
                        if (!RecreateTable("FSSignatures"))
                        {
                            return false;
                        }
                        Shared.LocalSettings.gSchemaVersion = 23; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 23", e.Message);
                        return false;
                    }
                }

                //---------------------------------------------
                //  Schema 23 --> 24 Patch
                //---------------------------------------------
                if(SchemaLevel < 24)
                {
                    try
                    {
                        if (!RecreateTable("SLMobileDeviceFields"))
                        {
                            return false;
                        }
                        Shared.LocalSettings.gSchemaVersion = 24; //meets this schema version
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Applying Schema Patch 24", e.Message);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Shared.DoToast(e.Message);
                return false;
            }
        }

        #region Helper Methods

        //SQLCipher escape characters
        private string SQLQuoted(string value)
        {
            //For Database lookups
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Same bracket quoting as DatabaseHelper.SQLQuoted: a]b becomes [a]]b].
            value = value.Replace("[", "[[");
            value = value.Replace("]", "]]");
            value = "[" + value + "]";
            return value;
        }

        /// <summary>
        /// Rebuilds one table so its schema matches its ZenlaTix class and keeps the data of
        /// columns that exist in both versions. It logs and returns false on any failure, after
        /// trying to put the old table back.
        /// </summary>
        private bool RecreateTable(string IDO)
        {
            try
            {
                var tableType = Type.GetType($"{nameof(ZenlaTix)}.{IDO}");

                Shared.WriteToLog(false, "UpdateColumnAttributes", $"Recreating Table {IDO}", false);

                //Begin Save  Each table creation or delete must be done individually because of the 
                //table creation locking mechanism.  
                var tmpTable = $"tmp_{IDO}";
                // lockTaken lets the finally block release the monitor only if Enter actually
                // acquired it.
                var lockTaken = false;
                // Restoring the old table is attempted only once the rename has committed. Before
                // that, the original table is still in place.
                var renamed = false;
                try
                {
                    Monitor.Enter(DataHelper.connection, ref lockTaken);

                    DataHelper.connection.BeginTransaction();
                    // If a table named tmp_ plus the name already exists, this rename throws.
                    // renamed stays false, nothing is restored, and the method returns false.
                    DataHelper.connection.Execute("ALTER TABLE " + SQLQuoted(IDO) + " RENAME TO " + SQLQuoted(tmpTable));
                    DataHelper.connection.Commit();
                    renamed = true;

                    //Recreate Table
                    DataHelper.connection.BeginTransaction();
                    DataHelper.connection.CreateTable(tableType);
                    var orgCols = DataHelper.connection.GetTableInfo(IDO);
                    var tmpCols = DataHelper.connection.GetTableInfo(tmpTable);
                    DataHelper.connection.Commit();

                    //Determine which columns are saved to new table
                    var savedCols = "";
                    // Columns are matched by exact, case-sensitive name. For example, old A,B,C
                    // and new A,C,D copy only [A],[C], and D is left to the new table's defaults.
                    foreach (var column in orgCols)
                    {
                        if (tmpCols.Exists(x => x.Name == column.Name))
                        {
                            savedCols = savedCols + SQLQuoted(column.Name) + ",";
                        }
                    }

                    // An empty list of shared columns makes the INSERT below invalid SQL, so the
                    // method returns false and the old table is put back.
                    savedCols = savedCols.TrimEnd(',');

                    //Copy temp table to original table
                    DataHelper.connection.Execute("INSERT INTO " + SQLQuoted(IDO) + "(" + savedCols + ") SELECT " + savedCols + " FROM " + SQLQuoted(tmpTable));

                    //Delete temp table
                    DataHelper.connection.BeginTransaction();
                    // The temporary copy is dropped only after the INSERT has succeeded, so a
                    // failed copy still has the old data to restore from.
                    DataHelper.connection.Execute("DROP TABLE " + SQLQuoted(tmpTable));
                    DataHelper.connection.Commit();
                }
                catch
                {
                    // An open transaction is rolled back first. Then any partly built table is
                    // dropped and the temporary copy renamed back, restoring the old schema and
                    // rows. The exception is rethrown so the outer catch logs it and returns
                    // false.
                    if (DataHelper.connection.IsInTransaction)
                    {
                        DataHelper.connection.Rollback();
                    }
                    if (renamed && DataHelper.connection.GetTableInfo(tmpTable).Count > 0)
                    {
                        DataHelper.connection.Execute("DROP TABLE IF EXISTS " + SQLQuoted(IDO));
                        DataHelper.connection.Execute("ALTER TABLE " + SQLQuoted(tmpTable) + " RENAME TO " + SQLQuoted(IDO));
                    }
                    throw;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(DataHelper.connection);
                    }
                }
                //End Save
                return true;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "UpdateColumnAttributes", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the table in the new database from its class. It then reads every row from the
        /// plain connection and inserts them all through DataHelper.connection. Any failure returns
        /// false, which aborts the conversion.
        /// </summary>
        private bool EncryptTable(string IDO, SQLiteConnection plainConn)
        {
            try
            {
                var tableType = Type.GetType($"{nameof(ZenlaTix)}.{IDO}");

                List<SQLiteConnection.ColumnInfo> dbColumns = new List<SQLiteConnection.ColumnInfo>();

                //Create Table
                lock (DataHelper.connection)
                {
                    dbColumns = plainConn.GetTableInfo(IDO);
                    DataHelper.connection.BeginTransaction();
                    DataHelper.connection.CreateTable(tableType);
                    DataHelper.connection.Commit();
                }

                //Convert Table
                var count = 0;
                try
                {
                    // The query uses the mapping DataHelper.connection registered for this table,
                    // so rows come back as instances of the table class. First throws if no
                    // mapping has that name, and the outer catch turns that into false.
                    List<Object> data = plainConn.Query(DataHelper.connection.TableMappings.First(x => x.TableName == IDO), "SELECT * FROM " + SQLQuoted(IDO));
                    if (data?.Count > 0)
                    {
                        count = DataHelper.connection.InsertAll(data);
                    }
                }
                catch (Exception e)
                {
                    Shared.WriteToLog(true, "Encrypt Table", e.Message);
                    return false;
                }

                // LOCAL_ tables are copied but not reported in the log.
                if (!(IDO.StartsWith("LOCAL_")))
                {
                    Shared.WriteToLog(false, $"{nameof(EncryptTable)}", $"Encrypting Table {IDO}.  Converted {count} records.");
                }
                return true;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "Encrypt Table", e.Message);
                return false;
            }
        }

        #endregion Helpers

        #endregion
    }
}
