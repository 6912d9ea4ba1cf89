using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// The value a column held before the user first changed it, per record (RefRowPointer in
    /// TableName). The upload sends only these columns of an updated record.
    /// </summary>
    [Table("LOCAL_ModifiedFields")]
    public class LOCAL_ModifiedFields : BaseData, IComparable<LOCAL_ModifiedFields>
    {
        string _tableName, _refRowPointer, _columnName, _origValue;

        [Collation("NOCASE")]
        public string TableName { get { return _tableName; } set { _tableName = value; OnPropertyChanged("TableName"); } }

        [Collation("NOCASE")]
        public string RefRowPointer { get { return _refRowPointer; } set { _refRowPointer = value; OnPropertyChanged("RefRowPointer"); } }

        public string ColumnName { get { return _columnName; } set { _columnName = value; OnPropertyChanged("ColumnName"); } }

        public string OrigValue { get { return _origValue; } set { _origValue = value; OnPropertyChanged("OrigValue"); } }

        public int CompareTo(LOCAL_ModifiedFields other)
        {
            int result = String.Compare(this.TableName, other.TableName);
            if (result == 0)
                result = String.Compare(this.RefRowPointer, other.RefRowPointer);
            if (result == 0)
                result = String.Compare(this.ColumnName, other.ColumnName);
            return result;
        }
    }
}
