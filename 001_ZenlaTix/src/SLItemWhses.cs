/*
 * Maps one item-per-warehouse row with its quantity figures. Each stored property calls the
 * inherited OnPropertyChanged after its field is written. Three Ignore properties add a display
 * label and two aliases that read and write Name and Description, so those values are stored only
 * once. CompareTo orders rows by Item, then by Whse.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLItemWhses")]
    public class SLItemWhses : BaseData, IComparable<SLItemWhses>
    {
        [Collation("NOCASE")]
        public string Whse
        {
            get { return this._whse; }
            set
            {
                this._whse = value;
                this.OnPropertyChanged("Whse");
            }
        }

        public string Name
        {
            get { return this._name; }
            set
            {
                this._name = value;
                this.OnPropertyChanged("Name");
            }
        }

        [Collation("NOCASE")]
        public string Item
        {
            get { return this._item; }
            set
            {
                this._item = value;
                this.OnPropertyChanged("Item");
            }
        }

        public string Description
        {
            get { return this._description; }
            set
            {
                this._description = value;
                this.OnPropertyChanged("Description");
            }
        }

        /// <summary>
        /// DerQtyAvail is stored as given; nothing here computes it from QtyOnHand or the
        /// allocation figures.
        /// </summary>
        public decimal DerQtyAvail
        {
            get { return this._derQtyAvail; }
            set
            {
                this._derQtyAvail = value;
                this.OnPropertyChanged("DerQtyAvail");
            }
        }

        public decimal QtyOnHand
        {
            get { return this._qtyOnHand; }
            set
            {
                this._qtyOnHand = value;
                this.OnPropertyChanged("QtyOnHand");
            }
        }

        public decimal QtyAllocCo
        {
            get { return this._qtyAllocCo; }
            set
            {
                this._qtyAllocCo = value;
                this.OnPropertyChanged("QtyAllocCo");
            }
        }

        public decimal AllocTrn
        {
            get { return this._allocTrn; }
            set
            {
                this._allocTrn = value;
                this.OnPropertyChanged("AllocTrn");
            }
        }

        public decimal QtyTrans
        {
            get { return this._qtyTrans; }
            set
            {
                this._qtyTrans = value;
                this.OnPropertyChanged("QtyTrans");
            }
        }

        /// <summary>
        /// Backing fields; the strings start null and the decimals start 0.
        /// </summary>
        string _whse;
        string _item;
        string _name;
        string _description;
        decimal _derQtyAvail;
        decimal _qtyAllocCo;
        decimal _allocTrn;
        decimal _qtyTrans;
        decimal _qtyOnHand;

        /// <summary>
        /// Built on each read. In concatenation a null part becomes empty, so Whse "MAIN" with Name
        /// "Main" gives "MAIN - Main", and a null Name gives "MAIN - ".
        /// </summary>
        [SyncIgnore, Ignore]
        public string DerWhseName
        {
            get { return this.Whse + " - " + this.Name; }
        }

        /// <summary>
        /// Alias over Name: setting it goes through the Name setter, so the notification raised
        /// names "Name", not "WhseName".
        /// </summary>
        [Ignore]
        public string WhseName
        {
            get { return this.Name; }
            set { this.Name = value; }
        }

        /// <summary>
        /// Same alias pattern over Description, so setting it raises the "Description"
        /// notification.
        /// </summary>
        [Ignore]
        public string ItemDescription
        {
            get { return this.Description; }
            set { this.Description = value; }
        }



        public SLItemWhses()
        {
        }

        /// <summary>
        /// Sorts by Item, then Whse, both with case-sensitive String.Compare. Rows for item "A" in
        /// warehouses "W2" and "W1" sort as W1 then W2. Name and the quantities never break a tie.
        /// </summary>
        public int CompareTo(SLItemWhses other)
        {
            if (String.Compare(this.Item, other.Item) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.Item, other.Item) == 0)
            {
                if (String.Compare(this.Whse, other.Whse) < 0)
                {
                    return -1;
                }
                else if (String.Compare(this.Whse, other.Whse) == 0)
                {
                    return 0;
                }
                else return 1;
            }
            else return 1;
        }
    }
}
