/*
 * Holds one serviced unit with its customer, ship-to name, status code and last meter reading.
 * Every property set raises a change notice, with no equality check. No custom events are raised,
 * and CompareTo orders units by SerNum and then Item.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Serviced unit, keyed by SerNum and Item. CompId is the root of its FSConfigs tree.
    /// </summary>
    [Table("FSUnits")]
    public class FSUnits : BaseData, IComparable<FSUnits>
    {
        string _serNum, _item, _description, _custNum, _shipToName, _unitStatCode;
        int? _custSeq;
        int _compId;
        /// <summary>
        /// LastMeterAmt and LastMeterDate are both nullable and have separate setters, so one may
        /// be present without the other.
        /// </summary>
        decimal? _lastMeterAmt;
        DateTime? _lastMeterDate;

        [Collation("NOCASE")]
        public string SerNum { get { return _serNum; } set { _serNum = value; OnPropertyChanged("SerNum"); } }

        [Collation("NOCASE")]
        public string Item { get { return _item; } set { _item = value; OnPropertyChanged("Item"); } }

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        [Collation("NOCASE")]
        public string CustNum { get { return _custNum; } set { _custNum = value; OnPropertyChanged("CustNum"); } }

        public int? CustSeq { get { return _custSeq; } set { _custSeq = value; OnPropertyChanged("CustSeq"); } }

        public string ShipToName { get { return _shipToName; } set { _shipToName = value; OnPropertyChanged("ShipToName"); } }

        public string UnitStatCode { get { return _unitStatCode; } set { _unitStatCode = value; OnPropertyChanged("UnitStatCode"); } }

        public int CompId { get { return _compId; } set { _compId = value; OnPropertyChanged("CompId"); } }

        public decimal? LastMeterAmt { get { return _lastMeterAmt; } set { _lastMeterAmt = value; OnPropertyChanged("LastMeterAmt"); } }

        public DateTime? LastMeterDate { get { return _lastMeterDate; } set { _lastMeterDate = value; OnPropertyChanged("LastMeterDate"); } }

        /// <summary>
        /// Both keys use case-sensitive String.Compare, so serial A1 with item X sorts before A1
        /// with item Y, while the columns themselves collate NOCASE.
        /// </summary>
        public int CompareTo(FSUnits other)
        {
            int result = String.Compare(this.SerNum, other.SerNum);
            if (result == 0)
                result = String.Compare(this.Item, other.Item);
            return result;
        }
    }
}
