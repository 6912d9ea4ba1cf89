/*
 * Maps a card transaction response to and from JSON with Newtonsoft.Json. Fields whose JSON names
 * contain spaces, such as "Card number", are mapped through JsonProperty, and the rest use their
 * own field names. Result and InvoiceId are ints, so their JSON values must convert to integers,
 * while amounts and dates are kept as strings.
 */
using Newtonsoft.Json;

namespace ZenlaTix.Droid.Data
{
    public class ResponseVO
    {
        public string Date;
        [JsonProperty(PropertyName = "Merchant Id")]
        public string MerchantId;
        [JsonProperty(PropertyName = "Name on card")]
        public string NameOnCard;
        [JsonProperty(PropertyName = "Card number")]
        public string CardNumber;
        public string LastFourDigits;
        [JsonProperty(PropertyName = "Processed as")]
        public string ProcessedAs;
        public string Address;
        public string Zip;
        [JsonProperty(PropertyName = "Authorization number")]
        public string AuthorizationNumber;
        [JsonProperty(PropertyName = "Card type")]
        public string CardType;
        [JsonProperty(PropertyName = "Reference Number")]
        public string ReferenceNumber;
        [JsonProperty(PropertyName = "Trace Number")]
        public string TraceNumber;
        public string TransactionType;
        public string EntryMethod;
        [JsonProperty(PropertyName = "Response Msg")]
        public string ResponseMsg;
        public int Result;
        public string ClientId;
        public string Amount;
        public int InvoiceId;
        public string CreatedDateFormat;
        public string TransactionDateFormat;
    }
}
