/*
 * Holds one reason-and-resolution row of an operation and notifies bound views whenever any
 * property is set. Reason, ReasonSpec, Resolution and ResolutionSpec each also raise their own
 * event after the notification; the two notes fields and the keys do not. GetParent finds the
 * owning FSSROOpers row by order, line and operation, with the same TBD remap fallback as the
 * other child records.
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
    /// Reason and resolution recorded on an operation, kept under the FSSROOpers row with the same
    /// SroNum, SroLine and SroOper.
    /// </summary>
    [Table("FSSROReasons")]
    [ParentTable("FSSROOpers", new string[] { "SroNum", "SroLine", "SroOper" })]
    public class FSSROReasons : BaseData, IComparable<FSSROReasons>, IChildTable
    {
        string _sroNum, _reason, _reasonSpec, _reasonNotes, _resolution, _resolutionSpec, _resolutionNotes;
        // Seq is stored but is not part of the ordering in CompareTo.
        int _sroLine, _sroOper, _seq;

        // Raised with a null sender, like the other records.
        public event EventHandler ReasonChanged;
        public event EventHandler ReasonSpecChanged;
        public event EventHandler ResolutionChanged;
        public event EventHandler ResolutionSpecChanged;

        [Remap]
        [Collation("NOCASE")]
        public string SroNum { get { return _sroNum; } set { _sroNum = value; OnPropertyChanged("SroNum"); } }

        [Remap]
        public int SroLine { get { return _sroLine; } set { _sroLine = value; OnPropertyChanged("SroLine"); } }

        [Remap]
        public int SroOper { get { return _sroOper; } set { _sroOper = value; OnPropertyChanged("SroOper"); } }

        public int Seq { get { return _seq; } set { _seq = value; OnPropertyChanged("Seq"); } }

        public string Reason
        {
            get { return _reason; }
            // Raised after the change notice on every assignment, including one that repeats the
            // current value, so handlers must tolerate repeated calls.
            set
            {
                _reason = value;
                OnPropertyChanged("Reason");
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

        // Sorts by SroNum, SroLine, SroOper, then Reason and ReasonSpec with String.Compare; two
        // rows differing only in Seq or the notes compare equal, and a null Reason sorts before
        // any text.
        public int CompareTo(FSSROReasons other)
        {
            int result = String.Compare(this.SroNum, other.SroNum);
            if (result == 0)
                result = this.SroLine.CompareTo(other.SroLine);
            if (result == 0)
                result = this.SroOper.CompareTo(other.SroOper);
            if (result == 0)
                result = String.Compare(this.Reason, other.Reason);
            if (result == 0)
                result = String.Compare(this.ReasonSpec, other.ReasonSpec);
            return result;
        }

        public IParentRecord GetParent(object child)
        {
            // Only an exact FSSROReasons instance is accepted; anything else, including a
            // subclass, gives null.
            if (child.GetType() != typeof(FSSROReasons))
                return null;

            FSSROReasons childRecord = (FSSROReasons)child;

            DatabaseIntegration<FSSROOpers> parentDbi = new DatabaseIntegration<FSSROOpers>();
            // All three keys must match; the numeric ones are turned to text with ToString before
            // ValueQuoted.
            FSSROOpers item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) } });

            // A "TBD" order number may have been replaced on upload; LOCAL_RemapFields gives the
            // new one and the lookup is tried once more.
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // Non-TBD numbers skip the remap, so a missed parent returns null. For a TBD
                // number with no LOCAL_RemapFields row, NewValue is null through ?. and no retry
                // happens.
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                // The retry changes only SroNum; SroLine and SroOper are reused, and the child's
                // own SroNum is not updated here.
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(newNumber) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) } });
            }

            // The parent is handed back with its RowPointer wrapped in a ParentRecord.
            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);
        }
    }
}
