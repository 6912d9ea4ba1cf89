using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// A row of a site-defined (custom) IDO. The values live in the inherited Custom slots, mapped
    /// through SLMobileDeviceFields; IDO names the IDO the row belongs to.
    /// </summary>
    [Table("LocalCustomRecords")]
    public class LocalCustomRecords : BaseData, IComparable<LocalCustomRecords>
    {
        string _ido;

        /// <summary>
        /// Device-side routing only: the row is sent to this IDO, never as one of its properties.
        /// </summary>
        [SyncIgnore]
        [Collation("NOCASE")]
        public string IDO { get { return _ido; } set { _ido = value; OnPropertyChanged("IDO"); } }

        public int CompareTo(LocalCustomRecords other)
        {
            return String.Compare(this.IDO, other.IDO);
        }
    }
}
