/*
 * Maps a link between a property of an IDO and a property of its parent IDO, as plain
 * auto-properties.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLMobileDeviceIDOLinks")]
    public class SLMobileDeviceIDOLinks : BaseData, IComparable<SLMobileDeviceIDOLinks>
    {
        public string IdoName { get; set; }
        public string ParentIdoName { get; set; }
        public string PropertyName { get; set; }
        public string ParentPropertyName { get; set; }
 
        /// <summary>
        /// Compares PropertyName only, so links that share a property name under different IDOs or
        /// parents compare equal.
        /// </summary>
        public int CompareTo(SLMobileDeviceIDOLinks other)
        {
            if (String.Compare(this.PropertyName, other.PropertyName) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.PropertyName, other.PropertyName) == 0)
            {
                return 0;
            }
            else return 1;
        }
    }
}
