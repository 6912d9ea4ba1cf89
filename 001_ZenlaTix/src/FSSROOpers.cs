/*
 * Holds one operation row of a service order and notifies bound views whenever any property is
 * set. Setting OperCode or Stat also raises that property's own event, after the notification. The
 * clock-on properties read the shared LocalSettings clock-on fields, not a stored column.
 * GetParent finds the owning FSSROLines row by SroNum and SroLine, and falls back to
 * LOCAL_RemapFields when a TBD number has been replaced. CompareTo orders operations by order,
 * then line, then operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SQLite;
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// Operation of a service-order line, kept under the FSSROLines row with the same SroNum and
    /// SroLine. Labor, material and misc transactions and reasons hang below it.
    /// </summary>
    [Table("FSSROOpers")]
    [ParentTable("FSSROLines", new string[] { "SroNum", "SroLine" })]
    public class FSSROOpers : BaseData, IComparable<FSSROOpers>, IChildTable
    {
        // Backing fields for the bound properties; each setter stores the value and then calls
        // OnPropertyChanged with the property's name, with no check for an unchanged value.
        string _sroNum, _stat, _partnerId, _operCode, _description, _billType, _billCode, _productCode, _type;
        int _sroLine, _sroOper;
        DateTime? _startDate;
        decimal? _totalPrice;
        bool _enabled, _billTypeEnabled;

        // Raised with a null sender, like the other records.
        public event EventHandler OperCodeChanged;
        public event EventHandler StatChanged;

        [Remap]
        [Collation("NOCASE")]
        public string SroNum { get { return _sroNum; } set { _sroNum = value; OnPropertyChanged("SroNum"); } }

        [Remap]
        public int SroLine { get { return _sroLine; } set { _sroLine = value; OnPropertyChanged("SroLine"); } }

        [Remap]
        public int SroOper { get { return _sroOper; } set { _sroOper = value; OnPropertyChanged("SroOper"); } }

        public string Stat
        {
            get { return _stat; }
            // Every assignment, even of the same value, sends the change notice first and then
            // raises StatChanged, so handlers run after bindings have seen the new value.
            set
            {
                _stat = value;
                OnPropertyChanged("Stat");
                StatChanged?.Invoke(null, new EventArgs());
            }
        }

        [Collation("NOCASE")]
        public string PartnerId { get { return _partnerId; } set { _partnerId = value; OnPropertyChanged("PartnerId"); } }

        public string OperCode
        {
            get { return _operCode; }
            set
            {
                _operCode = value;
                OnPropertyChanged("OperCode");
                OperCodeChanged?.Invoke(null, new EventArgs());
            }
        }

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        public string BillType { get { return _billType; } set { _billType = value; OnPropertyChanged("BillType"); } }

        public string BillCode { get { return _billCode; } set { _billCode = value; OnPropertyChanged("BillCode"); } }

        public string ProductCode { get { return _productCode; } set { _productCode = value; OnPropertyChanged("ProductCode"); } }

        public string Type { get { return _type; } set { _type = value; OnPropertyChanged("Type"); } }

        public DateTime? StartDate { get { return _startDate; } set { _startDate = value; OnPropertyChanged("StartDate"); } }

        public decimal? TotalPrice { get { return _totalPrice; } set { _totalPrice = value; OnPropertyChanged("TotalPrice"); } }

        /// <summary>
        /// Enabled and BillTypeEnabled are UI state only.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool Enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("Enabled"); } }

        [Ignore]
        [SyncIgnore]
        public bool BillTypeEnabled { get { return _billTypeEnabled; } set { _billTypeEnabled = value; OnPropertyChanged("BillTypeEnabled"); } }

        /// <summary>
        /// True when the user is clocked onto this exact operation. The setter only refreshes the
        /// bindings.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool DerClockedOn
        {
            get
            {
                return Shared.LocalSettings.gClockedOn.HasValue
                    && SroNum == Shared.LocalSettings.gClockedOnSRO
                    && SroLine == Shared.LocalSettings.gClockedOnLine
                    && SroOper == Shared.LocalSettings.gClockedOnOper;
            }
            set { OnPropertyChanged("DerClockedOn"); }
        }

        [Ignore]
        [SyncIgnore]
        public string DerClockedOnTime
        {
            // Gives the clock-on time in the current UI culture's general date and time form, or
            // null when this operation is not the clocked-on one; the setter ignores its value and
            // only raises the change notice.
            get
            {
                if (DerClockedOn)
                    return Shared.LocalSettings.gClockedOn.Value.ToString(CultureInfo.CurrentUICulture.DateTimeFormat);
                else
                    return null;
            }
            set { OnPropertyChanged("DerClockedOnTime"); }
        }

        // Sorts by SroNum (String.Compare, case-sensitive, null first), then SroLine, then
        // SroOper: S1/1/10 comes before S1/2/5 because the line decides before the operation.
        public int CompareTo(FSSROOpers other)
        {
            int result = String.Compare(this.SroNum, other.SroNum);
            if (result == 0)
                result = this.SroLine.CompareTo(other.SroLine);
            if (result == 0)
                result = this.SroOper.CompareTo(other.SroOper);
            return result;
        }

        public IParentRecord GetParent(object child)
        {
            // Exact type test, so a subclass instance also gets null; a null child throws at
            // GetType.
            if (child.GetType() != typeof(FSSROOpers))
                return null;

            FSSROOpers childRecord = (FSSROOpers)child;

            DatabaseIntegration<FSSROLines> parentDbi = new DatabaseIntegration<FSSROLines>();
            FSSROLines item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) } });

            // A "TBD" order number may have been replaced on upload; LOCAL_RemapFields gives the
            // new one and the lookup is tried once more.
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // Only numbers starting with TBD are remapped; any other miss returns null without
                // a second lookup. The ColumnName criterion is written with its quotes in place
                // rather than through ValueQuoted.
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                // The retry keeps the child's SroLine and leaves the child's own SroNum unchanged;
                // it only looks up the parent under the new number.
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(newNumber) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) } });
            }

            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);
        }
    }
}
