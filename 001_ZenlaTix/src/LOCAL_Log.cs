/*
 * Holds one device-side log entry as a row of the LOCAL_Log table. Each setter stores the value
 * and raises a change notice under the property's name, and entries sort by TimeStamp.
 */
using System;
using SQLite;
using ZenlaTix.Interfaces;

namespace ZenlaTix
{
    /// <summary>
    /// Device-only log line: where it was written, when, and what.
    /// </summary>
    [Table("LOCAL_Log")]
    public class LOCAL_Log : BaseData, ILocalBase, IComparable<LOCAL_Log>
    {
        DateTime _timeStamp;
        string _location, _message;

        public DateTime TimeStamp { get { return _timeStamp; } set { _timeStamp = value; OnPropertyChanged("TimeStamp"); } }

        public string Location { get { return _location; } set { _location = value; OnPropertyChanged("Location"); } }

        public string Message { get { return _message; } set { _message = value; OnPropertyChanged("Message"); } }

        public int CompareTo(LOCAL_Log other)
        {
            // Entries are ordered by time alone, so two entries written at the same instant
            // compare equal whatever their Location or Message.
            return this.TimeStamp.CompareTo(other.TimeStamp);
        }
    }
}
