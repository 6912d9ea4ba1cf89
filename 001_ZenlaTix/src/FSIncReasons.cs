/*
 * Holds a reason and resolution row for an incident, and can locate its parent incident. Each
 * setter stores the value and notifies. The four reason and resolution setters also raise their
 * own event, on every assignment, even when the value is unchanged. GetParent loads the
 * FSIncidents row by IncNum through DatabaseIntegration. If that fails for a "TBD" number, it
 * retries with the remapped number. It returns the incident paired with its RowPointer, or null.
 */
using System;
using System.Collections.Generic;
using SQLite;
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// Reason and resolution recorded on an incident, kept under the FSIncidents row with the same
    /// IncNum.
    /// </summary>
    [Table("FSIncReasons")]
    [ParentTable("FSIncidents", new string[] { "IncNum" })]
    public class FSIncReasons : BaseData, IComparable<FSIncReasons>, IChildTable
    {
        string _incNum, _reason, _reasonSpec, _reasonNotes, _resolution, _resolutionSpec, _resolutionNotes, _durationUnits;
        int _seq;
        decimal? _duration;

        // Raised with a null sender, like the other records.
        public event EventHandler ReasonChanged;
        // Like ReasonChanged, these events have no equality guard, unlike CustNum in FSIncidents,
        // so reassigning the same value still fires them.
        public event EventHandler ReasonSpecChanged;
        public event EventHandler ResolutionChanged;
        public event EventHandler ResolutionSpecChanged;

        [Remap]
        [Collation("NOCASE")]
        public string IncNum { get { return _incNum; } set { _incNum = value; OnPropertyChanged("IncNum"); } }

        public int Seq { get { return _seq; } set { _seq = value; OnPropertyChanged("Seq"); } }

        public string Reason
        {
            get { return _reason; }
            set
            {
                _reason = value;
                OnPropertyChanged("Reason");
                // The event fires after the field is stored and notified, so a handler reading
                // Reason sees the new value.
                ReasonChanged?.Invoke(null, new EventArgs());
            }
        }

        public string ReasonSpec
        {
            get { return _reasonSpec; }
            set
            {
                _reasonSpec = value;
                OnPropertyChanged("ReasonSpec");
                ReasonSpecChanged?.Invoke(null, new EventArgs());
            }
        }

        public string ReasonNotes { get { return _reasonNotes; } set { _reasonNotes = value; OnPropertyChanged("ReasonNotes"); } }

        public decimal? Duration { get { return _duration; } set { _duration = value; OnPropertyChanged("Duration"); } }

        public string DurationUnits { get { return _durationUnits; } set { _durationUnits = value; OnPropertyChanged("DurationUnits"); } }

        public string Resolution
        {
            get { return _resolution; }
            set
            {
                _resolution = value;
                OnPropertyChanged("Resolution");
                ResolutionChanged?.Invoke(null, new EventArgs());
            }
        }

        public string ResolutionSpec
        {
            get { return _resolutionSpec; }
            set
            {
                _resolutionSpec = value;
                OnPropertyChanged("ResolutionSpec");
                ResolutionSpecChanged?.Invoke(null, new EventArgs());
            }
        }

        public string ResolutionNotes { get { return _resolutionNotes; } set { _resolutionNotes = value; OnPropertyChanged("ResolutionNotes"); } }

        // The compare is case-sensitive despite the NOCASE columns. Seq is not compared, so two
        // rows with equal IncNum, Reason and ReasonSpec compare as equal.
        public int CompareTo(FSIncReasons other)
        {
            int result = String.Compare(this.IncNum, other.IncNum);
            if (result == 0)
                result = String.Compare(this.Reason, other.Reason);
            if (result == 0)
                result = String.Compare(this.ReasonSpec, other.ReasonSpec);
            return result;
        }

        public IParentRecord GetParent(object child)
        {
            // The type check is exact, so an instance of a derived type also gets null.
            if (child.GetType() != typeof(FSIncReasons))
                return null;

            FSIncReasons childRecord = (FSIncReasons)child;

            DatabaseIntegration<FSIncidents> parentDbi = new DatabaseIntegration<FSIncidents>();
            // The dictionary values go into the query as SQL literals, so the number is quoted
            // here. The remap query below writes its constant 'IncNum' already quoted.
            FSIncidents item = parentDbi.GetRecord(new Dictionary<string, string> { { "IncNum", Shared.ValueQuoted(childRecord.IncNum) } });

            // A "TBD" incident number may have been replaced on upload; LOCAL_RemapFields gives
            // the new one and the lookup is tried once more.
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // Only TBD numbers are looked up in the remap table. A missing parent under any
                // other number falls through and returns null.
                if (childRecord.IncNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'IncNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.IncNum) } })?.NewValue;
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "IncNum", Shared.ValueQuoted(newNumber) } });
            }

            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);
        }
    }
}
