/*
 * Maps a relation between a child IDO name and its parent IDO name, with a list caption, as plain
 * auto-properties.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLMobileDeviceChildIDOs")]
    public class SLMobileDeviceChildIDOs : BaseData, IComparable<SLMobileDeviceChildIDOs>
    {
        public string IdoName { get; set; }
        public string ListCaption { get; set; }
        public string ParentIdoName { get; set; }

        /// <summary>
        /// Sorts by IdoName alone, so entries with the same name under different parents compare
        /// equal.
        /// </summary>
        public int CompareTo(SLMobileDeviceChildIDOs other)
        {
            if (String.Compare(this.IdoName, other.IdoName) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.IdoName, other.IdoName) == 0)
            {
                return 0;
            }
            else return 1;
        }
    }
}
