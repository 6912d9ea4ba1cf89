/*
 * Holds one material transaction row of the FSSROMatls SQLite table, which sits under an
 * FSSROOpers row identified by SroNum, SroLine and SroOper. Setters store their value and call
 * OnPropertyChanged, and seven of them also raise a matching event. MatlQtyConv, CostConv and
 * PriceConv feed the extended amounts: ExtCost is CostConv times MatlQtyConv and ExtPrice is
 * PriceConv times MatlQtyConv, recomputed whenever a non-null factor changes. Assigning TransType
 * also fills the in-memory TransTypeString with display text. CompareTo sorts on the four key
 * fields, and GetParent finds the owning operation, retrying with a remapped number for SroNum
 * values starting with "TBD".
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using SQLite;
using System;
using System.Collections.Generic;

namespace ZenlaTix
{
    /// <summary>
    /// The ParentTable key columns match the three values GetParent passes to the lookup.
    /// </summary>
    [Table("FSSROMatls")]
    [ParentTable("FSSROOpers", "SroNum", "SroLine", "SroOper")]
    public class FSSROMatls :BaseData, IComparable<FSSROMatls>, IChildTable
    {
        private string _sroNum;
        private string _description;
        private string _item;
        private string _partnerId;
        private string _billCode;
        private string _reasonCode;
        private string _billStat;
        private string _dept;
        private string _type;
        private string _um;
        private string _transType;
        private string _transTypeString;
        private string _loc;
        private string _lot;
        private string _whse;
        private string _priceCode;
        private string _taxCode1;
        private string _taxCode2;
        private string _custItem;
        private string _refType;
        private int _sroLine;
        private int _sroOper;
        private int _transNum;
        private DateTime _transDate;
        private DateTime? _postDate;
        private decimal _matlQtyConv;
        private decimal _disc;
        /// <summary>
        /// Of the nullable cost fields, only _costConv feeds ExtCost; _matlCostConv is stored and
        /// notified but used in no calculation here.
        /// </summary>
        private decimal? _matlCostConv;
        private decimal? _costConv;
        private decimal? _extCost;
        private decimal? _priceConv;
        private decimal? _extPrice;
        private bool _posted;
        private bool _reimbPartner;

        /// <summary>
        /// Each event is raised by its own setter on every assignment, even of an unchanged value,
        /// with a null sender and empty EventArgs, after OnPropertyChanged.
        /// </summary>
        public event EventHandler SroLineChanged;
        public event EventHandler SroOperChanged;
        public event EventHandler PartnerChanged;
        public event EventHandler ItemChanged;
        public event EventHandler WhseChanged;
        public event EventHandler LocChanged;
        public event EventHandler TransTypeChanged;

        /// <summary>
        /// Unlike SroLine and SroOper, a change of SroNum raises no event of its own, only
        /// PropertyChanged.
        /// </summary>
        [Remap]
        [Collation("NOCASE")]
        public string SroNum
        {
            get { return _sroNum; }
            set
            {
                _sroNum = value;
                OnPropertyChanged("SroNum");
            }
        }

        [Remap]
        public int SroLine
        {
            get { return _sroLine; }
            set
            {
                _sroLine = value;
                OnPropertyChanged("SroLine");
                SroLineChanged?.Invoke(null, new EventArgs());
            }
        }

        [Remap]
        public int SroOper
        {
            get { return _sroOper; }
            set
            {
                _sroOper = value;
                OnPropertyChanged("SroOper");
                SroOperChanged?.Invoke(null, new EventArgs());
            }
        }

        public DateTime TransDate
        {
            get { return _transDate; }
            set
            {
                _transDate = value;
                OnPropertyChanged("TransDate");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string ReasonCode
        {
            get { return _reasonCode; }
            set
            {
                _reasonCode = value;
                OnPropertyChanged("ReasonCode");
            }
        }

        /// <summary>
        /// The guard skips all work when the quantity is unchanged. Otherwise both extended amounts
        /// are recomputed from the new quantity: with CostConv 12.50 and PriceConv 20, a quantity
        /// of 3 gives ExtCost 37.50 and ExtPrice 60. A null CostConv or PriceConv leaves the
        /// matching amount as it was rather than clearing it.
        /// </summary>
        public decimal MatlQtyConv
        {
            get { return _matlQtyConv; }
            set
            {
                if (_matlQtyConv == value)
                    return;

                _matlQtyConv = value;
                OnPropertyChanged(nameof(MatlQtyConv));

                if (CostConv != null)
                {
                    ExtCost = CostConv * MatlQtyConv;
                }

                if (PriceConv != null)
                {
                    ExtPrice = PriceConv * MatlQtyConv;
                }
            }
        }

        [Collation("NOCASE")]
        public string Item
        {
            get { return _item; }
            set
            {
                _item = value;
                OnPropertyChanged(nameof(Item));
                ItemChanged?.Invoke(null, new EventArgs());
            }
        }

        [Collation("NOCASE")]
        public string PartnerId
        {
            get { return _partnerId; }
            set
            {
                _partnerId = value;
                OnPropertyChanged("PartnerId");
                PartnerChanged?.Invoke(null, new EventArgs());
            }
        }

        public string BillCode
        {
            get { return _billCode; }
            set
            {
                _billCode = value;
                OnPropertyChanged("BillCode");
            }
        }

        public string BillStat
        {
            get { return _billStat; }
            set
            {
                _billStat = value;
                OnPropertyChanged("BillStat");
            }
        }

        public string Dept
        {
            get { return _dept; }
            set
            {
                _dept = value;
                OnPropertyChanged("Dept");
            }
        }

        /// <summary>
        /// MatlCostConv is not part of the ExtCost calculation; changing it leaves ExtCost as it
        /// is.
        /// </summary>
        public decimal? MatlCostConv
        {
            get { return _matlCostConv; }
            set
            {
                _matlCostConv = value;
                OnPropertyChanged("MatlCostConv");
            }
        }

        /// <summary>
        /// A non-null value at once overwrites ExtCost with CostConv times the current MatlQtyConv,
        /// so an ExtCost assigned before CostConv is lost, and with the quantity still 0, ExtCost
        /// becomes 0. A null value leaves ExtCost untouched.
        /// </summary>
        public decimal? CostConv
        {
            get { return _costConv; }
            set
            {
                _costConv = value;
                OnPropertyChanged("CostConv");
                if(value != null)
                    ExtCost = CostConv * MatlQtyConv;
            }
        }

        /// <summary>
        /// ExtCost and ExtPrice can be assigned directly, but the next change of quantity, CostConv
        /// or PriceConv replaces them; nothing flows back from them into the factors.
        /// </summary>
        public decimal? ExtCost
        {
            get { return _extCost; }
            set
            {
                _extCost = value;
                OnPropertyChanged("ExtCost");
            }
        }
 
        public decimal? ExtPrice
        {
            get { return _extPrice; }
            set
            {
                _extPrice = value;
                OnPropertyChanged("ExtPrice");
            }
        }

        public DateTime? PostDate
        {
            get { return _postDate; }
            set
            {
                _postDate = value;
                OnPropertyChanged("PostDate");
            }
        }

        public Boolean Posted
        {
            get { return _posted; }
            set
            {
                _posted = value;
                OnPropertyChanged("Posted");
            }
        }

        public bool ReimbPartner
        {
            get { return _reimbPartner; }
            set
            {
                _reimbPartner = value;
                OnPropertyChanged("ReimbPartner");
            }
        }

        /// <summary>
        /// Mirrors CostConv for the price side: with MatlQtyConv 3, setting PriceConv to 20 makes
        /// ExtPrice 60.
        /// </summary>
        public decimal? PriceConv
        {
            get { return _priceConv; }
            set
            {
                _priceConv = value;
                OnPropertyChanged("PriceConv");
                if (value != null)
                    ExtPrice = PriceConv * MatlQtyConv;
            }
        }

        /// <summary>
        /// Disc is stored and notified only; ExtPrice is not reduced by it in this class.
        /// </summary>
        public decimal Disc
        {
            get { return _disc; }
            set
            {
                _disc = value;
                OnPropertyChanged("Disc");
            }
        }

        /// <summary>
        /// TransNum is the last tiebreaker in CompareTo for transactions on the same SRO, line and
        /// operation.
        /// </summary>
        [Remap]
        public int TransNum
        {
            get { return _transNum; }
            set
            {
                _transNum = value;
                OnPropertyChanged("TransNum");
            }
        }

        public string Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// The order matters to listeners: TransTypeChanged fires before the switch runs, so a
        /// handler that reads TransTypeString inside that event still sees the text for the
        /// previous code.
        /// </summary>
        public string TransType
        {
            get { return _transType; }
            set
            {
                _transType = value;
                OnPropertyChanged("TransType");
                TransTypeChanged?.Invoke(null, new EventArgs());
                // The match is exact and case-sensitive: each of the eight single capital letters
                // maps to its AppResources string, so "a" falls through to the default.
                switch (TransType)
                {
                    case "A":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeA;
                        break;
                    case "E":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeE;
                        break;
                    case "H":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeH;
                        break;
                    case "I":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeI;
                        break;
                    case "O":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeO;
                        break;
                    case "R":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeR;
                        break;
                    case "S":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeS;
                        break;
                    case "X":
                        TransTypeString = ZenlaTix.AppResources.sSSSFSSROMatlTransTypeX;
                        break;
                    default:
                        // Any other code is shown as the raw code itself; a null TransType reaches
                        // this branch too and sets TransTypeString to null.
                        TransTypeString = TransType;
                        break;
                }
            }
        }

        /// <summary>
        /// Ignore keeps this text out of the SQLite table; it lives only in memory and is refreshed
        /// whenever TransType is assigned, and a direct assignment lasts until the next TransType
        /// change.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public string TransTypeString
        {
            get { return _transTypeString; }
            set
            {
                _transTypeString = value;
                OnPropertyChanged(nameof(TransTypeString));
            }
        }

        public string UM
        {
            get { return _um; }
            set
            {
                _um = value;
                OnPropertyChanged("UM");
            }
        }

        /// <summary>
        /// Whse and Loc each raise their own event on every assignment; Lot has none.
        /// </summary>
        public string Whse
        {
            get { return _whse; }
            set
            {
                _whse = value;
                OnPropertyChanged("Whse");
                WhseChanged?.Invoke(null, new EventArgs());
            }
        }

        public string Lot
        {
            get { return _lot; }
            set
            {
                _lot = value;
                OnPropertyChanged("Lot");
            }
        }

        public string Loc
        {
            get { return _loc; }
            set
            {
                _loc = value;
                OnPropertyChanged(nameof(Loc));
                LocChanged?.Invoke(null, new EventArgs());
            }
        }

        /// <summary>
        /// Both the property and the name passed to OnPropertyChanged are spelled Pricecode with a
        /// lowercase c, so bindings must use that spelling.
        /// </summary>
        public string Pricecode
        {
            get { return _priceCode; }
            set
            {
                _priceCode = value;
                OnPropertyChanged("Pricecode");
            }
        }

        public string TaxCode1
        {
            get { return _taxCode1; }
            set
            {
                _taxCode1 = value;
                OnPropertyChanged("TaxCode1");
            }
        }

        public string TaxCode2
        {
            get { return _taxCode2; }
            set
            {
                _taxCode2 = value;
                OnPropertyChanged("TaxCode2");
            }
        }

        public string CustItem
        {
            get { return _custItem; }
            set
            {
                _custItem = value;
                OnPropertyChanged("CustItem");
            }
        }

        public string RefType
        {
            get { return _refType; }
            set
            {
                _refType = value;
                OnPropertyChanged("RefType");
            }
        }
        /// <summary>
        /// The constructor sets nothing, so a new record starts with zero quantity and discount,
        /// false flags, and null costs, prices and extended amounts until a factor is assigned.
        /// </summary>
        public FSSROMatls()
        {
        }

        /// <summary>
        /// Compares SroNum, SroLine, SroOper and TransNum in turn, returning at the first that
        /// differs; for example (S1, 2, 10, 5) against (S1, 2, 10, 7) reaches TransNum and returns
        /// -1. A null other throws on reading its SroNum.
        /// </summary>
        public int CompareTo(FSSROMatls other)
        {
            // Compare two records
            if (string.Compare(this.SroNum, other.SroNum) < 0)
                return -1;
            else if (string.Compare(this.SroNum, other.SroNum) == 0)
            {
                if (this.SroLine < other.SroLine)
                    return -1;
                else if (this.SroLine == other.SroLine)
                {
                    if (this.SroOper < other.SroOper)
                        return -1;
                    else if (this.SroOper == other.SroOper)
                    {
                        if (this.TransNum < other.TransNum)
                            return -1;
                        else if (this.TransNum == other.TransNum)
                            return 0;
                        else
                            return 1;
                    }
                    else
                        return 1;
                }
                else
                    return 1;
            }
            else
                return 1;
        }

        /// <summary>
        /// Returns the owning FSSROOpers row as a ParentRecord carrying its RowPointer, or null;
        /// objects whose exact type is not FSSROMatls get null, and a null child throws at GetType.
        /// </summary>
        public IParentRecord GetParent(object child)
        {
            if (child.GetType() != typeof(FSSROMatls))
                return null;

            FSSROMatls childRecord = (FSSROMatls)child;

            // get the parent file
            DatabaseIntegration<FSSROOpers> parentDbi = new DatabaseIntegration<FSSROOpers>();

            // Line and operation numbers are converted with ToString and passed, like SroNum,
            // through Shared.ValueQuoted as the values of the three key columns.
            FSSROOpers item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) } });

            // handle TBD conversions
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // The fallback applies only when no parent matched and SroNum starts with "TBD":
                // the LOCAL_RemapFields row for column SroNum with this original value supplies
                // NewValue, and the retry reuses SroLine and SroOper. No remap row means null, no
                // retry and a null result; a null SroNum throws here.
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(newNumber) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) } });
            }

            // return the requested parent if found
            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);
        }
    }
}
