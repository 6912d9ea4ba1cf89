/*
 * Maps a Parms row whose only column is a NOCASE Site; CompareTo treats every pair as equal.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("Parms")]
    public class Parms : BaseData, IComparable<Parms>
    {
        public Parms()
        {
        }

        [Collation("NOCASE")]
        public string Site { get; set; }

        /// <summary>
        /// Post processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void PostProcess(Object sender, EventArgs e)
        {
            // A null sender returns at once; any other sender must be a Parms, or the cast throws
            // InvalidCastException.
            if (sender == null)
            {
                return;
            }

            Parms s = (Parms)sender;
        }

        public int CompareTo(Parms other)
        {
            return 0;
        }
    }
}
