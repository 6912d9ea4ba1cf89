/*
 * Holds an operation code lookup row with its description, sorted by OperCode using case-sensitive
 * String.Compare despite the NOCASE column.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("FSOperCodes")]
    public class FSOperCodes : BaseData, IComparable<FSOperCodes>
    {
        [Collation("NOCASE")]
        public string OperCode { get; set; }
        public string Description { get; set; }

        public int CompareTo(FSOperCodes other)
        {
            return String.Compare(this.OperCode, other.OperCode);
        }
    }
}
