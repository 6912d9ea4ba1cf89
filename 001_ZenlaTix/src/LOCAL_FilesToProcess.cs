/*
 * Maps one row of the LOCAL_FilesToProcess SQLite table, keyed on RowPointer. Every text column
 * uses NOCASE collation, so SQL comparisons on them ignore ASCII case.
 */
using SQLite;

namespace ZenlaTix
{
    [Table("LOCAL_FilesToProcess")]
    public class LOCAL_FilesToProcess
    {
        public LOCAL_FilesToProcess()
        {
        }

        [PrimaryKey, Collation("NOCASE")]
        public string RowPointer { get; set; }

        [Collation("NOCASE")]
        public string IDO { get; set; }

        [Collation("NOCASE")]
        public string Property { get; set; }
        [Collation("NOCASE")]
        public string RefRowPointer { get; set; }
    }
}
