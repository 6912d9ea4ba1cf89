/*
 * Declares the full local-store contract for records of type T, which needs a public parameterless
 * constructor. It covers CRUD and raw SQL, a settable AllRecords list, change detection, conflict
 * clearing, image updates, and three sync hooks. The sync hooks take caller-owned lists of
 * inserts, updates, pending deletes and files, plus a SyncStatus, for them to fill or read.
 * Implementations are IDisposable and also expose Dispose(bool).
 */
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IDatabaseIntegration<T> : IDisposable where T : new()
    {
        /// <summary>
        /// The list is settable, so a caller can replace the whole collection, not just change its
        /// contents.
        /// </summary>
        List<T> AllRecords { get; set; }

        bool DbExists(string config);
        List<T> GetRecords(Dictionary<string, string> keys = null,
            string distinct = "", int top = 0, string orderBy = "");
        Task<List<T>> GetRecordsAsync(Dictionary<string, string> keys = null,
            string distinct = "", int top = 0, string orderBy = "");
        Task<T> GetRecordAsync(Dictionary<string, string> keys = null);
        Task<T> GetRecordAsync(string name, string value);
        Task<int> RemapKeyAsync(string tablename,
            string column, string NewValue, Dictionary<string, string> filter);
        Task<int> UpdateRecordAsync(string tablename,
            string column, object NewValue, Dictionary<string, string> filter);
        Task<int> DeleteRecordAsync(string tablename, string rowPointer);
        List<KeyValuePair<string, object>[]> RunCustomSql(string query, params object[] args);
        List<KeyValuePair<string, object>[]> ExecuteCustomQuery(string query, params object[] args);

        /// <summary>
        /// originalRecord defaults to default(T), and all four flags default to false, so a plain
        /// Save(record) runs with none of them set.
        /// </summary>
        SaveResult<T> Save(T record, T originalRecord = default, bool bInSync = false, bool bSkipPrompt = false,
            bool uploadReset = false, bool bSkipUpload = false);
        /// <summary>
        /// The Type is passed separately from the two values, so the comparison does not depend on
        /// the runtime type of either value.
        /// </summary>
        bool IsModified(object value, object value2, Type type);
        Task<SaveResult<T>> SaveAsync(T record, T originalRecord = default, bool bInSync = false,
            bool bSkipPrompt = false, bool uploadReset = false, bool bSkipUpload = false);
        /// <summary>
        /// Receives one record with its RowPointer, insert and remove flags and an image string,
        /// along with the shared lists and SyncStatus.
        /// </summary>
        Task<bool> SyncPreProcessAsync(T rec, string RowPointer, bool ToInsert,
            bool ToRemove, string NativeGetImage, List<T> inserts, List<T> updates,
            List<LOCAL_PendingDeletes> deletes, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Receives the run's start DateTime together with the lists gathered earlier.
        /// </summary>
        Task<bool> SyncPostProcessAsync(List<T> inserts, List<T> updates, List<LOCAL_PendingDeletes> deletes, SyncStatus syncStatus, DateTime start);
        Task<bool> SyncPreSaveAsync(string rowPointer, T record, List<T> inserts, List<T> updates);
        Task<int> InsertAsync(T record);
        Task<int> UpdateAsync(T record);
        /// <summary>
        /// There are two overloads: one clears by a reference row pointer, the other clears an
        /// explicit set of conflict records.
        /// </summary>
        Task<bool> ClearConflictsAsync(string RefRowPointer);
        Task<bool> ClearConflictsAsync(IEnumerable<LOCAL_Conflicts> confs);
        int ClearCustomField(string column, string table);
        /// <summary>
        /// Takes LOCAL_PendingDeletes entries, the same type that the sync hooks collect.
        /// </summary>
        Task<int> DeleteByPending(List<LOCAL_PendingDeletes> keys);
        Task<int> DeleteAllRecordsAsync(List<string> keys);
        Task<int> DeleteAllRecordsAsync(Dictionary<string, string> keys = null);
        int DeleteRecord(string key);
        Task<int> DeleteRecordAsync(string key);
        string BuildWhere(Dictionary<string, string> keys);
        Task<bool> ClearLocalDatabaseAsync();

        Task<bool> UpdateImageAsync(string ido, string prop, string rowpointer, byte[] image);
        Task<bool> TableExistsAsync(string TableName);
        Task<bool> RecordExistsAsync(string rowpointer);
        Task<int> UpdateAllAsync(List<T> recs, bool skipCount = false);
        /// <summary>
        /// UpdateAllAsync returns a single int, but InsertAllAsync returns a pair of ints.
        /// </summary>
        Task<Tuple<int, int>> InsertAllAsync(List<T> recs, bool skipCount = false);
        /// <summary>
        /// GetCount and ExecuteSQL each come in a blocking form and a Task form, and both take SQL
        /// with positional args.
        /// </summary>
        int GetCount(string sSQL, params object[] args);
        Task<int> GetCountAsync(string sSQL, params object[] args);
        int ExecuteSQL(string sSQL, params object[] args);
        Task<int> ExecuteSQLAsync(string sSQL, params object[] args);
        bool TableExists(string TableName);

        T GetRecord(Dictionary<string, string> keys = null);
        /// <summary>
        /// Looks up a record by row pointer string alone, with no key dictionary.
        /// </summary>
        T GetRecordByRP(string rp);

        string SQLQuoted(string value);

        /// <summary>
        /// Sits beside IDisposable.Dispose(), so callers can use either form.
        /// </summary>
        void Dispose(bool v);
    }
}
