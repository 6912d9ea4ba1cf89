/*
 * Holds a miscellaneous charge code row with an optional Price, which stays null when none is set.
 * Rows sort by MiscCode with case-sensitive String.Compare.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("FSMiscCodes")]
    public class FSMiscCodes : BaseData, IComparable<FSMiscCodes>
    {
        [Collation("NOCASE")]
        public string MiscCode { get; set; }
        public string Description { get; set; }
        public decimal? Price { get; set; }

        public int CompareTo(FSMiscCodes other)
        {
            return String.Compare(this.MiscCode, other.MiscCode);
        }
    }
}
