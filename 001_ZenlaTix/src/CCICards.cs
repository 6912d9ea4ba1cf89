/*
 * Row type for the CCICards table: card columns keyed by the inherited RowPointer, sortable by
 * CardSystemId.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("CCICards")]
    public class CCICards : BaseData, IComparable<CCICards>
    {
        [Collation("NOCASE")]
        public string CardSystemId { get; set; }
        [Collation("NOCASE")]
        public string CardSystem { get; set; }
        [Collation("NOCASE")]
        public string CustNum { get; set; }
        public int CustSeq { get; set; }
        public string CardNum { get; set; }
        public Int64 LastStoredGatewayTransNum { get; set; }
        public string GatewayStoredToken { get; set; }
        public string CardType { get; set; }
        public string ExpDate { get; set; }

        public CCICards()
        {
        }

        /// <summary>
        /// Orders by CardSystemId with String.Compare, which is culture-aware and case-sensitive,
        /// unlike the column's NOCASE collation. A null id sorts first, and a null other throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(CCICards other)
        {
            if (String.Compare(CardSystemId, other.CardSystemId) < 0)
            {
                return -1;
            }
            if (String.Compare(CardSystemId, other.CardSystemId) == 0)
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
