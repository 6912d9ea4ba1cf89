/*
 * Maps one row for a lot of an item held at a location, with its on-hand quantity and warehouse,
 * as plain auto-properties.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLLotLocs")]
    public class SLLotLocs : BaseData, IComparable<SLLotLocs>
    {
        [Collation("NOCASE")]
        public string Lot { get; set; }

        [Collation("NOCASE")]
        public string Item { get; set; }

        [Collation("NOCASE")]
        public string Loc { get; set; }
        public string LocationDescription { get; set; }
        public Decimal QtyOnHand { get; set; }

        [Collation("NOCASE")]
        public string Whse { get; set; }
        /// <summary>
        /// Location and warehouse descriptions are stored alongside their codes, not looked up.
        /// </summary>
        public string WhseName { get; set; }

        public SLLotLocs()
        {
        }

        /// <summary>
        /// Sorts by Item, then Loc, then Lot, each with case-sensitive String.Compare. Whse never
        /// takes part, so the same lot at the same location under two warehouses compares equal.
        /// </summary>
        public int CompareTo(SLLotLocs other)
        {
            if (String.Compare(this.Item, other.Item) < 0) return -1;
            else if (String.Compare(this.Item, other.Item) == 0) {
                if (String.Compare(this.Loc, other.Loc) < 0) return -1;
                else if (String.Compare(this.Loc, other.Loc) == 0) {
                    if (String.Compare(this.Lot, other.Lot) < 0) return -1;
                    else if (String.Compare(this.Lot, other.Lot) == 0) return 0;
                    else return 1;
                }
                else return 1;
            }
            else return 1;
        }
    }
}
