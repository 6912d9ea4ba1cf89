/*
 * Static helpers that hold the app's global session state and run its main background work. The
 * shared state covers the login settings, the online and sync flags and the busy-spinner count.
 * Setting LocalSettings, online or InSync sends MessagingCenter messages that pages listen for.
 * GetCustomMethods gives the upload step its server method setup for each IDO, and AddCustomField
 * and AddCustomStackToList build Xamarin.Forms controls from SLMobileDeviceFields metadata.
 * UploadData walks the local tables in a fixed order and sends pending rows through
 * RESTIntegration, while DownloadData takes a private semaphore and hands the work to one of two
 * synchronization classes. Many methods catch their own exceptions, and most of those report them
 * through WriteToLog, which shows errors as alerts and stores LOCAL_Log rows according to the log
 * detail level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using Xamarin.Forms;
using System.Globalization;
using System.Threading.Tasks;
using SQLite;
using System.Threading;
using Xamarin.Essentials;
using ZenlaTix.Database;
using ZenlaTix.Factory;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using ZenlaTix.Wrappers;

namespace ZenlaTix
{
    /// <summary>
    /// Every member is static, so the state below is process-wide and shared by every page and view
    /// model that touches it; nothing is tied to an instance.
    /// </summary>
    public class Shared
    {
        // IDO names, as the [Table] attribute of each class gives them.
        public const string sFSSchedules = "FSSchedules";
        public const string sFSSROs = "FSSROs";
        public const string sFSSROLines = "FSSROLines";
        public const string sFSSROOpers = "FSSROOpers";
        public const string sFSSROReasons = "FSSROReasons";
        public const string sFSSROLabors = "FSSROLabors";
        public const string sFSSROMiscs = "FSSROMiscs";
        public const string sFSSROMatls = "FSSROMatls";
        public const string sFSSROInspects = "FSSROInspects";
        public const string sFSIncidents = "FSIncidents";
        public const string sFSIncReasons = "FSIncReasons";
        public const string sFSPartners = "FSPartners";
        public const string sFSPartnerLocs = "FSPartnerLocs";
        public const string sFSUnits = "FSUnits";
        public const string sSLObjectNotes = "SLObjectNotes";
        public const string sCCITrans = "CCITrans";
        public const string sFSSignatures = "FSSignatures";

        /// <summary>
        /// Default list filter values of a new settings row (the numbers LocalSettingsViewModel
        /// also gives a new row).
        /// </summary>
        public enum ListFilters { No = 0, All = 2 }

        /// <summary>
        /// Default attachment handling of a new settings row, stored in gHandleAttachmentsInt.
        /// </summary>
        public enum HandleAttachments { DoNotAttach = 2 }

        public static List<string> UploadInProgress = new List<string>();

        public static Task MobileFieldTask;

        /// <summary>
        /// Backing field for LocalSettings. It stays null until the first assignment, which is why
        /// UploadData, DownloadData, WriteToLog and IsPartnerLocationLoggingEnabled test for null
        /// before reading settings.
        /// </summary>
        private static LOCAL_Settings _settings = null;
        /// <summary>
        /// Each WriteToLog call that reaches the storage step assigns a new instance here and
        /// disposes it at the end of that using block.
        /// </summary>
        private static DatabaseIntegration<LOCAL_Log> logs;

        public static List<SLMobileDeviceIDOs> CustomForms = new List<SLMobileDeviceIDOs>();

        /// <summary>
        /// Backing field for online. It starts false, so the first assignment of true counts as a
        /// change and sends UIUpdate.
        /// </summary>
        private static bool _online = false;
        /// <summary>
        /// UploadData creates a new one on every run, and DownloadData creates one only when this
        /// is null. It carries the counters, the status text, the Detail log and the Cancel flag
        /// that the upload loops poll before each record.
        /// </summary>
        public static SyncStatus CurrentSyncStatus = null;

        /// <summary>
        /// SetBusy uses this only as a counter: every pushed value is 1 and only Count is ever
        /// read. It is created lazily by the first SetBusy call that finds the menu page in place.
        /// </summary>
        private static Stack<int> _busyStack;

        public static readonly SemaphoreSlim DbSemaphore = new SemaphoreSlim(1, 1);

        public static TargetIdiom DefaultIdiom;

        /// <summary>
        /// Single-slot gate used only by DownloadData. A caller that cannot take it within 12
        /// milliseconds gets false instead of queuing behind the running download.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public static DateTime lastOnlineCheck { get; set; }
        /// <summary>
        /// MessagingCenter's UIUpdate is sent only on a real change, so assigning the value it
        /// already has sends nothing.
        /// </summary>
        public static bool online
        {
            get => _online;
            set
            {
                if (_online != value)
                {
                    _online = value;
                    // The empty string is the sender object, and listeners subscribe by the
                    // UIUpdate message name.
                    MessagingCenter.Send("", "UIUpdate");
                }
            }
        }

        /// <summary>
        /// Exposes the counter stack itself. Replacing or clearing it from outside changes how many
        /// SetBusy(false) calls are needed before the spinner hides.
        /// </summary>
        public static Stack<int> BusyStack { get => _busyStack; set => _busyStack = value; }

        /// <summary>
        /// Site and SiteTimeZone are filled by SetSiteAndTimeZoneAsync from the first SLSites row
        /// and keep their previous values when that table is empty.
        /// </summary>
        public static string Site { get; set; }
        public static string SiteTimeZone { get; set; }

        private static bool _inSync;
        /// <summary>
        /// Unlike online, every assignment sends SyncStatus, even when the value does not change.
        /// UploadData and DownloadData both read this flag as their in-progress guard, so a second
        /// call made while it is true returns early.
        /// </summary>
        public static bool InSync
        {
            get => _inSync;
            set
            {
                _inSync = value;
                MessagingCenter.Send("sync", "SyncStatus");
            }
        }
        /// <summary>
        /// Set to true at the start of UploadData and cleared on every exit path of that method:
        /// completion, cancel, loss of connection and exception.
        /// </summary>
        public static bool InUpload { get; set; }
        /// <summary>
        /// While this is true, WriteToLog still shows alerts but stores nothing.
        /// </summary>
        public static bool InitializingTables { get; set; }
        public static bool TablesInitialized { get; set; }

        /// <summary>
        /// Of these four values only rightMargin is read in this class, by GetNotes to size wrapped
        /// note lines. All four are public and can be changed by other code.
        /// </summary>
        public static int bottomMargin = 740;
        public static int leftMargin = 36;
        public static int topMargin = 36;
        public static int rightMargin = 570;

        /// <summary>
        /// Assigning replaces the whole settings object but keeps the current session. If the
        /// previous object is logged in, its partner detail, password, token, login flag and
        /// LastLocUpdate are copied onto the new value before it is stored.
        /// </summary>
        public static LOCAL_Settings LocalSettings
        {
            get => _settings;
            set
            {
                // The copy writes into the incoming object itself, before the swap. A settings row
                // freshly read from the database therefore does not drop the signed-in state kept
                // in memory.
                if (_settings != null && _settings.bIsLoggedIn)
                {
                    value.gPartnerDetail = _settings.gPartnerDetail;
                    value.gPwd = _settings.gPwd;
                    value.gToken = _settings.gToken;
                    value.bIsLoggedIn = _settings.bIsLoggedIn;
                    value.LastLocUpdate = _settings.LastLocUpdate;
                }

                // The old object is kept so the language can be compared after the new one is
                // stored.
                var oldValue = _settings;
                _settings = value;

                // && binds tighter than ||, so this covers two cases. The first is that both
                // objects exist and their gLanguageID values differ. The second is a first
                // assignment whose gLanguageID is set. For example, old A and new B triggers a
                // change, old A and new A does not, and old null with a new language of null does
                // not.
                if (oldValue != null && value != null && oldValue.gLanguageID != value.gLanguageID ||
                    (oldValue == null && value != null && value.gLanguageID != null))
                {
                    // The culture comes from the platform ILocalize service, not from gLanguageID
                    // itself. It is applied to AppResources first, then to the platform locale,
                    // and only then are pages told through LanguageChanged.
                    CultureInfo ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                    AppResources.Culture = ci;
                    DependencyService.Get<ILocalize>().SetLocale(ci);
                    MessagingCenter.Send("setting", "LanguageChanged");
                }
            }
        }

        /// <summary>
        /// Builds a single-quoted literal with embedded quotes doubled, which is how the filter
        /// dictionaries in this class receive their values. For example, O'Neil becomes 'O''Neil'.
        /// Null or empty input returns an empty string rather than a pair of quotes.
        /// </summary>
        public static string ValueQuoted(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }

            // Quotes are doubled before the value is wrapped; in the reverse order the wrapping
            // quotes would be doubled too.
            value = value.Replace("'", "''");
            value = "'" + value + "'";

            return value;
        }

        /// <summary>
        /// Counts busy requests so that nested operations share one spinner. The first true shows
        /// it, later trues only add to the count, and the spinner hides when the count returns to
        /// zero. For example, true, true, false leaves the count at 1 with the spinner still shown,
        /// and one more false hides it.
        /// </summary>
        public static void SetBusy(bool IsBusy)
        {
            // Nothing happens unless MainPage is a MenuDetailPage whose Detail is a
            // CustomNavigationPage. On any other page a call neither changes the count nor touches
            // a spinner.
            if (Application.Current.MainPage != null &&
                Application.Current.MainPage?.GetType() == typeof(MenuDetailPage) &&
                ((MenuDetailPage)Application.Current.MainPage).Detail != null &&
                ((MenuDetailPage)Application.Current.MainPage).Detail?.GetType() == typeof(CustomNavigationPage))
            {
                // The stack is created on the first call that passes the page check, so the static
                // field can stay null until then.
                if (_busyStack == null)
                {
                    _busyStack = new Stack<int>();
                }

                // Only the transition from zero to one shows the spinner; later true calls only
                // push.
                if (IsBusy && _busyStack.Count == 0)
                {
                    _busyStack.Push(1);
                    ((CustomNavigationPage)((MenuDetailPage)Application.Current.MainPage).Detail).ShowSpinner();
                }
                else if (IsBusy && _busyStack.Count > 0)
                {
                    _busyStack.Push(1);
                }
                else if (!IsBusy && _busyStack.Count > 1)
                {
                    // With more than one request outstanding, one is released and the spinner
                    // stays.
                    _busyStack.Pop();
                }
                else if (!IsBusy && _busyStack.Count == 1)
                {
                    // This is the last outstanding request: the count drops to zero and the
                    // spinner hides. A false that arrives with the count already at zero hides the
                    // spinner again without popping, so the count never goes below zero.
                    _busyStack.Pop();
                    ((CustomNavigationPage)((MenuDetailPage)Application.Current.MainPage).Detail).HideSpinner();
                }
                else if (!IsBusy && _busyStack.Count == 0)
                {
                    ((CustomNavigationPage)((MenuDetailPage)Application.Current.MainPage).Detail).HideSpinner();
                }
            }
        }

        /// <summary>
        /// Returns the field metadata rows for one IDO, ordered by Sequence, so callers can build
        /// controls in display order with AddCustomField. The IDO name is passed through
        /// ValueQuoted before it goes into the filter.
        /// </summary>
        public static List<SLMobileDeviceFields> GetCustomFields(string IDO)
        {
            using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
            {
                // The list is returned from inside the using block; it is a plain list and remains
                // usable after the database wrapper is disposed.
                return dbFields.GetRecords(new Dictionary<string, string>
                {
                    {
                        "IDO", ValueQuoted(IDO)
                    }
                }, "", 0, "Sequence ASC");
            }
        }

        /// <summary>
        /// Returns, through out parameters, the server-side work tied to uploading one IDO's
        /// records. This is a list of methods to run before upload, plus an optional custom insert
        /// or update method, the IDO it is called on and its parameter names. Only the IDO names
        /// tested below get entries; any other name returns an empty pre-upload list and nulls for
        /// every other output.
        /// </summary>
        public static void GetCustomMethods(string _IDO, out List<PreUploadMethod> _PreUploadMethods, out string _CustomUpdateIDO, out string _CustomUpdateMethod, out Dictionary<string, string> _CustomUpdateParms, out string _CustomInsertIDO, out string _CustomInsertMethod, out Dictionary<string, string> _CustomInsertParms, out int? _CustomInsertInfobarIndex)
        {
            // The outputs are assigned before the try so that they are definitely assigned even
            // when the catch runs, as C# requires of out parameters before the method returns.
            _PreUploadMethods = new List<PreUploadMethod>();
            _CustomUpdateIDO = null;
            _CustomUpdateMethod = null;
            _CustomUpdateParms = null;
            _CustomInsertIDO = null;
            _CustomInsertMethod = null;
            _CustomInsertParms = null;
            _CustomInsertInfobarIndex = null;

            try
            {
                List<MethodParm> pmlist;
                // The tests compare _IDO with literal strings of the same text as the constants at
                // the top of the class, and the first match wins.
                if (_IDO == "CCITrans")
                {
                    // Card transactions get one pre-upload call, CCITotalAmtChangedSp, registered
                    // for MethodActivation.Insert. CustNum, CardSystemId and TotalAmt are inputs.
                    // The four amount and rate entries are created with output true and inputparm
                    // false, and Infobar carries the boinfobar flag.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("CustNum"),
                        MethodParmFactory.Create("CardSystemId"),
                        MethodParmFactory.Create("TotalAmt", type: typeof(decimal?)),
                        MethodParmFactory.Create("DomAmt", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("ForAmt", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("ExchRate", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("PaymentExchRate", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Infobar", inputparm: false, boinfobar: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("CCITrans", "CCITotalAmtChangedSp", pmlist, MethodActivation.Insert));
                    // Inserts for this IDO are sent to Portal_CCILogTransSp on CCITrans itself,
                    // with the parameter names listed below.
                    _CustomInsertIDO = "CCITrans";
                    _CustomInsertMethod = "Portal_CCILogTransSp";
                    // Every name maps to null except two. AutoPostOpenPayment is fixed at "0", and
                    // BackEndUserName takes the signed-in user name at the moment this method
                    // runs. If LocalSettings is null at that point, the read throws and the catch
                    // logs it, and the caller gets the pre-upload entry and the insert IDO and
                    // method name, with _CustomInsertParms still null.
                    _CustomInsertParms = new Dictionary<string, string>
                    {
                        { "CustNum", null },
                        { "GatewayTransNum", null },
                        { "AuthCode", null },
                        { "TransType", null },
                        { "TotalAmt", null },
                        { "Success", null },
                        { "RefType", null },
                        { "RefNum", null },
                        { "CardType", null },
                        { "Response", null },
                        { "CardSystem", null },
                        { "ForAmt", null },
                        { "ExchRate", null },
                        { "AutoPostOpenPayment", "0" },
                        { "GatewayLongTransNum", null },
                        { "GatewayStoredToken", null },
                        { "CustRef", null },
                        { "BackEndUserName", (LocalSettings.gUserName) },
                        { "AuthBachID", null },
                        { "ExpDate", null },
                        { "CardLast4Digits", null },
                        { "Infobar", null },
                        { "CardSystemId", null },
                        { "DomAmt", null },
                        { "PaymentExchRate", null }
                    };
                }
                else if (_IDO == "FSSROLines")
                {
                    // New service order lines get one pre-upload entry, registered against FSSROs
                    // with the method name QUERY. It takes SroNum and marks SroType and Pricecode
                    // as outputs.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroType", output: true),
                        MethodParmFactory.Create("Pricecode", output: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROs", "QUERY", pmlist, MethodActivation.Insert));
                }
                else if (_IDO == "FSIncidents")
                {
                    // Incidents get three pre-upload entries, added in this order: an FSPartners
                    // entry with method name LOCALQUERY, SSSFSIncGetUnitInfoSp, and
                    // SSSFSIncPriorityDatesSp. In the first, PartnerId is created with a fixed
                    // second argument and Dept is an output.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("PartnerId", "P~SSR"),
                        MethodParmFactory.Create("Dept", output: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSPartners", "LOCALQUERY", pmlist, MethodActivation.Insert));
                    // The unit information entry mixes plain inputs such as IncNum, CustNum and
                    // SerNum with many entries marked inputparm false. Region, PriorCode and
                    // CustItem are marked as outputs. It is registered for
                    // MethodActivation.Insert.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("IncNum"),
                        MethodParmFactory.Create("CustNum"),
                        MethodParmFactory.Create("CustSeq", type: typeof(int?)),
                        MethodParmFactory.Create("SerNum"),
                        MethodParmFactory.Create("UnitDesc"),
                        MethodParmFactory.Create("UnitExists", type: typeof(int)),
                        MethodParmFactory.Create("UnitCustNum"),
                        MethodParmFactory.Create("UnitCustSeq", inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("Item", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("ItemDesc", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("ItemExists", inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("ItemUM", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("Region", output: true),
                        MethodParmFactory.Create("RegionDesc"),
                        MethodParmFactory.Create("PromptMsgBadCust", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("PromptMsgNoUnit", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("Infobar", inputparm: false, boinfobar: true, type: typeof(string)),
                        MethodParmFactory.Create("PriorCode", output: true, inputparm: false),
                        MethodParmFactory.Create("PriorCodeDesc"),
                        MethodParmFactory.Create("CustItem", output: true),
                        MethodParmFactory.Create("PriorCode", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("UnitUsrNum"),
                        MethodParmFactory.Create("UnitUsrSeq", type: typeof(int?))
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSIncidents", "SSSFSIncGetUnitInfoSp", pmlist, MethodActivation.Insert));
                    // The priority dates entry outputs FollowupDate, WarningDate and DueDate from
                    // IncDate, CustNum and SerNum.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("PriorCode", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("IncDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("CustNum"),
                        MethodParmFactory.Create("SerNum"),
                        MethodParmFactory.Create("Item", inputparm: false, type: typeof(string)),
                        MethodParmFactory.Create("FollowupDate", output: true, inputparm: false, type: typeof(DateTime?)),
                        MethodParmFactory.Create("WarningDate", output: true, inputparm: false, type: typeof(DateTime?)),
                        MethodParmFactory.Create("DueDate", output: true, inputparm: false, type: typeof(DateTime?)),
                        MethodParmFactory.Create("Infobar", inputparm: false, boinfobar: true, type: typeof(string))
                    };
                    // This is registered with MethodActivation.Both, and it is the only factory
                    // call in this method that passes a fifth argument, the property name
                    // PriorCode.
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSIncidents", "SSSFSIncPriorityDatesSp", pmlist, MethodActivation.Both, "PriorCode"));
                }
                else if (_IDO == "FSSROOpers")
                {
                    // Operation defaults come from SSSFSSROOperDefaultsSp on insert only. SroNum,
                    // SroLine and Stat are the plain entries, and most of the others are outputs
                    // for product, warehouse, billing, revenue location, partner, price, tax and
                    // department values.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("ProductCode", output: true),
                        MethodParmFactory.Create("Whse", output: true),
                        MethodParmFactory.Create("BillCode", output: true),
                        MethodParmFactory.Create("BillType", output: true),
                        MethodParmFactory.Create("Stat"),
                        MethodParmFactory.Create("CgsRevLocLabor", output: true, inputparm: false),
                        MethodParmFactory.Create("CgsRevLocMatl", output: true, inputparm: false),
                        MethodParmFactory.Create("CgsRevLocMisc", output: true, inputparm: false),
                        MethodParmFactory.Create("AccumWip", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("PlanReq", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("UseEst", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("PartnerId", output: true),
                        MethodParmFactory.Create("Pricecode", output: true),
                        MethodParmFactory.Create("ExtendMatlTrans", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("ExtendLbrTrans", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("ExtendMiscTrans", output: true, inputparm: false, type: typeof(int?)),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("Dept", output: true, inputparm: false),
                        MethodParmFactory.Create("Infobar", boinfobar: true)
                    };
                    // This is the only pre-upload entry for operations; updates to operations run
                    // nothing here.
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROOpers", "SSSFSSROOperDefaultsSp", pmlist, MethodActivation.Insert));
                }
                else if (_IDO == "FSSROMatls")
                {
                    // Material transactions register three entries, each with
                    // MethodActivation.Both: validation, then cost, price and tax, then item
                    // defaults. Table and Level are both created with the fixed value Matl; the
                    // misc and labor blocks below use the same two names with Misc and Labor.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("Table", "Matl"),
                        MethodParmFactory.Create("Level", "Matl"),
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("PostDate", output: true, type: typeof(DateTime?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("ReimbPartner", output: true, type: typeof(int?)),
                        MethodParmFactory.Create("Dept", output: true, inputparm: false),
                        MethodParmFactory.Create("Whse", output: true),
                        MethodParmFactory.Create("BillCode", output: true),
                        MethodParmFactory.Create("TransType"),
                        MethodParmFactory.Create("RtnToStock", output: true, type: typeof(int?)),
                        MethodParmFactory.Create("Item", output: true, inputparm: false),
                        MethodParmFactory.Create("Description", output: true),
                        MethodParmFactory.Create("UM", output: true),
                        MethodParmFactory.Create("Unit"),
                        MethodParmFactory.Create("MatlQtyConv", type: typeof(decimal?)),
                        MethodParmFactory.Create("CostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("PriceConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Lot", output: true),
                        MethodParmFactory.Create("Loc", output: true),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("VatLabel"),
                        MethodParmFactory.Create("ExchDate", output: true, type: typeof(DateTime?)),
                        MethodParmFactory.Create("UsageType", output: true, inputparm: false),
                        MethodParmFactory.Create("SerialTracked", type: typeof(int?)),
                        MethodParmFactory.Create("LotTracked", type: typeof(int?)),
                        MethodParmFactory.Create("MatlCostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("LbrCostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("FovhdCostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("VovhdCostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("OutCostConv", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Disc", output: true, inputparm: false, type: typeof(decimal)),
                        MethodParmFactory.Create("Pricecode", output: true, inputparm: false),
                        MethodParmFactory.Create("PriceCurrCode"),
                        MethodParmFactory.Create("Prompt", boinfobar: true),
                        MethodParmFactory.Create("PromptButtons"),
                        MethodParmFactory.Create("Infobar", boinfobar: true),
                        MethodParmFactory.Create("CustItem", output: true, inputparm: false),
                        MethodParmFactory.Create("SROCustNum"),
                        MethodParmFactory.Create("CurAmtFormat"),
                        MethodParmFactory.Create("CurCstPrcFormat"),
                        MethodParmFactory.Create("Type"),
                        MethodParmFactory.Create("ReimbTaxCode1", output: true),
                        MethodParmFactory.Create("ReimbTaxCode2", output: true),
                        MethodParmFactory.Create("ReimbMethod"),
                        MethodParmFactory.Create("ItemExists", type: typeof(int?)),
                        MethodParmFactory.Create("TrxRestrictCode", infobar: true),
                        MethodParmFactory.Create("Revision", infobar: true),
                        MethodParmFactory.Create("TrackEcn", infobar: true)
                    };
                    // TrxRestrictCode, Revision and TrackEcn above are created with the infobar
                    // flag, while Prompt and Infobar use boinfobar.
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROMatls", "SSSFSSROTransValidSROMatlSp", pmlist, MethodActivation.Both));
                    // The second list takes, as plain entries, several names that the validation
                    // list marks as outputs, such as Whse, Loc, Lot, BillCode, UM, TaxCode1 and
                    // TaxCode2. RefType is its only output.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("Item"),
                        MethodParmFactory.Create("Whse"),
                        MethodParmFactory.Create("Loc"),
                        MethodParmFactory.Create("Lot"),
                        MethodParmFactory.Create("BillCode"),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("Pricecode"),
                        MethodParmFactory.Create("MatlQtyConv", type: typeof(decimal?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("UM"),
                        MethodParmFactory.Create("MatlCostConv", type: typeof(decimal?)),
                        MethodParmFactory.Create("PriceConv", type: typeof(decimal?)),
                        MethodParmFactory.Create("Disc", type: typeof(decimal?)),
                        MethodParmFactory.Create("TaxCode1"),
                        MethodParmFactory.Create("TaxCode2"),
                        MethodParmFactory.Create("Infobar", boinfobar: true),
                        MethodParmFactory.Create("Cost", type: typeof(decimal?)),
                        MethodParmFactory.Create("CustItem"),
                        MethodParmFactory.Create("RefType", output: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROMatls", "SSSFSSROTransCstPrcTaxSp", pmlist, MethodActivation.Both));
                    // In the item defaults entry Item is the only input; Origin, CommCode and
                    // UnitWeight are outputs with inputparm false.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("Item"),
                        MethodParmFactory.Create("Origin", output: true, inputparm: false),
                        MethodParmFactory.Create("CommCode", output: true, inputparm: false),
                        MethodParmFactory.Create("UnitWeight", output: true, inputparm: false, type: typeof(decimal?))
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROMatls", "SSSFSSROTransGetItemDefSp", pmlist, MethodActivation.Both));
                }
                else if (_IDO == "FSSROMiscs")
                {
                    // Misc transactions follow the material validation shape, with MiscCode, Cost
                    // and Price in place of the item and cost conversion entries.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("Table", "Misc"),
                        MethodParmFactory.Create("Level", "Misc"),
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("PostDate", output: true, type: typeof(DateTime?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("PartnerCurrCode"),
                        MethodParmFactory.Create("Dept", output: true, inputparm: false),
                        MethodParmFactory.Create("Whse", output: true),
                        MethodParmFactory.Create("BillCode", output: true),
                        MethodParmFactory.Create("MiscCode", output: true),
                        MethodParmFactory.Create("Description", output: true),
                        MethodParmFactory.Create("Cost", inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Price", inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("VatLabel"),
                        MethodParmFactory.Create("PriceCurrCode"),
                        MethodParmFactory.Create("Prompt", boinfobar: true),
                        MethodParmFactory.Create("PromptButtons"),
                        MethodParmFactory.Create("Disc", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Infobar", boinfobar: true),
                        MethodParmFactory.Create("CurAmtFormat"),
                        MethodParmFactory.Create("CurCstPrcFormat"),
                        MethodParmFactory.Create("Type"),
                        MethodParmFactory.Create("ReimbTaxCode1", output: true),
                        MethodParmFactory.Create("ReimbTaxCode2", output: true),
                        MethodParmFactory.Create("ReimbMethod")
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROMiscs", "SSSFSSROTransValidSROMiscSp", pmlist, MethodActivation.Both));
                    // Unlike its material counterpart, this cost, price and tax entry is
                    // registered for MethodActivation.Insert only. Qty is an input, and Price,
                    // TaxCode1 and TaxCode2 are outputs.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("MiscCode"),
                        MethodParmFactory.Create("BillCode"),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("Qty", type: typeof(decimal?)),
                        MethodParmFactory.Create("Cost", inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Price", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("Infobar", boinfobar: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROMiscs", "SSSFSSROTransMiscCstPrcTaxSp", pmlist, MethodActivation.Insert));
                }
                else if (_IDO == "FSSROLabors")
                {
                    // Labor transactions mirror the misc block with WorkCode, LbrCost and Rate.
                    // Here Disc is an output that is still an input, unlike in the misc list.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("Table", "Labor"),
                        MethodParmFactory.Create("Level", "Labor"),
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("PostDate", output: true, type: typeof(DateTime?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("PartnerCurrCode"),
                        MethodParmFactory.Create("Dept", output: true, inputparm: false),
                        MethodParmFactory.Create("Whse", output: true),
                        MethodParmFactory.Create("BillCode", output: true),
                        MethodParmFactory.Create("WorkCode", output: true),
                        MethodParmFactory.Create("Description", output: true),
                        MethodParmFactory.Create("LbrCost", inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Rate", inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("VatLabel"),
                        MethodParmFactory.Create("PriceCurrCode"),
                        MethodParmFactory.Create("Prompt", boinfobar: true),
                        MethodParmFactory.Create("PromptButtons"),
                        MethodParmFactory.Create("Disc", output: true, type: typeof(decimal?)),
                        MethodParmFactory.Create("Infobar", boinfobar: true),
                        MethodParmFactory.Create("CurAmtFormat"),
                        MethodParmFactory.Create("CurCstPrcFormat"),
                        MethodParmFactory.Create("Type"),
                        MethodParmFactory.Create("ReimbTaxCode1", output: true),
                        MethodParmFactory.Create("ReimbTaxCode2", output: true),
                        MethodParmFactory.Create("ReimbMethod")
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROLabors", "SSSFSSROTransValidSROLaborSp", pmlist, MethodActivation.Both));
                    // HrsWorked and HrsToBill are the inputs that differ from the misc version;
                    // LbrCost and Rate come back as outputs. Like misc, this entry runs on insert
                    // only.
                    pmlist = new List<MethodParm>
                    {
                        MethodParmFactory.Create("SroNum"),
                        MethodParmFactory.Create("SroLine", type: typeof(int?)),
                        MethodParmFactory.Create("SroOper", type: typeof(int?)),
                        MethodParmFactory.Create("WorkCode"),
                        MethodParmFactory.Create("BillCode"),
                        MethodParmFactory.Create("TransDate", type: typeof(DateTime?)),
                        MethodParmFactory.Create("PartnerId"),
                        MethodParmFactory.Create("HrsWorked", type: typeof(decimal?)),
                        MethodParmFactory.Create("HrsToBill", type: typeof(decimal?)),
                        MethodParmFactory.Create("LbrCost", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("Rate", output: true, inputparm: false, type: typeof(decimal?)),
                        MethodParmFactory.Create("TaxCode1", output: true),
                        MethodParmFactory.Create("TaxCode2", output: true),
                        MethodParmFactory.Create("Infobar", boinfobar: true)
                    };
                    _PreUploadMethods.Add(PreUploadMethodFactory.Create("FSSROLabors", "SSSFSSROTransLaborCstPrcTaxSp", pmlist, MethodActivation.Insert));
                }
                else if (_IDO == "SLObjectNotes")
                {
                    // Notes use CUNotesSp for both insert and update, with the same ten parameter
                    // names, while _CustomInsertIDO and _CustomUpdateIDO stay null. Two separate
                    // dictionaries are built, so filling one for an insert leaves the update set
                    // untouched.
                    _CustomInsertMethod = "CUNotesSp";
                    _CustomInsertParms = new Dictionary<string, string>
                    {
                        { "NhObjectName", null },
                        { "RefRowPointer", null },
                        { "DerType", null },
                        { "NhNoteFlag", null },
                        { "DerDesc", null },
                        { "DerContent", null },
                        { "ObjectNoteToken", null },
                        { "SystemNoteToken", null },
                        { "UserNoteToken", null },
                        { "SpecificNoteToken", null }
                    };
                    _CustomUpdateMethod = "CUNotesSp";
                    _CustomUpdateParms = new Dictionary<string, string>
                    {
                        { "NhObjectName", null },
                        { "RefRowPointer", null },
                        { "DerType", null },
                        { "NhNoteFlag", null },
                        { "DerDesc", null },
                        { "DerContent", null },
                        { "ObjectNoteToken", null },
                        { "SystemNoteToken", null },
                        { "UserNoteToken", null },
                        { "SpecificNoteToken", null }
                    };
                }
                else if (_IDO == "FSSROs")
                {
                    // New service orders are created through MobileSROCreateSp, called on the
                    // FSPartners IDO rather than on FSSROs. No pre-upload entries are registered
                    // for this IDO.
                    _CustomInsertIDO = "FSPartners";
                    _CustomInsertMethod = "MobileSROCreateSp";
                    _CustomInsertParms = new Dictionary<string, string>{
                        {"RowPointer", null},
                        {"Description", null},
                        {"CustNum", null},
                        {"CustSeq", null},
                        {"PartnerId", null},
                        {"Contact",null},
                        {"Email",null},
                        {"Phone",null},
                        {"SroStat", null},
                        {"StatCode", null},
                        {"PriorCode", null},
                        {"BillCode", null},
                        {"BillType", null},
                        {"OpenDate", null},
                        {"CloseDate", null},
                        {"Infobar", null}
                    };
                    // 15 is the zero-based position of Infobar in the parameter list as written:
                    // RowPointer is 0 and CloseDate is 14. Adding or reordering keys before
                    // Infobar requires moving this index with them.
                    _CustomInsertInfobarIndex = 15;
                }
            }
            catch (Exception ex)
            {
                // WriteToLog is called with bException true, so the message is also shown as an
                // alert.
                Shared.WriteToLog(true, "GetCustomMethods", ex.Message);
            }
        }

        /// <summary>
        /// Opens the child list named by selection for the current record. It finds the child
        /// collection by caption, builds a filter from the IDO link rows that tie child properties
        /// to parent properties, and pushes the page that matches the child IDO. Because the method
        /// is async void, callers cannot await it; navigation happens after it returns, and every
        /// failure is caught and logged here.
        /// </summary>
        public static async void CallCustomChild(List<SLMobileDeviceChildIDOs> ChildCollections, string selection, object CurrentRecord, PropertyInfo[] parentProperties, List<SLMobileDeviceFields> CustomFields, string refNum = null, int? refLine = null, int? refRelease = null)
        {
            try
            {
                SLMobileDeviceChildIDOs child = null;
                // The first collection whose ListCaption equals selection wins. If none matches,
                // nothing opens and nothing is logged.
                foreach (SLMobileDeviceChildIDOs cchild in ChildCollections)
                {
                    if (selection == cchild.ListCaption)
                    {
                        child = cchild;
                        break;
                    }
                }

                if (child != null)
                {
                    string parentProp = "";
                    string childProp = "";

                    Dictionary<string, string> childFilter = new Dictionary<string, string>();
                    List<SLMobileDeviceFields> childFields = new List<SLMobileDeviceFields>();

                    // The child's own field metadata is loaded so that link property names can be
                    // turned into local column names for the filter.
                    using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
                    {
                        // The query is awaited inside the using block, so the database wrapper
                        // stays open until it completes.
                        childFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>
                        {
                            {
                                "IDO", ValueQuoted(child.IdoName)
                            }
                        }, "", 0, "Sequence ASC");
                    }

                    // Each link row pairs a child property with a parent property for this child
                    // and parent IDO pair. Every link whose parent value turns out non-null adds
                    // one entry to childFilter.
                    using (DatabaseIntegration<SLMobileDeviceIDOLinks> dbLinks = new DatabaseIntegration<SLMobileDeviceIDOLinks>())
                    {
                        foreach (SLMobileDeviceIDOLinks link in dbLinks.GetRecords(new Dictionary<string, string>
                            {
                                {
                                    "IdoName", ValueQuoted(child.IdoName)
                                },
                                {
                                    "ParentIdoName", ValueQuoted(child.ParentIdoName)
                                }
                            }))
                        {
                            // A server property name becomes a local column name through the
                            // metadata. When a field's Property equals the link's property name,
                            // that field's LocalProperty is used; otherwise the server name is
                            // kept as it is. The parent side uses CustomFields and the child side
                            // uses childFields.
                            if (CustomFields == null)
                            {
                                parentProp = link.ParentPropertyName;
                            }
                            else
                            {
                                SLMobileDeviceFields field = CustomFields.FirstOrDefault(x => x.Property == link.ParentPropertyName);
                                if (field == null)
                                {
                                    parentProp = link.ParentPropertyName;
                                }
                                else
                                {
                                    parentProp = field.LocalProperty;
                                }
                            }

                            if (childFields == null)
                            {
                                childProp = link.PropertyName;
                            }
                            else
                            {
                                SLMobileDeviceFields field = childFields.FirstOrDefault(x => x.Property == link.PropertyName);
                                if (field == null)
                                {
                                    childProp = link.PropertyName;
                                }
                                else
                                {
                                    childProp = field.LocalProperty;
                                }
                            }

                            // LocalProperty in the metadata can be null, and a link that maps to
                            // null on either side is skipped.
                            if (childProp != null && parentProp != null)
                            {
                                // parentProp names a property of CurrentRecord, whose value is
                                // read by reflection and quoted. Dictionary.Add throws on a
                                // repeated key, so two links that map to the same child column end
                                // in the catch below, and nothing is opened.
                                object v = parentProperties[parentProperties.IndexOf(parentProp)].GetValue(CurrentRecord);

                                if (v != null)
                                {
                                    // This is an informational entry, stored only when
                                    // gLogDetailLevel is neither 0 nor 1.
                                    Shared.WriteToLog(false, "PartnerViewModel.ChildCommand", string.Format("Adding link to filter:{0},{1}", childProp, parentProp));
                                    childFilter.Add(childProp, ValueQuoted(v.ToString()));
                                }
                            }
                        }
                    }

                    // The branches fall into three groups. Partner, service order, incident,
                    // appointment, customer and unit lists come from factories on the
                    // MenuDetailPage, so MainPage must be that type or the cast throws into the
                    // catch. Service order children and incident reasons are built directly from
                    // refNum, refLine and refRelease. Any other IDO name opens the generic custom
                    // list.
                    if (child.IdoName == "FSPartners")
                    {
                        IPartnerViewModel partnerVM = await ((MenuDetailPage)Application.Current.MainPage).partnerViewModelFactory.Create(childFilter);
                        await App.NavPage.PushAsync(new Partners(partnerVM));
                    }
                    else if (child.IdoName == "FSSROs")
                    {
                        IServiceOrderViewModel serviceOrderVM = await ((MenuDetailPage)Application.Current.MainPage).serviceOrderViewModelFactory.Create(childFilter);
                        await App.NavPage.PushAsync(new ServiceOrders(serviceOrderVM, true));
                    }
                    else if (child.IdoName == "FSIncidents")
                    {
                        IIncidentViewModel incidentVM = await ((MenuDetailPage)Application.Current.MainPage).incidentViewModelFactory.Create(childFilter);
                        await App.NavPage.PushAsync(new Incidents(incidentVM, true));
                    }
                    else if (child.IdoName == "FSSchedules")
                    {
                        IAppointmentViewModel appVM = await ((MenuDetailPage)Application.Current.MainPage).appointmentViewModelFactory.Create(childFilter);
                        await App.NavPage.PushAsync(new Appointments(appVM));
                    }
                    else if (child.IdoName == "SLCustomers")
                    {
                        // Customers are the only factory-built list refreshed here before the page
                        // is pushed.
                        ICustomerViewModel custVM = await ((MenuDetailPage)Application.Current.MainPage).customerViewModelFactory.Create(childFilter);
                        await custVM.refresh(false);
                        await App.NavPage.PushAsync(new Customers(custVM));
                    }
                    else if (child.IdoName == "FSIncReasons")
                    {
                        // Incident reasons are filtered by refNum alone; childFilter is not
                        // passed.
                        IncidentReasonViewModel childVM = new IncidentReasonViewModel(refNum, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new IncidentReasons(childVM));
                    }
                    else if (child.IdoName == "FSSROLines")
                    {
                        ServiceOrderLineViewModel childVM = new ServiceOrderLineViewModel(childFilter, refNum, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderLines(childVM));
                    }
                    else if (child.IdoName == "FSSROOpers")
                    {
                        // A null refLine becomes 0 because this view model takes a plain int. The
                        // material, labor and misc branches pass the nullable values through
                        // unchanged.
                        int iSroLine = 0;

                        if (refLine != null)
                        {
                            iSroLine = (int)refLine;
                        }

                        ServiceOrderOperViewModel childVM = new ServiceOrderOperViewModel(childFilter, refNum, iSroLine, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderOperations(childVM));
                    }
                    else if (child.IdoName == "FSSROMatls")
                    {
                        ServiceOrderMatlViewModel childVM = new ServiceOrderMatlViewModel(childFilter, refNum, refLine, refRelease, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderMatlTrans(childVM));
                    }
                    else if (child.IdoName == "FSSROLabors")
                    {
                        // Labor is the only service order child whose view model is created
                        // through an awaited static factory.
                        ServiceOrderLaborViewModel childVM = await ServiceOrderLaborVMFactory.CreateAsync(childFilter, refNum, refLine, refRelease, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderLaborTrans(childVM));
                    }
                    else if (child.IdoName == "FSSROMiscs")
                    {
                        ServiceOrderMiscViewModel childVM = new ServiceOrderMiscViewModel(childFilter, refNum, refLine, refRelease, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderMiscTrans(childVM));
                    }
                    else if (child.IdoName == "FSSROSerials")
                    {
                        // Serials belong to a material transaction. The material list for the same
                        // filter is loaded with refresh(true), unlike the other branches, and the
                        // serial list opens for the first transaction's RowPointer. When there are
                        // no material transactions, nothing opens and nothing is logged.
                        ServiceOrderMatlViewModel childVMMatlTrans = new ServiceOrderMatlViewModel(childFilter, refNum, refLine, refRelease, true);
                        await childVMMatlTrans.refresh(true);
                        if (childVMMatlTrans.MatlTrans != null && childVMMatlTrans.MatlTrans.Count > 0)
                        {
                            string TransRowPointer = childVMMatlTrans.MatlTrans[0].RowPointer;

                            ServiceOrderSerialViewModel childVM = new ServiceOrderSerialViewModel(childFilter, TransRowPointer, true);
                            await childVM.refresh(false);
                            await App.NavPage.PushAsync(new ServiceOrderSerials(childVM));
                        }
                    }
                    else if (child.IdoName == "FSSROReasons")
                    {
                        // Both line and release fall back to 0 when null, because this view model
                        // takes plain ints.
                        int iSroLine = 0;

                        if (refLine != null)
                        {
                            iSroLine = (int)refLine;
                        }

                        int iSroRel = 0;

                        if (refRelease != null)
                        {
                            iSroRel = (int)refRelease;
                        }

                        ServiceOrderReasonViewModel childVM = new ServiceOrderReasonViewModel(refNum, iSroLine, iSroRel, true);
                        await childVM.refresh(false);
                        await App.NavPage.PushAsync(new ServiceOrderReasons(childVM));
                    }
                    else if (child.IdoName == "FSUnits")
                    {
                        IUnitViewModel childVM = await ((MenuDetailPage)Application.Current.MainPage).unitViewModelFactory.Create(childFilter);
                        await App.NavPage.PushAsync(new Units(childVM));
                    }
                    else if (child.IdoName == "FSConfigs")
                    {
                        // The unit configuration view model gets its own wrapper, logger and
                        // RestService instead of coming from a factory. It opens only when the
                        // filtered list has at least one configuration, and that first entry
                        // becomes CurrentConfig.
                        IEssentialsWrapper essentialsWrapper = new EssentialsWrapper();
                        IAppFeature appFeature = new AppFeature(LoggerFactory.Create(DatabaseHelperFactory.Create()), essentialsWrapper, new RestService());
                        UnitConfigViewModel childVM = new UnitConfigViewModel(essentialsWrapper, appFeature);
                        childVM.SetFilter(childFilter);
                        await childVM.refresh(false);

                        if (childVM.Configs != null && childVM.Configs.Count > 0)
                        {
                            childVM.CurrentConfig = childVM.Configs[0];
                            await App.NavPage.PushAsync(new UnitConfiguration(childVM));
                        }
                    }
                    else
                    {
                        // Any other IDO name is treated as a user-defined form. Its
                        // SLMobileDeviceIDOs row is loaded, and an IDO key is added to the filter,
                        // so the list is also filtered on the IDO column.
                        using (DatabaseIntegration<SLMobileDeviceIDOs> custForms = new DatabaseIntegration<SLMobileDeviceIDOs>())
                        {
                            SLMobileDeviceIDOs form = await custForms.GetRecordAsync(new Dictionary<string, string>
                                {
                                    {
                                        "IdoName", ValueQuoted(child.IdoName)
                                    }
                                });
                            childFilter.Add("IDO", ValueQuoted(child.IdoName));
                            CustomViewModel childVM = new CustomViewModel(form, true, childFilter);
                            await childVM.refresh(false);
                            await App.NavPage.PushAsync(new CustomList(childVM));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CallCustomChild", ex.Message);
            }
        }

        /// <summary>
        /// Creates the caption label for a custom field, always ending with a single colon: Name
        /// becomes Name:, and Name: stays Name:. FieldStyle H selects the header style. Only the
        /// left margin is set, 12 unless a value is given; AddCustomStackToList passes 0.
        /// </summary>
        public static View AddCustomLabel(SLMobileDeviceFields field, int left = 12)
        {
            CustomLabel lbl = new CustomLabel();
            if (field.Caption.EndsWith(":"))
            {
                lbl.Text = field.Caption;
            }
            else
            {
                lbl.Text = field.Caption + ":";
            }

            if (field.FieldStyle == "H")
            {
                lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomHeaderStyle"];
            }
            else
            {
                lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomLabelCaptionStyle"];
            }

            lbl.Margin = new Thickness(left, 0, 0, 0);

            return lbl;
        }

        /// <summary>
        /// Builds one bound control for a field from its metadata. DataType is tested in this
        /// order: byte or tinyint gives a switch, binary an image, and date or datetime a picker or
        /// read-only label. After that, a read-only label for everything else when ReadOnlyOverride
        /// is set, a lookup picker when InlineList parses, an editor or entry for strings, numeric
        /// entries for integers and decimals, and a plain entry otherwise.
        /// </summary>
        public static View AddCustomField(SLMobileDeviceFields field, string bindingPrefix = null, bool ReadOnlyOverride = false, int left = 20, string ConditionalEnablementProperty = null, IValueConverter CEPConverter = null)
        {
            // Every control binds to this path.
            string BindingStr = field.LocalProperty;
            string display = "";
            string displayfull = "";
            string value = "";
            bool boolookup = false;
            int displaycol = 1;
            int valuecol = 1;
            string[] items = new string[] { };
            StackLayout BaseStack = null;

            if (bindingPrefix != null)
            {
                // For example, with bindingPrefix CurrentRecord and LocalProperty Phone, the path
                // becomes CurrentRecord.Phone.
                BindingStr = string.Format("{0}.{1}", bindingPrefix, field.LocalProperty);
            }

            // When DeviceInteraction is set, the control is returned inside a horizontal stack
            // that starts with an action button. M calls DoMapping, P calls DoCall and E calls
            // DoEmail on the platform IIntent service. Any other non-null code still produces the
            // stack and a styled button, with no image and no click handler.
            if (field.DeviceInteraction != null)
            {
                BaseStack = new StackLayout { Orientation = StackOrientation.Horizontal };

                // Inside a stack the button carries the left margin, and the control added after
                // it keeps its default margin; the margin on a control is set only when no stack
                // is used.
                CustomButton btn = new CustomButton { Style = (Xamarin.Forms.Style)Application.Current.Resources["ContextActionButtonStyle"], Margin = new Thickness(left, 0, 0, 0) };

                if (field.DeviceInteraction == "M")
                {
                    // The handler reads CommandParameter from the sender when clicked, and that
                    // parameter is bound to the field, so the action always gets the current value
                    // rather than the value the field had when the control was built.
                    btn.Clicked += async (s, e) => { await DependencyService.Get<IIntent>().DoMapping(null, ((Button)s).CommandParameter?.ToString()); };
                    btn.SetBinding(Button.CommandParameterProperty, new Binding(BindingStr));
                    btn.ImageSource = ImageSourceCustom.FromFile("mappin.png");
                }
                else if (field.DeviceInteraction == "P")
                {
                    btn.Clicked += (s, e) => { DependencyService.Get<IIntent>().DoCall(((Button)s).CommandParameter?.ToString()); };
                    btn.SetBinding(Button.CommandParameterProperty, new Binding(BindingStr));
                    btn.ImageSource = ImageSourceCustom.FromFile("phone.png");
                }
                else if (field.DeviceInteraction == "E")
                {
                    btn.Clicked += (s, e) => { DependencyService.Get<IIntent>().DoEmail(new string[] { ((Button)s).CommandParameter?.ToString() }); };
                    btn.SetBinding(Button.CommandParameterProperty, new Binding(BindingStr));
                    btn.ImageSource = ImageSourceCustom.FromFile("mail.png");
                }

                BaseStack.Children.Add(btn);
            }

            // An inline list has the form ENTRIES(...) DISPLAY(...) VALUE(n). Entries are
            // separated by commas and each entry's columns by backslashes. For example,
            // ENTRIES(O\Open,C\Closed) DISPLAY(2) VALUE(1) gives the entries O\Open and C\Closed,
            // shows column 2 and uses column 1 as the value.
            if (!string.IsNullOrEmpty(field.InlineList))
            {
                Regex rgxInlineList = new Regex("ENTRIES\\((?<Entries>.+)\\) DISPLAY\\((?<DisplayFull>(?<Display>[0-9]+)[0-9,]*)\\) VALUE\\((?<Value>[0-9]+)\\)");
                if (rgxInlineList.IsMatch(field.InlineList))
                {
                    displayfull = rgxInlineList.Match(field.InlineList).Groups["DisplayFull"].Value;
                    // Display keeps only the leading digits of DisplayFull, which is the first
                    // listed column. With DISPLAY(2,1), DisplayFull is 2,1 and Display is 2.
                    display = rgxInlineList.Match(field.InlineList).Groups["Display"].Value;
                    value = rgxInlineList.Match(field.InlineList).Groups["Value"].Value;
                    items = rgxInlineList.Match(field.InlineList).Groups["Entries"].Value.Split(',');
                    int valueposition = GetInteger(value);

                    // Both positions must be from 1 to 5 because LookupViewModel has five fields.
                    // An out-of-range or unparsable position, for which GetInteger returns 0,
                    // leaves boolookup false, and the field falls through to the ordinary control
                    // for its type.
                    if (valueposition > 0 && valueposition <= 5)
                    {
                        valuecol = valueposition;

                        int displayposition = GetInteger(display);

                        if (displayposition > 0 && displayposition <= 5)
                        {
                            displaycol = displayposition;

                            // Only the first entry is checked, because the loop breaks after one
                            // pass. boolookup is set only if that entry has at least as many
                            // columns as both positions need. For example, DISPLAY(3) VALUE(1)
                            // with a first entry of O\Open, which has two columns, gives no
                            // lookup.
                            foreach (string item in items)
                            {
                                string[] words = item.Split('\\');

                                if (words.Length >= displayposition && words.Length >= valueposition)
                                {
                                    boolookup = true;
                                }

                                break;
                            }
                        }
                    }
                }
            }

            // DataType is compared in lower case, so Byte and TINYINT match too. Because these
            // tests come first, a byte field with an inline list still becomes a switch.
            if (field.DataType.ToLower() == "byte" || field.DataType.ToLower() == "tinyint")
            {
                Switch sw = new Switch();
                sw.SetBinding(Switch.IsToggledProperty, new Binding(BindingStr));
                // A control is editable only when the field is not DownloadOnly and
                // ReadOnlyOverride is off. Only in that case does ConditionalEnablementProperty
                // replace IsEnabled with a binding, so the condition can disable an editable field
                // but can never enable a download-only one. Every branch below follows the same
                // rule.
                sw.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                if (sw.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        sw.SetBinding(Switch.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                // StartAndExpand keeps the switch at its natural width on the left instead of
                // stretching it.
                sw.HorizontalOptions = LayoutOptions.StartAndExpand;
                if (BaseStack != null)
                {
                    BaseStack.Children.Add(sw);
                    return BaseStack;
                }
                else
                {
                    // Left margin from the argument and 5 on the right, applied only when the
                    // switch stands alone.
                    sw.Margin = new Thickness(left, 0, 5, 0);
                    return sw;
                }
            }
            else if (field.DataType.ToLower() == "binary")
            {
                Image img = new Image();
                // The bound bytes go through BinaryImageConverter into a fixed 200 by 200 box that
                // keeps the aspect ratio.
                img.SetBinding(Image.SourceProperty, new Binding(BindingStr, converter: new BinaryImageConverter()));
                img.WidthRequest = 200;
                img.HeightRequest = 200;
                img.Aspect = Aspect.AspectFit;
                img.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));

                if (img.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        img.SetBinding(Image.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                img.HorizontalOptions = LayoutOptions.Start;
                if (BaseStack != null)
                {
                    BaseStack.Children.Add(img);
                    return BaseStack;
                }
                else
                {
                    img.Margin = new Thickness(left, 0, 5, 0);
                    return img;
                }
            }
            else if (field.DataType.ToLower() == "date" || field.DataType.ToLower() == "datetime")
            {
                // In read-only mode a date is shown as plain label text with no converter. The
                // margin is fixed at 12 rather than taken from left, and it is set before the
                // stack test, so it also applies inside a stack.
                if (ReadOnlyOverride)
                {
                    CustomLabel lbl = new CustomLabel();
                    lbl.SetBinding(Label.TextProperty, new Binding(BindingStr));
                    if (field.FieldStyle == "H")
                    {
                        lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomHeaderStyle"];
                    }
                    else
                    {
                        lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomLabelStyle"];
                    }
                    lbl.Margin = new Thickness(12, 0, 0, 0);

                    if (BaseStack != null)
                    {
                        BaseStack.Children.Add(lbl);
                        return BaseStack;
                    }
                    else
                    {
                        lbl.Margin = new Thickness(12, 0, 0, 0);
                        return lbl;
                    }
                }
                else
                {
                    // The picker binds SelectedDateTimeProperty and fills the row width.
                    CustomDateTimePicker dt = new CustomDateTimePicker();
                    dt.SetBinding(CustomDateTimePicker.SelectedDateTimeProperty, new Binding(BindingStr));
                    dt.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomDateTimeStyle"];
                    // ReadOnlyOverride is always false in this branch because that case was
                    // handled above, so only DownloadOnly can disable the picker.
                    dt.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                    if (dt.IsEnabled)
                    {
                        if (ConditionalEnablementProperty != null)
                        {
                            dt.SetBinding(CustomDateTimePicker.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                        }
                    }
                    dt.HorizontalOptions = LayoutOptions.FillAndExpand;
                    if (BaseStack != null)
                    {
                        BaseStack.Children.Add(dt);
                        return BaseStack;
                    }
                    else
                    {
                        dt.Margin = new Thickness(left, 0, 5, 0);
                        return dt;
                    }
                }

            }
            else if (ReadOnlyOverride)
            {
                // Every remaining read-only field, lookups included, becomes a label that shows
                // the raw bound value; a lookup's display column is not applied here. Unlike the
                // date label, this one gets its 12 margin only when it stands alone.
                CustomLabel lbl = new CustomLabel();
                lbl.SetBinding(Label.TextProperty, new Binding(BindingStr));
                if (field.FieldStyle == "H")
                {
                    lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomHeaderStyle"];
                }
                else
                {
                    lbl.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomLabelStyle"];
                }

                if (BaseStack != null)
                {
                    BaseStack.Children.Add(lbl);
                    return BaseStack;
                }
                else
                {
                    lbl.Margin = new Thickness(12, 0, 0, 0);
                    return lbl;
                }
            }
            else if (boolookup)
            {
                // ColumnForDisplay and ColumnForValue receive the 1-based positions parsed above,
                // and the selection is bound through SelectedItemProperty. AllowAdvanced and
                // AllowClear are turned on for every lookup.
                BindablePicker bp = new BindablePicker();
                ObservableCollection<LookupViewModel> items1 = new ObservableCollection<LookupViewModel>();

                bp.ColumnForDisplay = displaycol;
                bp.ColumnForValue = valuecol;
                bp.SetBinding(BindablePicker.SelectedItemProperty, new Binding(BindingStr));
                bp.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));

                if (bp.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        bp.SetBinding(BindablePicker.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                bp.HorizontalOptions = LayoutOptions.FillAndExpand;
                bp.AllowAdvanced = true;
                bp.AllowClear = true;

                // Each display column listed in DISPLAY that an entry actually has gets its label
                // slot set to a single space, and the other slots stay null. For example,
                // DISPLAY(2,1) with the entry O\Open sets label1 and label2, while an entry with
                // one column sets only label1.
                string[] columns = displayfull.Split(',');

                foreach (string item in items)
                {
                    string[] words = item.Split('\\');

                    string l1 = null;
                    string l2 = null;
                    string l3 = null;
                    string l4 = null;
                    string l5 = null;

                    foreach (string column in columns)
                    {
                        // A blank piece, as a trailing comma in DISPLAY produces, parses to 0 and
                        // is skipped, and numbers above 5 match no slot.
                        int val = GetInteger(column);

                        if (val != 0)
                        {
                            if (words.Length >= val)
                            {
                                if (val == 1)
                                {
                                    l1 = " ";
                                }
                                else if (val == 2)
                                {
                                    l2 = " ";
                                }
                                else if (val == 3)
                                {
                                    l3 = " ";
                                }
                                else if (val == 4)
                                {
                                    l4 = " ";
                                }
                                else if (val == 5)
                                {
                                    l5 = " ";
                                }
                            }
                        }
                    }
                    // An entry's columns fill field1 onward, and columns beyond the fifth are
                    // dropped. Split always returns at least one element, even for an empty entry,
                    // so every entry adds exactly one LookupViewModel.
                    if (words.Length >= 5)
                    {
                        items1.Add(new LookupViewModel{field1 = words[0], field2 = words[1], field3 = words[2], field4 = words[3], field5 = words[4],
                            label1 = l1, label2 = l2, label3 = l3, label4 = l4, label5 = l5});
                    }
                    else if (words.Length == 4)
                    {
                        items1.Add(new LookupViewModel{field1 = words[0], field2 = words[1], field3 = words[2], field4 = words[3],
                            label1 = l1, label2 = l2, label3 = l3, label4 = l4});
                    }
                    else if (words.Length == 3)
                    {
                        items1.Add(new LookupViewModel{field1 = words[0], field2 = words[1], field3 = words[2],
                            label1 = l1, label2 = l2, label3 = l3});
                    }
                    else if (words.Length == 2)
                    {
                        items1.Add(new LookupViewModel{field1 = words[0], field2 = words[1],
                            label1 = l1, label2 = l2});
                    }
                    else if (words.Length == 1)
                    {
                        items1.Add(new LookupViewModel {field1 = words[0], label1 = l1});
                    }
                }

                bp.ItemsSource = items1;

                if (BaseStack != null)
                {
                    BaseStack.Children.Add(bp);
                    return BaseStack;
                }
                else
                {
                    bp.Margin = new Thickness(left, 0, 5, 0);
                    return bp;
                }
            }
            else if (field.DataType.ToLower().StartsWith("string") || field.DataType.ToLower().StartsWith("nvarchar"))
            {
                // && binds tighter than ||. MaxLength decides when it is set and not 0: above 200,
                // or exactly -1, gives the editor. Precision is consulted only when MaxLength is
                // null or 0. For example, MaxLength 40 gives an entry, MaxLength null with
                // Precision 500 gives an editor, and MaxLength 0 with Precision 100 gives an
                // entry.
                if (field.MaxLength != null && (field.MaxLength > 200 || field.MaxLength == -1) ||
                    (field.MaxLength == null || field.MaxLength == 0) && field.Precision != null && (field.Precision > 200 || field.Precision == -1))
                {
                    CustomEditor et = new CustomEditor();
                    // Binding through MultiLineStringConverter with BindingMode.Default, which is
                    // the editor's own default mode.
                    et.SetBinding(Editor.TextProperty, BindingStr, BindingMode.Default, new MultiLineStringConverter(), null);
                    et.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomEditorStyle"];
                    et.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                    if (et.IsEnabled)
                    {
                        if (ConditionalEnablementProperty != null)
                        {
                            et.SetBinding(Editor.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                        }
                    }
                    et.HorizontalOptions = LayoutOptions.FillAndExpand;
                    et.VerticalOptions = LayoutOptions.FillAndExpand;
                    // A fixed 200 height request keeps the editor visible as a multi-line box even
                    // when it is empty.
                    et.HeightRequest = 200;
                    if (BaseStack != null)
                    {
                        BaseStack.Children.Add(et);
                        return BaseStack;
                    }
                    else
                    {
                        et.Margin = new Thickness(left, 0, 5, 0);
                        return et;
                    }
                }
                else
                {
                    CustomEntry ce = new CustomEntry();
                    ce.SetBinding(Entry.TextProperty, new Binding(BindingStr));
                    ce.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomEntryStyle"];
                    ce.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                    if (ce.IsEnabled)
                    {
                        if (ConditionalEnablementProperty != null)
                        {
                            ce.SetBinding(Entry.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                        }
                    }
                    ce.HorizontalOptions = LayoutOptions.FillAndExpand;
                    // P selects the telephone keyboard and E the email keyboard; M and every other
                    // value get the plain keyboard.
                    if (field.DeviceInteraction == "P")
                    {
                        ce.Keyboard = Keyboard.Telephone;
                    }
                    else if (field.DeviceInteraction == "E")
                    {
                        ce.Keyboard = Keyboard.Email;
                    }
                    else
                    {
                        ce.Keyboard = Keyboard.Plain;
                    }
                    if (BaseStack != null)
                    {
                        BaseStack.Children.Add(ce);
                        return BaseStack;
                    }
                    else
                    {
                        ce.Margin = new Thickness(left, 0, 5, 0);
                        return ce;
                    }
                }
            }
            else if (field.DataType.ToLower() == "long integer" || field.DataType.ToLower() == "short integer")
            {
                // Only the exact names long integer and short integer land here.
                // NullableIntConverter sits between the text and the bound value, and the numeric
                // keyboard is shown.
                CustomEntry ce = new CustomEntry();
                ce.SetBinding(Entry.TextProperty, new Binding(BindingStr, converter: new NullableIntConverter()));
                ce.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomEntryStyle"];
                ce.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                if (ce.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        ce.SetBinding(Entry.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                ce.HorizontalOptions = LayoutOptions.FillAndExpand;
                ce.Keyboard = Keyboard.Numeric;
                if (BaseStack != null)
                {
                    BaseStack.Children.Add(ce);
                    return BaseStack;
                }
                else
                {
                    ce.Margin = new Thickness(left, 0, 5, 0);
                    return ce;
                }

            }
            else if (field.DataType.ToLower().StartsWith("decimal"))
            {
                // Any type name that starts with decimal lands here. The text is converted with
                // NullableDoubleConverter, through double, and shows the numeric keyboard.
                CustomEntry ce = new CustomEntry();
                ce.SetBinding(Entry.TextProperty, new Binding(BindingStr, converter: new NullableDoubleConverter()));
                ce.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomEntryStyle"];
                ce.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                if (ce.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        ce.SetBinding(Entry.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                ce.HorizontalOptions = LayoutOptions.FillAndExpand;
                ce.Keyboard = Keyboard.Numeric;
                if (BaseStack != null)
                {
                    BaseStack.Children.Add(ce);
                    return BaseStack;
                }
                else
                {
                    ce.Margin = new Thickness(left, 0, 5, 0);
                    return ce;
                }

            }
            else
            {
                // Any other data type gets a plain entry bound with no converter.
                CustomEntry ce = new CustomEntry();
                ce.SetBinding(Entry.TextProperty, new Binding(BindingStr));
                ce.Style = (Xamarin.Forms.Style)Application.Current.Resources["CustomEntryStyle"];
                ce.IsEnabled = (!field.DownloadOnly && !(ReadOnlyOverride));
                if (ce.IsEnabled)
                {
                    if (ConditionalEnablementProperty != null)
                    {
                        ce.SetBinding(Entry.IsEnabledProperty, new Binding(ConditionalEnablementProperty, converter: CEPConverter));
                    }
                }
                ce.HorizontalOptions = LayoutOptions.FillAndExpand;
                if (field.DeviceInteraction == "P")
                {
                    ce.Keyboard = Keyboard.Telephone;
                }
                else if (field.DeviceInteraction == "E")
                {
                    ce.Keyboard = Keyboard.Email;
                }
                else
                {
                    ce.Keyboard = Keyboard.Plain;
                }
                if (BaseStack != null)
                {
                    BaseStack.Children.Add(ce);
                    return BaseStack;
                }
                else
                {
                    ce.Margin = new Thickness(left, 0, 5, 0);
                    return ce;
                }
            }
        }

        /// <summary>
        /// Fills the CustomStack layout of a list cell with caption and value pairs for the fields
        /// marked ShowOnList. sender must be a ViewCell, otherwise the cast throws into the catch
        /// and the cell stays as it is.
        /// </summary>
        public static void AddCustomStackToList(object sender, List<SLMobileDeviceFields> CustomFields)
        {
            try
            {
                if (CustomFields != null && CustomFields.Count > 0)
                {
                    StackLayout CustomStack = (StackLayout)((ViewCell)sender).FindByName("CustomStack");

                    // Filling happens only while the stack holds exactly one child. Once fields
                    // are added the count is higher, so repeated calls for the same cell add
                    // nothing. A missing stack is left alone.
                    if (CustomStack != null && CustomStack.Children.Count == 1)
                    {
                        foreach (SLMobileDeviceFields field in CustomFields)
                        {
                            // A field is skipped when it is not shown on lists, has no local
                            // column, or has Sequence 0.
                            if (field.ShowOnList && field.LocalProperty != null && field.Sequence != 0)
                            {
                                if (!String.IsNullOrEmpty(field.Caption))
                                {
                                    CustomStack.Children.Add(AddCustomLabel(field, 0));
                                }

                                if (field.LocalProperty != null)
                                {
                                    // Values are always built read-only here, with
                                    // ReadOnlyOverride true and left 12, so they show as labels or
                                    // disabled controls and never as editors.
                                    CustomStack.Children.Add(AddCustomField(field, null, true, 12));
                                }

                                // The stack becomes visible as soon as one field qualifies; if
                                // none does, it keeps its current visibility.
                                CustomStack.IsVisible = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AddCustomStackToList", ex.Message);
            }
        }

        /// <summary>
        /// Sends locally created and changed rows to the server, table by table in a fixed order.
        /// It returns false when offline, not logged in, cancelled, when the connection drops part
        /// way or when an exception occurs. It returns true when the run completes, even with
        /// conflicts, or when a sync is already running. InSync is the only guard against overlap;
        /// this method does not take DownloadData's semaphore.
        /// </summary>
        public static async Task<bool> UploadData()
        {
            try
            {
                // The online flag is checked first, so an offline device never builds a status or
                // sets the sync flags.
                if (!online)
                {
                    return false;
                }

                if (LocalSettings == null || !LocalSettings.bIsLoggedIn)
                {
                    return false;
                }

                // Returning true while another sync runs lets callers treat the request as already
                // handled. Because this test comes after the online and login checks, those cases
                // still return false first.
                if (InSync)
                {
                    return true;
                }

                // Each upload starts a new SyncStatus, replacing any status left by a previous
                // download, and sets its counters to zero.
                CurrentSyncStatus = new SyncStatus();
                bool HasConflict = false;
                CurrentSyncStatus.PassCount = 0;
                CurrentSyncStatus.Percentage = 0;
                CurrentSyncStatus.InsertedRecordCount = 0;
                CurrentSyncStatus.UpdatedRecordCount = 0;
                CurrentSyncStatus.UploadedRecordCount = 0;
                CurrentSyncStatus.DeletedRecordCount = 0;
                CurrentSyncStatus.Detail = null;
                CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sSynchronization, (DateTime.Now).ToString("g"));
                // Setting InSync sends the SyncStatus message, so listeners learn that a sync has
                // started before the first row is read.
                InSync = true;
                InUpload = true;

                // One VersionSupport, built from the current settings, is shared by every
                // RESTIntegration in this run.
                IVersionSupport versionSupport = new VersionSupport(LocalSettings);

                CurrentSyncStatus.UploadStart = DateTime.Now;
                CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sProcessing, AppResources.sUpload);

                // The upload runs in stages. First, only new rows (_ItemId null) for service
                // orders, lines and operations are sent, headers first. Next, material, labor,
                // misc, inspection, serial and reason rows that are new, marked "uploaded" or
                // IsUpdated are sent. Then operations, lines and service orders are visited again
                // for rows that are IsUpdated or marked "uploaded", in child-to-parent order.
                // Incidents, schedules, units, partners, partner locations, signatures, notes,
                // documents, card transactions and custom records follow.
                using (DatabaseIntegration<FSSROs> recs = new DatabaseIntegration<FSSROs>())
                {
                    List<FSSROs> Records = await recs.GetRecordsAsync();

                    // Every table block below repeats this shape: read every row, store the list
                    // on AllRecords, build a RESTIntegration for the type, and iterate.
                    recs.AllRecords = Records;
                    RESTIntegration<FSSROs> rest = new RESTIntegration<FSSROs>(versionSupport: versionSupport);

                    foreach (FSSROs rec in recs.AllRecords)
                    {
                        // Cancel and connectivity are checked before each row. A stop therefore
                        // leaves the rows already sent as uploaded and the rest for the next run;
                        // neither helper undoes anything.
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        // Only rows that were never synced are sent here. Changes to existing
                        // service orders wait for the later FSSROs block.
                        if (rec._ItemId == null)
                        {
                            // A non-empty server message replaces the status text, so the status
                            // shows the latest message. HasConflict only ever turns on, and it is
                            // reported once at the end of the run.
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // New service order lines go after their headers and before their operations.
                using (DatabaseIntegration<FSSROLines> recs = new DatabaseIntegration<FSSROLines>())
                {
                    List<FSSROLines> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROLines> rest = new RESTIntegration<FSSROLines>(versionSupport: versionSupport);

                    foreach (FSSROLines rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // New operations complete the first stage; changes to existing operations are sent
                // in the later pass.
                using (DatabaseIntegration<FSSROOpers> recs = new DatabaseIntegration<FSSROOpers>())
                {
                    List<FSSROOpers> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROOpers> rest = new RESTIntegration<FSSROOpers>(versionSupport: versionSupport);

                    foreach (FSSROOpers rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // From here on the selection widens to new rows, rows whose _ItemId is the literal
                // "uploaded", and rows flagged IsUpdated.
                using (DatabaseIntegration<FSSROMatls> recs = new DatabaseIntegration<FSSROMatls>())
                {
                    List<FSSROMatls> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROMatls> rest = new RESTIntegration<FSSROMatls>(versionSupport: versionSupport);

                    foreach (FSSROMatls rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Labor rows use the same three-way selection as materials.
                using (DatabaseIntegration<FSSROLabors> recs = new DatabaseIntegration<FSSROLabors>())
                {
                    List<FSSROLabors> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROLabors> rest = new RESTIntegration<FSSROLabors>(versionSupport: versionSupport);

                    foreach (FSSROLabors rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Misc rows use the same three-way selection.
                using (DatabaseIntegration<FSSROMiscs> recs = new DatabaseIntegration<FSSROMiscs>())
                {
                    List<FSSROMiscs> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROMiscs> rest = new RESTIntegration<FSSROMiscs>(versionSupport: versionSupport);

                    foreach (FSSROMiscs rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Inspection rows use the same three-way selection.
                using (DatabaseIntegration<FSSROInspects> recs = new DatabaseIntegration<FSSROInspects>())
                {
                    List<FSSROInspects> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROInspects> rest = new RESTIntegration<FSSROInspects>(versionSupport: versionSupport);

                    foreach (FSSROInspects rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Serial rows are sent after materials, in the same stage.
                using (DatabaseIntegration<FSSROSerials> recs = new DatabaseIntegration<FSSROSerials>())
                {
                    List<FSSROSerials> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROSerials> rest = new RESTIntegration<FSSROSerials>(versionSupport: versionSupport);

                    foreach (FSSROSerials rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Reason rows close the transaction stage.
                using (DatabaseIntegration<FSSROReasons> recs = new DatabaseIntegration<FSSROReasons>())
                {
                    List<FSSROReasons> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROReasons> rest = new RESTIntegration<FSSROReasons>(versionSupport: versionSupport);

                    foreach (FSSROReasons rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Second visit to operations: only rows that are IsUpdated or marked "uploaded"
                // are sent here, since rows with a null _ItemId were handled in the first stage.
                using (DatabaseIntegration<FSSROOpers> recs = new DatabaseIntegration<FSSROOpers>())
                {
                    List<FSSROOpers> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROOpers> rest = new RESTIntegration<FSSROOpers>(versionSupport: versionSupport);

                    foreach (FSSROOpers rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec.IsUpdated || rec._ItemId == "uploaded")
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Second visit to lines, with the same selection as the operations block above.
                using (DatabaseIntegration<FSSROLines> recs = new DatabaseIntegration<FSSROLines>())
                {
                    List<FSSROLines> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROLines> rest = new RESTIntegration<FSSROLines>(versionSupport: versionSupport);

                    foreach (FSSROLines rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec.IsUpdated || rec._ItemId == "uploaded")
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Service order headers come last in this stage, after their lines and operations.
                using (DatabaseIntegration<FSSROs> recs = new DatabaseIntegration<FSSROs>())
                {
                    List<FSSROs> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSROs> rest = new RESTIntegration<FSSROs>(versionSupport: versionSupport);

                    foreach (FSSROs rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec.IsUpdated || rec._ItemId == "uploaded")
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // New incidents are sent before their reasons; changes to existing incidents wait
                // until after the reasons.
                using (DatabaseIntegration<FSIncidents> recs = new DatabaseIntegration<FSIncidents>())
                {
                    List<FSIncidents> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSIncidents> rest = new RESTIntegration<FSIncidents>(versionSupport: versionSupport);

                    foreach (FSIncidents rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Incident reasons use the three-way selection.
                using (DatabaseIntegration<FSIncReasons> recs = new DatabaseIntegration<FSIncReasons>())
                {
                    List<FSIncReasons> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSIncReasons> rest = new RESTIntegration<FSIncReasons>(versionSupport: versionSupport);

                    foreach (FSIncReasons rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Second visit to incidents, for rows that are IsUpdated or marked "uploaded".
                using (DatabaseIntegration<FSIncidents> recs = new DatabaseIntegration<FSIncidents>())
                {
                    List<FSIncidents> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSIncidents> rest = new RESTIntegration<FSIncidents>(versionSupport: versionSupport);

                    foreach (FSIncidents rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec.IsUpdated || rec._ItemId == "uploaded")
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Schedules use the three-way selection.
                using (DatabaseIntegration<FSSchedules> recs = new DatabaseIntegration<FSSchedules>())
                {
                    List<FSSchedules> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSchedules> rest = new RESTIntegration<FSSchedules>(versionSupport: versionSupport);

                    foreach (FSSchedules rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Units use the three-way selection.
                using (DatabaseIntegration<FSUnits> recs = new DatabaseIntegration<FSUnits>())
                {
                    List<FSUnits> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSUnits> rest = new RESTIntegration<FSUnits>(versionSupport: versionSupport);

                    foreach (FSUnits rec in recs.AllRecords)
                    {
                        // In this block the offline test runs for every row, but the cancel test
                        // sits inside the selection check. A cancel is therefore noticed only when
                        // the next row that needs uploading is reached.
                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            if (CurrentSyncStatus.Cancel)
                            {
                                return UploadCancelled();
                            }

                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Partners use the three-way selection.
                using (DatabaseIntegration<FSPartners> recs = new DatabaseIntegration<FSPartners>())
                {
                    List<FSPartners> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSPartners> rest = new RESTIntegration<FSPartners>(versionSupport: versionSupport);

                    foreach (FSPartners rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Partner locations use the three-way selection.
                using (DatabaseIntegration<FSPartnerLocs> recs = new DatabaseIntegration<FSPartnerLocs>())
                {
                    List<FSPartnerLocs> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSPartnerLocs> rest = new RESTIntegration<FSPartnerLocs>(versionSupport: versionSupport);

                    foreach (FSPartnerLocs rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Signatures use the three-way selection.
                using (DatabaseIntegration<FSSignatures> recs = new DatabaseIntegration<FSSignatures>())
                {
                    List<FSSignatures> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<FSSignatures> rest = new RESTIntegration<FSSignatures>(versionSupport: versionSupport);

                    foreach (FSSignatures rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Notes use the three-way selection. Their inserts and updates go through
                // CUNotesSp as set up in GetCustomMethods.
                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    List<SLObjectNotes> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<SLObjectNotes> rest = new RESTIntegration<SLObjectNotes>(versionSupport: versionSupport);

                    foreach (SLObjectNotes rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Document rows use the three-way selection.
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    List<DocumentObjectAndRefViews> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<DocumentObjectAndRefViews> rest = new RESTIntegration<DocumentObjectAndRefViews>(versionSupport: versionSupport);

                    foreach (DocumentObjectAndRefViews rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            DataResponse result = await rest.UploadRecordAsync(rec);
                            if (!string.IsNullOrEmpty(result.Message))
                            {
                                CurrentSyncStatus.Status = result.Message;
                            }

                            if (result.HasConflict)
                            {
                                HasConflict = true;
                            }
                        }
                    }
                }

                // Card transactions use the three-way selection.
                using (DatabaseIntegration<CCITrans> recs = new DatabaseIntegration<CCITrans>())
                {
                    List<CCITrans> Records = await recs.GetRecordsAsync();

                    recs.AllRecords = Records;
                    RESTIntegration<CCITrans> rest = new RESTIntegration<CCITrans>(versionSupport: versionSupport);

                    foreach (CCITrans rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            // Rows flagged IsPending are left out even when they otherwise
                            // qualify.
                            if (!rec.IsPending)
                            {
                                DataResponse result = await rest.UploadRecordAsync(rec);
                                if (!string.IsNullOrEmpty(result.Message))
                                {
                                    CurrentSyncStatus.Status = result.Message;
                                }

                                if (result.HasConflict)
                                {
                                    HasConflict = true;
                                }
                            }
                        }
                    }
                }

                // ProgressUpdate is sent once, between the fixed tables and the custom records,
                // not after each table.
                MessagingCenter.Send("sync", "ProgressUpdate");

                using (DatabaseIntegration<LocalCustomRecords> recs = new DatabaseIntegration<LocalCustomRecords>())
                {
                    // Rows are sorted by IDO so that the rows of one custom IDO come together, and
                    // the RESTIntegration below is rebuilt only when the IDO changes. For example,
                    // rows for IDOs A, A and B create two instances, not three.
                    List<LocalCustomRecords> Records = await recs.GetRecordsAsync(null, "", 0, "IDO ASC");

                    recs.AllRecords = Records;
                    RESTIntegration<LocalCustomRecords> rest = null;
                    string IdoName = null;

                    foreach (LocalCustomRecords rec in recs.AllRecords)
                    {
                        if (CurrentSyncStatus.Cancel)
                        {
                            return UploadCancelled();
                        }

                        if (!online)
                        {
                            return UploadStoppedOffline(HasConflict);
                        }

                        if (rec._ItemId == null || rec._ItemId == "uploaded" || rec.IsUpdated)
                        {
                            // As with card transactions, rows flagged IsPending are left out.
                            if (!rec.IsPending)
                            {
                                // rest starts as null and is always created here before its first
                                // use, because IdoName is null on the first qualifying row.
                                if (IdoName == null || IdoName != rec.IDO)
                                {
                                    IdoName = rec.IDO;
                                    rest = new RESTIntegration<LocalCustomRecords>(versionSupport: versionSupport, IDO: IdoName);
                                }

                                DataResponse result = await rest.UploadRecordAsync(rec);
                                if (!string.IsNullOrEmpty(result.Message))
                                {
                                    CurrentSyncStatus.Status = result.Message;
                                }

                                if (result.HasConflict)
                                {
                                    HasConflict = true;
                                }
                            }
                        }
                    }
                }

                // UploadEnd is stamped only when every table has been visited; a cancelled or
                // interrupted run leaves it unset.
                CurrentSyncStatus.UploadEnd = DateTime.Now;
                CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sSSSFSRecordCount, CurrentSyncStatus.UploadedRecordCount);

                // UploadEnd minus UploadStart. tsl.Hours is only the hours component, so a run of
                // 1 hour, 2 minutes and 3.5 seconds shows 01:02:03.500, and whole days are not
                // shown.
                TimeSpan tsl = (TimeSpan)(CurrentSyncStatus.UploadEnd - CurrentSyncStatus.UploadStart);
                CurrentSyncStatus.Status = string.Format("{0}: {1:00}:{2:00}:{3:00}.{4:000}", AppResources.sDuration, tsl.Hours, tsl.Minutes, tsl.Seconds, tsl.Milliseconds);

                // Both flags are cleared before the conflict alert, and clearing InSync sends
                // SyncStatus.
                InUpload = false;
                InSync = false;
                if (HasConflict)
                {
                    // A conflict does not change the return value; it only raises an alert through
                    // DoToast.
                    DoToast("Upload Failed Check Conflicts");
                }

                return true;
            }
            catch (Exception ex)
            {
                // The flags are cleared so that a failed run does not block the next one.
                // CurrentSyncStatus.Detail goes in as ExtraDetail, so the sync log is stored as a
                // second LOCAL_Log row when logging allows.
                InUpload = false;
                InSync = false;
                Shared.WriteToLog(true, "Shared.UploadData", ex.Message, ExtraDetail: CurrentSyncStatus.Detail);
                return false;
            }
        }

        /// <summary>
        /// Ends an upload that was cancelled. It clears both sync flags. Always returns false.
        /// </summary>
        private static bool UploadCancelled()
        {
            // The status text is left as it was, and clearing InSync sends SyncStatus so listeners
            // see that the sync has ended.
            InUpload = false;
            InSync = false;
            return false;
        }

        /// <summary>
        /// Stops the upload when the connection drops part way. The status shows the no-network
        /// message, both flags are cleared, and conflicts met before the stop are still reported.
        /// Like UploadCancelled, it returns false.
        /// </summary>
        private static bool UploadStoppedOffline(bool HasConflict)
        {
            CurrentSyncStatus.Status = AppResources.mSSSMSMENoNetworkConnectionAvailable;
            InUpload = false;
            InSync = false;
            if (HasConflict)
            {
                DoToast("Upload Failed Check Conflicts");
            }

            return false;
        }

        /// <summary>
        /// Picks the value for the running platform by Device.RuntimePlatform, and any other
        /// platform falls back to the iOS value. For example, GetWidth(100, 120, 140) returns 120
        /// on Android and 100 on an unlisted platform.
        /// </summary>
        public static int GetWidth(int iOS, int android, int uwp)
        {
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    return iOS;
                case "Android":
                    return android;
                case "UWP":
                    return uwp;
                default:
                    return iOS;
            }
        }

        /// <summary>
        /// Hands the sync request to the platform IIntent service and returns straight away,
        /// passing skipCheck through unchanged. A failure to reach the service is logged and shown
        /// as an alert.
        /// </summary>
        public static void SyncData(bool skipCheck = false)
        {
            try
            {
                DependencyService.Get<IIntent>().DoSync(skipCheck);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Shared.SyncData", ex.Message);
            }
        }

        /// <summary>
        /// Downloads server changes into the local database. An overlapping call returns false
        /// almost at once because the semaphore wait lasts 12 milliseconds, and a call that finds
        /// InSync already set returns true. Progress can resume from a saved LOCAL_SyncStatus row,
        /// and the download work itself is handed to one of two synchronization classes chosen by a
        /// feature check.
        /// </summary>
        public static async Task<bool> DownloadData(bool skipCheck = false, bool resetStatus = true)
        {
            try
            {
                // The same status store is read here for the saved row and is also passed to the
                // synchronization class.
                IDatabaseCrud<LOCAL_SyncStatus> statusCrud = LocalCrudFactory<LOCAL_SyncStatus>.Create();

                // WaitAsync with an int is a millisecond timeout that returns false when it
                // expires. Every return inside this block releases the semaphore first.
                if (await semaphore.WaitAsync(12))
                {
                    int LastTableSequence = 0;
                    bool r;

                    // InSync can have been set by UploadData, which does not use the semaphore; in
                    // that case the download steps aside and reports true.
                    if (InSync)
                    {
                        semaphore.Release();
                        return true;
                    }

                    if (LocalSettings == null || !LocalSettings.bIsLoggedIn)
                    {
                        semaphore.Release();
                        return false;
                    }

                    RestService RS = new RestService(LocalSettings.gUserName, LocalSettings.gPwd);

                    // skipCheck bypasses RestService.CheckNetwork; a failed check returns false
                    // before any flag or status is changed.
                    if (!skipCheck)
                    {
                        if (!await RS.CheckNetwork())
                        {
                            semaphore.Release();
                            return false;
                        }
                    }

                    // InSync is set only after every early-return check, so a refused call leaves
                    // the flag as it found it.
                    InSync = true;

                    // An existing status object is reused and only its Cancel flag is cleared, so
                    // a cancel left over from an earlier upload does not stop this download.
                    if (CurrentSyncStatus == null)
                    {
                        CurrentSyncStatus = new SyncStatus();
                    }
                    else
                    {
                        CurrentSyncStatus.Cancel = false;
                    }

                    // A saved row under 100 percent means an earlier download stopped part way:
                    // its counters are copied in and the status text says Resuming. A finished row
                    // only has its LastSyncSequence set from the settings in memory, and that row
                    // is passed on below.
                    LOCAL_SyncStatus status = statusCrud.GetRecord(null);
                    if (status != null)
                    {
                        if (status.Percentage < 100)
                        {
                            CurrentSyncStatus.PassCount = status.PassCount;
                            CurrentSyncStatus.Percentage = status.Percentage;
                            CurrentSyncStatus.InsertedRecordCount = status.InsertedRecordCount;
                            CurrentSyncStatus.UpdatedRecordCount = status.UpdatedRecordCount;
                            CurrentSyncStatus.UploadedRecordCount = status.UploadedRecordCount;
                            CurrentSyncStatus.DeletedRecordCount = status.DeletedRecordCount;

                            // The detail log restarts from the saved detail, and the lines
                            // logged since are added after it.
                            string temp = CurrentSyncStatus.Detail;
                            CurrentSyncStatus.Detail = null;
                            CurrentSyncStatus.Detail = status.Detail;
                            CurrentSyncStatus.Detail = temp;
                            CurrentSyncStatus.Status = string.Format("{0} {1}: {2}", AppResources.sSynchronization, "Resuming", (DateTime.Now).ToString("g"));
                        }
                        else
                        {
                            status.LastSyncSequence = LocalSettings.gLastSyncSeq;
                        }
                    }
                    else if (resetStatus)
                    {
                        // With no saved row, the counters and Detail are reset only when
                        // resetStatus is true. When resetStatus is false, the current counters
                        // carry on into this download.
                        CurrentSyncStatus.PassCount = 0;
                        CurrentSyncStatus.Percentage = 0;
                        CurrentSyncStatus.InsertedRecordCount = 0;
                        CurrentSyncStatus.UpdatedRecordCount = 0;
                        CurrentSyncStatus.UploadedRecordCount = 0;
                        CurrentSyncStatus.DeletedRecordCount = 0;
                        CurrentSyncStatus.Detail = null;
                        CurrentSyncStatus.Status = string.Format("{0}: {1}", AppResources.sSynchronization, (DateTime.Now).ToString("g"));
                    }

                    // The wrapper and VersionSupport are built once and used by whichever
                    // synchronization path runs.
                    IEssentialsWrapper essentialsWrapper = new EssentialsWrapper();
                    IAppFeature featureCheck = new AppFeature(new SqliteLogger(), essentialsWrapper, new RestService(LocalSettings.gUserName, LocalSettings.gPwd));
                    IVersionSupport versionSupport = new VersionSupport(LocalSettings);

                    // The feature check selects between DataSynchronizationIDO and
                    // DataSynchronization. The first receives the status object, a flag and a
                    // downloaded-record processor when it is built. The second takes the status
                    // object on each call. Both receive the RestService, LastTableSequence, the
                    // settings table, statusCrud and the saved status row.
                    if (await featureCheck.IsFeatureEnabled("CSIB_56120"))
                    {
                        IProcessDownloadedRecords procDownRecs = new ProcessDownloadedRecords(new DependentDataDownload(new DatabaseIntegrationFactory(), new RESTIntegrationFactory(new VersionSupport(LocalSettings)), new SqliteLogger()));

                        // The second argument is true only when gLastSyncSeq in the current
                        // settings is 0.
                        using (DataSynchronizationIDO sync = new DataSynchronizationIDO(CurrentSyncStatus, LocalSettings.gLastSyncSeq == 0, procDownRecs, essentialsWrapper, versionSupport))
                        {
                            using (DatabaseIntegration<LOCAL_Settings> settings = new DatabaseIntegration<LOCAL_Settings>())
                            {
                                r = await sync.DownloadDataRecursive(RS, LastTableSequence, settings, false, true, statusCrud, 1, status, true);
                            }
                        }
                    }
                    else
                    {
                        using (DataSynchronization sync = new DataSynchronization(essentialsWrapper, versionSupport))
                        {
                            using (DatabaseIntegration<LOCAL_Settings> settings = new DatabaseIntegration<LOCAL_Settings>())
                            {
                                r = await sync.DownloadDataRecursive(RS, LastTableSequence, CurrentSyncStatus, settings, false, true, statusCrud, 1, status);
                            }
                        }
                    }

                    // InSync is cleared before the semaphore is released, so the next caller to
                    // get in never sees the flag left over from this run.
                    InSync = false;
                    semaphore.Release();
                    return r;
                }

                // Reached when the semaphore could not be taken within 12 milliseconds.
                return false;
            }
            catch (Exception ex)
            {
                // The catch releases the semaphore, logs with an alert, clears InSync and returns
                // false.
                semaphore.Release();
                Shared.WriteToLog(true, "Shared.DownloadData", ex.Message);
                InSync = false;
                return false;
            }
        }

        // Function to return a padded data field of proper length
        public static async Task<string> ExpandValue(string value, int length)
        {
            // Splits the value into a leading non-digit prefix and a trailing run of digits, then
            // pads it to length using the first SLInvparms row. LeftPad is used for values without
            // a prefix, and NumPad between prefix and digits when NumPad is set. For example, with
            // NumPad 0, AB12 at length 8 becomes AB000012.
            try
            {
                // Null, empty and any value that starts with a space are returned unchanged.
                if (string.IsNullOrEmpty(value) || value.StartsWith(" "))
                {
                    return value;
                }

                using (DatabaseIntegration<SLInvparms> inv = new DatabaseIntegration<SLInvparms>())
                {
                    // Only AllRecords[0] is used. With no SLInvparms row, or with length 0 or
                    // less, the value comes back unchanged.
                    inv.AllRecords = await inv.GetRecordsAsync();

                    if (inv.AllRecords.Count > 0)
                    {
                        if (length > 0)
                        {
                            Regex rgxNumbers = new Regex("[0-9]");

                            string newValue = value;
                            string prefix = "";
                            string partToTrim = "";
                            int position = 0;
                            int prefixEnd = 0;

                            // Counts trailing digits from the right. For example, AB12 stops at B
                            // with position 2, giving prefix AB and prefixEnd 2, while 123 uses
                            // every character and leaves the prefix empty.
                            while (value.Length >= position + 1 && rgxNumbers.IsMatch(value.Substring(value.Length - position - 1, 1)))
                            {
                                position = position + 1;
                            }

                            prefix = value.Substring(0, value.Length - position);
                            prefixEnd = value.Length - position;

                            // value does not contain a prefix so trim off leading zeroes to comply with progress ExpandValue() fn
                            if (value.Length == length && string.IsNullOrEmpty(prefix))
                            {
                                // An all-digit value that is already exactly length long is kept
                                // whole, so 000123 at length 6 comes back as 000123. A shorter
                                // all-digit value goes to the next branch and loses its zeros:
                                // 0012 at length 6 becomes 12 padded on the left with LeftPad[0].
                                partToTrim = value;
                            }
                            else if (prefix != value)
                            {
                                // The digit run is cut out and stripped of leading zeros. With no
                                // digits at all, the prefix equals the value and partToTrim stays
                                // empty.
                                partToTrim = value.Substring(value.Length - position, position);
                                partToTrim = partToTrim.TrimStart('0');
                            }

                            if (string.IsNullOrEmpty(prefix))
                            {
                                // PadLeft never shortens, so a digit run longer than length comes
                                // back trimmed of zeros but not cut. An all-zero value such as 000
                                // at length 5 becomes five LeftPad characters.
                                newValue = partToTrim.PadLeft(length, inv.AllRecords[0].LeftPad[0]);
                            }
                            else if (prefix != value)
                            {
                                if (!string.IsNullOrEmpty(inv.AllRecords[0].NumPad))
                                {
                                    // The digits are padded to fill whatever width the prefix
                                    // leaves: length 8 minus prefixEnd 2 gives 6 digits. A prefix
                                    // longer than length makes that width negative, PadLeft
                                    // throws, and the catch returns the original value after
                                    // logging it.
                                    newValue = prefix + partToTrim.PadLeft(length - prefixEnd, inv.AllRecords[0].NumPad[0]);
                                }
                                else
                                {
                                    // Without NumPad, the whole value, prefix included, is padded
                                    // on the left with LeftPad to length.
                                    newValue = value.PadLeft(length, inv.AllRecords[0].LeftPad[0]);
                                }
                            }
                            else
                            {
                                // A value with no trailing digits is returned as it is.
                                newValue = prefix;
                            }

                            return newValue;
                        }

                        return value;
                    }

                    return value;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an empty LeftPad or NumPad setting, returns the value
                // unchanged after an alert.
                Shared.WriteToLog(true, "ExpandValue", ex.Message);
                return value;
            }
        }

        // Function to return a padded data field of proper length
        public static async Task<string> ExpandSerial(string value)
        {
            // Uses the same prefix-and-digits padding as ExpandValue, but the width comes from
            // SerialLength in the first SLInvparms row instead of a parameter. It lacks
            // ExpandValue's leading-space shortcut, and a SerialLength of 0 or less returns the
            // value unchanged.
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    return value;
                }

                using (DatabaseIntegration<SLInvparms> inv = new DatabaseIntegration<SLInvparms>())
                {
                    inv.AllRecords = await inv.GetRecordsAsync();

                    if (inv.AllRecords.Count > 0)
                    {
                        if (inv.AllRecords[0].SerialLength > 0)
                        {
                            Regex rgxNumbers = new Regex("[0-9]");

                            string newValue = value;
                            string prefix = "";
                            string partToTrim = "";
                            int position = 0;
                            int prefixEnd = 0;

                            while (value.Length >= position + 1 && rgxNumbers.IsMatch(value.Substring(value.Length - position - 1, 1)))
                            {
                                position = position + 1;
                            }

                            prefix = value.Substring(0, value.Length - position);
                            prefixEnd = value.Length - position;

                            // serial does not contain a prefix so trim off leading zeroes to comply with progress ExpandValue() fn
                            if (value.Length == inv.AllRecords[0].SerialLength && string.IsNullOrEmpty(prefix))
                            {
                                partToTrim = value;
                            }
                            else if (prefix != value)
                            {
                                partToTrim = value.Substring(value.Length - position, position);
                                partToTrim = partToTrim.TrimStart('0');
                            }

                            if (string.IsNullOrEmpty(prefix))
                            {
                                newValue = partToTrim.PadLeft(inv.AllRecords[0].SerialLength, inv.AllRecords[0].LeftPad[0]);
                            }
                            else if (prefix != value)
                            {
                                if (!string.IsNullOrEmpty(inv.AllRecords[0].NumPad))
                                {
                                    // For example, with SerialLength 10 and NumPad 0, SN123
                                    // becomes SN plus 123 padded to 8 digits, which is SN00000123.
                                    newValue = prefix + partToTrim.PadLeft(inv.AllRecords[0].SerialLength - prefixEnd, inv.AllRecords[0].NumPad[0]);
                                }
                                else
                                {
                                    newValue = value.PadLeft(inv.AllRecords[0].SerialLength, inv.AllRecords[0].LeftPad[0]);
                                }
                            }
                            else
                            {
                                newValue = prefix;
                            }

                            return newValue;
                        }

                        return value;
                    }

                    return value;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ExpandSerial", ex.Message);
                return value;
            }
        }

        /// <summary>
        /// Any parse failure, including null, empty text or a number with decimals, gives 0, so a
        /// real 0 and bad input look the same to the caller. AddCustomField relies on 0 meaning no
        /// usable column.
        /// </summary>
        public static int GetInteger(string value)
        {
            try
            {
                return int.Parse(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// For null input, value?.ToString() passes null to decimal.Parse, which throws, and the
        /// catch turns that into 0. Parsing uses the current culture's number format.
        /// </summary>
        public static decimal GetDecimal(object value)
        {
            try
            {
                return decimal.Parse(value?.ToString());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Works like GetDecimal: null and text that will not parse both give 0.
        /// </summary>
        public static long GetLong(object value)
        {
            try
            {
                return long.Parse(value?.ToString());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Null reaches value.ToString() and throws, which the catch turns into 0, the same result
        /// GetDecimal gives for null.
        /// </summary>
        public static double GetDouble(object value)
        {
            try
            {
                return double.Parse(value.ToString());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Null or unparsable input yields default(DateTime), which is DateTime.MinValue. Parsing
        /// follows the current culture.
        /// </summary>
        public static DateTime GetDate(object value)
        {
            try
            {
                return DateTime.Parse(value.ToString());
            }
            catch
            {
                return default(DateTime);
            }
        }

        /// <summary>
        /// bool.Parse accepts only True or False, in any case and with surrounding whitespace, so
        /// 1, 0, yes and null all give false.
        /// </summary>
        public static bool GetBoolean(object value)
        {
            try
            {
                return bool.Parse(value.ToString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the digit as text with no quotes around it.
        /// </summary>
        public static string ToSQLBool(bool Value)
        {
            if (Value)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }

        /// <summary>
        /// Null gives an empty string; any other value is formatted by the overload below.
        /// </summary>
        public static string JSONDate(DateTime? date)
        {
            if (date != null)
            {
                return JSONDate((DateTime)date);
            }

            return "";
        }

        /// <summary>
        /// A four-digit year, month and day with no separators, then a space, then 24-hour time
        /// with milliseconds. result is declared outside the try so that the catch can return an
        /// empty string if formatting fails.
        /// </summary>
        public static string JSONDate(DateTime date)
        {
            string result = "";
            try
            {
                result = date.ToString("yyyyMMdd HH:mm:ss.fff");
                return result;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "JSONDate", ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Null gives an empty, unquoted string even when skipQuote is false.
        /// </summary>
        public static string SQLDate(DateTime? date, bool skipQuote = false, bool skipTime = false)
        {
            if (date != null)
            {
                return SQLDate((DateTime)date, skipQuote, skipTime);
            }

            return "";
        }

        /// <summary>
        /// skipTime gives the date alone; otherwise the date and time are joined by a T and include
        /// milliseconds. Unless skipQuote is set, the result is wrapped by ValueQuoted, so callers
        /// get a ready-quoted literal.
        /// </summary>
        public static string SQLDate(DateTime date, bool skipQuote = false, bool skipTime = false)
        {
            string result = "";
            try
            {
                if (skipTime)
                {
                    result = date.ToString("yyyy-MM-dd");
                }
                else
                {
                    result = date.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                }

                if (!skipQuote)
                {
                    result = ValueQuoted(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "SQLDate", ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Shows the message in an alert on the main thread, except for one exact message text,
        /// which marks the app offline and shows nothing. The alert is posted, not awaited, so
        /// DoToast returns before it appears, and failures inside the posted code do not reach this
        /// catch.
        /// </summary>
        public static void DoToast(string message)
        {
            try
            {
                if (message == "Could not connect to IDO Runtime service.")
                {
                    // Going offline through the online setter sends UIUpdate if the flag was true.
                    online = false;
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await App.NavPage?.DisplayAlert("", message, AppResources.sOK);
                    });
                }
            }
            catch (Exception ex)
            {
                // This is logged with bException false, so a failing alert does not trigger
                // another alert through WriteToLog.
                WriteToLog(false, "DoToast", ex.Message);
            }
        }

        /// <summary>
        /// Reports a message in two independent ways. Exceptions and forceToast raise an alert, and
        /// the message is then stored as a LOCAL_Log row when the settings allow. The method is
        /// async void and swallows every exception, so callers never wait on it or see it fail, and
        /// the database write completes after the call returns.
        /// </summary>
        public static async void WriteToLog(bool bException, string Location, string Message, bool DoLog = true, string ExtraDetail = null, Exception exep = null, bool forceToast = false)
        {
            try
            {
                // Until the database connection exists, alerts still work but nothing is stored.
                if (DataHelper.connectionAsync == null)
                {
                    if (bException || forceToast)
                    {
                        DoToast(Message);
                    }

                    return;
                }

                if (bException || forceToast)
                {
                    // HTML error pages are reduced to their visible text before the alert.
                    // Everything from the first <body on is kept, and each run of text between
                    // tags becomes a line; for example, a body holding <h1>Not Found</h1> is shown
                    // as Not Found. The doctype test ignores letter case but the <body test does
                    // not, and if no text is found the alert shows the markup from <body on.
                    if (Message != null && Message.ToLower().StartsWith("<!doctype") && Message.Contains("<body"))
                    {
                        try
                        {
                            Message = Message.Substring(Message.IndexOf("<body"));
                            StringBuilder sb = new StringBuilder();
                            foreach (Match m in Regex.Matches(Message, @"\>([^\>\<]+)\<"))
                            {
                                // Text runs made only of whitespace, such as line breaks between
                                // tags, are dropped.
                                if (!string.IsNullOrWhiteSpace(m.Groups[1]?.Value))
                                {
                                    sb.AppendLine(m.Groups[1].Value);
                                }
                            }

                            if (sb.Length > 0)
                            {
                                Message = sb.ToString();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    DoToast(Message);
                }

                // These checks affect only storage; the alert above has already been shown.
                // Nothing is stored while tables are initializing or before settings are loaded.
                if (!DoLog || InitializingTables || LocalSettings == null)
                {
                    return;
                }

                // gLogDetailLevel 1 stores nothing, 0 stores only exceptions, and any other value
                // stores informational messages as well. For example, level 2 with bException
                // false writes an Informational row, while level 0 with the same call writes
                // nothing.
                if (Shared.LocalSettings.gLogDetailLevel == 1)
                {
                    return;
                }

                if (Shared.LocalSettings.gLogDetailLevel == 0 && !bException)
                {
                    return;
                }

                using (logs = new DatabaseIntegration<LOCAL_Log>(false))
                {
                    // The timestamp comes from the platform IIntent.GetTime call rather than from
                    // DateTime.Now.
                    LOCAL_Log set = new LOCAL_Log
                    {
                        TimeStamp = await DependencyService.Get<IIntent>().GetTime(),
                        Location = Location
                    };

                    LOCAL_Log aset = set;

                    if (bException)
                    {
                        // The four leading spaces make this prefix 14 characters, the same length
                        // as Informational:, so stored messages start in the same column.
                        aset.Message =
                            "    Exception: \"" + Message + "\"";
                    }
                    else
                    {
                        aset.Message =
                            "Informational: \"" + Message + "\"";
                    }

                    // Every row gets a new GUID as its RowPointer, so two identical messages are
                    // still stored as separate rows.
                    aset.RowPointer = Guid.NewGuid().ToString();

                    await logs.SaveAsync(aset, aset);

                    // ExtraDetail is stored as a separate Informational row under the same
                    // Location, even when the main message is an exception.
                    if (ExtraDetail != null)
                    {
                        LOCAL_Log set2 = new LOCAL_Log
                        {
                            TimeStamp = await DependencyService.Get<IIntent>().GetTime(),
                            Location = Location,
                            Message = "Informational: \"" + ExtraDetail + "\""
                        };

                        LOCAL_Log aset2 = set2;

                        aset2.RowPointer = Guid.NewGuid().ToString();
                        await logs.SaveAsync(aset2, aset2);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges a new theme dictionary into the application resources. DarkResource is used when
        /// the application's resource dictionary is itself a DarkResource, and DefaultResource
        /// otherwise. Each call adds another dictionary, and the ones merged earlier stay.
        /// </summary>
        public static void RefreshResources()
        {
            try
            {
                // GetType() is an exact type test, so a dictionary derived from DarkResource
                // counts as the default case.
                if (Application.Current.Resources.GetType() == typeof(DarkResource))
                {
                    Application.Current.Resources.MergedDictionaries.Add(new DarkResource());
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries.Add(new DefaultResource());
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "RefreshResources", ex.Message);
            }
        }

        /// <summary>
        /// True only when settings are loaded, a partner is set, the user is logged in and the
        /// partner's GPSPollingInterval is above 0. A null gPartnerDetail makes the lifted
        /// comparison false rather than throwing.
        /// </summary>
        public static bool IsPartnerLocationLoggingEnabled()
        {
            return Shared.LocalSettings != null
                && !string.IsNullOrEmpty(Shared.LocalSettings.gPartner)
                && Shared.LocalSettings.bIsLoggedIn
                && Shared.LocalSettings.gPartnerDetail?.GPSPollingInterval > 0;
        }

        /// <summary>
        /// LastLocUpdate plus the polling interval in minutes, so an interval of 15 gives a time 15
        /// minutes after the last update. The cast throws when the settings, partner detail or
        /// interval is null, so this is read only when IsPartnerLocationLoggingEnabled is true.
        /// </summary>
        public static DateTime LastPartnerGPSLoggingDateTime =>
            Shared.LocalSettings.LastLocUpdate.AddMinutes((int)Shared.LocalSettings?.gPartnerDetail?.GPSPollingInterval);

        /// <summary>
        /// Copies Site and TimeZone from the first SLSites row into the static Site and
        /// SiteTimeZone. With no rows the previous values stay and true is still returned; an
        /// exception returns false with no logging and no alert.
        /// </summary>
        public static async Task<bool> SetSiteAndTimeZoneAsync()
        {
            try
            {
                using (DatabaseIntegration<SLSites> SitesDB = new DatabaseIntegration<SLSites>(false))
                {
                    SitesDB.AllRecords = await SitesDB.GetRecordsAsync();

                    if (SitesDB.AllRecords.Count > 0)
                    {
                        SiteTimeZone = SitesDB.AllRecords[0].TimeZone;
                        Site = SitesDB.AllRecords[0].Site;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns lines for the notes attached to one row. For each note that has content and
        /// NhNoteFlag false, it adds a ##SUBJECT## marker line with the description, then the
        /// content wrapped to the page width. An error gives an empty list after logging.
        /// </summary>
        public static async Task<List<string>> GetNotes(String TableName, String RowPointer, float indent)
        {
            try
            {
                using (DatabaseIntegration<SLObjectNotes> queryNotes = new DatabaseIntegration<SLObjectNotes>())
                {
                    // Notes are matched on the object name and RefRowPointer, both passed as
                    // quoted literals.
                    Dictionary<string, string> filter = new Dictionary<string, string>
                    {
                        {
                            "NhObjectName", ValueQuoted(TableName)
                        },
                        {
                            "RefRowPointer", ValueQuoted(RowPointer)
                        }
                    };

                    List<string> result = new List<string>();

                    foreach (SLObjectNotes note in await queryNotes.GetRecordsAsync(filter))
                    {
                        if (!note.NhNoteFlag && note.DerContent != null)
                        {
                            result.Add(@"##SUBJECT##" + note.DerDesc);

                            // Width is rightMargin minus 5 minus the rounded indent. For example,
                            // with rightMargin 570 and indent 36 the width is 529, while an indent
                            // of 565 or more gives 0 or less and falls back to 500.
                            int width = rightMargin - 5 - (int)Math.Round(indent);

                            if (width <= 0)
                            {
                                width = 500;
                            }

                            // The platform SplitStringByWidth takes remaining by reference and
                            // returns one wrapped line per call, and the loop runs until remaining
                            // is empty. Content that is already empty adds only the subject line.
                            string remaining = note.DerContent;
                            while (remaining != "")
                            {
                                result.Add(DependencyService.Get<IIntent>().SplitStringByWidth(ref remaining, width, 10, false));
                            }
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "DoNotes", ex.Message);
                return new List<string>();
            }
        }
    }
}
