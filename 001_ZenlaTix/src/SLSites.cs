/*
 * SQLite row for a site with its name, time zone and system type, sorted by Site code.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace ZenlaTix
{
    [Table("SLSites")]
    public class SLSites: BaseData, IComparable<SLSites>
    {
        [Collation("NOCASE")]
        public string Site { get; set; }
        public string SiteName { get; set; }
        public string TimeZone { get; set; }
        public string SystemType { get; set; }

        public SLSites()
        {
         }

        public int CompareTo(SLSites other)
        {
            // Culture-sensitive comparison on Site; a null code sorts first, equal codes return 0,
            // and other must not be null.
            if (System.String.Compare(this.Site, other.Site) < 0)
            {
                return -1;

            }
            if (System.String.Compare(this.Site, other.Site) == 0)
            {
                return 0;

            }
            return 1;
        }
    }
}
