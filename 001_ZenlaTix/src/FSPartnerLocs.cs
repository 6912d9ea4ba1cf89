/*
 * Holds one position sample row, where each setter stores its value and notifies. Sorting groups
 * samples by partner and, within one partner, puts them in time order by LocDate.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// A GPS position of the signed-in partner. Rows are written on the device, uploaded, and
    /// removed after the upload.
    /// </summary>
    [Table("FSPartnerLocs")]
    public class FSPartnerLocs : BaseData, IComparable<FSPartnerLocs>
    {
        string _partnerId;
        DateTime _locDate;
        /// <summary>
        /// These coordinates are double, while FSPartners keeps its last fix as decimal?, so
        /// copying between them needs an explicit conversion.
        /// </summary>
        double _latitude, _longitude;
        bool _gpsOnline;

        [Collation("NOCASE")]
        public string PartnerId { get { return _partnerId; } set { _partnerId = value; OnPropertyChanged("PartnerId"); } }

        public DateTime LocDate { get { return _locDate; } set { _locDate = value; OnPropertyChanged("LocDate"); } }

        public double Latitude { get { return _latitude; } set { _latitude = value; OnPropertyChanged("Latitude"); } }

        public double Longitude { get { return _longitude; } set { _longitude = value; OnPropertyChanged("Longitude"); } }

        public bool GpsOnline { get { return _gpsOnline; } set { _gpsOnline = value; OnPropertyChanged("GpsOnline"); } }

        public int CompareTo(FSPartnerLocs other)
        {
            int result = String.Compare(this.PartnerId, other.PartnerId);
            if (result == 0)
                result = this.LocDate.CompareTo(other.LocDate);
            return result;
        }
    }
}
