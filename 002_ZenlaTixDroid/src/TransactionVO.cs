/*
 * Plain holder of one transaction request's fields; invoice, client id and amount are strings, not
 * numbers.
 */
namespace ZenlaTix.Droid.Data
{
    public class TransactionVO
    {
        public string Invoice;
        public string ClientId;
        public string Amount;
        public string Address;

        public string Email;
        public string Zip;

        public string TrxType;
        public string PaymentType;
    }
}
