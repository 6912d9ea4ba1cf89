using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Partner service areas. The device only stores and refreshes these rows; no code reads a
    /// column of its own, so the row is the base record alone.
    /// </summary>
    [Table("FSPartnerAreas")]
    public class FSPartnerAreas : BaseData, IComparable<FSPartnerAreas>
    {
        /// <summary>
        /// With no key columns every pair compares as equal, as in Parms.
        /// </summary>
        public int CompareTo(FSPartnerAreas other)
        {
            return 0;
        }
    }
}
