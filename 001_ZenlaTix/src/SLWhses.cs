/*
 * SQLite row for a warehouse code and its name, ordered by code.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace ZenlaTix
{
    [Table("SLWhses")]
    public class SLWhses : BaseData, IComparable<SLWhses>
    {
        [Collation("NOCASE")]
        public string Whse { get; set; }
        public string Name { get; set; }

        public SLWhses()
        {
        }
        
        public int CompareTo(SLWhses other)
        {
            // Culture-sensitive comparison on Whse; a null code sorts before any text, and other
            // must not be null.
            if (System.String.Compare(this.Whse, other.Whse) < 0)
            {
                return -1;
            }
            if (System.String.Compare(this.Whse, other.Whse) == 0)
            {
                return 0;
            }
            return 1;
        }
    }
}
