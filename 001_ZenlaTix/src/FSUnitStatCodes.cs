using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Unit status codes; Down marks the codes of a unit out of service.
    /// </summary>
    [Table("FSUnitStatCodes")]
    public class FSUnitStatCodes : BaseData, IComparable<FSUnitStatCodes>
    {
        [Collation("NOCASE")]
        public string UnitStatCode { get; set; }
        public string Description { get; set; }
        public bool Down { get; set; }

        public int CompareTo(FSUnitStatCodes other)
        {
            return String.Compare(this.UnitStatCode, other.UnitStatCode);
        }
    }
}
