/*
 * Maps one MobileTmpDeviceDatas row: device data text tagged with a device, a user and a sequence
 * number.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("MobileTmpDeviceDatas")]
    public class MobileTmpDeviceDatas : BaseData, IComparable<MobileTmpDeviceDatas>
    {
        public string DeviceId { get; set; }
        public string DeviceData { get; set; }
        public int Sequence { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Sorts ascending by Sequence, so rows that share a Sequence compare equal whatever their
        /// device or user.
        /// </summary>
        public int CompareTo(MobileTmpDeviceDatas other)
        {
            if (this.Sequence < other.Sequence)
            {
                return -1;
            }
            else if (this.Sequence == other.Sequence)
            {
                return 0;
            }
            else return 1;
        }
    }
}
