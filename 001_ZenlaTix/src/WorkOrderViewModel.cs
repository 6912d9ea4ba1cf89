/*
 * Drives the screen and the printed report for one service order or incident, chosen by RefType
 * and RefNum with an optional line and release. The constructor copies the caller's filter into a
 * transaction filter that carries a Type condition, then wires navigation commands that query
 * records and push detail pages. refresh reads the header, lines, operations and material, labor
 * and misc transactions through DatabaseIntegration queries, fills the grouped list and sums the
 * category totals. PrintReport turns what refresh stored into ReportObjects for WritePdf, so
 * refresh must have finished first. RemapKeys rewrites the filters when the order number changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZenlaTix.Pages;
using System.Runtime.CompilerServices;
using Xamarin.Forms.PlatformConfiguration;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace ZenlaTix
{
    /// <summary>
    /// Overrides RemapKeys, UIUpdate, refresh and Cleanup from BaseViewModel, and uses its
    /// InRefresh flag and RaisePropertyChanged to keep overlapping refreshes apart and to notify
    /// bound views.
    /// </summary>
    public class WorkOrderViewModel : BaseViewModel
    {
        #region Workorder Variables
        /// <summary>
        /// "S" selects service-order mode, and "N" picks the incident pages and labels in
        /// ReasonCommand and PrintReport. The RefType setter turns ShowTotals off for every value
        /// but "S", so any other value, null included, runs the incident branch of refresh.
        /// </summary>
        private string _refType;
        private string _refNum;
        private string _refLine;
        private string _refRelease;
        private string _description;
        private string _refLineDescription;
        private string _refReleaseDescription;
        /// <summary>
        /// Starts as the detail label; ShowDetailCommand swaps it for the signature label while
        /// ShowDetail is true, and back again when it is false.
        /// </summary>
        private string _detailCaption = AppResources.sDetail;
        /// <summary>
        /// True only until the constructor assigns RefType; from then on it mirrors RefType == "S"
        /// unless something sets ShowTotals directly.
        /// </summary>
        private bool _showTotals = true;
        private bool _showDetail;
        /// <summary>
        /// A null total means at least one transaction of that kind had no extended price. The Fmt
        /// properties then show "TBD" on screen, and PrintReport prints "***" in its place.
        /// </summary>
        private decimal? _matlTotal;
        private decimal? _laborTotal;
        private decimal? _miscTotal;
        private decimal? _grandTotal;
        private decimal? _projTotal;
        private bool _isEstimate;
        /// <summary>
        /// Column-name to value pairs whose values are already in query form (strings wrapped by
        /// Shared.ValueQuoted), handed unchanged to GetRecordsAsync for the operation and incident
        /// queries. RemapKeys replaces this dictionary with a new one rather than editing it.
        /// </summary>
        private Dictionary<string, string> _filter;
        /// <summary>
        /// A separate dictionary, so adding the Type key never touches _filter. refresh uses it for
        /// the material, labor and misc queries, and RemapKeys edits its SroNum entry in place.
        /// </summary>
        private Dictionary<string, string> _transFilter;
        #endregion
        #region Report Variables
        /// <summary>
        /// Together with RefTableName, this identifies the most specific record refresh found
        /// (order, line or operation, or the incident). Both are passed to WritePdf along with the
        /// file.
        /// </summary>
        public string RefRowPointer = "";
        public string RefTableName = "";
        /// <summary>
        /// Ship-to values copied by refresh from the order or incident header;
        /// CreateWorkOrderHeader prints them in the customer block.
        /// </summary>
        public string RefCustName = "";
        public string RefAddress= "";
        public string RefCity = "";
        public string RefState = "";
        public string RefZip = "";
        /// <summary>
        /// Row pointer of the order or incident header. PrintReport uses it to fetch the header
        /// notes, while RefRowPointer may point to a line or operation instead.
        /// </summary>
        public string HeaderRowPointer = "";
        /// <summary>
        /// Replaced by every service-order refresh. PrintReport walks these lines and, for each
        /// one, the entries of opers with the same SroLine, so the report shows exactly what the
        /// last refresh loaded.
        /// </summary>
        public List<FSSROLines> lines = new List<FSSROLines>();
        public List<FSSROOpers> opers = new List<FSSROOpers>();
        /// <summary>
        /// refresh builds a new collection each time instead of changing this one in place. The
        /// setter raises the change so the bound list picks up the new groups, and Cleanup sets it
        /// to null.
        /// </summary>
        private ObservableCollection<Grouping<string, string, string, TMPSROTransAll>> _groupedTransactions;
        public ObservableCollection<Grouping<string, string, string, TMPSROTransAll>> GroupedTransactions
        {
            get { return _groupedTransactions; }
            set
            {
                _groupedTransactions = value;
                RaisePropertyChanged("GroupedTransactions");
            }
        }
        /// <summary>
        /// Flat list that refresh clears, fills and then groups into GroupedTransactions; it is
        /// never bound directly.
        /// </summary>
        private SortableObservableCollection<TMPSROTransAll> Transactions;
        #endregion
        #region Constructor(s)

        //This constructor creates the work order view model. It loads it based to what referece number it has.
        //There are somethings that need some explanation. The filter is used by all the OData queries, and it's a dictionary of key value pairs that refer to column
        //names and values. The transaction filter is a new dictionary (Can't just pass it along, it messes the filter up for some reason) based on the filter,
        //which is edited based on if it's an estimate or a final work order.
        public WorkOrderViewModel(Dictionary<string, string> filter, string refType, string refNum, string refLineSuf = null, string refRelease = null, bool IsEstimate = false)
        {
            //set the variables based on the parameters.
            _filter = filter;
            // A null filter makes the foreach below throw. A filter that already holds a "Type"
            // key makes the Add of Type throw, so construction fails in both cases.
            _transFilter = new Dictionary<string, string>();

            //copies the filter into a workorder filter which is used to get transactions, and adds the estimate or not type depending on variable.
            foreach (KeyValuePair<string, string> kvp in filter)
            {
                _transFilter.Add(kvp.Key, kvp.Value);
            } 
            if(IsEstimate)
            {
                // Estimates read Type 'P', everything else 'A'. The value is fixed here: changing
                // IsEstimate later does not alter _transFilter, though PrintReport reads
                // IsEstimate again for its own per-operation filter.
                _transFilter.Add(@"Type", @"'P'");
            }
            else
            {
                _transFilter.Add(@"Type", @"'A'");
            }

            // Assigning RefType also sets ShowTotals, and that choice decides which branch refresh
            // takes.
            RefType = refType;
            RefNum = refNum;
            RefLine = refLineSuf;
            RefRelease = refRelease;
            _isEstimate = IsEstimate;
            // refresh clears and refills this same instance, so the reference taken at the start
            // of a refresh stays valid even if Cleanup later nulls the field.
            Transactions = new SortableObservableCollection<TMPSROTransAll>();

            #region Commands

            //Labor Command to redirect to Labor transaction page
            LaborCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                // The FSSROs parameter is ignored. The command first checks that at least one
                // operation exists for the order; without one it only shows a toast. The labor
                // view model comes from an async factory, while misc and material use
                // constructors. Its filter always carries Type 'A', whatever IsEstimate is.
                using (var tmpRecs = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                {
                    FSSROOpers tmpOper = await tmpRecs.GetRecordAsync(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) } });

                    if (tmpOper != null)
                    {
                        //after getting data creates a new service view model and pushes it onto a new page. 
                        ServiceOrderLaborViewModel newTrans = await Factory.ServiceOrderLaborVMFactory.CreateAsync(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROOpers.Type), "'A'" } },
                            RefNum);
                        await App.NavPage.PushAsync(new ServiceOrderLaborTrans(newTrans));
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                }
            });

            //Misc Command to redirect to Misc transaction page
            MiscCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                // Same check-then-navigate pattern as the labor command, opening the misc
                // transaction page with an SroNum filter and Type 'A'.
                using (var tmpRecs = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                {
                    FSSROOpers tmpOper = await tmpRecs.GetRecordAsync(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) } });

                    if (tmpOper != null)
                    {
                        //after getting data creates a new service view model and pushes it onto a new page. 
                        ServiceOrderMiscViewModel newTrans = new ServiceOrderMiscViewModel(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROOpers.Type), "'A'" } },
                            RefNum);
                        await App.NavPage.PushAsync(new ServiceOrderMiscTrans(newTrans));
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                }
            });

            //Matl Command to redirect to Material transaction page
            MatlCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                // Same check-then-navigate pattern for material transactions; the view model is
                // built directly and then pushed inside ServiceOrderMatlTrans.
                using (var tmpRecs = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                {
                    FSSROOpers tmpOper = await tmpRecs.GetRecordAsync(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) } });

                    if (tmpOper != null)
                    {
                        //after getting data creates a new service view model and pushes it onto a new page. 
                        ServiceOrderMatlViewModel newTrans = new ServiceOrderMatlViewModel(new Dictionary<string, string> { { nameof(FSSROOpers.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROOpers.Type), "'A'" } },
                            RefNum);
                        await App.NavPage.PushAsync(new ServiceOrderMatlTrans(newTrans));
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                }

                
            });

            //Specific Tran Command to redirect to specific transactions based on the view model transaction.
            SpecificTranCommand = new Command<TMPSROTransAll>(async(TMPSROTransAll Tran) =>
            {
                 //material transaction.
                 if (Tran.NumType == 1 || Tran.NumType == 5)
                 {
                    // NumType codes come from refresh: 1 and 5 are material, 2 and 6 labor, 3 and
                    // 7 misc (5 to 7 fall under project-billed operations), and 4 is a
                    // project-billed operation row. The RowPointer filter makes the detail view
                    // model load only this one record.
                    ServiceOrderMatlViewModel trnView = new ServiceOrderMatlViewModel(new Dictionary<string, string>
                    { { nameof(FSSROMatls.RowPointer), Shared.ValueQuoted(Tran.RowPointer) } },
                    Tran.SroNum, null, null, true);

                    // The refresh must finish before MatlTrans is read. If the row no longer comes
                    // back, `?.Count > 0` is false for both a null and an empty list, and the
                    // command does nothing, with no message.
                    await trnView.refresh(true);
                    if (trnView.MatlTrans?.Count > 0)
                    { 
                        trnView.CurrentTran = trnView.MatlTrans[0];
                        await App.NavPage.PushAsync(new ServiceOrderMatl(trnView));
                    }
                 }
                 else if (Tran.NumType == 2 || Tran.NumType == 6)
                 {
                     //labor transaction
                     ServiceOrderLaborViewModel trnView = await Factory.ServiceOrderLaborVMFactory.CreateAsync(new Dictionary<string, string> { { nameof(FSSROLabors.RowPointer), Shared.ValueQuoted(Tran.RowPointer) } },
                     Tran.SroNum, null, null, true);

                     // Labor rows go through the same async factory as LaborCommand, then the same
                     // refresh, first-record and push sequence as material.
                     await trnView.refresh(true);
                     if (trnView.LaborTrans?.Count > 0)
                     { 
                         trnView.CurrentTran = trnView.LaborTrans[0];
                         await App.NavPage.PushAsync(new ServiceOrderLabor(trnView));
                     }
                 }
                 else if (Tran.NumType == 3 || Tran.NumType == 7)
                 {
                     //misc transaction
                     ServiceOrderMiscViewModel trnView = new ServiceOrderMiscViewModel(new Dictionary<string, string> { { nameof(FSSROMiscs.RowPointer), Shared.ValueQuoted(Tran.RowPointer) } },
                     Tran.SroNum, null, null, true);

                     // Misc rows follow the same pattern: refresh by RowPointer, take the first
                     // record as CurrentTran, push the detail page only when one exists.
                     await trnView.refresh(true);
                     if (trnView.MiscTrans?.Count > 0)
                     {
                        trnView.CurrentTran = trnView.MiscTrans[0];
                        await App.NavPage.PushAsync(new ServiceOrderMisc(trnView));
                    }
                 }
                 else if (Tran.NumType == 4)
                 {
                     //operation transaction
                    ServiceOrderOperViewModel operView = new ServiceOrderOperViewModel(new Dictionary<string, string>
                    { { nameof(FSSROOpers.RowPointer), Shared.ValueQuoted(Tran.RowPointer) } },
                     Tran.SroNum, Tran.SroLine, true);

                    // Operation rows also pass SroLine to the view model. The first loaded
                    // operation becomes CurrentOper before the page is pushed.
                    await operView.refresh(true);
                    if (operView.SROOpers?.Count > 0)
                    {
                        operView.CurrentOper = operView.SROOpers[0];
                        await App.NavPage.PushAsync(new ServiceOrderOperation(operView));                    
                    }
                 }
            });

            //Reason command to redirect to the incident reasons if it's an incident, and if it's not, to the service order reasons when a release (operation) is set.
            ReasonCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                // Incident reasons need only the number. Service-order reasons need the line and
                // release as integers through Shared.GetInteger, so with no release set the
                // command does nothing.
                if (RefType == "N")
                {
                    IncidentReasonViewModel v = new IncidentReasonViewModel(RefNum);
                    await App.NavPage.PushAsync(new IncidentReasons(v));
                }
                else
                {

                    if (RefRelease != null)
                    {
                        ServiceOrderReasonViewModel v = new ServiceOrderReasonViewModel(RefNum, Shared.GetInteger(RefLine), Shared.GetInteger(RefRelease));
                        await App.NavPage.PushAsync(new ServiceOrderReasons(v));
                    }
                }

               
            });

            //Auth Command to redirect to the credit card authorization page for the service order.
            AuthCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                // The header is reloaded by SroNum on every tap, so the authorization page gets a
                // fresh record. If none is found, nothing is pushed.
                using (var tmpRecs = new ZenlaTix.REST.DatabaseIntegration<FSSROs>(true))
                {
                    FSSROs tmpSro = await tmpRecs.GetRecordAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) } });

                    if (tmpSro != null)
                        await App.NavPage.PushAsync(new CreditCardAuth(tmpSro));
                }
            });

            //If you click the Detail label or the expandbutton this command is toggled.
            ShowDetailCommand = new Command<FSSROs>((FSSROs nothing) =>
            {
                // The toggle only works in service-order mode. The caption is recomputed on every
                // tap either way, so when ShowTotals is false ShowDetail keeps its value and the
                // caption just follows it.
                if (ShowTotals) ShowDetail = !ShowDetail;
                if (ShowDetail) DetailCaption = AppResources.sSignature;
                else DetailCaption = AppResources.sDetail;
              
            });
            #endregion
        }
        #endregion
        #region Commands
        //defines all the commands mentioned above.
        public ICommand LaborCommand { get; protected set; }
        public ICommand MiscCommand { get; protected set; }
        public ICommand MatlCommand { get; protected set; }
        public ICommand SpecificTranCommand { get; protected set; }
        public ICommand ReasonCommand { get; protected set; }
        public ICommand ShowDetailCommand { get; protected set; }
        public ICommand AuthCommand { get; protected set; }

        #endregion
        #region Calculated Fields

        /// <summary>
        /// Formats with the "c" currency specifier under the current culture, and returns "TBD"
        /// when the total is null. PrintReport compares these strings with "TBD" to decide where to
        /// print "***", so the placeholder text and that check must change together. The same
        /// applies to the four Fmt properties below.
        /// </summary>
        public string MatlTotalFmt
        {
            get
            {
                if (_matlTotal != null) return _matlTotal.Value.ToString("c");
                return "TBD";
            }
        }
        public string LaborTotalFmt
        {
            get
            {
                if (_laborTotal != null) return _laborTotal.Value.ToString("c");
                return "TBD";
            }
        }
        public string MiscTotalFmt
        {
            get
            {
                if (_miscTotal != null) return _miscTotal.Value.ToString("c");
                return "TBD";
            }
        }
        public string ProjTotalFmt
        {
            get
            {
                if (_projTotal != null) return _projTotal.Value.ToString("c");
                return "TBD";
            }
        }
        public string GrandTotalFmt
        {
            get
            {
                if (_grandTotal != null) return _grandTotal.Value.ToString("c");
                return "TBD";
            }
        }

        /// <summary>
        /// The setter raises a change only for MatlTotalFmt, not for MatlTotal, so bindings to the
        /// raw value do not refresh. The other four totals follow the same pattern.
        /// </summary>
        public decimal? MatlTotal
        {
            get { return _matlTotal; }
            set
            {
                _matlTotal = value;
                RaisePropertyChanged(@"MatlTotalFmt");
            }
        }
        public decimal? LaborTotal
        {
            get { return _laborTotal; }
            set
            {
                _laborTotal = value;
                RaisePropertyChanged(@"LaborTotalFmt");
            }
        }
        public decimal? MiscTotal
        {
            get { return _miscTotal; }
            set
            {
                _miscTotal = value;
                RaisePropertyChanged(@"MiscTotalFmt");
            }
        }
        public decimal? ProjTotal
        {
            get { return _projTotal; }
            set
            {
                _projTotal = value;
                RaisePropertyChanged(@"ProjTotalFmt");
            }
        }
        public decimal? GrandTotal
        {
            get { return _grandTotal; }
            set
            {
                _grandTotal = value;
                RaisePropertyChanged(@"GrandTotalFmt");
            }
        }


        #endregion
        #region Bound Properties

        /// <summary>
        /// Only "S" turns ShowTotals on. "N", null or any other value turns it off, which also
        /// disables the totals section of the report and the detail toggle.
        /// </summary>
        public string RefType
        {
            get { return _refType; }
            set
            {
                _refType = value;
                RaisePropertyChanged("RefType");
                if (value == "S")
                {
                    ShowTotals = true;
                }
                else
                {
                    ShowTotals = false;
                }
            }
        }

        public string RefNum
        {
            get { return _refNum; }
            set
            {
                _refNum = value;
                RaisePropertyChanged("RefNum");
            }
        }

        public string RefLine
        {
            get { return _refLine; }
            set
            {
                _refLine = value;
                RaisePropertyChanged("RefLine");
            }
        }
        public string RefRelease
        {
            get { return _refRelease; }
            set
            {
                _refRelease = value;
                RaisePropertyChanged("RefRelease");
            }
        }
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                RaisePropertyChanged("Description");
            }
        }
        public string RefLineDescription
        {
            get { return _refLineDescription; }
            set
            {
                _refLineDescription = value;
                RaisePropertyChanged("RefLineDescription");
            }
        }
        public string RefReleaseDescription
        {
            get { return _refReleaseDescription; }
            set
            {
                _refReleaseDescription = value;
                RaisePropertyChanged("RefReleaseDescription");
            }
        }
        public string DetailCaption
        {
            get => _detailCaption;
            set
            {
                _detailCaption = value;
                RaisePropertyChanged("DetailCaption");
            }
        }

        /// <summary>
        /// Besides choosing the refresh branch, this gates ShowDetailCommand and the totals block
        /// of PrintReport.
        /// </summary>
        public bool ShowTotals
        {
            get => _showTotals;
            set
            {
                _showTotals = value;
                RaisePropertyChanged("ShowTotals");
            }
        }

        public bool ShowDetail
        {
            get => _showDetail;
            set
            {
                _showDetail = value;
                RaisePropertyChanged("ShowDetail");
            }
        }

        /// <summary>
        /// Read by PrintReport for the title, the file name and the per-operation Type filter.
        /// _transFilter keeps the value given to the constructor.
        /// </summary>
        public bool IsEstimate
        {
            get { return _isEstimate; }
            set
            {
                _isEstimate = value;
                RaisePropertyChanged("IsEstimate");
            }
        }
        #endregion

        #region Overrides
        //This function is called to signal that something needs to be changed in the filter variables and transaction filters if another view model changes something.
        //For example incidents would want to update the service order view model if it's line has changed. It also updates the SRO header if an IR changes.
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                // Only a rename of SroNum coming from "FSSROs" is handled; other senders, other
                // columns and a null sender or field end the call with no change.
                if (sender == null) return;
                if (rfield == null) return;

                if (sender.ToString() == "FSSROs")
                {
                    if (rfield.OriginalValue == null || rfield.NewValue == null) return;
                    if (rfield.ColumnName == "SroNum")
                    {
                        // RefNum changes only when it equals the old value, so a view model for
                        // another order keeps its number. The filters are still scanned for the
                        // old quoted value.
                        if (RefNum == rfield.OriginalValue) RefNum = rfield.NewValue;
                        // A new dictionary is built because changing _filter while enumerating it
                        // would throw InvalidOperationException. Values are compared in quoted
                        // form, as they are stored: {SroNum:'100'} with 100 renamed to 200 becomes
                        // {SroNum:'200'}, and other keys are copied unchanged.
                        Dictionary<string, string> tmpDic = new Dictionary<string, string>();
                        foreach (var keyValuePair in _filter)
                        {
                            if (keyValuePair.Key == "SroNum" && keyValuePair.Value == Shared.ValueQuoted(rfield.OriginalValue))
                            {
                                tmpDic.Add(keyValuePair.Key, Shared.ValueQuoted(rfield.NewValue));
                            }
                            else
                            {
                                tmpDic.Add(keyValuePair.Key, keyValuePair.Value);
                            }

                        }
                        _filter = tmpDic;
                        // The transactions' filter takes the new number too.
                        if (_transFilter.ContainsKey("SroNum") && _transFilter["SroNum"] == Shared.ValueQuoted(rfield.OriginalValue))
                            _transFilter["SroNum"] = Shared.ValueQuoted(rfield.NewValue);
                        // The refresh runs on the thread pool and is not awaited, so RemapKeys
                        // returns before the data reloads. If a refresh is already running,
                        // InRefresh makes this one return false at once, and the new number only
                        // shows on a later refresh.
                        Task.Run(async () => { return await refresh(true); });
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller is not told the remap failed.
                Shared.WriteToLog(true, "ServiceOrderOperViewModel.RemapKeys", e.Message, true);
            }
        }

        /// <summary>
        /// Has no body, so UIUpdate calls change nothing here; the screen follows the properties
        /// raised during refresh.
        /// </summary>
        public override void UIUpdate()
        {

        }

       //For a workorder, this function sets up all the calculated fields, attaches all operations to the order, and adds all transactions to the list. For an incident
       // this is much shorter because it's a much less complicated object.
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // A second call while one is running returns false without loading anything. The
                // flag is cleared on both the success path and the exception path, so a failed
                // refresh does not block later ones.
                if (InRefresh) return false;
                InRefresh = true;

                // The service-order branch loads transactions and totals. The else branch, taken
                // for incidents or any other RefType, reads only the incident header.
                if (ShowTotals)
                {
                    List<string> projectOpers = new List<string>();
                    string tmpType = "";
                    bool isProj = false;
                    TMPSROTransAll tuple;
                    IEnumerable<Grouping<string, string, string, TMPSROTransAll>> grouped;

                    // The totals start at 0 rather than null so the += and -= below can add to
                    // them. ProjTotal is reset in the operation query, and GrandTotal is set only
                    // once all three transaction queries are done.
                    MatlTotal = 0;
                    LaborTotal = 0;
                    MiscTotal = 0;
                    // The refresh fills the collection that it started with: the page may be
                    // closed and this view model cleaned up while it waits for the queries.
                    SortableObservableCollection<TMPSROTransAll> Transactions = this.Transactions;
                    Transactions.Clear();
                    // Starts at the header table and is narrowed to fs_sro_line or fs_sro_oper as
                    // the line and operation queries below find records.
                    RefTableName = "fs_sro";


                    using (var querySRO = new ZenlaTix.REST.DatabaseIntegration<FSSROs>(true))
                    {
                        // The header is looked up by RefNum, not by _filter. If several records
                        // come back, the last one's values remain; if none come back, the previous
                        // values stay.
                        foreach (FSSROs sro in await querySRO.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) } }))
                        {
                            Description = sro.Description;
                            HeaderRowPointer = sro.RowPointer;
                            RefRowPointer = sro.RowPointer;
                            RefCustName = sro.ShpToName;
                            RefAddress = sro.ShpToAddr1;
                            RefCity = sro.ShpToCity;
                            RefState = sro.ShpToState;
                            RefZip = sro.ShpToZip;
                        }
                    }

                    

                    // Three cases. Line and release set: that one line and that one operation.
                    // Line only: that line and all its operations. Neither: every line and
                    // operation of the order. PrintReport prints exactly these lists.
                    if (RefLine != null)
                    {
                        using(var queryLine = new ZenlaTix.REST.DatabaseIntegration<FSSROLines>(true))
                        {
                            lines = await queryLine.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROLines.SroLine), Shared.ValueQuoted(RefLine) } });
                            foreach (FSSROLines line in lines)
                            {
                                RefLineDescription = line.Description;
                                RefTableName = "fs_sro_line";
                                RefRowPointer = line.RowPointer;
                            }
                        }

                        if (RefRelease != null)
                        {
                            using (var queryOper = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                            {
                                opers = await queryOper.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROLines.SroLine), Shared.ValueQuoted(RefLine) }, { nameof(FSSROOpers.SroOper), Shared.ValueQuoted(RefRelease) } });
                                foreach (FSSROOpers oper in opers)
                                {
                                    RefReleaseDescription = oper.Description;
                                    RefTableName = "fs_sro_oper";
                                    RefRowPointer = oper.RowPointer;
                                }
                            }
                        }
                        else
                        {
                            using (var queryOper = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                                opers = await queryOper.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) }, { nameof(FSSROLines.SroLine), Shared.ValueQuoted(RefLine) } });
                        }
                    }
                    else
                    {
                        using (var queryLine = new ZenlaTix.REST.DatabaseIntegration<FSSROLines>(true))
                            lines = await queryLine.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) } });
                        using (var queryOper = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                            opers = await queryOper.GetRecordsAsync(new Dictionary<string, string> { { nameof(FSSROs.SroNum), Shared.ValueQuoted(RefNum) } });
                    }

                    // This query uses _filter, not _transFilter, so the Type condition does not
                    // apply to operation rows.
                    using (var queryOper = new ZenlaTix.REST.DatabaseIntegration<FSSROOpers>(true))
                    {
                        ProjTotal = 0;
                        foreach (FSSROOpers sroOper in await queryOper.GetRecordsAsync(_filter))
                        {
                            // Only project-billed operations ("P") become rows of their own: Qty
                            // 1, unit and extended price both TotalPrice, NumType 4. Operations
                            // with other bill types appear only through their transactions.
                            if (sroOper.BillType == "P")
                            {
                                tmpType = AppResources.sSSSFSBillTypeP;
                                tuple = new TMPSROTransAll
                                {
                                    SroNum = sroOper.SroNum,
                                    SroLine = sroOper.SroLine,
                                    SroOper = sroOper.SroOper,
                                    PartnerId = sroOper.PartnerId,
                                    Qty = 1m,
                                    NumType = 4,
                                    RowPointer = sroOper.RowPointer,
                                    PriceConv = sroOper.TotalPrice,
                                    ExtPrice = sroOper.TotalPrice,
                                    Project = true,
                                    Description = sroOper.Description,
                                    Code = sroOper.OperCode,
                                    Type = tmpType
                                };

                                // StartDate is optional; HasDate records whether TransDate was
                                // actually set from it.
                                if (sroOper.StartDate != null)
                                {
                                    tuple.TransDate = (DateTime)sroOper.StartDate;
                                    tuple.HasDate = true;
                                }

                                Transactions.Add(tuple);

                                // Only project-billed operations add to ProjTotal; their own
                                // material, labor and misc transactions add nothing to any total.
                                ProjTotal += sroOper.TotalPrice;

                                // The key joins the lowercased order number, line and operation,
                                // e.g. "SR100", 1, 10 gives "sr100|1|10". Lowercasing lets the
                                // transaction keys below match when the order number's case
                                // differs between tables.
                                projectOpers.Add($"{sroOper.SroNum?.ToLower()}|{sroOper.SroLine}|{sroOper.SroOper}");
                            }
                        }
                    }

                    using (var querymatl = new ZenlaTix.REST.DatabaseIntegration<FSSROMatls>(true))
                    {
                        //if it's a project and it's attached to another work order it can be handled separately and isProject is used to indicate.         
                        foreach (FSSROMatls sroMatl in await querymatl.GetRecordsAsync(_transFilter))
                        {
                            // isProj is shared across all three loops, so it is reset for every
                            // transaction before the key lookup.
                            isProj = false;
                            if (projectOpers.Contains($"{sroMatl.SroNum?.ToLower()}|{sroMatl.SroLine}|{sroMatl.SroOper}"))
                                isProj = true;
                            tuple = new TMPSROTransAll
                            {
                                SroNum = sroMatl.SroNum,
                                SroLine = sroMatl.SroLine,
                                SroOper = sroMatl.SroOper,
                                PartnerId = sroMatl.PartnerId,
                                Posted = sroMatl.Posted,
                                Qty = sroMatl.MatlQtyConv,
                                RowPointer = sroMatl.RowPointer,
                                TransDate = sroMatl.TransDate,
                                HasDate = true,
                                Description = sroMatl.Description,
                                Code = sroMatl.Item
                            };
                            // Transactions outside project operations carry their prices and count
                            // toward MatlTotal. Those under a project operation get NumType 5, no
                            // price and the project suffix on their type label.
                            if (!isProj)
                            {
                                tuple.NumType = 1;
                                tuple.PriceConv = sroMatl.PriceConv;
                                tuple.ExtPrice = sroMatl.ExtPrice;
                                tmpType = AppResources.sMaterial;

                                // Example: an issue with ExtPrice 40 and a return of type "R" with
                                // ExtPrice 15 give 40 - 15 = 25. A single null ExtPrice sets the
                                // total to null, and decimal? arithmetic keeps it null for every
                                // later row, so one unpriced line makes the whole total "TBD".
                                if (sroMatl.ExtPrice != null)
                                {
                                    //transaction types of returns/issues need to be flipped so the information is accurate.
                                    if (sroMatl.TransType == "A" || sroMatl.TransType == "H" || sroMatl.TransType == "R" || sroMatl.TransType == "X")
                                    {
                                        MatlTotal -= (sroMatl.ExtPrice.Value);
                                    }
                                    else
                                    {
                                        MatlTotal += (sroMatl.ExtPrice.Value);
                                    }

                                }
                                else MatlTotal = null;
                            }
                            else
                            {
                                tuple.NumType = 5;
                                tuple.ProjTran = true;
                                tmpType = AppResources.sMaterial + " (" + AppResources.sSSSFSBillTypeP + ")";
                            }

                            tuple.Type = tmpType;
                            Transactions.Add(tuple);
                        }
                    }

                    using (var queryLabor = new ZenlaTix.REST.DatabaseIntegration<FSSROLabors>(true))
                    {
                        //if it's a project and it's attached to another work order it can be handled separately and isProject is used to indicate.
                        foreach (FSSROLabors sroLabor in await queryLabor.GetRecordsAsync(_transFilter))
                        {
                            isProj = false;
                            if (projectOpers.Contains($"{sroLabor.SroNum?.ToLower()}|{sroLabor.SroLine}|{sroLabor.SroOper}"))
                                isProj = true;
                            tuple = new TMPSROTransAll
                            {
                                SroNum = sroLabor.SroNum,
                                SroLine = sroLabor.SroLine,
                                SroOper = sroLabor.SroOper,
                                PartnerId = sroLabor.PartnerId,
                                Posted = sroLabor.Posted,
                                Qty = sroLabor.HrsToBill,
                                RowPointer = sroLabor.RowPointer,
                                TransDate = sroLabor.TransDate,
                                HasDate = true,
                                Description = sroLabor.WorkCodeDescription,
                                Code = sroLabor.WorkCode
                            };
                            if (!isProj)
                            {
                                tuple.NumType = 2;
                                tuple.PriceConv = sroLabor.Rate;
                                tuple.ExtPrice = sroLabor.ExtPrice;
                                tmpType = AppResources.sLabor;

                                if (sroLabor.ExtPrice != null)
                                {

                                    // Labor works like material except that no transaction type is
                                    // subtracted; every non-null ExtPrice is added, and a null one
                                    // makes LaborTotal null for the rest of the loop.
                                    LaborTotal += sroLabor.ExtPrice;
                                }
                                else LaborTotal = null;
                            }
                            else
                            {
                                tuple.NumType = 6;
                                tuple.ProjTran = true;
                                tmpType = AppResources.sLabor + " (" + AppResources.sSSSFSBillTypeP + ")";
                            }
                            tuple.Type = tmpType;
                            Transactions.Add(tuple);
                        }
                    }

                    using (var queryMisc = new ZenlaTix.REST.DatabaseIntegration<FSSROMiscs>(true))
                    {
                        //if it's a project and it's attached to another work order it can be handled separately and isProject is used to indicate.
                        foreach (FSSROMiscs sroMisc in await queryMisc.GetRecordsAsync(_transFilter))
                        {
                            isProj = false;
                            if (projectOpers.Contains($"{sroMisc.SroNum?.ToLower()}|{sroMisc.SroLine}|{sroMisc.SroOper}"))
                                isProj = true;
                            tuple = new TMPSROTransAll
                            {
                                SroNum = sroMisc.SroNum,
                                SroLine = sroMisc.SroLine,
                                SroOper = sroMisc.SroOper,
                                PartnerId = sroMisc.PartnerId,
                                Posted = sroMisc.Posted,
                                Qty = sroMisc.Qty,
                                RowPointer = sroMisc.RowPointer,
                                TransDate = sroMisc.TransDate,
                                HasDate = true,
                                Description = sroMisc.Description,
                                Code = sroMisc.MiscCode
                            };
                            if (!isProj)
                            {
                                tuple.NumType = 3;
                                tuple.PriceConv = sroMisc.Price;
                                tuple.ExtPrice = sroMisc.ExtPrice;
                                tmpType = AppResources.sMiscellaneous;

                                if (sroMisc.ExtPrice != null)
                                {
                                    // Misc totals follow the labor rule: add each priced row, and
                                    // become null for good once a row has no ExtPrice.
                                    MiscTotal += sroMisc.ExtPrice;
                                }
                                else MiscTotal = null;
                            }
                            else
                            {
                                tuple.NumType = 7;
                                tuple.ProjTran = true;
                                tmpType = AppResources.sMiscellaneous + " (" + AppResources.sSSSFSBillTypeP + ")";
                            }
                            tuple.Type = tmpType;
                            Transactions.Add(tuple);
                        }
                    

                        // Example: material 25, labor 120, misc 0 and project 300 give 445. If any
                        // of the four is null, GrandTotal is null and shows as "TBD".
                        if (MatlTotal != null && MiscTotal != null && LaborTotal != null && ProjTotal != null)
                            GrandTotal = MiscTotal.Value + MatlTotal.Value + LaborTotal.Value + ProjTotal.Value;
                        else
                            GrandTotal = null;

                        //sorts the types of transactions by type and date.                   
                        grouped = Transactions.
                        OrderBy(tran => tran.NumType).
                        ThenBy(tran => tran.TransDate).
                        GroupBy(tran => tran.Type).
                        Select(tranGroup => new Grouping<string, string, string, TMPSROTransAll>(tranGroup.Key, "", "", tranGroup));
                        // Rows are ordered by NumType, then date, then grouped by their type
                        // label. LINQ GroupBy keeps groups in the order their key first appears
                        // and items in source order, so groups run material, labor, misc, project
                        // operations, then the project-billed kinds, each sorted by date.
                        GroupedTransactions = new ObservableCollection<Grouping<string, string, string, TMPSROTransAll>>(grouped);
                    }
                }
                else
                {
                    // Only the header is read here. Transactions, GroupedTransactions, lines,
                    // opers and the totals keep whatever values they had before.
                    RefTableName = "fs_incident";
                    using (var queryInc = new ZenlaTix.REST.DatabaseIntegration<FSIncidents>(true))
                    {
                        foreach (FSIncidents inc in await queryInc.GetRecordsAsync(_filter))
                        {
                            Description = inc.Description;
                            HeaderRowPointer = inc.RowPointer;
                            RefRowPointer = inc.RowPointer;
                            RefCustName = inc.ShpToName;
                            RefAddress = inc.ShpToAddr1;
                            RefCity = inc.ShpToCity;
                            RefState = inc.ShpToState;
                            RefZip = inc.ShpToZip;
                        }
                    }
                }
                InRefresh = false;
                return true;
            }
            catch (Exception e)
            {
                // Returns false after logging. Collections and totals stay as far as they were
                // filled when the exception hit.
                Shared.WriteToLog(true, "WorkOrderViewModel Refresh", e.Message, true);
                InRefresh = false;
                return false;
            }
        }
        #endregion

        #region Reporting

        //this function adds all the architecture for the report that is considered consistent throughout the App. It is used as a helper function for the print report method.
        private void CreateWorkOrderHeader(ref List<ReportObjects> rpt, ref int pdfLine, DateTime woDate)
        {
            {
                try
                {
                    // Always restarts at Shared.topMargin whatever pdfLine held, so a value a
                    // caller sets just before the call is overwritten. Without an exception,
                    // pdfLine comes back as topMargin + 121 (20 + 15 + 15 + 15 + 15 + 15 + 20 + 4
                    // + 2).
                    pdfLine = Shared.topMargin;
                    float indent = 280;
                    string tmpIndent = "";
                    // The title object is the only one in the report built with newPage = true.
                    // This method is also what every caller adds when content passes the bottom
                    // margin.
                    if (IsEstimate)
                        rpt.Add(new ReportObjects { value = AppResources.sEstimate, indent = indent, line = pdfLine, bold = true, textSize = 15, newPage = true });
                    else
                        rpt.Add(new ReportObjects { value = AppResources.sWorkOrder, indent = indent, line = pdfLine, bold = true, textSize = 15, newPage = true });
                    pdfLine += 20;
                    indent = Shared.leftMargin;
                    tmpIndent = $"{AppResources.sDate}:";
                   
                    rpt.Add(new ReportObjects { value = tmpIndent, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                    // The logo sits at x 450 on the date row, scaled to at most 100 wide, and only
                    // when one is configured.
                    if (Shared.LocalSettings.gCompanyLogo != null)
                        rpt.Add(new ReportObjects { indent = 450, line = pdfLine, img = Shared.LocalSettings.gCompanyLogo, scaleImg = true, maxWidth = 100 });
                    // Values pass their bold label text as offsetString on the same row and indent
                    // as the label.
                    rpt.Add(new ReportObjects { value = woDate.ToString(), offsetString = tmpIndent, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    pdfLine += 15;
                    if (Shared.LocalSettings != null)
                    {
                        tmpIndent = $"{AppResources.sSSSFSPartner}:";
                        rpt.Add(new ReportObjects() { value = tmpIndent, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                        // The partner's full name is preferred; the bare gPartner value is the
                        // fallback when gPartnerDetail is null.
                        if (Shared.LocalSettings.gPartnerDetail != null)
                            rpt.Add(new ReportObjects() { value = Shared.LocalSettings.gPartnerDetail.Name, offsetString = tmpIndent, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                        else
                            rpt.Add(new ReportObjects() { value = Shared.LocalSettings.gPartner, offsetString = tmpIndent, indent = indent, line = pdfLine, bold = false, textSize = 10 });

                    }
                    pdfLine += 15;
                    rpt.Add(new ReportObjects() { value = $"{AppResources.sCustomer}:", indent = indent, line = pdfLine, bold = true, textSize = 10 });
                    pdfLine += 15;
                    rpt.Add(new ReportObjects() { value = RefCustName, offset = 10, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    pdfLine += 15;
                    rpt.Add(new ReportObjects() { value = RefAddress, offset = 10, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    pdfLine += 15;
                    // The comma is written only when both city and state are present. With a null
                    // state the line becomes "Town  12345", with the empty value left between two
                    // spaces.
                    if (RefCity == null || RefState == null)
                        rpt.Add(new ReportObjects() { value = $"{RefCity} {RefState} {RefZip}", offset = 10, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    else
                        rpt.Add(new ReportObjects() { value = $"{RefCity}, {RefState} {RefZip}", offset = 10, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    pdfLine += 20;
                    // Incidents are labelled as incidents, everything else as an SRO; the value is
                    // the number followed by the description.
                    if (RefType == "N")
                        tmpIndent = $"{AppResources.sIncident}:";
                    else
                        tmpIndent = $"{AppResources.sSRO}:";
                    rpt.Add(new ReportObjects() { value = tmpIndent, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                    rpt.Add(new ReportObjects() { value = $"{RefNum} {Description} ", offsetString = tmpIndent, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                    pdfLine += 4;
                    // Two 532-long rules 2 apart draw a double line under the header block.
                    rpt.Add(new ReportObjects() { lineLength = 532, indent = indent, line = pdfLine, bold = true, textSize = 10, textAlign = "R" });
                    pdfLine += 2;
                    rpt.Add(new ReportObjects() { lineLength = 532, indent = indent, line = pdfLine, bold = true, textSize = 10, textAlign = "R" });
                }
                catch (Exception e)
                {
                    Shared.WriteToLog(true, "CreateWorkOrderHeader", e.Message, true);
                    // On an exception pdfLine is set to 20 so the layout continues near the top;
                    // objects already added stay in rpt.
                    pdfLine = 20;
                }
            }
        }

        //this Print report function prints out all the relevant details from the work order or incident view model. For the purposes of 
        //documentation it is only described in terms of work orders, since it is only documented when used from the work order view model.
        // It goes in order of:
        //
        // Header Notes
        // Line and Operation Details
        // Reasons
        // Materials
        // Material Notes
        // Labor
        // Labor Notes
        // Misc
        // Misc Notes


        public async Task<bool> PrintReport( byte[] signature, DateTime woDate, bool autoAttach, bool preview, string signatory)
        {
            try
            {
                // rpt collects every object with absolute line positions, in print order; pages
                // begin wherever CreateWorkOrderHeader was called.
                List<ReportObjects> rpt = new List<ReportObjects>();
                string fileName;
                // The name is the title label with its spaces removed, then RefNum, then woDate as
                // yyyyMMdd_HHmmss. For example a "Work Order" label and number 1001 give
                // "WorkOrder_1001_<yyyyMMdd_HHmmss>.pdf".
                if (IsEstimate)
                {
                    fileName = $"{ AppResources.sEstimate.Replace(" ", "")}_{ RefNum}_{ woDate.ToString("yyyyMMdd_HHmmss") }.pdf";
                }
                else
                {
                    fileName = $"{ AppResources.sWorkOrder.Replace(" ", "")}_{ RefNum}_{ woDate.ToString("yyyyMMdd_HHmmss") }.pdf";
                }
                int pdfLine = 10;
                float indent = 0;
                string tmpIndent = "";
                
                //rptTmp is a temporary list that stores a group of transactions (Workorder + Notes+ Reasons, Material + Notes, Etc)
                //It acts as a queue so that when it reaches page overflow it only puts the whole item onto the new page.
                List<ReportObjects> rptTmp = new List<ReportObjects>();
                // Height of the block being built in rptTmp. Rows are placed at offsets relative
                // to the block's top and made absolute only once the block is known to fit.
                int tmpPdfLine = 0; 
                CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);

                //Detail
                if (RefType == "S")
                {
                    // Service-order body: header notes first, at the left margin (DoNotes adds 5),
                    // then every loaded line with its operations, reasons and transactions.
                    indent = Shared.leftMargin;
                    List<string> notes = await Shared.GetNotes("fs_sro", HeaderRowPointer, indent);
                    DoNotes(notes, ref pdfLine, ref rpt, woDate, indent);
                    
                    //Operation Details and Reasons
                    foreach (FSSROLines line in lines)
                    {
                        // Every block follows the same pattern: build rows at offsets from 15 in
                        // rptTmp, check the height against the margin, shift by pdfLine, then
                        // advance. A line block is 45 tall: number at 15, serial at 30 (the row is
                        // kept even without a serial), item at 45.
                        tmpPdfLine = 15;
                        rptTmp.Clear();
                        indent = Shared.leftMargin + 10;

                        tmpIndent = $"{AppResources.sLine}:";
                        rptTmp.Add(new ReportObjects { value = tmpIndent, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                        rptTmp.Add(new ReportObjects { value = line.SroLine.ToString(), offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                        tmpPdfLine += 15;
                        if (line.SerNum != null)
                            rptTmp.Add(new ReportObjects { value = line.SerNum, offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                        tmpPdfLine += 15;
                        if (line.Item != null)
                        {
                            if (line.Description != null)
                                rptTmp.Add(new ReportObjects { value = $"{line.Item} {line.Description}", offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                            else
                                rptTmp.Add(new ReportObjects { value = line.Item, offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                        }
                        // Example: with pdfLine 720 and a bottomMargin of 740, 720 + 45 > 740, so
                        // a new header page starts and the block goes below it at topMargin + 121.
                        if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                        {
                            CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                        }

                        foreach (ReportObjects obj in rptTmp)
                        {
                            // Each object's line is turned from a relative offset into an absolute
                            // one in place; rptTmp is cleared before the next block reuses it.
                            obj.line = pdfLine + obj.line;
                            rpt.Add(obj);
                        }
                        pdfLine += tmpPdfLine;

                        // Operations are matched to the line only by SroLine; they all belong to
                        // RefNum through the refresh queries.
                        foreach (FSSROOpers oper in opers)
                        {
                            if (oper.SroLine == line.SroLine)
                            {
                                // An operation block is 30 tall: number at 15, code and
                                // description at 30. That row stays blank when both are null.
                                tmpPdfLine = 15;
                                rptTmp.Clear();
                                indent = Shared.leftMargin + 20;
                                tmpIndent = $"{AppResources.sOperation}:";
                                rptTmp.Add(new ReportObjects { value = tmpIndent, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                                rptTmp.Add(new ReportObjects { value = oper.SroOper.ToString(), offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                                tmpPdfLine += 15;
                                if (oper.OperCode != null)
                                {
                                    if (oper.Description != null)
                                        rptTmp.Add(new ReportObjects { value = $"{oper.OperCode} {oper.Description}", offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                                    else
                                        rptTmp.Add(new ReportObjects { value = oper.OperCode, offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });
                                }
                                else if (oper.Description != null)
                                    rptTmp.Add(new ReportObjects { value = oper.Description, offsetString = tmpIndent, indent = indent, line = tmpPdfLine, bold = false, textSize = 10 });

                                if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                                {
                                    CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                }
                                foreach (ReportObjects obj in rptTmp)
                                {
                                    obj.line = pdfLine + obj.line;
                                    rpt.Add(obj);
                                }
                                pdfLine += tmpPdfLine;

                                // This local shadows the _filter field, which stays untouched.
                                // SroNum is quoted, while SroLine and SroOper go in as plain
                                // numbers. It serves the reason query first, then, with Type
                                // added, the three transaction queries.
                                Dictionary<string, string> _filter = new Dictionary<string, string> {
                                     { "SroNum", Shared.ValueQuoted(oper.SroNum) },
                                     { "SroLine", $"{oper.SroLine}" },
                                     { "SroOper", $"{oper.SroOper}" } };

                                // needHeader means the reason column header has not yet been
                                // printed for this operation; hasHeader means the current block
                                // carries that header row itself.
                                bool needHeader = true;
                                bool hasHeader = false;
                                tmpPdfLine = 0;

                                using (var queryReasons = new ZenlaTix.REST.DatabaseIntegration<FSSROReasons>(true))
                                {
                                    foreach (FSSROReasons reason in await queryReasons.GetRecordsAsync(_filter))
                                    {
                                        indent = Shared.leftMargin + 30;
                                        tmpPdfLine = 15;
                                        rptTmp.Clear();
                                        hasHeader = false;

                                        // The first reason block holds the header at 30, the
                                        // reason row at 45 and ends at 60. Later blocks put their
                                        // row at 15 and end at 30, before any notes.
                                        if (needHeader)
                                        {
                                            tmpPdfLine = 30;
                                            rptTmp.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                                            needHeader = false;
                                            hasHeader = true;
                                            tmpPdfLine += 15;
                                        }
                                       
                                        // Each reason field goes into its own column, 1 to 4, and
                                        // is skipped when null, which leaves that cell empty.
                                        if (reason.Reason != null)
                                            rptTmp.Add(new ReportObjects { value = reason.Reason, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 1 });

                                        if (reason.ReasonSpec != null)
                                            rptTmp.Add(new ReportObjects { value = reason.ReasonSpec, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 2 });
                                        if (reason.Resolution != null)
                                            rptTmp.Add(new ReportObjects { value = reason.Resolution, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 3 });
                                        if (reason.ResolutionSpec != null)
                                            rptTmp.Add(new ReportObjects { value = reason.ResolutionSpec, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 4 });
                                        tmpPdfLine += 15;

                                        //This section goes through the notes for the reason and sets up the text so it can fit into the corresponding columns
                                        //when the strings are too long, it splits them appropriate. If it's too long it will wrap the text around
                                        if (reason.ReasonNotes != null || reason.ResolutionNotes != null)
                                        { 
                                            // Wrap widths are the combined widths of the two
                                            // header labels in bold size 10; reason notes wrap in
                                            // column 1 and resolution notes in column 3.
                                            float tmpWidthReason= DependencyService.Get<IIntent>().GetStringWidth(AppResources.sSSSFSGeneralReason + AppResources.sSSSFSSpecificReason, 10, true);
                                            float tmpWidthRes = DependencyService.Get<IIntent>().GetStringWidth(AppResources.sSSSFSGeneralResolution + AppResources.sSSSFSSpecificResolution, 10, true);

                                            string tmpResNote;
                                            string tmpReasonNote;

                                            if (reason.ResolutionNotes == null)
                                                tmpResNote = "";
                                            else
                                                tmpResNote = reason.ResolutionNotes;
                                            if (reason.ReasonNotes == null)
                                                tmpReasonNote = "";
                                            else 
                                                tmpReasonNote = reason.ReasonNotes;

                                            // SplitStringByWidth takes the string by ref and
                                            // returns the next piece, so the loop ends only once
                                            // both strings have been consumed to "". Each pass
                                            // adds one 15-high row: a reason note of three pieces
                                            // and a resolution of one give three rows, with the
                                            // resolution only in the first.
                                            while (tmpReasonNote != "" || tmpResNote != "")
                                            {
                                                tmpPdfLine += 15;
                                                if (tmpReasonNote != "")
                                                      rptTmp.Add(new ReportObjects { value = DependencyService.Get<IIntent>().SplitStringByWidth(ref tmpReasonNote, tmpWidthReason, 10, false), line = tmpPdfLine, indent = 10, bold = false, textSize = 10, columnIndex = 1 });
                                                if (tmpResNote != "")
                                                    rptTmp.Add(new ReportObjects { value = DependencyService.Get<IIntent>().SplitStringByWidth(ref tmpResNote, tmpWidthRes, 10, false), line = tmpPdfLine, indent = 10, bold = false, textSize = 10, columnIndex = 3 });
                                            }
                                        }
                                        // When the block does not fit, a new page starts; if the
                                        // block has no header row of its own, the column header is
                                        // drawn at pdfLine + 30 straight into rpt.
                                        if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                                        {
                                            CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                            if (!hasHeader)
                                            { 
                                                pdfLine += 30;
                                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                            }
                                            needHeader = false;
                                        }
                                        int yOffset = 0;
                                        foreach (ReportObjects obj in rptTmp)
                                        {
                                            // A block taller than a page, such as one with long
                                            // notes, can still overflow. Each object is checked:
                                            // the one that would cross the margin starts a new
                                            // page with a column header. For example, an object at
                                            // offset 75 gives yOffset 45 and lands at pdfLine + 75
                                            // - 45, that is 30 below the column header.
                                            if (obj.line - yOffset + pdfLine > Shared.bottomMargin)
                                            {
                                                pdfLine = 20;
                                                CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                                pdfLine += 30;
                                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                                yOffset += obj.line - 30;
                                            }
                                            obj.line = pdfLine + obj.line - yOffset;
                                            rpt.Add(obj);
                                        }
                                        // The block height less yOffset moves pdfLine to just
                                        // below the last placed object, so the next block follows
                                        // it.
                                        pdfLine += tmpPdfLine - yOffset;

                                    }
                                    
                                }
                                indent = Shared.leftMargin + 30;
                                // Reset once per operation and not again between the three loops,
                                // so material, labor and misc rows share one
                                // Type/Item/Description/Quantity header.
                                needHeader = true;
                                // Type is added only after the reasons query has run, so that
                                // query stays unfiltered by it; 'P' and 'A' follow the same
                                // estimate rule as _transFilter.
                                if (IsEstimate) _filter.Add("Type", "'P'");
                                else _filter.Add("Type", "'A'");

                                //Material Transactions
                                using (var querymatl = new ZenlaTix.REST.DatabaseIntegration<FSSROMatls>(true))
                                {  
                                    foreach (FSSROMatls matl in await querymatl.GetRecordsAsync(_filter))
                                    {
                                        tmpPdfLine = 15;
                                        rptTmp.Clear();
                                        hasHeader = false;

                                        if (needHeader)
                                        {
                                            tmpPdfLine = 30;
                                            // Each of the six places that draws this table header
                                            // uses the same columnHeaders and columnOffsets
                                            // arrays; changing a column means changing all six.
                                            rptTmp.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                                            tmpPdfLine += 15;
                                            needHeader = false;
                                            hasHeader = true;
                                        }

                                        // The first column holds the kind label, so material,
                                        // labor and misc rows can share one table under the same
                                        // header.
                                        rptTmp.Add(new ReportObjects { value = AppResources.sMaterial, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 1 });
                                        if (matl.Item != null)
                                            rptTmp.Add(new ReportObjects { value = matl.Item, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 2 });
                                        if (matl.Description != null)
                                            rptTmp.Add(new ReportObjects { value = matl.Description, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 3 });
                                        // Quantities print with "N2", so 2.5 shows as "2.50" with
                                        // the current culture's separators. Material uses
                                        // MatlQtyConv, labor HrsToBill and misc Qty.
                                        rptTmp.Add(new ReportObjects { value = matl.MatlQtyConv.ToString("N2"), line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 4 });

                                        // The notes are appended into the same block through
                                        // tmpPdfLine, so they move to a new page together with
                                        // their transaction row.
                                        notes = await Shared.GetNotes("fs_sro_matl", matl.RowPointer, indent);

                                        DoNotes(notes, ref tmpPdfLine, ref rptTmp, woDate, indent);
                                        // Same fit check as the reason blocks: a new page, plus
                                        // the column header when this block has none of its own.
                                        if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                                        {
                                            CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                            if (!hasHeader)
                                            {
                                                pdfLine += 30;
                                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                            }
                                            needHeader = false;
                                        }

                                        foreach (ReportObjects obj in rptTmp)
                                        {
                                            obj.line = pdfLine + obj.line;
                                            rpt.Add(obj);
                                        }
                                        pdfLine += tmpPdfLine;                                    
                                    }

                                }
                                //Labor Transactions
                                using (var queryLabor = new ZenlaTix.REST.DatabaseIntegration<FSSROLabors>(true))
                                {
                                    // Labor rows repeat the material layout, with the work code as
                                    // item, its description, and billable hours as quantity.
                                    foreach (FSSROLabors labor in await queryLabor.GetRecordsAsync(_filter))
                                    {
                                        tmpPdfLine = 15;
                                        rptTmp.Clear();
                                        hasHeader = false;

                                        if (needHeader)
                                        {
                                            tmpPdfLine = 30;
                                            rptTmp.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                                            tmpPdfLine += 15;
                                            needHeader = false;
                                            hasHeader = true;
                                        }

                                        rptTmp.Add(new ReportObjects { value = AppResources.sLabor, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 1 });
                                        if (labor.WorkCode != null)
                                            rptTmp.Add(new ReportObjects { value = labor.WorkCode, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 2 });
                                        if (labor.WorkCodeDescription != null)
                                            rptTmp.Add(new ReportObjects { value = labor.WorkCodeDescription, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 3 });
                                        rptTmp.Add(new ReportObjects { value = labor.HrsToBill.ToString("N2"), line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 4 });

                                        // Labor notes are read from fs_sro_labor by the labor row
                                        // pointer and kept in the same block as the row.
                                        notes = await Shared.GetNotes("fs_sro_labor", labor.RowPointer, indent);

                                        DoNotes(notes, ref tmpPdfLine, ref rptTmp, woDate, indent);

                                        if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                                        {
                                            CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                            if (!hasHeader)
                                            {
                                                pdfLine += 30;
                                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                            }
                                            needHeader = false;                                           
                                        }

                                        foreach (ReportObjects obj in rptTmp)
                                        {
                                            obj.line = pdfLine + obj.line; rpt.Add(obj);
                                        }

                                        pdfLine += tmpPdfLine;
                                    }
                                }
                                //Misc Transactions
                                using (var queryMisc = new ZenlaTix.REST.DatabaseIntegration<FSSROMiscs>(true))
                                {
                                    // Misc rows repeat the layout once more, with the misc code as
                                    // item and Qty as quantity.
                                    foreach (FSSROMiscs misc in await queryMisc.GetRecordsAsync(_filter))
                                    {
                                        tmpPdfLine = 15;
                                        rptTmp.Clear();
                                        hasHeader = false;

                                        if (needHeader)
                                        {
                                            tmpPdfLine = 30;
                                            rptTmp.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = tmpPdfLine, bold = true, textSize = 10 });
                                            tmpPdfLine += 15;
                                            needHeader = false;
                                            hasHeader = true;
                                        }

                                        rptTmp.Add(new ReportObjects { value = AppResources.sMiscellaneous, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 1 });
                                        if (misc.MiscCode != null)
                                            rptTmp.Add(new ReportObjects { value = misc.MiscCode, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 2 });
                                        if (misc.Description != null)
                                            rptTmp.Add(new ReportObjects { value = misc.Description, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 3 });
                                        rptTmp.Add(new ReportObjects { value = misc.Qty.ToString("N2"), line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 4 });
                                        // Misc notes come from fs_sro_misc by row pointer and join
                                        // the block before the fit check.
                                        notes = await Shared.GetNotes("fs_sro_misc", misc.RowPointer, indent);
                                        DoNotes(notes, ref tmpPdfLine, ref rptTmp, woDate, indent);
                                        if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                                        {
                                            pdfLine = 20;
                                            CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                            if (!hasHeader)
                                            {
                                                pdfLine += 30;
                                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sType, AppResources.sItem, AppResources.sDescription, AppResources.sQuantity }, columnOffsets = new string[] { AppResources.sMiscellaneous, "WWWWWWWWWWWWWWW", "WWWWWWWWWWWWWWWWWW" }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                            }
                                            needHeader = false;
                                        }
                                        foreach (ReportObjects obj in rptTmp)
                                        {
                                            obj.line = pdfLine + obj.line;
                                            rpt.Add(obj);
                                        }
                                        pdfLine += tmpPdfLine;
                                    }
                                }
                            }
                        }
                    }
                }

                //Incident Headers
                if (RefType == "N")
                {
                    // The incident body is just the header notes plus reasons read by IncNum;
                    // there are no lines, operations or transactions.
                    Dictionary<string, string> _filter = new Dictionary<string, string> { { "IncNum", Shared.ValueQuoted(RefNum) } };
                    // The flags here read the other way round from the service-order section:
                    // hasHeader true means the column header is still to be drawn, and needHeader
                    // becomes true once it has been drawn.
                    bool hasHeader = true;
                    bool needHeader = false;

                    List<string> notes = await Shared.GetNotes("fs_incident", HeaderRowPointer, indent);
                    DoNotes(notes, ref pdfLine, ref rpt, woDate, indent);

                    using (var queryReasons = new ZenlaTix.REST.DatabaseIntegration<FSIncReasons>(true))
                    {
                        foreach (FSIncReasons reason in await queryReasons.GetRecordsAsync(_filter))
                        {
                            indent = Shared.leftMargin + 10;
                            tmpPdfLine = 15;
                            rptTmp.Clear();

                            if (hasHeader)
                            {
                                
                                // The column header goes straight into rpt, 30 below the current
                                // position, before the first reason; it is not part of that
                                // reason's block.
                                pdfLine += 30;
                                rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                hasHeader = false;
                                needHeader = true;
                            }

                            if (reason.Reason != null)
                                rptTmp.Add(new ReportObjects { value = reason.Reason, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 1 });

                            if (reason.ReasonSpec != null)
                                rptTmp.Add(new ReportObjects { value = reason.ReasonSpec, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 2 });
                            if (reason.Resolution != null)
                                rptTmp.Add(new ReportObjects { value = reason.Resolution, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 3 });
                            if (reason.ResolutionSpec != null)
                                rptTmp.Add(new ReportObjects { value = reason.ResolutionSpec, line = tmpPdfLine, bold = false, textSize = 10, columnIndex = 4 });
                            tmpPdfLine += 15;

                            // Notes wrap exactly as in the service-order reasons: the same
                            // header-width columns and the same loop that consumes both strings.
                            if (reason.ReasonNotes != null || reason.ResolutionNotes != null)
                            { 
                                float tmpWidthReason = DependencyService.Get<IIntent>().GetStringWidth(AppResources.sSSSFSGeneralReason + AppResources.sSSSFSSpecificReason, 10, true);
                                float tmpWidthRes = DependencyService.Get<IIntent>().GetStringWidth(AppResources.sSSSFSGeneralResolution + AppResources.sSSSFSSpecificResolution, 10, true);

                                string tmpResNote;
                                string tmpReasonNote;

                                if (reason.ResolutionNotes == null)
                                    tmpResNote = "";
                                else
                                    tmpResNote = reason.ResolutionNotes;
                                if (reason.ReasonNotes == null)
                                    tmpReasonNote = "";
                                else
                                    tmpReasonNote = reason.ReasonNotes;

                                while (tmpReasonNote != "" || tmpResNote != "")
                                {
                                    tmpPdfLine += 15;
                                    if (tmpReasonNote != "")
                                        rptTmp.Add(new ReportObjects { value = DependencyService.Get<IIntent>().SplitStringByWidth(ref tmpReasonNote, tmpWidthReason, 10, false), line = tmpPdfLine, indent = 10, bold = false, textSize = 10, columnIndex = 1 });
                                    if (tmpResNote != "")
                                        rptTmp.Add(new ReportObjects { value = DependencyService.Get<IIntent>().SplitStringByWidth(ref tmpResNote, tmpWidthRes, 10, false), line = tmpPdfLine, indent = 10, bold = false, textSize = 10, columnIndex = 3 });
                                }
                            }
                            if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                            {
                                pdfLine = 20;
                                CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                if (!needHeader)
                                {
                                    pdfLine += 30;
                                    rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                }
                                hasHeader = false;
                            }
                            // Same per-object split as the service-order reasons, so incident
                            // reasons with notes longer than a page continue under a fresh header.
                            int yOffset = 0;
                            foreach (ReportObjects obj in rptTmp)
                            {
                                if (obj.line - yOffset + pdfLine > Shared.bottomMargin)
                                {
                                    pdfLine = 20; 
                                    CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                                    pdfLine += 30;
                                    rpt.Add(new ReportObjects { columnHeaders = new string[] { AppResources.sSSSFSGeneralReason, AppResources.sSSSFSSpecificReason, AppResources.sSSSFSGeneralResolution, AppResources.sSSSFSSpecificResolution }, indent = indent, line = pdfLine, bold = true, textSize = 10 });
                                    yOffset += obj.line - 30;
                                }
                                obj.line = pdfLine + obj.line - yOffset;
                                rpt.Add(obj);
                            }
                            pdfLine += tmpPdfLine - yOffset;
                        }
                    }
                }
                
                //Totals section
                tmpPdfLine = 30;
                // Signature and totals are built as one block, with the signature label at 30. The
                // block therefore moves to a new page as a whole rather than splitting.
                rptTmp = new List<ReportObjects> {new ReportObjects { value = AppResources.sSignature, indent = Shared.leftMargin, line = tmpPdfLine, bold = true, textSize = 10 }};
                if (ShowTotals)
                {
                    bool noTotals = false;
                    // Labels are right-aligned at rightMargin - 55 and amounts right-aligned at
                    // rightMargin, so the two form a column pair.
                    rptTmp.Add(new ReportObjects { value = AppResources.sTotalPrice, indent = Shared.rightMargin -55, line = tmpPdfLine, bold = true, textSize = 10 });
                    tmpIndent = $"{AppResources.sMaterial}:";
                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = tmpIndent, indent = Shared.rightMargin - 55, line = tmpPdfLine, bold = false, textSize = 10 , textAlign = "R"});
                    // A "TBD" total prints as "***" and sets noTotals, which later adds the
                    // pricing-not-finalized line.
                    if (MatlTotalFmt == "TBD"){ 
                        noTotals = true; 
                        rptTmp.Add(new ReportObjects { value = "***", indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10 , textAlign = "R"});  
                    }
                    else 
                        rptTmp.Add(new ReportObjects { value = MatlTotalFmt, indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10 , textAlign = "R"});
                    tmpIndent = $"{AppResources.sLabor}:";
                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = tmpIndent, indent = Shared.rightMargin -55, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" });
                    if (LaborTotalFmt == "TBD"){
                        noTotals = true;
                        rptTmp.Add(new ReportObjects { value = "***", indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" }); 
                    }
                    else 
                        rptTmp.Add(new ReportObjects { value = LaborTotalFmt, indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" });

                    // The signature image is placed at the labor row on the left, with the
                    // signatory name 49 below it. Both are added only when a signature is
                    // supplied.
                    if (signature != null)
                    {
                        rptTmp.Add(new ReportObjects { indent = Shared.leftMargin, line = tmpPdfLine, img = signature, scaleImg = true });
                        rptTmp.Add(new ReportObjects { indent = Shared.leftMargin, line = tmpPdfLine+49, value = signatory, bold = false, textSize = 10 });
                    }
                    tmpIndent = $"{AppResources.sMiscellaneous}:";
                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = tmpIndent, indent = Shared.rightMargin - 55, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" });
                    if (MiscTotalFmt == "TBD"){ 
                        noTotals = true; 
                        rptTmp.Add(new ReportObjects { value = "***", indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10 , textAlign = "R"});  
                    }
                    else 
                        rptTmp.Add(new ReportObjects { value = MiscTotalFmt, indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" });
                    tmpIndent = $"{AppResources.sSSSFSBillTypeP}:";
                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = tmpIndent, indent = Shared.rightMargin -55, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R"});
                    if (ProjTotalFmt == "TBD"){ 
                        noTotals = true; 
                        rptTmp.Add(new ReportObjects { value = "***", indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R" });  
                    }
                    else 
                        rptTmp.Add(new ReportObjects { value = ProjTotalFmt, indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10, textAlign = "R"});

                    // Relative rows in the block: material 45, labor 60, misc 75, project 90,
                    // rules at 92 and 94, grand total 109, the optional not-finalized line at 124,
                    // and the subject-to-change line at 124 or 139.
                    tmpPdfLine += 2;
                    rptTmp.Add(new ReportObjects { lineLength = 55, indent = Shared.rightMargin -55, line = tmpPdfLine, bold = true, textSize = 10});
                    tmpPdfLine += 2;
                    rptTmp.Add(new ReportObjects { lineLength = 55, indent = Shared.rightMargin -55, line = tmpPdfLine, bold = true, textSize = 10 });
                    tmpIndent = $"{AppResources.sGrandTotal}:";

                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = tmpIndent, indent = Shared.rightMargin - 55, line = tmpPdfLine, bold = true, textSize = 10, textAlign = "R"});
                    if (GrandTotalFmt == "TBD") {
                        noTotals = true; 
                        rptTmp.Add(new ReportObjects { value = "***", indent = Shared.rightMargin, line = tmpPdfLine, bold = false, textSize = 10 , textAlign = "R"});  
                    }
                    else 
                        rptTmp.Add(new ReportObjects { value = GrandTotalFmt, indent = Shared.rightMargin, line = tmpPdfLine, bold = true, textSize = 10 , textAlign = "R"});

                    // Added when any of the five totals, grand total included, is TBD.
                    if (noTotals)
                    {
                        tmpPdfLine += 15;
                        rptTmp.Add(new ReportObjects { value = AppResources.sPricingNotFinalized, indent = Shared.rightMargin, line = tmpPdfLine, bold = true, textSize = 10 , textAlign = "R"});
                    }

                    tmpPdfLine += 15;
                    rptTmp.Add(new ReportObjects { value = AppResources.sPricingSubjectToChange, indent = Shared.rightMargin, line = tmpPdfLine, bold = true, textSize = 10, textAlign = "R" });
                }
                else
                {
                    // Without totals, only the signature label at 30 and the signature at 45
                    // remain, with the name at 94 when a signature is given.
                    tmpPdfLine += 15;
                    if (signature != null)
                    {
                        rptTmp.Add(new ReportObjects { indent = Shared.leftMargin, line = tmpPdfLine, img = signature, scaleImg = true });
                        rptTmp.Add(new ReportObjects { indent = Shared.leftMargin, line = tmpPdfLine+49, value = signatory, bold = false, textSize = 10 });
                    }
                }
                

                // The whole closing block goes to a new page when pdfLine plus its height passes
                // the bottom margin.
                if (pdfLine + tmpPdfLine > Shared.bottomMargin)
                {
                    pdfLine = 20;
                    CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                }
                foreach (ReportObjects obj in rptTmp)
                {
                    obj.line = pdfLine + obj.line;
                    rpt.Add(obj);
                }
                // WritePdf then gets every object, the file name, the autoAttach and preview
                // flags, and the record identity that the last refresh stored in RefTableName and
                // RefRowPointer.
                pdfLine += tmpPdfLine;
                

                //Call dependency service which for ios and android creates a PDF based on the object.
                DependencyService.Get<IIntent>().WritePdf(rpt, autoAttach, preview, fileName, RefTableName, RefRowPointer);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from a query, a note lookup or the PDF call, is logged, and false
                // is returned without writing.
                Shared.WriteToLog(true, "PrintReport", ex.Message, true);
                return false;
            }
        }

        // Functions like a helper function to the report. This function puts all the notes from the notes table into the report. Not just work orders use it, it's also used in Misc, Labor, and Material.
        // It starts a new page header when the notes run past the bottom margin and prints the notes subject in bold if the notes have one.
        public void DoNotes(List<string> notes, ref int pdfLine, ref List<ReportObjects> rpt, DateTime woDate, float indent)
        {
            try
            {
                // indent is passed by value, so the extra 5 shifts notes right only inside this
                // call.
                indent += 5;
                foreach (string note in notes)
                {
                    // The margin test runs before the 15-point advance, so the header break
                    // happens on the note that follows the one that crossed the margin.
                    if (pdfLine > Shared.bottomMargin)
                    {
                        CreateWorkOrderHeader(ref rpt, ref pdfLine, woDate);
                    }
                    pdfLine += 15;
                    // The marker "##SUBJECT##" is 11 characters, so Substring(11) drops exactly
                    // it: "##SUBJECT##Visit" prints "Visit" in bold.
                    if (note.StartsWith("##SUBJECT##"))
                        rpt.Add(new ReportObjects { value = note.Substring(11), indent = indent, line = pdfLine, bold = true, textSize = 10 });
                    else
                        rpt.Add(new ReportObjects { value = note, indent = indent, line = pdfLine, bold = false, textSize = 10 });
                        
                        
                }
            }
            catch (Exception e)
            {
                // A null notes list throws in the foreach and is logged here; notes added before a
                // failure stay in rpt.
                Shared.WriteToLog(true, "DoNotes", e.Message, true);
            }
        }

        #endregion

        #region Cleanup
        public override void Cleanup()
        {
            // The base cleanup runs first. Setting GroupedTransactions to null raises its change,
            // so a bound list empties; a refresh already running keeps filling its own reference
            // to Transactions.
            base.Cleanup();
            GroupedTransactions = null;
            Transactions = null;
        }
        #endregion
    }
}
