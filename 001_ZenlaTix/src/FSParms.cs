using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Field-service parameters: a single row with the defaults for new orders, lines,
    /// operations, incidents and material transactions.
    /// </summary>
    [Table("FSParms")]
    public class FSParms : BaseData, IComparable<FSParms>
    {
        public string StatCode { get; set; }
        public string PriorCode { get; set; }
        public string BillCode { get; set; }
        public string BillType { get; set; }
        public string OpStat { get; set; }
        public string MatlTransType { get; set; }

        /// <summary>
        /// There is only one row, so every pair compares as equal, as in Parms.
        /// </summary>
        public int CompareTo(FSParms other)
        {
            return 0;
        }
    }
}
