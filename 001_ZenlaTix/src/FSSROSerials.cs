/*
 * Holds one serial-number row of a material transaction, with a change notice on each property and
 * no extra events. GetParent looks up the owning FSSROMatls row by order, line, operation and
 * TransNum. When a TBD order number has no parent, it retries under the remapped number. CompareTo
 * gives a six-field order used for sorting.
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
    /// Serial number on a material transaction, kept under the FSSROMatls row with the same
    /// SroNum, SroLine, SroOper and TransNum.
    /// </summary>
    [Table("FSSROSerials")]
    [ParentTable("FSSROMatls", new string[] { "SroNum", "SroLine", "SroOper", "TransNum" })]
    public class FSSROSerials : BaseData, IComparable<FSSROSerials>, IChildTable
    {
        string _sroNum, _type, _serNum, _item;
        // TransNum joins the serial to its material transaction; Type is not part of that parent
        // key.
        int _sroLine, _sroOper, _transNum;

        [Remap]
        [Collation("NOCASE")]
        public string SroNum { get { return _sroNum; } set { _sroNum = value; OnPropertyChanged("SroNum"); } }

        [Remap]
        public int SroLine { get { return _sroLine; } set { _sroLine = value; OnPropertyChanged("SroLine"); } }

        [Remap]
        public int SroOper { get { return _sroOper; } set { _sroOper = value; OnPropertyChanged("SroOper"); } }

        public string Type { get { return _type; } set { _type = value; OnPropertyChanged("Type"); } }

        [Remap]
        public int TransNum { get { return _transNum; } set { _transNum = value; OnPropertyChanged("TransNum"); } }

        [Collation("NOCASE")]
        public string SerNum { get { return _serNum; } set { _serNum = value; OnPropertyChanged("SerNum"); } }

        [Collation("NOCASE")]
        public string Item { get { return _item; } set { _item = value; OnPropertyChanged("Item"); } }

        // Order is SroNum, SroLine, SroOper, Type, TransNum, SerNum. Type is compared before
        // TransNum, so within one operation the serials of one type group together, and Item is
        // never compared.
        public int CompareTo(FSSROSerials other)
        {
            int result = String.Compare(this.SroNum, other.SroNum);
            if (result == 0)
                result = this.SroLine.CompareTo(other.SroLine);
            if (result == 0)
                result = this.SroOper.CompareTo(other.SroOper);
            if (result == 0)
                result = String.Compare(this.Type, other.Type);
            if (result == 0)
                result = this.TransNum.CompareTo(other.TransNum);
            if (result == 0)
                result = String.Compare(this.SerNum, other.SerNum);
            return result;
        }

        public IParentRecord GetParent(object child)
        {
            // Exact type match only; a subclass or any other record gives null, and a null child
            // throws.
            if (child.GetType() != typeof(FSSROSerials))
                return null;

            FSSROSerials childRecord = (FSSROSerials)child;

            DatabaseIntegration<FSSROMatls> parentDbi = new DatabaseIntegration<FSSROMatls>();
            // Four criteria, all passed as quoted text, must all match one FSSROMatls row.
            FSSROMatls item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(childRecord.SroNum) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) }, { "TransNum", Shared.ValueQuoted(childRecord.TransNum.ToString()) } });

            // A "TBD" order number may have been replaced on upload; LOCAL_RemapFields gives the
            // new one and the lookup is tried once more.
            if (item == null)
            {
                DatabaseIntegration<LOCAL_RemapFields> remap = new DatabaseIntegration<LOCAL_RemapFields>();
                string newNumber = null;
                // The remap lookup runs only for numbers starting with TBD, matching OriginalValue
                // in the SroNum column.
                if (childRecord.SroNum.StartsWith("TBD"))
                    newNumber = remap.GetRecord(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(childRecord.SroNum) } })?.NewValue;
                // The retry reuses SroLine, SroOper and TransNum unchanged; if it also misses,
                // null is returned below.
                if (newNumber != null)
                    item = parentDbi.GetRecord(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(newNumber) }, { "SroLine", Shared.ValueQuoted(childRecord.SroLine.ToString()) }, { "SroOper", Shared.ValueQuoted(childRecord.SroOper.ToString()) }, { "TransNum", Shared.ValueQuoted(childRecord.TransNum.ToString()) } });
            }

            // A found parent goes back wrapped with its RowPointer.
            if (item == null)
                return null;
            else
                return new ParentRecord(item, item.RowPointer);
        }
    }
}
