using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Maps a key value the device assigned ("TBD…" or 0 and less) in ColumnName of a record
    /// (RefRowPointer in TableName) to the NewValue the host gave it on upload. NewValue stays
    /// null until the host answers; numbers are kept as text.
    /// </summary>
    [Table("LOCAL_RemapFields")]
    public class LOCAL_RemapFields : BaseData, IComparable<LOCAL_RemapFields>
    {
        string _tableName, _refRowPointer, _columnName, _originalValue, _newValue;

        [Collation("NOCASE")]
        public string TableName { get { return _tableName; } set { _tableName = value; OnPropertyChanged("TableName"); } }

        [Collation("NOCASE")]
        public string RefRowPointer { get { return _refRowPointer; } set { _refRowPointer = value; OnPropertyChanged("RefRowPointer"); } }

        public string ColumnName { get { return _columnName; } set { _columnName = value; OnPropertyChanged("ColumnName"); } }

        public string OriginalValue { get { return _originalValue; } set { _originalValue = value; OnPropertyChanged("OriginalValue"); } }

        public string NewValue { get { return _newValue; } set { _newValue = value; OnPropertyChanged("NewValue"); } }

        public int CompareTo(LOCAL_RemapFields other)
        {
            int result = String.Compare(this.TableName, other.TableName);
            if (result == 0)
                result = String.Compare(this.ColumnName, other.ColumnName);
            if (result == 0)
                result = String.Compare(this.OriginalValue, other.OriginalValue);
            return result;
        }
    }
}
