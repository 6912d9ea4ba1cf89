/*
 * Maps one item-at-location row with its type, rank, a flag and the on-hand quantity; Loc, Item
 * and Whse use NOCASE collation.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLItemLocs")]
    public class SLItemLocs : BaseData, IComparable<SLItemLocs>
    {
        [Collation("NOCASE")]
        public string Loc { get; set; }

        [Collation("NOCASE")]
        public string Item { get; set; }
        public string LocType { get; set; }
        public int Rank { get; set; }
        public bool MrbFlag { get; set; }
        public Decimal QtyOnHand { get; set; }

        [Collation("NOCASE")]
        public string Whse { get; set; }

        public SLItemLocs()
        {
        }

        /// <summary>
        /// Compares Loc only, so two rows with the same location but different items or warehouses
        /// compare equal.
        /// </summary>
        public int CompareTo(SLItemLocs other)
        {
            if (String.Compare(this.Loc, other.Loc) < 0) return -1;
            else if (String.Compare(this.Loc, other.Loc) == 0) return 0;
            else return 1;
        }
    }
}
