/*
 * Maps one SLItems row with auto-properties, so, unlike the classes with backing fields, setting a
 * value here raises no change notification; CompareTo orders rows by Item.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLItems")]
    public class SLItems : BaseData, IComparable<SLItems>
    {
        [Collation("NOCASE")]
        public string Item { get; set; }
        public string Description { get; set; }

        public string UM { get; set; }
        public bool LotTracked { get; set; }
        public bool SerialTracked { get; set; }

        public string Stat { get; set; }

        /// <summary>
        /// The quantity figures are stored as supplied; nothing here derives one from another.
        /// </summary>
        public decimal DerQtyAvail { get; set; }

        public decimal DerQtyOnHand { get; set; }
        public decimal DerQtyTrans { get; set; }
        public decimal DerQtyAllocCo { get; set; }
        public decimal DerQtyAllocTrn { get; set; }

        public int CompareTo(SLItems other)
        {
            if (String.Compare(this.Item, other.Item) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.Item, other.Item) == 0)
            {
                return 0;
            }
            else return 1;
        }

        public SLItems()
        {
        }

        /// <summary>
        /// Post processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void PostProcess(Object sender, EventArgs e)
        {
            // A null sender ends the method at once; any other sender must be an SLItems, or the
            // cast throws InvalidCastException.
            if (sender == null)
            {
                return;
            }

            SLItems s = (SLItems)sender;

        }
    }
}
