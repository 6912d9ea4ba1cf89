/*
 * SQLite row for a unit of measure and its description; both setters raise OnPropertyChanged, and
 * units sort by code.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace ZenlaTix
{
    [Table("SLUMs")]        
    public class SLUMs: BaseData, IComparable<SLUMs>
    {
        private string _um;
        [Collation("NOCASE")]
        public string UM 
        { 
            get { return _um; }
            set
            {
               _um = value;
                OnPropertyChanged("UM");
            }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            } 
        }

        public SLUMs()
        {
        }
        
        public int CompareTo(SLUMs other)
        {
            // Culture-sensitive String.Compare, so codes that the NOCASE column treats as equal
            // still differ here, e.g. "ea" sorts before "EA".
            if (System.String.Compare(this.UM, other.UM) < 0)
            {
                return -1;

            }
            if (System.String.Compare(this.UM, other.UM) == 0)
            {
                return 0;

            }
            return 1;
        }

        void PostProcess(Object sender, EventArgs e)
        {
            // A null sender returns at once; any other sender must be an SLUMs, or the cast below
            // throws InvalidCastException.
            if (sender is null)
            {
                return;
            }
            SLUMs slUM = (SLUMs)sender;
        }
    }
}
