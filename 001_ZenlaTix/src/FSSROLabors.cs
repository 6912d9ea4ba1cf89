/*
 * Holds one labor transaction row of the FSSROLabors SQLite table, which sits under an FSSROOpers
 * row identified by SroNum, SroLine and SroOper. Each setter stores its value and calls
 * OnPropertyChanged, and the setters for SroLine, SroOper, WorkCode and PartnerId also raise their
 * own events. Setting HrsWorked copies into HrsToBill, and HrsToBill, LbrCost and Rate each
 * recompute ExtCost or ExtPrice, so hours and unit values flow into the extended amounts.
 * CompareTo sorts by the four key fields, and GetParent finds the parent operation row, retrying
 * through LOCAL_RemapFields when SroNum starts with "TBD".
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
    /// The ParentTable columns are the same three values GetParent uses as its lookup key.
    /// </summary>
    [Table("FSSROLabors")]
    [ParentTable("FSSROOpers", "SroNum", "SroLine", "SroOper")]
    public class FSSROLabors :BaseData, IComparable<FSSROLabors>, IChildTable
    {
        private string _sroNum;
        private string _workCodeDescription;
        private string _workCode;
        private string _partnerId;
        private string _billCode;
        private string _billStat;
        private string _dept;
        private string _type;
        private string _whse;
        private string _taxCode1;
        private string _taxCode2;
        private int _sroLine;
        private int _sroOper;
        private int _transNum;
        private DateTime _transDate;
        private DateTime? _postDate;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private decimal _hrsWorked;
        private decimal _hrsToBill;
        /// <summary>
        /// Cost, rate and the two extended amounts are nullable; a null LbrCost or Rate stops the
        /// matching extended amount from being recomputed, so an earlier ExtCost or ExtPrice is
        /// kept rather than cleared.
        /// </summary>
        private decimal? _lbrCost;
        private decimal? _extCost;
        private decimal? _rate;
        private decimal? _extPrice;
        private bool _posted;

        /// <summary>
        /// Each event is raised with a null sender and empty EventArgs after OnPropertyChanged, so
        /// a handler gets no reference to the record from the arguments and must already hold it.
        /// </summary>
        public event EventHandler SroLineChanged;
        public event EventHandler SroOperChanged;
        public event EventHandler PartnerChanged;
        public event EventHandler WorkCodeChanged;

        /// <summary>
        /// The NOCASE collation makes SQLite compare SroNum without regard to case, whereas
        /// CompareTo below uses string.Compare, which does weigh case.
        /// </summary>
        [Remap]
        [Collation("NOCASE")]
        public string SroNum
        {
            get { return _sroNum; }
            set
            {
                _sroNum = value;
                OnPropertyChanged(nameof(SroNum));
            }
        }
        [Remap]
        public int SroLine
        {
            get { return _sroLine; }
            // There is no equality check here, so assigning the current value again still raises
            // PropertyChanged and SroLineChanged; SroOper behaves the same way.
            set
            {
                _sroLine = value;
                OnPropertyChanged(nameof(SroLine));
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
                OnPropertyChanged(nameof(SroOper));
                SroOperChanged?.Invoke(null, new EventArgs());
           }
        }

        public DateTime TransDate
        {
            get { return _transDate; }
            set
            {
                _transDate = value;
                OnPropertyChanged(nameof(TransDate));
            }
        }

        public string WorkCodeDescription
        {
            get { return _workCodeDescription; }
            set
            {
                _workCodeDescription = value;
                OnPropertyChanged(nameof(WorkCodeDescription));
            }
        }

        /// <summary>
        /// The equality guard stops a repeated value from firing notifications or resetting
        /// HrsToBill. For example, with LbrCost 40 and Rate 60, setting HrsWorked to 2.5 sets
        /// HrsToBill to 2.5, which gives ExtCost 100 and ExtPrice 150.
        /// </summary>
        public decimal HrsWorked
        {
            get { return _hrsWorked; }
            set
            {
                if (_hrsWorked == value)
                    return;
                _hrsWorked = value;

                OnPropertyChanged(nameof(HrsWorked));
                // Separately entered billable hours are overwritten whenever worked hours change,
                // while setting HrsToBill alone leaves HrsWorked as it was.
                HrsToBill = HrsWorked;


            }
        }

        /// <summary>
        /// Billable hours, not worked hours, drive both extended amounts; the guard returns early
        /// on an unchanged value, so ExtCost and ExtPrice are then not recomputed.
        /// </summary>
        public decimal HrsToBill
        {
            get { return _hrsToBill; }
            set
            {
                if (_hrsToBill == value)
                    return;
                
                _hrsToBill = value;
                OnPropertyChanged(nameof(HrsToBill));

                // Multiplying a decimal? by a decimal gives a decimal?, and the null checks keep a
                // missing LbrCost or Rate from writing null into the extended amount.
                if (LbrCost != null)
                    ExtCost = LbrCost * HrsToBill;
                if (Rate != null)
                    ExtPrice = Rate * HrsToBill;
            }
        }

        public string WorkCode
        {
            get { return _workCode; }
            set
            {
                _workCode = value;
                OnPropertyChanged(nameof(WorkCode));
                WorkCodeChanged?.Invoke(null, new EventArgs());

            }
        }

        public string PartnerId
        {
            get { return _partnerId; }
            set
            {
                _partnerId = value;
                OnPropertyChanged(nameof(PartnerId));

                PartnerChanged?.Invoke(null, new EventArgs());

            }
        }

        public string BillCode
        {
            get { return _billCode; }
            set
            {
                _billCode = value;
                OnPropertyChanged(nameof(BillCode));
            }
        }

        public string BillStat
        {
            get { return _billStat; }
            set
            {
                _billStat = value;
                OnPropertyChanged(nameof(BillStat));
            }
        }

        public string Dept
        {
            get { return _dept; }
            set
            {
                _dept = value;
                OnPropertyChanged(nameof(Dept));
            }
        }

        /// <summary>
        /// A non-null cost immediately overwrites ExtCost with cost times HrsToBill, so an ExtCost
        /// assigned before LbrCost does not survive; a null cost leaves ExtCost untouched.
        /// </summary>
        public decimal? LbrCost
        {
            get { return _lbrCost; }
            set
            {
                _lbrCost = value;
                OnPropertyChanged(nameof(LbrCost));
                if(value != null)
                    ExtCost = value * HrsToBill;
            }
        }


        public decimal? ExtCost
        {
            get { return _extCost; }
            set
            {
                _extCost = value;
                OnPropertyChanged(nameof(ExtCost));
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

        /// <summary>
        /// Works like LbrCost for the price side: with HrsToBill 2.5, setting Rate to 60 makes
        /// ExtPrice 150, and a null rate leaves ExtPrice unchanged.
        /// </summary>
        public decimal? Rate
        {
            get { return _rate; }
            set
            {
                _rate = value;
                OnPropertyChanged(nameof(Rate));
                if (value != null)
                    ExtPrice = value * HrsToBill;
            }
        }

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

        public string Whse
        {
            get { return _whse; }
            set
            {
                _whse = value;
                OnPropertyChanged("Whse");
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

        public DateTime? StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }
        /// <summary>
        /// Orders records by SroNum, then SroLine, then SroOper, then TransNum, stopping at the
        /// first field that differs. For example, (S1, 1, 10, 3) against (S1, 1, 20, 1) returns -1
        /// because SroOper 10 is below 20, so TransNum is never reached. A null other throws when
        /// its SroNum is read.
        /// </summary>
        public int CompareTo(FSSROLabors other)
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
        /// Returns the owning FSSROOpers row wrapped in a ParentRecord with its RowPointer, or
        /// null. The exact type check gives null for any other type, including a subclass, and a
        /// null child throws at GetType.
        /// </summary>
        public IParentRecord GetParent(object child)
        {
            if (child.GetType() != typeof(FSSROLabors))
                return null;

            FSSROLabors childRecord = (FSSROLabors)child;

            // get the parent file
            DatabaseIntegration<FSSROOpers> parentDbi = new DatabaseIntegration<FSSROOpers>();

            // The lookup key is three column-to-value pairs; the integer line and operation are
            // turned into strings and, like SroNum, passed through Shared.ValueQuoted.
            FSSROOpers item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) } , { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) } });

            // handle TBD conversions
            if (item == null)
            {
                // Only when the direct lookup finds nothing and SroNum starts with "TBD" is
                // LOCAL_RemapFields searched for the row whose ColumnName is SroNum and whose
                // OriginalValue is this number; with no such row the null-conditional yields null
                // and no retry happens. A null SroNum throws at StartsWith.
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                // The retry keeps SroLine and SroOper as they are and swaps in only the remapped
                // number; if it also fails, the method returns null.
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
