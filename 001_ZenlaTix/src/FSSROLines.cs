/*
 * Holds one service line row of the FSSROLines SQLite table, whose parent is the FSSROs row with
 * the same SroNum. Setters store their value and call OnPropertyChanged; Item, SerNum and Stat
 * also raise their own events. Four properties marked Ignore are kept out of the table: two plain
 * flags and two values derived on every read from the clock-on state in Shared.LocalSettings.
 * CompareTo sorts by SroNum then SroLine, and GetParent looks up the parent by SroNum, retrying
 * with a remapped number when it starts with "TBD".
 */
using System;
using System.Collections.Generic;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using ZenlaTix.DataAccess;
using SQLite;
using System.Globalization;

namespace ZenlaTix
{
    /// <summary>
    /// Unlike the labor and material rows, the parent key here is SroNum alone.
    /// </summary>
    [Table("FSSROLines")]
    [ParentTable("FSSROs", "SroNum")]
    public class FSSROLines : BaseData, IComparable<FSSROLines>, IChildTable
    {
        private string _sroNum;
        private string _description;
        private string _partnerID;
        private string _stat;
        private string _billCode;
        private string _billType;
        private string _um;
        private string _productCode;
        private string _serNum;
        private string _item;
        private string _inspectType;
        private int _sroLine;
        private bool _enabled;
        private bool _serNumEnabled;
        private decimal _qtyConv;
        private decimal _totalPrice;

        public FSSROLines()
        {
        }

        /// <summary>
        /// These events fire on every assignment of Item, SerNum or Stat, even of an unchanged
        /// value, with a null sender and empty EventArgs, after PropertyChanged.
        /// </summary>
        public event EventHandler ItemChanged;
        public event EventHandler SerNumChanged;
        public event EventHandler StatChanged;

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

        /// <summary>
        /// PartnerId, SerNum and Item carry the NOCASE collation, so SQLite matches them without
        /// regard to case.
        /// </summary>
        [Collation("NOCASE")]
        public string PartnerId
        {
            get { return _partnerID; }
            set
            {
                _partnerID = value;
                OnPropertyChanged("PartnerId");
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

        public string BillType
        {
            get { return _billType; }
            set
            {
                _billType = value;
                OnPropertyChanged("BillType");
            }
        }

        [Collation("NOCASE")]
        public string SerNum
        {
            get { return _serNum; }
            set
            {
                _serNum = value;
                OnPropertyChanged("SerNum");
                SerNumChanged?.Invoke(null, new EventArgs());
            }
        }

        [Collation("NOCASE")]
        public string Item
        {
            get { return _item; }
            set
            {
                _item = value;
                OnPropertyChanged("Item");
                ItemChanged?.Invoke(null, new EventArgs());
            }
        }

        public string Stat
        {
            get
            {
                return _stat;
            }
            set
            {
                _stat = value;
                OnPropertyChanged("Stat");
                StatChanged?.Invoke(null, new EventArgs());
            }
        }

        public string InspectType
        {
            get { return _inspectType; }
            set
            {
                _inspectType = value;
                OnPropertyChanged("InspectType");
            }
        }

        /// <summary>
        /// TotalPrice and QtyConv return early on an unchanged value, so no notification fires; the
        /// string properties have no such guard.
        /// </summary>
        public decimal TotalPrice
        {
            get { return _totalPrice; }
            set
            {
                if (_totalPrice == value)
                    return;
                _totalPrice = value;
                OnPropertyChanged("TotalPrice");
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

        public string ProductCode
        {
            get { return _productCode; }
            set
            {
                _productCode = value;
                OnPropertyChanged("ProductCode");
            }
        }


        public decimal QtyConv
        {
            get { return _qtyConv; }
            set
            {
                if (_qtyConv == value)
                    return;
                _qtyConv = value;
                OnPropertyChanged("QtyConv");
            }
        }

        /// <summary>
        /// The SQLite Ignore attribute keeps this flag out of the table, so its value exists only
        /// in memory and starts as false.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        [Ignore]
        [SyncIgnore]
        public bool SerNumEnabled
        {
            get { return _serNumEnabled; }
            set
            {
                _serNumEnabled = value;
                OnPropertyChanged("SerNumEnabled");
            }
        }

        [Ignore]
        [SyncIgnore]
        public bool DerClockedOn
        {
            get
            {
                if (Shared.LocalSettings.gClockedOn.HasValue
                    && SroNum == Shared.LocalSettings.gClockedOnSRO
                    && Shared.LocalSettings.gClockedOnLine.HasValue
                    && SroLine == Shared.LocalSettings.gClockedOnLine.Value
                    && !Shared.LocalSettings.gClockedOnOper.HasValue)
                    return true;
                else
                    return false;
            }
            // The setter discards the assigned value and only raises PropertyChanged, so an
            // assignment of any value just makes bindings re-read the getter after the clock-on
            // settings change.
            set
            {
                OnPropertyChanged("DerClockedOn");
            }
        }
        [Ignore]
        [SyncIgnore]
        public string DerClockedOnTime
        {
            get
            {
                // When DerClockedOn holds, gClockedOn has a value, so .Value cannot throw;
                // DateTime.ToString with a format provider uses the general date and time pattern
                // of the current UI culture.
                if (DerClockedOn)
                    return Shared.LocalSettings.gClockedOn.Value.ToString(CultureInfo.CurrentUICulture.DateTimeFormat);
                else
                    return null;
            }
            // As with DerClockedOn, the assigned value is discarded and only a change notification
            // is raised.
            set
            {
                OnPropertyChanged("DerClockedOnTime");
            }
        }

        /// <summary>
        /// Orders by SroNum then SroLine; two lines with equal SroNum and SroLine compare as 0. For
        /// example, (S1, 3) against (S1, 1) returns 1. A null other throws when its SroNum is read.
        /// </summary>
        public int CompareTo(FSSROLines other)
        {
            // Compare two records
            if (string.Compare(this.SroNum, other.SroNum) < 0)
                return -1;
            else if (string.Compare(this.SroNum, other.SroNum) == 0)
            {
                if (this.SroLine < other.SroLine)
                    return -1;
                else if (this.SroLine == other.SroLine)
                    return 0;
                else
                    return 1;
            }
            else
                return 1;
        }

        /// <summary>
        /// Returns the FSSROs row that owns this line wrapped in a ParentRecord with its
        /// RowPointer, or null when none is found; any object whose exact type is not FSSROLines
        /// also gets null.
        /// </summary>
        public IParentRecord GetParent(object child)
        {
            if (child.GetType() != typeof(FSSROLines))
                return null;

            FSSROLines childRecord = (FSSROLines)child;

            // get the parent file
            DatabaseIntegration<FSSROs> parentDbi = new DatabaseIntegration<FSSROs>();
            FSSROs item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) } });

            // handle TBD conversions
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // The remap lookup runs only for numbers starting with "TBD"; when
                // LOCAL_RemapFields has no matching SroNum row, the null-conditional yields null
                // and no second lookup happens.
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(newNumber) } });
            }

            // return the requested parent if found
            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);

        }
    }
}
