using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// The valid responses of a list-type measurement; Failure marks a response that fails the
    /// inspection.
    /// </summary>
    [Table("FSMeasTypeResps")]
    public class FSMeasTypeResps : BaseData, IComparable<FSMeasTypeResps>
    {
        [Collation("NOCASE")]
        public string MeasType { get; set; }
        public string Response { get; set; }
        public bool Failure { get; set; }

        public int CompareTo(FSMeasTypeResps other)
        {
            int result = String.Compare(this.MeasType, other.MeasType);
            if (result == 0)
                result = String.Compare(this.Response, other.Response);
            return result;
        }
    }
}
