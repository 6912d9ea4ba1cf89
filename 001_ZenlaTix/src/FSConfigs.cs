/*
 * Holds one component row of a unit configuration, mapped to SQLite. Every stored column reports
 * changes through OnPropertyChanged in its setter. ColorIndicator and HasChildren exist only on
 * the in-memory object and come back at their defaults when rows are reloaded. Rows sort by CompId
 * alone.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// One component of a unit's configuration tree: ParentId names the CompId of the component
    /// above it, and 0 marks the top.
    /// </summary>
    [Table("FSConfigs")]
    public class FSConfigs : BaseData, IComparable<FSConfigs>
    {
        string _description, _serNum, _item, _um;
        int _compId, _parentId;
        decimal? _qty;
        DateTime? _installDate, _removeDate;
        Xamarin.Forms.Color _colorIndicator;
        bool _hasChildren;

        /// <summary>
        /// CompId is the value that other rows' ParentId points at to form the tree.
        /// </summary>
        public int CompId { get { return _compId; } set { _compId = value; OnPropertyChanged("CompId"); } }

        public int ParentId { get { return _parentId; } set { _parentId = value; OnPropertyChanged("ParentId"); } }

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        [Collation("NOCASE")]
        public string SerNum { get { return _serNum; } set { _serNum = value; OnPropertyChanged("SerNum"); } }

        [Collation("NOCASE")]
        public string Item { get { return _item; } set { _item = value; OnPropertyChanged("Item"); } }

        /// <summary>
        /// Qty, InstallDate and RemoveDate are nullable so a missing value stays null instead of
        /// becoming 0 or DateTime.MinValue.
        /// </summary>
        public decimal? Qty { get { return _qty; } set { _qty = value; OnPropertyChanged("Qty"); } }

        public string UM { get { return _um; } set { _um = value; OnPropertyChanged("UM"); } }

        public DateTime? InstallDate { get { return _installDate; } set { _installDate = value; OnPropertyChanged("InstallDate"); } }

        public DateTime? RemoveDate { get { return _removeDate; } set { _removeDate = value; OnPropertyChanged("RemoveDate"); } }

        /// <summary>
        /// ColorIndicator and HasChildren are UI state only, set by the configuration view.
        /// </summary>
        [Ignore]
        [SyncIgnore]
        public Xamarin.Forms.Color ColorIndicator { get { return _colorIndicator; } set { _colorIndicator = value; OnPropertyChanged("ColorIndicator"); } }

        [Ignore]
        [SyncIgnore]
        public bool HasChildren { get { return _hasChildren; } set { _hasChildren = value; OnPropertyChanged("HasChildren"); } }

        public int CompareTo(FSConfigs other)
        {
            // This is a numeric compare, so 2 sorts before 10, where a string compare would put
            // "10" first. ParentId plays no part, so a sorted list is not in tree order.
            return this.CompId.CompareTo(other.CompId);
        }
    }
}
