using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// A record (RefRowPointer of an IDO table) that the downloaded data removed; the rows are
    /// collected during a sync and deleted together, like LOCAL_FilesToProcess.
    /// </summary>
    [Table("LOCAL_PendingDeletes")]
    public class LOCAL_PendingDeletes
    {
        public LOCAL_PendingDeletes()
        {
        }

        public LOCAL_PendingDeletes(string rowPointer, string ido, string refRowPointer)
        {
            RowPointer = rowPointer;
            IDO = ido;
            RefRowPointer = refRowPointer;
        }

        [PrimaryKey, Collation("NOCASE")]
        public string RowPointer { get; set; }

        [Collation("NOCASE")]
        public string IDO { get; set; }

        [Collation("NOCASE")]
        public string RefRowPointer { get; set; }
    }
}
