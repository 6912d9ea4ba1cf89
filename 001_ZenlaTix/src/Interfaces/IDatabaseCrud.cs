/*
 * Declares a generic record store over type T, keyed by string dictionaries, row pointers or raw
 * SQL with positional args. Most operations come in both blocking and Task forms, and a Logger is
 * exposed beside them. Some members share names with IDatabaseIntegration but have different
 * signatures: here GetCount is asynchronous and InsertAllAsync returns one int.
 */
using ZenlaTix.REST;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IDatabaseCrud<T>
    {
        ILogger Logger { get; }
        /// <summary>
        /// The null default lets callers omit the filter; the List&lt;string&gt; overload below
        /// takes bare keys with no column names.
        /// </summary>
        Task<int> DeleteAllRecordsAsync(Dictionary<string, string> keys = null);
        Task<int> DeleteAllRecordsAsync(List<string> keys);
        int DeleteRecord(string key);
        Task<int> DeleteRecordAsync(string key);
        Task<int> DeleteRecordAsync(string tablename, string rowPointer);
        List<KeyValuePair<string, object>[]> ExecuteCustomQuery(string query, params object[] args);
        Task<int> ExecuteSQLAsync(string sSQL, params object[] args);
        /// <summary>
        /// It has no Async suffix but still returns a Task, so it must be awaited.
        /// </summary>
        Task<int> GetCount(string sSQL, params object[] args);
        T GetRecord(Dictionary<string, string> keys);
        Task<T> GetRecordAsync(Dictionary<string, string> keys);
        Task<T> GetRecordAsync(string name, string value);
        /// <summary>
        /// distinct and orderBy default to empty strings and top to 0, so callers pass only the
        /// options they use.
        /// </summary>
        List<T> GetRecords(Dictionary<string, string> keys, string distinct = "", int top = 0, string orderBy = "");
        Task<List<T>> GetRecordsAsync(Dictionary<string, string> keys, string distinct = "", int top = 0, string orderBy = "");
        Task<int> InsertAllAsync(List<T> recs, bool skipCount = false);
        Task<int> InsertAsync(T record);
        Task<bool> RecordExistsAsync(string rowpointer);
        Task<int> RemapKeyAsync(string tablename, string column, string NewValue, Dictionary<string, string> filter);
        List<KeyValuePair<string, object>[]> RunCustomSql(string query, params object[] args);
        /// <summary>
        /// Save returns a SaveResult&lt;T&gt;, while InsertAsync and UpdateAsync return an int.
        /// </summary>
        SaveResult<T> Save(T record);
        Task<SaveResult<T>> SaveAsync(T record);
        bool TableExists(string TableName);
        Task<bool> TableExistsAsync(string TableName);
        Task<int> UpdateAsync(T record);
        Task<int> UpdateRecordAsync(string tablename, string column, object NewValue, Dictionary<string, string> filter);
    }
}
