/*
 * Builds a per-table summary of locally stored rows. For each name in the comma-separated
 * DataHelper.kTableList that does not start with LOCAL_ and exists in the local database, refresh
 * counts all rows, rows whose _ItemId is null and rows with IsUpdated = 1. It adds one
 * LOCAL_TableCount per table to Counts and sums the second and third figures into NewTotal and
 * ModifiedTotal. LocalCustomRecords is split into one entry per IDO record. An InRefresh flag
 * stops overlapping runs.
 */
using System;
using ZenlaTix.REST;
using System.Threading.Tasks;

namespace ZenlaTix
{
    public class LocalTableCountViewModel : BaseViewModel
    {
        #region declarations

        /// <summary>
        /// Backing store for Counts. refresh clears and refills this same instance rather than
        /// replacing it, so bound views see item changes, not a new collection.
        /// </summary>
        SortableObservableCollection<LOCAL_TableCount> _counts;

        #endregion


        #region constructors

        public LocalTableCountViewModel()
        {
            Counts = new SortableObservableCollection<LOCAL_TableCount>();
        }

        #endregion


        #region properties

        public SortableObservableCollection<LOCAL_TableCount> Counts
        {
            get { return this._counts; }
            set
            {
                this._counts = value;
                this.RaisePropertyChanged("Counts");
            }
        }

        /// <summary>
        /// Sums of NewCount and ModifiedCount over every entry added in the last refresh. These are
        /// plain auto-properties, reset to 0 at the start of each run, so read them after refresh
        /// has returned.
        /// </summary>
        public int ModifiedTotal { get; set; }
        public int NewTotal { get; set; }

        #endregion


        #region methods
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {

        }

        public override void UIUpdate()
        {
        }

        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // A second call while one is running returns false at once and leaves the running
                // call's results untouched.
                if (this.InRefresh)
                    return false;

                InRefresh = true;
                // This connection serves TableExists and the raw count queries on every listed
                // table, not just LOCAL_ModifiedFields. It is disposed when the using block ends,
                // including on an exception.
                using (var dbmodified = new DatabaseIntegration<LOCAL_ModifiedFields>(true))
                {
                    // Reset before counting so that a repeated refresh does not add to the earlier
                    // figures.
                    Counts.Clear();
                    NewTotal = 0;
                    ModifiedTotal = 0;
                    foreach (String table in DataHelper.kTableList.Split(','))
                    {
                        //skip local tables
                        if (!table.StartsWith("LOCAL_"))
                        {
                            //if the table exists (caution, a table without records SHOULDN'T be listed)
                            if (dbmodified.TableExists(table))
                            {
                                //have to special case LocalCustomRecords
                                if (table == "LocalCustomRecords")
                                {
                                    using (var dbCustomRecords = new DatabaseIntegration<LocalCustomRecords>(true))
                                    {
                                        //the user can define multiple IDOs on their device, make sure we enumerate
                                        //all of them and not group them
                                        var custRecs = await dbCustomRecords.GetRecordsAsync(null, "IDO", 0, "");
                                        foreach (var rec in custRecs)
                                        {
                                            // Each custom record yields its own entry named by its
                                            // IDO. All three counts are filtered by that IDO
                                            // value, passed as a bound parameter.
                                            LOCAL_TableCount tableCnt = new LOCAL_TableCount
                                            {
                                                TableName = rec.IDO,
                                                TotalCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)} WHERE IDO = ?", rec.IDO),
                                                NewCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)} WHERE _ItemId IS NULL AND IDO = ?", rec.IDO)
                                            };
                                            // Example: rows for one IDO with 10 in total, 3 with a
                                            // null _ItemId and 2 with IsUpdated = 1 give
                                            // TotalCount 10, NewCount 3 and ModifiedCount 2. That
                                            // adds 3 to NewTotal and 2 to ModifiedTotal. A single
                                            // row can be counted as both new and modified.
                                            NewTotal += tableCnt.NewCount;
                                            tableCnt.ModifiedCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)} WHERE IsUpdated = 1 AND IDO = ?", rec.IDO);
                                            ModifiedTotal += tableCnt.ModifiedCount;
                                            Counts.Add(tableCnt);
                                        }
                                    }
                                }
                                else
                                {
                                    // Ordinary tables get one entry each, counted over the whole
                                    // table. The name goes through SQLQuoted because it is spliced
                                    // into the SQL text.
                                    LOCAL_TableCount tableCnt = new LOCAL_TableCount
                                    {
                                        TableName = table,
                                        TotalCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)}"),
                                        NewCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)} WHERE _ItemId IS NULL"),
                                    };
                                    NewTotal += tableCnt.NewCount;
                                    tableCnt.ModifiedCount = await dbmodified.GetCountAsync($"SELECT Count(1) FROM {dbmodified.SQLQuoted(table)} WHERE IsUpdated = 1");
                                    ModifiedTotal += tableCnt.ModifiedCount;
                                    Counts.Add(tableCnt);
                                }
                            }
                        }
                    }

                    Counts.Sort();
                }

                this.InRefresh = false;
                return true;
            }
            catch (Exception e)
            {
                // On any failure the error is logged and InRefresh is cleared so later calls can
                // run. Counts keeps whatever entries were added before the exception.
                Shared.WriteToLog(true, "LocalTableCountViewModel.refresh", e.Message);
                this.InRefresh = false;
                return false;
            };

        }

        public override void Cleanup()
        {
            base.Cleanup();
        }


        #endregion
    }
}
