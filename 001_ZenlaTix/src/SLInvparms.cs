/*
 * Maps an SLInvparms row of integer and string settings as plain auto-properties, sorted by
 * ParmKey.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLInvparms")]
    public class SLInvparms : BaseData, IComparable<SLInvparms>
    {
        public int ParmKey { get; set; }
        public int SerialLength { get; set; }
        public string LeftPad { get; set; }
        public string NumPad { get; set; }

        public SLInvparms()
        {
        }

        /// <summary>
        /// Compares the integers in ascending order; equal ParmKey values compare equal whatever
        /// the other columns hold.
        /// </summary>
        public int CompareTo(SLInvparms other)
        {
            if (this.ParmKey < other.ParmKey)
            {
                return -1;
            }
            else if (this.ParmKey == other.ParmKey)
            {
                return 0;
            }
            else return 1;
        }
        void PostProcess(Object sender, EventArgs e)
        {
        }
    }
}
