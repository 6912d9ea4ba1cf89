using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Incident status codes; Closed marks the codes that close an incident.
    /// </summary>
    [Table("FSStatCodes")]
    public class FSStatCodes : BaseData, IComparable<FSStatCodes>
    {
        [Collation("NOCASE")]
        public string StatCode { get; set; }
        public string Description { get; set; }
        public bool Closed { get; set; }

        public int CompareTo(FSStatCodes other)
        {
            return String.Compare(this.StatCode, other.StatCode);
        }
    }
}
