using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Appointment status codes; Closed marks the codes that complete an appointment.
    /// </summary>
    [Table("FSApptStats")]
    public class FSApptStats : BaseData, IComparable<FSApptStats>
    {
        [Collation("NOCASE")]
        public string ApptStat { get; set; }
        public string Description { get; set; }
        public bool Closed { get; set; }

        public int CompareTo(FSApptStats other)
        {
            return String.Compare(this.ApptStat, other.ApptStat);
        }
    }
}
