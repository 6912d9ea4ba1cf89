/*
 * Stores the progress of a sync as a row of the LOCAL_SyncStatus table: the base and last sync
 * sequences reached, a detail text, a pass count, a percentage, and the counts of inserted,
 * updated, deleted and uploaded records. Each setter stores the value and then raises a change
 * notice under the property's name, so bound views follow each step of the progress.
 */
using System;
using SQLite;
using ZenlaTix.Interfaces;

namespace ZenlaTix
{
    /// <summary>
    /// The progress of the current sync, kept in a single row so that it survives a restart.
    /// </summary>
    [Table("LOCAL_SyncStatus")]
    public class LOCAL_SyncStatus : BaseData, ILocalBase, IComparable<LOCAL_SyncStatus>
    {
        /// <summary>
        /// Backing fields of the int properties; each stays zero until it is set.
        /// </summary>
        int _baseSyncSequence, _lastSyncSequence, _passCount, _percentage, _insertedRecordCount, _updatedRecordCount,
            _deletedRecordCount, _uploadedRecordCount;
        string _detail;

        public LOCAL_SyncStatus()
        {
        }

        /// <summary>
        /// Each value goes through its property, so every assignment raises its change notice;
        /// RowPointer is the inherited key of the row.
        /// </summary>
        public LOCAL_SyncStatus(string rowPointer, int baseSyncSequence, int lastSyncSequence, string detail, int passCount, int percentage,
            int insertedRecordCount, int updatedRecordCount, int deletedRecordCount, int uploadedRecordCount)
        {
            RowPointer = rowPointer;
            BaseSyncSequence = baseSyncSequence;
            LastSyncSequence = lastSyncSequence;
            Detail = detail;
            PassCount = passCount;
            Percentage = percentage;
            InsertedRecordCount = insertedRecordCount;
            UpdatedRecordCount = updatedRecordCount;
            DeletedRecordCount = deletedRecordCount;
            UploadedRecordCount = uploadedRecordCount;
        }

        public int BaseSyncSequence { get { return _baseSyncSequence; } set { _baseSyncSequence = value; OnPropertyChanged("BaseSyncSequence"); } }

        public int LastSyncSequence { get { return _lastSyncSequence; } set { _lastSyncSequence = value; OnPropertyChanged("LastSyncSequence"); } }

        public string Detail { get { return _detail; } set { _detail = value; OnPropertyChanged("Detail"); } }

        public int PassCount { get { return _passCount; } set { _passCount = value; OnPropertyChanged("PassCount"); } }

        /// <summary>
        /// No range is enforced here; any int is stored as given, including values below zero or
        /// above 100.
        /// </summary>
        public int Percentage { get { return _percentage; } set { _percentage = value; OnPropertyChanged("Percentage"); } }

        public int InsertedRecordCount { get { return _insertedRecordCount; } set { _insertedRecordCount = value; OnPropertyChanged("InsertedRecordCount"); } }

        public int UpdatedRecordCount { get { return _updatedRecordCount; } set { _updatedRecordCount = value; OnPropertyChanged("UpdatedRecordCount"); } }

        public int DeletedRecordCount { get { return _deletedRecordCount; } set { _deletedRecordCount = value; OnPropertyChanged("DeletedRecordCount"); } }

        public int UploadedRecordCount { get { return _uploadedRecordCount; } set { _uploadedRecordCount = value; OnPropertyChanged("UploadedRecordCount"); } }

        /// <summary>
        /// Rows order by LastSyncSequence alone; BaseSyncSequence, the detail text and the counts
        /// play no part in the comparison.
        /// </summary>
        public int CompareTo(LOCAL_SyncStatus other)
        {
            return this.LastSyncSequence.CompareTo(other.LastSyncSequence);
        }
    }
}
