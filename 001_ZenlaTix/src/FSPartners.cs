/*
 * Holds a service partner row, mapped to SQLite, with every stored column notifying through
 * OnPropertyChanged in its setter. The row carries the partner's identity and sign-in name,
 * warehouse and pay settings, a picture as raw bytes, and the last known GPS fix with its polling
 * interval. Partners sort by PartnerId with case-sensitive String.Compare, although the column
 * collates NOCASE in SQLite.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Service partner (technician). The signed-in user's partner is found by UserName and kept in
    /// LOCAL_Settings.gPartnerDetail.
    /// </summary>
    [Table("FSPartners")]
    public class FSPartners : BaseData, IComparable<FSPartners>
    {
        string _partnerId, _name, _userName, _dept, _whse, _fsPayType, _miscCode, _derPhone, _email;
        /// <summary>
        /// The setter keeps the array reference it is given, so editing the bytes in place raises
        /// no notification; only assigning a new array does.
        /// </summary>
        byte[] _derPrimaryPicture;
        /// <summary>
        /// These stay null until a fix is known and travel with GpsLastTimestamp, which says when
        /// that fix was taken.
        /// </summary>
        decimal? _gpsLastLatitude, _gpsLastLongitude;
        DateTime? _gpsLastTimestamp;
        int _gpsPollingInterval;
        bool _reimbMatl, _active;

        [Collation("NOCASE")]
        public string PartnerId { get { return _partnerId; } set { _partnerId = value; OnPropertyChanged("PartnerId"); } }

        public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }

        /// <summary>
        /// NOCASE lets the sign-in lookup by UserName match regardless of how the name's case was
        /// typed.
        /// </summary>
        [Collation("NOCASE")]
        public string UserName { get { return _userName; } set { _userName = value; OnPropertyChanged("UserName"); } }

        public string Dept { get { return _dept; } set { _dept = value; OnPropertyChanged("Dept"); } }

        [Collation("NOCASE")]
        public string Whse { get { return _whse; } set { _whse = value; OnPropertyChanged("Whse"); } }

        public string FsPayType { get { return _fsPayType; } set { _fsPayType = value; OnPropertyChanged("FsPayType"); } }

        public string MiscCode { get { return _miscCode; } set { _miscCode = value; OnPropertyChanged("MiscCode"); } }

        /// <summary>
        /// ReimbMatl and Active are plain bools, so a new object starts with both false until a
        /// value is loaded or set.
        /// </summary>
        public bool ReimbMatl { get { return _reimbMatl; } set { _reimbMatl = value; OnPropertyChanged("ReimbMatl"); } }

        public bool Active { get { return _active; } set { _active = value; OnPropertyChanged("Active"); } }

        public string DerPhone { get { return _derPhone; } set { _derPhone = value; OnPropertyChanged("DerPhone"); } }

        public string Email { get { return _email; } set { _email = value; OnPropertyChanged("Email"); } }

        public byte[] DerPrimaryPicture { get { return _derPrimaryPicture; } set { _derPrimaryPicture = value; OnPropertyChanged("DerPrimaryPicture"); } }

        public decimal? GpsLastLatitude { get { return _gpsLastLatitude; } set { _gpsLastLatitude = value; OnPropertyChanged("GpsLastLatitude"); } }

        public decimal? GpsLastLongitude { get { return _gpsLastLongitude; } set { _gpsLastLongitude = value; OnPropertyChanged("GpsLastLongitude"); } }

        public DateTime? GpsLastTimestamp { get { return _gpsLastTimestamp; } set { _gpsLastTimestamp = value; OnPropertyChanged("GpsLastTimestamp"); } }

        /// <summary>
        /// Minutes between two location reports; 0 turns the reports off.
        /// </summary>
        public int GPSPollingInterval { get { return _gpsPollingInterval; } set { _gpsPollingInterval = value; OnPropertyChanged("GPSPollingInterval"); } }

        public int CompareTo(FSPartners other)
        {
            return String.Compare(this.PartnerId, other.PartnerId);
        }
    }
}
