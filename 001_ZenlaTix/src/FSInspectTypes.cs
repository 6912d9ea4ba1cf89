/*
 * Holds an inspection type lookup row, sorted by InspectType with case-sensitive String.Compare
 * although the column collates NOCASE in SQLite.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("FSInspectTypes")]
    public class FSInspectTypes : BaseData, IComparable<FSInspectTypes>
    {
        [Collation("NOCASE")]
        public string InspectType { get; set; }
        public string Description { get; set; }

        public int CompareTo(FSInspectTypes other)
        {
            return String.Compare(this.InspectType, other.InspectType);
        }
    }
}
