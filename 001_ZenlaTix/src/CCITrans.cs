/*
 * The record is mapped by SQLite to the CCITrans table, and every property setter stores its value
 * and then calls OnPropertyChanged with the property's name, so bound pages see each assignment.
 * CardSystemId and CardNum also raise their own events after that notification, which lets
 * listeners react to those two fields alone. CompareTo sorts transactions by reference number and,
 * within one reference, by date.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// A credit-card transaction against a service order (RefType "S", RefNum the SroNum). It is
    /// made on the device, completed by the card gateway, and uploaded.
    /// </summary>
    [Table("CCITrans")]
    public class CCITrans : BaseData, IComparable<CCITrans>
    {
        string _cardSystemId, _cardSystem, _cardSystemCurrCode, _cardNum, _cardType, _expDate, _custNum, _custCurrCode, _custRef,
            _shipToName, _address, _zip, _refType, _refNum, _transType, _authCode, _response, _gatewayStoredToken, _userId,
            _password, _merchantId, _createdBy;
        int _custSeq;
        decimal _domAmt, _forAmt, _totalAmt, _exchRate, _paymentExchRate;
        /// <summary>
        /// GatewayTransNum is the only nullable number, so a missing gateway number reads as null
        /// rather than 0; the decimals start at 0, TransDate at DateTime.MinValue and Success at
        /// false.
        /// </summary>
        long? _gatewayTransNum;
        DateTime _transDate;
        bool _success;

        // Raised with a null sender, like the other records.
        public event EventHandler CardSystemIdChanged;
        public event EventHandler CardNumChanged;

        public string CardSystemId
        {
            get { return _cardSystemId; }
            set
            {
                _cardSystemId = value;
                OnPropertyChanged("CardSystemId");
                // Raised after the field and PropertyChanged are updated, so a handler that reads
                // CardSystemId gets the new value; no equality check is made, so assigning the
                // same value fires it again.
                CardSystemIdChanged?.Invoke(null, new EventArgs());
            }
        }

        public string CardSystem { get { return _cardSystem; } set { _cardSystem = value; OnPropertyChanged("CardSystem"); } }

        public string CardSystemCurrCode { get { return _cardSystemCurrCode; } set { _cardSystemCurrCode = value; OnPropertyChanged("CardSystemCurrCode"); } }

        public string CardNum
        {
            get { return _cardNum; }
            set
            {
                _cardNum = value;
                OnPropertyChanged("CardNum");
                // Same order as CardSystemId: field, then PropertyChanged, then this event, on
                // every assignment.
                CardNumChanged?.Invoke(null, new EventArgs());
            }
        }

        public string CardType { get { return _cardType; } set { _cardType = value; OnPropertyChanged("CardType"); } }

        public string ExpDate { get { return _expDate; } set { _expDate = value; OnPropertyChanged("ExpDate"); } }

        /// <summary>
        /// NOCASE makes SQLite comparisons on this column ignore case, so a filter on "c100"
        /// matches a stored "C100".
        /// </summary>
        [Collation("NOCASE")]
        public string CustNum { get { return _custNum; } set { _custNum = value; OnPropertyChanged("CustNum"); } }

        public int CustSeq { get { return _custSeq; } set { _custSeq = value; OnPropertyChanged("CustSeq"); } }

        public string CustCurrCode { get { return _custCurrCode; } set { _custCurrCode = value; OnPropertyChanged("CustCurrCode"); } }

        public string CustRef { get { return _custRef; } set { _custRef = value; OnPropertyChanged("CustRef"); } }

        public string ShipToName { get { return _shipToName; } set { _shipToName = value; OnPropertyChanged("ShipToName"); } }

        public string Address { get { return _address; } set { _address = value; OnPropertyChanged("Address"); } }

        public string Zip { get { return _zip; } set { _zip = value; OnPropertyChanged("Zip"); } }

        public string RefType { get { return _refType; } set { _refType = value; OnPropertyChanged("RefType"); } }

        /// <summary>
        /// Case-insensitive like CustNum, so lookups by SroNum match however the number was typed.
        /// </summary>
        [Collation("NOCASE")]
        public string RefNum { get { return _refNum; } set { _refNum = value; OnPropertyChanged("RefNum"); } }

        public DateTime TransDate { get { return _transDate; } set { _transDate = value; OnPropertyChanged("TransDate"); } }

        public string TransType { get { return _transType; } set { _transType = value; OnPropertyChanged("TransType"); } }

        public decimal DomAmt { get { return _domAmt; } set { _domAmt = value; OnPropertyChanged("DomAmt"); } }

        public decimal ForAmt { get { return _forAmt; } set { _forAmt = value; OnPropertyChanged("ForAmt"); } }

        public decimal TotalAmt { get { return _totalAmt; } set { _totalAmt = value; OnPropertyChanged("TotalAmt"); } }

        public decimal ExchRate { get { return _exchRate; } set { _exchRate = value; OnPropertyChanged("ExchRate"); } }

        public decimal PaymentExchRate { get { return _paymentExchRate; } set { _paymentExchRate = value; OnPropertyChanged("PaymentExchRate"); } }

        public bool Success { get { return _success; } set { _success = value; OnPropertyChanged("Success"); } }

        public string AuthCode { get { return _authCode; } set { _authCode = value; OnPropertyChanged("AuthCode"); } }

        public long? GatewayTransNum { get { return _gatewayTransNum; } set { _gatewayTransNum = value; OnPropertyChanged("GatewayTransNum"); } }

        public string GatewayStoredToken { get { return _gatewayStoredToken; } set { _gatewayStoredToken = value; OnPropertyChanged("GatewayStoredToken"); } }

        public string Response { get { return _response; } set { _response = value; OnPropertyChanged("Response"); } }

        /// <summary>
        /// UserId, Password and MerchantId are the gateway credentials, copied from the chosen
        /// CCISystems row.
        /// </summary>
        public string UserId { get { return _userId; } set { _userId = value; OnPropertyChanged("UserId"); } }

        public string Password { get { return _password; } set { _password = value; OnPropertyChanged("Password"); } }

        public string MerchantId { get { return _merchantId; } set { _merchantId = value; OnPropertyChanged("MerchantId"); } }

        public string CreatedBy { get { return _createdBy; } set { _createdBy = value; OnPropertyChanged("CreatedBy"); } }

        /// <summary>
        /// A null other throws when its RefNum is read. Example: (S100, 10 May) and (S100, 2 May)
        /// tie on RefNum, so the 2 May row sorts first; S099 sorts before both whatever its date.
        /// </summary>
        public int CompareTo(CCITrans other)
        {
            // String.Compare here is culture-aware and case-sensitive, unlike the NOCASE column,
            // so "s100" and "S100" are equal in the database but not in this order; a null RefNum
            // sorts before any text, and two nulls tie.
            int result = String.Compare(this.RefNum, other.RefNum);
            // Only a RefNum tie falls through to the date, making the rows of one order
            // chronological.
            if (result == 0)
                result = this.TransDate.CompareTo(other.TransDate);
            return result;
        }
    }
}
