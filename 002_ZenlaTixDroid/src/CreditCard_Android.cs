using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Android.App;
using Android.Content;
using Newtonsoft.Json;
using Xamarin.Forms;
using ZenlaTix.Droid.Data;
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using ZenlaTix.REST;

[assembly: Dependency(typeof(ZenlaTix.Droid.CreditCard_Android))]
// ExternalCCI, through which the external card system goes, logs through the ILogger service.
[assembly: Dependency(typeof(ZenlaTix.Database.SqliteLogger))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Card processing on Android. BridgePay and CenPOS are payment apps on the device: each is
    /// started for a result with the pending transaction (BridgePay's PayGuardian with request
    /// 0x66 and XML, CenPOS with 0x67 and JSON), and MainActivity.OnActivityResult takes their
    /// answer. The external card system is an app reached by a link; it answers with a link to
    /// the app's own scheme, which MainActivity.OnNewIntent passes to PostProcessExternal.
    /// </summary>
    public class CreditCard_Android : ICreditCard
    {
        const int BridgePayRequest = 0x66, CenPOSRequest = 0x67;
        const string PayGuardianAction = "PayGuardian.intent.action.PAYMENT", CenPOSAction = "CenPOS.intent.action.PAYMENT";

        public void ProcessBridgePay(CCITrans auth)
        {
            var request = new BridgePayInputObject
            {
                TenderType = "CREDIT",
                // "A" is an authorization; anything else is a sale.
                TransType = auth.TransType == "A" ? "Auth" : "Sale",
                Amount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", auth.DomAmt),
                Username = auth.UserId,
                Password = auth.Password,
                MerchantCode = auth.MerchantId,
                Zip = auth.Zip,
                Street = auth.Address,
                InvNum = auth.RefNum,
                ReferenceID = auth.RowPointer,
                TerminalType = Shared.LocalSettings?.gBridgePayTerminalType,
                CardNumber = auth.CardNum,
                Token = auth.GatewayStoredToken,
                ExpDate = auth.ExpDate,
            };
            using (var xml = new StringWriter())
            {
                new XmlSerializer(typeof(BridgePayInputObject)).Serialize(xml, request);
                StartPayment(new Intent(PayGuardianAction).PutExtra("PayGuardianRequest", xml.ToString()), BridgePayRequest);
            }
        }

        public void ProcessCenPOS(CCITrans auth)
        {
            var session = new SessionVO
            {
                username = auth.UserId,
                password = auth.Password,
                merchantID = Shared.GetInteger(auth.MerchantId),
            };
            var transaction = new TransactionVO
            {
                Invoice = auth.RefNum,
                ClientId = auth.CustNum,
                Amount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", auth.DomAmt),
                Address = auth.Address,
                Zip = auth.Zip,
                TrxType = auth.TransType == "A" ? "Auth" : "Sale",
                PaymentType = "Credit",
            };
            StartPayment(new Intent(CenPOSAction).PutExtra("Session", JsonConvert.SerializeObject(session)).PutExtra("Transaction", JsonConvert.SerializeObject(transaction)), CenPOSRequest);
        }

        /// <summary>
        /// The CenPOS answer carried in a link: the response and error parameters of its query.
        /// </summary>
        public Task<bool> PostProcessCenPOS(Uri url)
        {
            var parameters = new Dictionary<string, string>();
            foreach (string parameter in url.Query.TrimStart('?').Split('&'))
            {
                string[] pair = parameter.Split(new[] { '=' }, 2);
                if (pair.Length == 2)
                    parameters[pair[0].ToLower()] = Uri.UnescapeDataString(pair[1]);
            }
            parameters.TryGetValue("response", out string response);
            parameters.TryGetValue("error", out string error);
            return PostProcessCenPOS(response, error);
        }

        /// <summary>
        /// Completes the pending transaction with the CenPOS answer (JSON, ResponseVO): result 0
        /// approves it with the amount, authorization and reference that CenPOS gives; any other
        /// result, or an error without a response, declines it. The transaction is announced
        /// ("CardProcessed") and saved.
        /// </summary>
        public async Task<bool> PostProcessCenPOS(string response, string error)
        {
            try
            {
                using (var trans = new DatabaseIntegration<CCITrans>(false))
                {
                    var tran = await trans.GetRecordAsync(new Dictionary<string, string>() { { "IsPending", "1" } });
                    if (tran == null || tran.RowPointer == null)
                    {
                        Shared.WriteToLog(false, "PostProcessCenPOS", "Unable to find pending transaction");
                        return false;
                    }

                    ResponseVO answer = string.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<ResponseVO>(response);
                    tran.Success = answer != null && answer.Result == 0;
                    if (answer != null)
                    {
                        tran.CardType = answer.CardType;
                        tran.AuthCode = answer.AuthorizationNumber;
                        tran.GatewayTransNum = Shared.GetInteger(answer.ReferenceNumber);
                    }
                    if (tran.Success)
                    {
                        tran.DomAmt = Shared.GetDecimal(answer.Amount);
                        tran.ForAmt = tran.DomAmt;
                        tran.TotalAmt = tran.DomAmt;
                    }
                    tran.ExchRate = 1;
                    tran.PaymentExchRate = 1;
                    tran.TransDate = await DependencyService.Get<IIntent>().GetTime();
                    tran.Response = answer?.ResponseMsg ?? error;
                    tran.IsPending = false;
                    Shared.WriteToLog(false, "PostProcessCenPOS", tran.Response);

                    MessagingCenter.Send<CCITrans>(tran, "CardProcessed");
                    return (await trans.SaveAsync(tran, null, false, true, false, false)).result;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "PostProcessCenPOS", ex.Message);
                return false;
            }
        }

        public void ProcessExternal(CCITrans auth)
        {
            new ExternalCCI().ProcessExternal(auth);
        }

        public void PostProcessExternal(Uri url)
        {
            _ = new ExternalCCI().PostProcessExternalAsync(url);
        }

        static void StartPayment(Intent intent, int requestCode)
        {
            try
            {
                ((Activity)(MainActivity)MainActivity.gContext).StartActivityForResult(intent, requestCode);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CreditCard.StartPayment", ex.Message);
            }
        }
    }
}
