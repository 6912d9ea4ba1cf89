using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Device-only log of upload conflicts and errors. A row with a Message describes the record
    /// (RefRowPointer in TableName); the rows without one hold its field conflicts, the local and
    /// the host value of ColumnName, until ResolutionMethod picks "L" (local) or "H" (host).
    /// </summary>
    [Table("LOCAL_Conflicts")]
    public class LOCAL_Conflicts : BaseData, IComparable<LOCAL_Conflicts>
    {
        string _tableName, _refRowPointer, _headerRowPointer, _reference, _referenceID, _columnName, _formattedName, _columnType,
            _localValue, _hostValue, _localImage, _hostImage, _message, _resolutionMethod;
        bool _isInformational, _hasChildren;

        [Collation("NOCASE")]
        public string TableName { get { return _tableName; } set { _tableName = value; OnPropertyChanged("TableName"); } }

        [Collation("NOCASE")]
        public string RefRowPointer { get { return _refRowPointer; } set { _refRowPointer = value; OnPropertyChanged("RefRowPointer"); } }

        [Collation("NOCASE")]
        public string HeaderRowPointer { get { return _headerRowPointer; } set { _headerRowPointer = value; OnPropertyChanged("HeaderRowPointer"); } }

        public string Reference { get { return _reference; } set { _reference = value; OnPropertyChanged("Reference"); } }

        public string ReferenceID { get { return _referenceID; } set { _referenceID = value; OnPropertyChanged("ReferenceID"); } }

        public string ColumnName { get { return _columnName; } set { _columnName = value; OnPropertyChanged("ColumnName"); } }

        public string FormattedName { get { return _formattedName; } set { _formattedName = value; OnPropertyChanged("FormattedName"); } }

        public string ColumnType { get { return _columnType; } set { _columnType = value; OnPropertyChanged("ColumnType"); } }

        public string LocalValue { get { return _localValue; } set { _localValue = value; OnPropertyChanged("LocalValue"); } }

        public string HostValue { get { return _hostValue; } set { _hostValue = value; OnPropertyChanged("HostValue"); } }

        /// <summary>
        /// LocalImage and HostImage hold an image column's two values as Base64 text.
        /// </summary>
        public string LocalImage { get { return _localImage; } set { _localImage = value; OnPropertyChanged("LocalImage"); } }

        public string HostImage { get { return _hostImage; } set { _hostImage = value; OnPropertyChanged("HostImage"); } }

        public string Message { get { return _message; } set { _message = value; OnPropertyChanged("Message"); } }

        public bool IsInformational
        {
            get { return _isInformational; }
            set
            {
                _isInformational = value;
                OnPropertyChanged("IsInformational");
                OnPropertyChanged("StatusIndicator");
            }
        }

        public string ResolutionMethod
        {
            get { return _resolutionMethod; }
            set
            {
                _resolutionMethod = value;
                OnPropertyChanged("ResolutionMethod");
                OnPropertyChanged("StatusIndicator");
            }
        }

        /// <summary>
        /// UI state only: whether field conflicts stand under this row.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool HasChildren { get { return _hasChildren; } set { _hasChildren = value; OnPropertyChanged("HasChildren"); } }

        /// <summary>
        /// The list colour: OpenIndicator while the row still waits for a resolution,
        /// ClosedIndicator once it is resolved or when it is only informational.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public Xamarin.Forms.Color StatusIndicator
        {
            get { return (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources[IsInformational || !string.IsNullOrEmpty(ResolutionMethod) ? "ClosedIndicator" : "OpenIndicator"]; }
        }

        public int CompareTo(LOCAL_Conflicts other)
        {
            int result = String.Compare(this.TableName, other.TableName);
            if (result == 0)
                result = String.Compare(this.Reference, other.Reference);
            if (result == 0)
                result = String.Compare(this.ColumnName, other.ColumnName);
            return result;
        }
    }
}
