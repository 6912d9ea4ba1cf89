/*
 * Holds an incident header row, mapped to SQLite, where each setter stores its value and notifies.
 * The StatCode, SerNum, Item, CustNum and CustSeq setters also raise events for listeners, which
 * receive a null sender. Only CustNum and CustSeq skip unchanged values, so their shared handler
 * can write back without looping. Changing DerClosed also notifies StatusIndicator, whose colour
 * comes from the app resources. Incidents sort by IncNum.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Incident header. New incidents carry a device number "TBD…" until the upload assigns the
    /// real IncNum.
    /// </summary>
    [Table("FSIncidents")]
    public class FSIncidents : BaseData, IComparable<FSIncidents>
    {
        string _incNum, _description, _owner, _statCode, _priorCode, _serNum, _item, _itemDesc, _um, _custNum, _shpToName,
            _shpToAddr1, _shpToCity, _shpToState, _shpToZip, _contact, _phone, _email, _site, _workSite, _ssr;
        /// <summary>
        /// A null CustSeq means no ship-to sequence is chosen. The setter's lifted == treats null
        /// and null as equal and returns early.
        /// </summary>
        int? _custSeq;
        DateTime _incDate;
        /// <summary>
        /// CloseDate is nullable, so an open incident carries no close date, while IncDate is
        /// always set.
        /// </summary>
        DateTime? _closeDate;
        decimal _matlQtyConv;
        bool _derClosed, _enabled, _serNumEnabled;

        // Raised with a null sender, like the other records.
        public event EventHandler CustomerChanged;
        public event EventHandler ItemChanged;
        public event EventHandler SerNumChanged;
        public event EventHandler StatCodeChanged;

        [Remap]
        [Collation("NOCASE")]
        public string IncNum { get { return _incNum; } set { _incNum = value; OnPropertyChanged("IncNum"); } }

        public DateTime IncDate { get { return _incDate; } set { _incDate = value; OnPropertyChanged("IncDate"); } }

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        [Collation("NOCASE")]
        public string Owner { get { return _owner; } set { _owner = value; OnPropertyChanged("Owner"); } }

        public string StatCode
        {
            get { return _statCode; }
            set
            {
                _statCode = value;
                OnPropertyChanged("StatCode");
                // There is no equality guard here, so assigning the current status code still
                // fires StatCodeChanged.
                StatCodeChanged?.Invoke(null, new EventArgs());
            }
        }

        public string PriorCode { get { return _priorCode; } set { _priorCode = value; OnPropertyChanged("PriorCode"); } }

        public DateTime? CloseDate { get { return _closeDate; } set { _closeDate = value; OnPropertyChanged("CloseDate"); } }

        public bool DerClosed
        {
            get { return _derClosed; }
            set
            {
                _derClosed = value;
                OnPropertyChanged("DerClosed");
                // StatusIndicator is computed from DerClosed and has no setter, so this
                // notification is what makes the list colour refresh.
                OnPropertyChanged("StatusIndicator");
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

        public string ItemDesc { get { return _itemDesc; } set { _itemDesc = value; OnPropertyChanged("ItemDesc"); } }

        public string UM { get { return _um; } set { _um = value; OnPropertyChanged("UM"); } }

        public decimal MatlQtyConv { get { return _matlQtyConv; } set { _matlQtyConv = value; OnPropertyChanged("MatlQtyConv"); } }

        /// <summary>
        /// CustomerChanged fires only on a real change of CustNum or CustSeq: its handler clears
        /// CustSeq when no customer matches, which would otherwise call it again without end.
        /// </summary>
        [Collation("NOCASE")]
        public string CustNum
        {
            get { return _custNum; }
            set
            {
                // String == compares ordinally, so changing "c1" to "C1" counts as a change and
                // fires CustomerChanged despite the NOCASE column.
                if (_custNum == value)
                    return;
                _custNum = value;
                OnPropertyChanged("CustNum");
                CustomerChanged?.Invoke(null, new EventArgs());
            }
        }

        public int? CustSeq
        {
            get { return _custSeq; }
            set
            {
                // Example: the handler sets CustSeq to null while it is already null. The guard
                // returns, no event fires, and the chain stops. Both setters share one event, so
                // setting CustNum and then CustSeq fires it twice.
                if (_custSeq == value)
                    return;
                _custSeq = value;
                OnPropertyChanged("CustSeq");
                CustomerChanged?.Invoke(null, new EventArgs());
            }
        }

        public string ShpToName { get { return _shpToName; } set { _shpToName = value; OnPropertyChanged("ShpToName"); } }

        public string ShpToAddr1 { get { return _shpToAddr1; } set { _shpToAddr1 = value; OnPropertyChanged("ShpToAddr1"); } }

        public string ShpToCity { get { return _shpToCity; } set { _shpToCity = value; OnPropertyChanged("ShpToCity"); } }

        public string ShpToState { get { return _shpToState; } set { _shpToState = value; OnPropertyChanged("ShpToState"); } }

        public string ShpToZip { get { return _shpToZip; } set { _shpToZip = value; OnPropertyChanged("ShpToZip"); } }

        public string Contact { get { return _contact; } set { _contact = value; OnPropertyChanged("Contact"); } }

        public string Phone { get { return _phone; } set { _phone = value; OnPropertyChanged("Phone"); } }

        public string Email { get { return _email; } set { _email = value; OnPropertyChanged("Email"); } }

        public string Site { get { return _site; } set { _site = value; OnPropertyChanged("Site"); } }

        public string WorkSite { get { return _workSite; } set { _workSite = value; OnPropertyChanged("WorkSite"); } }

        public string SSR { get { return _ssr; } set { _ssr = value; OnPropertyChanged("SSR"); } }

        /// <summary>
        /// Enabled and SerNumEnabled are UI state only.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool Enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("Enabled"); } }

        [Ignore]
        [SyncIgnore]
        public bool SerNumEnabled { get { return _serNumEnabled; } set { _serNumEnabled = value; OnPropertyChanged("SerNumEnabled"); } }

        /// <summary>
        /// The list colour: the app's ClosedIndicator for a closed incident, OpenIndicator
        /// otherwise.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public Xamarin.Forms.Color StatusIndicator
        {
            // The resource is looked up on every read, so the colour follows whatever
            // ClosedIndicator or OpenIndicator hold when the notification arrives. The cast
            // expects a Color value under those keys.
            get { return (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources[DerClosed ? "ClosedIndicator" : "OpenIndicator"]; }
        }

        public int CompareTo(FSIncidents other)
        {
            // String.Compare is culture-aware and case-sensitive, so device "TBD…" numbers sort
            // among real numbers by those rules.
            return String.Compare(this.IncNum, other.IncNum);
        }
    }
}
