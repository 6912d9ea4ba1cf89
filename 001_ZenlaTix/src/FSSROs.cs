using System;
using System.Globalization;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Service order header, the top of the FSSROLines / FSSROOpers tree. New orders carry a
    /// device number "TBD…" until the upload assigns the real SroNum.
    /// </summary>
    [Table("FSSROs")]
    public class FSSROs : BaseData, IComparable<FSSROs>
    {
        string _sroNum, _description, _sroStat, _partnerId, _statCode, _priorCode, _custNum, _billCode, _billType, _productCode,
            _shpToName, _shpToAddr1, _shpToCity, _shpToState, _shpToZip, _contact, _phone, _email;
        int? _custSeq;
        DateTime _openDate;
        bool _enabled;

        // Raised with a null sender, like the other records.
        public event EventHandler CustomerChanged;
        public event EventHandler StatChanged;

        [Remap]
        [Collation("NOCASE")]
        public string SroNum { get { return _sroNum; } set { _sroNum = value; OnPropertyChanged("SroNum"); } }

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        /// <summary>
        /// "O" open, "E" estimate, "C" closed.
        /// </summary>
        public string SroStat
        {
            get { return _sroStat; }
            set
            {
                _sroStat = value;
                OnPropertyChanged("SroStat");
                OnPropertyChanged("IsEstimate");
                OnPropertyChanged("StatusIndicator");
                StatChanged?.Invoke(null, new EventArgs());
            }
        }

        [Collation("NOCASE")]
        public string PartnerId { get { return _partnerId; } set { _partnerId = value; OnPropertyChanged("PartnerId"); } }

        public string StatCode { get { return _statCode; } set { _statCode = value; OnPropertyChanged("StatCode"); } }

        public string PriorCode { get { return _priorCode; } set { _priorCode = value; OnPropertyChanged("PriorCode"); } }

        public DateTime OpenDate { get { return _openDate; } set { _openDate = value; OnPropertyChanged("OpenDate"); } }

        /// <summary>
        /// CustomerChanged fires only on a real change of CustNum or CustSeq: its handlers clear
        /// CustSeq when no customer matches, which would otherwise call them again without end.
        /// </summary>
        [Collation("NOCASE")]
        public string CustNum
        {
            get { return _custNum; }
            set
            {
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
                if (_custSeq == value)
                    return;
                _custSeq = value;
                OnPropertyChanged("CustSeq");
                CustomerChanged?.Invoke(null, new EventArgs());
            }
        }

        public string BillCode { get { return _billCode; } set { _billCode = value; OnPropertyChanged("BillCode"); } }

        public string BillType { get { return _billType; } set { _billType = value; OnPropertyChanged("BillType"); } }

        public string ProductCode { get { return _productCode; } set { _productCode = value; OnPropertyChanged("ProductCode"); } }

        public string ShpToName { get { return _shpToName; } set { _shpToName = value; OnPropertyChanged("ShpToName"); } }

        public string ShpToAddr1 { get { return _shpToAddr1; } set { _shpToAddr1 = value; OnPropertyChanged("ShpToAddr1"); } }

        public string ShpToCity { get { return _shpToCity; } set { _shpToCity = value; OnPropertyChanged("ShpToCity"); } }

        public string ShpToState { get { return _shpToState; } set { _shpToState = value; OnPropertyChanged("ShpToState"); } }

        public string ShpToZip { get { return _shpToZip; } set { _shpToZip = value; OnPropertyChanged("ShpToZip"); } }

        public string Contact { get { return _contact; } set { _contact = value; OnPropertyChanged("Contact"); } }

        public string Phone { get { return _phone; } set { _phone = value; OnPropertyChanged("Phone"); } }

        public string Email { get { return _email; } set { _email = value; OnPropertyChanged("Email"); } }

        /// <summary>
        /// UI state only, like FSSROLines.Enabled.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool Enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("Enabled"); } }

        [Ignore]
        [SyncIgnore]
        public bool IsEstimate
        {
            get { return SroStat == "E"; }
        }

        /// <summary>
        /// The list colour: the app's ClosedIndicator for a closed order, OpenIndicator otherwise.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public Xamarin.Forms.Color StatusIndicator
        {
            get { return (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources[SroStat == "C" ? "ClosedIndicator" : "OpenIndicator"]; }
        }

        /// <summary>
        /// True when the user is clocked onto the order itself, not onto one of its lines or
        /// operations. The setter only refreshes the bindings.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public bool DerClockedOn
        {
            get
            {
                return Shared.LocalSettings.gClockedOn.HasValue
                    && SroNum == Shared.LocalSettings.gClockedOnSRO
                    && !Shared.LocalSettings.gClockedOnLine.HasValue
                    && !Shared.LocalSettings.gClockedOnOper.HasValue;
            }
            set { OnPropertyChanged("DerClockedOn"); }
        }

        [Ignore]
        [SyncIgnore]
        public string DerClockedOnTime
        {
            get
            {
                if (DerClockedOn)
                    return Shared.LocalSettings.gClockedOn.Value.ToString(CultureInfo.CurrentUICulture.DateTimeFormat);
                else
                    return null;
            }
            set { OnPropertyChanged("DerClockedOnTime"); }
        }

        public int CompareTo(FSSROs other)
        {
            return String.Compare(this.SroNum, other.SroNum);
        }
    }
}
