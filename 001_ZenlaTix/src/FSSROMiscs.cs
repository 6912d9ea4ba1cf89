/*
 * Models one misc charge row stored in the FSSROMiscs SQLite table as a child of an FSSROOpers
 * record, linked to it by SroNum, SroLine and SroOper. Each setter that stores a value also calls
 * OnPropertyChanged. The key, MiscCode and PartnerId setters also raise their own events on every
 * assignment, while the cost-component and Price setters skip unchanged values. Setting Qty keeps
 * ExtPrice equal to Price times Qty. CompareTo sorts rows by that key plus TransNum, and GetParent
 * finds the owning operation, retrying through the remap table when a placeholder SroNum has no
 * direct match.
 */
using System;
using System.Collections.Generic;
using ZenlaTix.DataAccess;

namespace ZenlaTix
{
    /// <summary>
    /// Misc Table relates to Parent Table SROOper
    /// </summary>
    [SQLite.Table("FSSROMiscs")]
    [ParentTable("FSSROOpers", new string[] { "SroNum", "SroLine", "SroOper" })]
    public class FSSROMiscs : BaseData, IComparable<FSSROMiscs>, ZenlaTix.Interfaces.IChildTable
    {
        string _sroNum, _description, _miscCode, _partnerId, _billCode
        , _billStat, _dept, _fsPayType, _type, _taxCode1, _taxCode2, _whse;

        int _sroLine, _sroOper, _transNum;

        DateTime _transDate;
        DateTime? _postDate;

        Decimal _qty;
        Decimal? _matlCost, _lbrCost, _fovhdCost, _vovhdCost, _outCost, _cost;
        Decimal? _price, _extPrice;

        Boolean _posted;

        // These four events fire on every assignment, even when the value has not changed, and
        // they are always raised with a null sender.
        public event EventHandler SroLineChanged;
        public event EventHandler SroOperChanged;
        public event EventHandler PartnerChanged;
        public event EventHandler MiscCodeChanged;

        // CostChanged is raised by the five cost-component setters and not by Cost itself. Both
        // events fire only when the new value differs from the stored one.
        public event EventHandler CostChanged;
        public event EventHandler PriceChanged;

        #region Primary Keys
        // SroNum, SroLine and SroOper identify the parent operation. Together with TransNum they
        // form the sort order used by CompareTo.
        [Remap]
        [SQLite.Collation("NOCASE")]
        public string SroNum
        {
            get { return _sroNum; }
            set { _sroNum = value; OnPropertyChanged("SroNum"); }
        }

        [Remap]
        public int SroLine
        {
            get { return _sroLine; }
            set
            {
                _sroLine = value;
                OnPropertyChanged("SroLine");

                if (SroLineChanged != null)
                    SroLineChanged(null, new EventArgs());
                ;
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

                if (SroOperChanged != null)
                    SroOperChanged(null, new EventArgs());
                ;
            }
        }
        #endregion

        public DateTime TransDate
        {
            get { return _transDate; }
            set { _transDate = value; OnPropertyChanged("TransDate"); }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; OnPropertyChanged("Description"); }
        }

        public string FsPayType
        {
            get { return _fsPayType; }
            set { _fsPayType = value; OnPropertyChanged("FsPayType"); }
        }

        public string Whse
        {
            get { return _whse; }
            set { _whse = value; OnPropertyChanged("Whse"); }
        }

        public Decimal Qty
        {
            get { return _qty; }
            set
            {
                // The early return means an unchanged quantity raises no PropertyChanged
                // notification and leaves ExtPrice untouched.
                if (_qty == value)
                    return;

                _qty = value; OnPropertyChanged("Qty");

                // ExtPrice is recalculated only here, and only when a price is set. For example,
                // with Price 12.50 and Qty changed to 4, ExtPrice becomes 50.00. With Price null,
                // ExtPrice keeps whatever value it had. The Price setter itself does not touch
                // ExtPrice.
                if (Price.HasValue)
                    ExtPrice = Price * Qty;
            }
        }

        [SQLite.Collation("NOCASE")]
        public string MiscCode
        {
            get { return _miscCode; }
            set
            {
                _miscCode = value; OnPropertyChanged("MiscCode");

                if (MiscCodeChanged != null)
                    MiscCodeChanged(null, new EventArgs());
                ;
            }
        }

        [SQLite.Collation("NOCASE")]
        public string PartnerId
        {
            get { return _partnerId; }
            set
            {
                _partnerId = value; OnPropertyChanged("PartnerId");

                if (PartnerChanged != null)
                    PartnerChanged(null, new EventArgs());
                ;
            }
        }

        public string BillCode
        {
            get { return _billCode; }
            set { _billCode = value; OnPropertyChanged("BillCode"); }
        }

        public string BillStat
        {
            get { return _billStat; }
            set { _billStat = value; OnPropertyChanged("BillStat"); }
        }

        public string Dept
        {
            get { return _dept; }
            set { _dept = value; OnPropertyChanged("Dept"); }
        }

        public Decimal? MatlCost
        {
            get { return _matlCost; }
            set
            {
                // Lifted decimal equality treats null == null as equal, so assigning null over
                // null raises nothing. Going from null to 0 counts as a change and does raise
                // CostChanged.
                if (_matlCost == value)
                    return;

                _matlCost = value; OnPropertyChanged("MatlCost");

                if (CostChanged != null)
                    CostChanged(null, new EventArgs());
            }
        }

        public Decimal? LbrCost
        {
            get { return _lbrCost; }
            set
            {
                if (_lbrCost == value)
                    return;

                _lbrCost = value; OnPropertyChanged("LbrCost");

                if (CostChanged != null)
                    CostChanged(null, new EventArgs());
            }
        }

        public Decimal? FovhdCost
        {
            get { return _fovhdCost; }
            set
            {
                if (_fovhdCost == value)
                    return;

                _fovhdCost = value; OnPropertyChanged("FovhdCost");

                if (CostChanged != null)
                    CostChanged(null, new EventArgs());
            }
        }

        public Decimal? VovhdCost
        {
            get { return _vovhdCost; }
            set
            {
                if (_vovhdCost == value)
                    return;

                _vovhdCost = value; OnPropertyChanged("VovhdCost");

                if (CostChanged != null)
                    CostChanged(null, new EventArgs());
            }
        }

        public Decimal? OutCost
        {
            get { return _outCost; }
            set
            {
                if (_outCost == value)
                    return;

                _outCost = value; OnPropertyChanged("OutCost");

                if (CostChanged != null)
                    CostChanged(null, new EventArgs());
            }
        }

        public Decimal? Cost
        {
            get { return _cost; }
            // Cost has no equality check and raises no CostChanged, so assigning it notifies only
            // through OnPropertyChanged.
            set { _cost = value; OnPropertyChanged("Cost"); }
        }

        public Decimal? ExtPrice
        {
            get { return _extPrice; }
            set { _extPrice = value; OnPropertyChanged("ExtPrice"); }
        }
        public DateTime? PostDate
        {
            get { return _postDate; }
            set { _postDate = value; OnPropertyChanged("PostDate"); }
        }

        public Boolean Posted
        {
            get { return _posted; }
            set { _posted = value; OnPropertyChanged("Posted"); }
        }

        public Decimal? Price
        {
            get { return _price; }
            set
            {
                // Same guard as the cost setters: PriceChanged fires only for a real change,
                // including a change between null and a number.
                if (_price == value)
                    return;

                _price = value; OnPropertyChanged("Price");

                if (PriceChanged != null)
                    PriceChanged(null, new EventArgs());
            }
        }

        [Remap]
        public int TransNum
        {
            get { return _transNum; }
            set { _transNum = value; OnPropertyChanged("TransNum"); }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; OnPropertyChanged("Type"); }
        }

        public string TaxCode1
        {
            get { return _taxCode1; }
            set { _taxCode1 = value; OnPropertyChanged("TaxCode1"); }
        }

        public string TaxCode2
        {
            get { return _taxCode2; }
            set { _taxCode2 = value; OnPropertyChanged("TaxCode2"); }
        }

        public FSSROMiscs()
            : base()
        {
        }


        // Compares SroNum first, then SroLine, then SroOper, then TransNum, and returns 0 only
        // when all four match. For example, ("A1", 1, 10, 5) against ("A1", 1, 20, 1) returns -1
        // because SroOper 10 is less than 20, and TransNum is never reached.
        public int CompareTo(FSSROMiscs other)
        {
            // String.Compare with two arguments is culture-sensitive and case-sensitive, and it
            // sorts a null SroNum before any non-null one.
            if (String.Compare(SroNum, other.SroNum) < 0)
                return -1;
            else if (String.Compare(SroNum, other.SroNum) == 0)
            {
                if (SroLine < other.SroLine)
                    return -1;
                else if (SroLine == other.SroLine)
                {
                    if (SroOper < other.SroOper)
                        return -1;
                    else if (SroOper == other.SroOper)
                    {
                        if (TransNum < other.TransNum)
                            return -1;
                        else if (TransNum == other.TransNum)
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

        private void PostProcess(object sender, EventArgs e)
        {
            // Every event in this class is raised with a null sender, so a null sender ends this
            // handler at once.
            if (sender == null)
                return;

            FSSROMiscs fssrom = (FSSROMiscs)sender;
        }

        public ZenlaTix.Interfaces.IParentRecord GetParent(object child)
        {
            // This is an exact type check, so an instance of a derived type also gets null back.
            if (child.GetType() != typeof(FSSROMiscs))
                return null;

            FSSROMiscs fssrom = (FSSROMiscs)child;
            var dbi = new REST.DatabaseIntegration<FSSROOpers>();

            // The first lookup uses the row's own SroNum, SroLine and SroOper, matching the keys
            // named in the ParentTable attribute.
            var parent = dbi.GetRecord(new Dictionary<string, string>()
            {
                    {"SroNum", fssrom.SroNum.ValueQuoted()}
                    , {"SroLine", fssrom.SroLine.ToString().ValueQuoted()}
                    , {"SroOper", fssrom.SroOper.ToString().ValueQuoted()}
            });

            if (parent == null)
            {
                var rmap = new REST.DatabaseIntegration<LOCAL_RemapFields>();

                string remappedValue = null;

                // The remap table is consulted only for SroNum values starting with "TBD". For any
                // other SroNum that has no direct match, remappedValue stays null and the method
                // returns null. A missing remap row also yields null, through the null-conditional
                // access.
                if (fssrom.SroNum.StartsWith("TBD"))
                    remappedValue = rmap.GetRecord(new Dictionary<string, string>()
                    {
                        { "ColumnName", "'SroNum'" }
                        , { "OriginalValue", fssrom.SroNum.ValueQuoted() }
                    })?.NewValue;

                // The retry keeps SroLine and SroOper and swaps only SroNum. For example, a row
                // with SroNum "TBD7", whose remap row has NewValue "S1000", is looked up again as
                // S1000 with the same line and operation.
                if (remappedValue != null)
                    parent = dbi.GetRecord(new Dictionary<string, string>()
                {
                        {"SroNum", remappedValue.ValueQuoted()}
                        , {"SroLine", fssrom.SroLine.ToString().ValueQuoted()}
                        , {"SroOper", fssrom.SroOper.ToString().ValueQuoted()}
                });
            }

            // A found parent is wrapped together with its RowPointer. When neither lookup
            // succeeds, the caller gets null.
            return parent != null ? new ParentRecord(parent, parent.RowPointer) : null;
        }
    }
}
