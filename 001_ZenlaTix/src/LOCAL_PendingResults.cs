using System;
using SQLite;
using ZenlaTix.Interfaces;

namespace ZenlaTix
{
    /// <summary>
    /// A downloaded sync response (the JSON in Results) waiting to be applied; the responses are
    /// applied in SyncSequence order.
    /// </summary>
    [Table("LOCAL_PendingResults")]
    public class LOCAL_PendingResults : BaseData, ILocalBase, IComparable<LOCAL_PendingResults>
    {
        int _syncSequence;
        DateTime _createDate;
        string _results;
        bool _baseLevel, _clearOld;

        public LOCAL_PendingResults()
        {
        }

        public LOCAL_PendingResults(string rowPointer, int syncSequence, DateTime createDate, string results, bool baseLevel, bool clearOld)
        {
            RowPointer = rowPointer;
            SyncSequence = syncSequence;
            CreateDate = createDate;
            Results = results;
            BaseLevel = baseLevel;
            ClearOld = clearOld;
        }

        public int SyncSequence { get { return _syncSequence; } set { _syncSequence = value; OnPropertyChanged("SyncSequence"); } }

        public DateTime CreateDate { get { return _createDate; } set { _createDate = value; OnPropertyChanged("CreateDate"); } }

        public string Results { get { return _results; } set { _results = value; OnPropertyChanged("Results"); } }

        /// <summary>
        /// A base-level response is a full download rather than the changes since the last sync.
        /// </summary>
        public bool BaseLevel { get { return _baseLevel; } set { _baseLevel = value; OnPropertyChanged("BaseLevel"); } }

        /// <summary>
        /// The local data is cleared before this response is applied.
        /// </summary>
        public bool ClearOld { get { return _clearOld; } set { _clearOld = value; OnPropertyChanged("ClearOld"); } }

        public int CompareTo(LOCAL_PendingResults other)
        {
            return this.SyncSequence.CompareTo(other.SyncSequence);
        }
    }
}
