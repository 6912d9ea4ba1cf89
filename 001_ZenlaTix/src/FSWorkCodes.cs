/*
 * Work-code lookup row in FSWorkCodes, sorted by WorkCode with case-sensitive String.Compare.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("FSWorkCodes")]
    public class FSWorkCodes : BaseData, IComparable<FSWorkCodes>
    {
        [Collation("NOCASE")]
        public string WorkCode { get; set; }
        /// <summary>
        /// Description plays no part in the ordering.
        /// </summary>
        public string Description { get; set; }

        public int CompareTo(FSWorkCodes other)
        {
            return String.Compare(this.WorkCode, other.WorkCode);
        }
    }
}
