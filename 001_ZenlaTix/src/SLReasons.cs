/*
 * SQLite row for a reason code with its description and class; code and class compare
 * case-insensitively in SQL.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLReasons")]
    public class SLReasons : BaseData, IComparable<SLReasons>
    {
        [Collation("NOCASE")]
        public string ReasonCode { get; set; }
        public string Description { get; set; }
        [Collation("NOCASE")]
        public string ReasonClass { get; set; }
        public SLReasons()
        {
        }

        public int CompareTo(SLReasons other)
        {
            // Culture-sensitive ordering is not the NOCASE collation, so "a" and "A" compare
            // nonzero here although SQLite treats them as equal.
            if (System.String.Compare(this.ReasonCode, other.ReasonCode) < 0)
            {
                return -1;

            }
            if (System.String.Compare(this.ReasonCode, other.ReasonCode) == 0)
            {
                return 0;

            }
            return 1;
        }
    }
}
