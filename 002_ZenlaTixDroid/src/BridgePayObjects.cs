/*
 * Defines the request and response shapes for a payment exchange serialized with XmlSerializer:
 * the input object is written as a PaymentRequest root element and the output object is read from
 * a PaymentResponse element. Every property is a string, so amounts, dates and codes travel as
 * text and callers do any conversion. Because the members carry no attributes, each property maps
 * to a child element with the same name.
 */
using System.Xml.Serialization;

namespace ZenlaTix.Droid.Data
{
    /// <summary>
    /// XmlRoot only names the root element; when serializing, the order of properties in the class
    /// sets the order of the child elements.
    /// </summary>
    [XmlRoot("PaymentRequest")]
    public class BridgePayInputObject
    {
        public string TenderType { get; set; }
        public string TransType { get; set; }
        public string Amount { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Zip { get; set; }
        public string Street { get; set; }
        public string OrigRefNum { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string MerchantCode { get; set; }
        public string MerchantAccountCode { get; set; }
        public string InvNum { get; set; }
        public string ReferenceID { get; set; }
        public string TerminalType { get; set; }
        public string PartialAuthorization { get; set; }
        public string CardHolderName { get; set; }
        public string CardNumber { get; set; }
        public string Token { get; set; }
        public string ExpDate { get; set; }
        public string CvvNumber { get; set; }
        public string Memo { get; set; }
    }

    /// <summary>
    /// When deserializing, any element missing from the response leaves the matching property null.
    /// </summary>
    [XmlRoot("PaymentResponse")]
    public class BridgePayOutputObject
    {
        public string AuthCode { get; set; }
        public string ApprovedAmount { get; set; }
        public string AvsResponse { get; set; }
        public string BogusAccountNumber { get; set; }
        public string CardType { get; set; }
        public string CvResponse { get; set; }
        public string RefNum { get; set; }
        public string RemainingBalance { get; set; }
        public string RequestedAmount { get; set; }
        public string ResultCode { get; set; }
        public string ResultTxt { get; set; }
        public string Timestamp { get; set; }
        public string ExpirationDate { get; set; }
        public string GatewayMessage { get; set; }
        public string InternalMessage { get; set; }
        public string AVSMessage { get; set; }
        public string CVMessage { get; set; }
        public string IsoCountryCode { get; set; }
        public string IsoRequestDate { get; set; }
        public string NetworkReferenceNumber { get; set; }
        public string Token { get; set; }
        public string Memo { get; set; }
    }
}
