/*
 * Row type for the CCISystems table: per-card-system gateway settings, currency code and
 * Active/DefaultForCurrCode flags, keyed by BaseData's RowPointer.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("CCISystems")]
    public class CCISystems : BaseData, IComparable<CCISystems>
    {
        [Collation("NOCASE")]
        public string CardSystemId { get; set; }
        [Collation("NOCASE")]
        public string CardSystem { get; set; }
        public string PaymentServer { get; set; }
        public string GatewayUserId { get; set; }
        public string GatewayPassword { get; set; }
        public string GatewayVendId { get; set; }
        public string BankCode { get; set; }
        public string CurrCode { get; set; }
        public bool Active { get; set; }
        public bool DefaultForCurrCode { get; set; }
        public CCISystems()
        {
        }
        /// <summary>
        /// Same ordering as CCICards.CompareTo: culture-aware, case-sensitive String.Compare on
        /// CardSystemId, so ids differing only in case are unequal here though the NOCASE column
        /// treats them as equal.
        /// </summary>
        public int CompareTo(CCISystems other)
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
