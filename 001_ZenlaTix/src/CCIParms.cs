/*
 * Row type for the CCIParms table: an auth type and amount, sortable by ParmKey.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("CCIParms")]
    public class CCIParms : BaseData, IComparable<CCIParms>
    {
        public int ParmKey { get; set; }
        public string AuthType { get; set; }
        public decimal AuthAmount { get; set; }
        public CCIParms()
        {
        }

        /// <summary>
        /// Sorts by ParmKey ascending, so 3 before 7 gives -1. Equal keys give 0, and a null other
        /// throws.
        /// </summary>
        public int CompareTo(CCIParms other)
        {
            if (ParmKey < other.ParmKey)
            {
                return -1;
            }
            if (ParmKey == other.ParmKey)
            {
                return 0;
            }
            return 1;
        }

        void PostProcess(Object sender, EventArgs e)
        {
        }
    }
}
