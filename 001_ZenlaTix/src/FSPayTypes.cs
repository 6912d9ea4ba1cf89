/*
 * Pay-type lookup row in the FSPayTypes table; lists sort by FsPayType with String.Compare, which
 * is case-sensitive although the column collates NOCASE.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("FSPayTypes")]
    public class FSPayTypes : BaseData, IComparable<FSPayTypes>
    {
        [Collation("NOCASE")]
        public string FsPayType { get; set; }
        public string PayDesc { get; set; }
        public bool ReimbPartner { get; set; }
        public string VendNum { get; set; }

        public int CompareTo(FSPayTypes other)
        {
            return String.Compare(this.FsPayType, other.FsPayType);
        }
    }
}
