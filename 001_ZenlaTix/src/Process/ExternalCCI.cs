/*
 * Bridges credit card authorization to an external app through custom URLs. ProcessExternal turns
 * a pending CCITrans into a launch URL carrying credentials, amount, invoice, address and customer
 * data, and opens it if an installed app can handle it. PostProcessExternalAsync takes a URL whose
 * query holds the gateway response, finds the pending transaction by invoice number, copies the
 * response onto it, announces it as "CardProcessed" and saves it. The parameterless constructor
 * resolves its collaborators from the Xamarin DependencyService and fresh instances; the other
 * takes them directly and rejects nulls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ZenlaTix.DataAccess;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Models;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using ZenlaTix.Wrappers;
using Xamarin.Forms;

namespace ZenlaTix.Process
{
    public class ExternalCCI : IExternalCCI
    {
        private readonly ILogger Logger;
        private readonly IDatabaseIntegration<CCITrans> DB;
        private readonly IIntent Intent;
        private readonly IEssentialsWrapper EssentialsWrapper;
        private readonly IConversion DataConverter;
        private readonly IMessagingCenter XamMessageCenter;

        public ExternalCCI() : this(
            DependencyService.Get<ILogger>(),
            new DatabaseIntegration<CCITrans>(true),
            DependencyService.Get<IIntent>(),
            new EssentialsWrapper(),
            new DataConverter(),
            MessagingCenter.Instance)
        {
        }

        public ExternalCCI(
            ILogger logger,
            IDatabaseIntegration<CCITrans> db,
            IIntent intent,
            IEssentialsWrapper essentialsWrapper,
            IConversion dataConverter,
            IMessagingCenter messagingCenter)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            DB = db ?? throw new ArgumentNullException(nameof(db));
            Intent = intent ?? throw new ArgumentNullException(nameof(intent));
            EssentialsWrapper = essentialsWrapper ?? throw new ArgumentNullException(nameof(essentialsWrapper));
            DataConverter = dataConverter ?? throw new ArgumentNullException(nameof(dataConverter));
            XamMessageCenter = messagingCenter ?? throw new ArgumentNullException(nameof(messagingCenter));
        }

        public async Task<bool> PostProcessExternalAsync(Uri url)
        {
            try
            {
                // Without a query there is no response to apply, so the pending transaction is
                // left as it is.
                if (string.IsNullOrEmpty(url.Query))
                {
                    Logger.WriteToLogAsync(true, string.Format(AppResources.mWMayNotBlank, AppResources.sResponse));
                    return false;
                }
                // Substring(1) drops the leading question mark before splitting the query into
                // key=value pairs.
                string[] empArray = url.Query.Substring(1).Split('&');

                // Starts non-zero, so a response without a result key is treated as a failure.
                var result = 16;
                string message = null;
                string gateWayReferenceNumber = null;
                string authCode = null;
                string refNum = null;
                decimal amount = 0;
                string key = null;
                string val = null;
                string token = null;
                string cardType = null;

                foreach (string x in empArray)
                {
                    // Pairs without an equals sign are skipped, and a repeated key keeps its last
                    // value.
                    if (x.Contains("="))
                    {
                        key = x.Split('=')[0];
                        // Splitting into at most two parts keeps any further equals signs inside
                        // the value, e.g. token=ab=c yields ab=c, which is then percent-decoded.
                        val = Uri.UnescapeDataString(x.Split(new[] { '=' }, 2)[1]);
                        // Keys are matched case-insensitively, and unknown keys are ignored.
                        if (key.ToLower() == "result")
                        {
                            result = DataConverter.GetInteger(val);
                        }
                        else if (key.ToLower() == "message")
                        {
                            message = val;
                        }
                        else if (key.ToLower() == "amount")
                        {
                            amount = DataConverter.GetDecimal(val);
                        }
                        else if (key.ToLower() == "refnum")
                        {
                            gateWayReferenceNumber = val;
                        }
                        else if (key.ToLower() == "invoice")
                        {
                            // The invoice value is the transaction's RefNum, the key used to find
                            // the pending record below.
                            refNum = val;
                        }
                        else if (key.ToLower() == "authcode")
                        {
                            // A literal "(null)" auth code is treated as absent.
                            if (val != "(null)")
                                authCode = val;
                        }
                        else if (key.ToLower() == "cardtype")
                        {
                            cardType = val;
                        }
                        else if (key.ToLower() == "token")
                        {
                            token = val;
                        }
                    }
                }
 
                // Only a record still flagged pending with this RefNum is accepted, so a repeated
                // response for a transaction already saved as processed finds nothing and returns
                // false.
                var tran = await DB.GetRecordAsync(new System.Collections.Generic.Dictionary<string, string> { { "IsPending", "1" }, { "RefNum", Shared.ValueQuoted(refNum) } });

                if (tran == null || tran.RowPointer == null)
                {
                    Logger.WriteToLogAsync(true, string.Format(AppResources.mEMustExistIs, AppResources.sAuthorization, AppResources.sPending, AppResources.sTrue));
                    return false;
                }
                
                StringBuilder msg = new StringBuilder();
                msg.AppendFormat("Message: {0}", message);
                msg.AppendLine();
                msg.AppendFormat("Reference: {0}", gateWayReferenceNumber);
                msg.AppendLine();
                msg.AppendFormat("Auth Code: {0}", authCode);
                msg.AppendLine();
                Logger.WriteToLogAsync(false, msg.ToString());

                // The one amount fills the domestic, foreign and total fields alike, with both
                // exchange rates set to 1.
                tran.CardType = cardType;
                tran.DomAmt = amount;
                tran.ForAmt = amount;
                tran.TotalAmt = amount;
                tran.ExchRate = 1;
                tran.PaymentExchRate = 1;
                tran.GatewayStoredToken = token;
                tran.TransDate = await Intent.GetTime();
                tran.AuthCode = authCode;
                tran.GatewayTransNum = DataConverter.GetLong(gateWayReferenceNumber);

                // A result of 0 means approved; an approval lacking an auth code or reference
                // number returns false before saving, which leaves the record pending.
                if (result == 0)
                {
                    tran.Success = true;
                    if (string.IsNullOrEmpty(authCode))
                    {
                        Logger.WriteToLogAsync(true, string.Format(AppResources.mWMayNotBlank, AppResources.sSSSCCIAuthCode));
                        return false;
                    }
                    if (string.IsNullOrEmpty(gateWayReferenceNumber))
                    {
                        Logger.WriteToLogAsync(true, string.Format(AppResources.mWMayNotBlank, AppResources.sReferenceNumber));
                        return false;
                    }
                }
                else
                {
                    tran.Success = false;
                }

                tran.Response = msg.ToString();
                tran.IsPending = false;
                // Listeners hear about the processed card before the save completes, and hear
                // about it even if the save then fails.
                XamMessageCenter.Send<CCITrans>(tran, "CardProcessed");
                return (await DB.SaveAsync(tran, null, false, true, false, false)).result;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Being async void, it cannot be awaited and its failures are invisible to callers, so
        /// every exception is caught and logged here.
        /// </summary>
        public async void ProcessExternal(CCITrans auth)
        {
            try
            {
                // Password, RefNum, Address and CustNum are escaped without a null fallback, so a
                // null in any of them makes EscapeDataString throw, and the error is only logged.
                string query = string.Format(
                    "csiservicecciext://auth?UserId={0}&Password={1}&MerchantId={2}&Amount={3}&Invoice={4}&Address={5}&Zip={6}&CustomerCode={7}&Token={8}&CustRef={9}&CustSeq={10}&ReturnPath=csiservicemobile://ext",
                    auth.UserId,
                    Uri.EscapeDataString(auth.Password),
                    auth.MerchantId,
                    auth.DomAmt,
                    Uri.EscapeDataString(auth.RefNum),
                    Uri.EscapeDataString(auth.Address),
                    Uri.EscapeDataString(auth.Zip ?? string.Empty),
                    Uri.EscapeDataString(auth.CustNum),
                    Uri.EscapeDataString(auth.GatewayStoredToken ?? string.Empty),
                    Uri.EscapeDataString(auth.CustRef ?? string.Empty),
                    auth.CustSeq);

                // If no installed app can open the URL, the user gets an alert instead.
                if (await EssentialsWrapper.CanOpenAsync(query))
                {
                    await EssentialsWrapper.OpenAsync(query);
                    return;
                }
                Logger.DoAlert(AppResources.AppName, "No app installed to handle external credit card system.");
            }
            catch (Exception exception)
            {
                Logger.WriteToLogAsync(true, exception.Message);
            }
        }
    }
}
