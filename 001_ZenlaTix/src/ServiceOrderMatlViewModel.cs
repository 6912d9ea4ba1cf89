/*
 * Manages service order material transactions (FSSROMatls) for one order, line or operation. It
 * loads the rows that match a filter from the local database and groups them by SroNum, SroLine
 * and SroOper for the list page. One record at a time is edited through CurrentTran, and Save
 * writes it back together with a snapshot taken when that record was assigned. Picker events
 * cascade the item, warehouse, location and lot defaults through DefaultLoc and DefaultLot. Most
 * commands that leave the record (notes, documents, camera, serials, custom children) save it
 * first and stop if the save fails. Mode "A" works on actual rows and can open a second instance
 * in mode "P", which works on planned rows and can copy them into new actual rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenlaTix.REST;
using Xamarin.Forms;
using Newtonsoft.Json;


namespace ZenlaTix
{
    /// <summary>
    /// SROMatls ViewModel
    /// </summary>
    
    public class ServiceOrderMatlViewModel : BaseViewModel
    {
        #region private vars
        //Command Backing vars
        private FileImageSource _attachmentsImage;
        /// <summary>
        /// UIUpdate sets these two icons to a green variant when documents or notes exist for the
        /// current row, and to the plain variant otherwise.
        /// </summary>
        private FileImageSource _notesImage;

        //Listsources vars
        private ObservableCollection<LookupViewModel> _billCodeListSource;
        /// <summary>
        /// Fixed list of transaction type codes, built in the constructor; field1 holds the code
        /// and field2 the localized caption.
        /// </summary>
        private ObservableCollection<LookupViewModel> _transTypeListSource;
        /// <summary>
        /// Line and operation sources are loaded per order by Setup, and the operation source is
        /// reloaded by SroLineChanged when the line changes.
        /// </summary>
        private ObservableCollection<LookupViewModel> _sroLineListSource;
        private ObservableCollection<LookupViewModel> _sroOperListSource;
        /// <summary>
        /// Location and lot sources depend on the chosen item, warehouse and location, and are
        /// rebuilt by DefaultLoc and DefaultLot.
        /// </summary>
        private ObservableCollection<LookupViewModel> _locListSource;
        private ObservableCollection<LookupViewModel> _lotListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        /// <summary>
        /// Item, warehouse, partner, reason and UM sources are filled by the constructor's
        /// background task, so they stay null until that task reaches them.
        /// </summary>
        private ObservableCollection<LookupViewModel> _itemListSource;
        private ObservableCollection<LookupViewModel> _whseListSource;
        private ObservableCollection<LookupViewModel> _reasonListSource;
        private ObservableCollection<LookupViewModel> _umListSource;
        private ObservableCollection<LookupViewModel> _typeListSource;
        /// <summary>
        /// Rebuilt by refresh from MatlTrans; each group holds the rows that share one SroNum,
        /// SroLine and SroOper.
        /// </summary>
        private ObservableCollection<Grouping<string, string, string, FSSROMatls>> _groupedTrans;

        /// <summary>
        /// Long-lived lookup handles used by PartnerChanged, ItemChanged and UpdateSerialTracked,
        /// and disposed in Cleanup.
        /// </summary>
        private DatabaseIntegration<FSPartners> _partners;
        private DatabaseIntegration<SLItems> _items;
        /// <summary>
        /// Assigned only at the end of the constructor's background task; NewRecord reads its own
        /// copy of FSParms.
        /// </summary>
        private FSParms _servParm;
        private FSSROMatls _currentTran;
        /// <summary>
        /// Deep copy of CurrentTran taken in its setter and passed to db.SaveAsync as the state
        /// before editing.
        /// </summary>
        private FSSROMatls _origTran;
        /// <summary>
        /// Column name to SQL-style value pairs whose values are already quoted (for example
        /// "'P'"), passed unchanged to db.GetRecordsAsync by refresh; RemapKeys replaces it when
        /// the order is renumbered.
        /// </summary>
        private Dictionary<string,string> _filter;
        private ListSources _listSources;
        /// <summary>
        /// Both tracking flags are recomputed from the SLItems row whenever the item or partner
        /// changes; SerialTracked is also cleared for reimbursed partners.
        /// </summary>
        private bool _lotTracked;
        private bool _serialTracked;
        private bool _reasonVisible;
        private bool _isNew;
        /// <summary>
        /// Keys that NewCommand passes to NewRecord; null line or operation widens the search for
        /// an open operation, and RemapKeys updates _sroNum after a renumber.
        /// </summary>
        public string _sroNum;
        public int? _sroLine;
        public int? _sroOper;
        #endregion

        #region constructor
        /// <summary>
        /// Construct a new ServiceOrderMatlViewModel
        /// </summary>
        /// <param name="filter">A Dictionary<String,String> filter with the SroNum, SroLine, SroOper, and Type for the FSSROMatls table query if the record is not provided.</param>
        /// <param name="sroNum">The SroNum for the association</param>
        /// <param name="sroLine">The SroLine for the association</param>
        /// <param name="sroOper">The SroOper for the association</param>>
        /// <param name="SkipRefresh">Flag to specify if a Refresh should be called by the consructor</param>
        public ServiceOrderMatlViewModel(Dictionary<string, string> filter, string sroNum, int? sroLine = null, int? sroOper = null, bool SkipRefresh = false, string mode = "A")
        {
            // Created first because the background task and ItemSearchString both read through it.
            _listSources = new ListSources();
            _sroNum = sroNum;
            _sroLine = sroLine;
            _sroOper = sroOper;
            // Created before the background task starts so that refresh always has a collection to
            // clear and refill.
            MatlTrans = new ObservableCollection<FSSROMatls>();
            db = new DatabaseIntegration<FSSROMatls>();
            // The REST handle is only used by DeleteCommand, to delete rows that already carry a
            // server _ItemId.
            rest = new RESTIntegration <FSSROMatls>
                (filter
                    ,new VersionSupport(settings: Shared.LocalSettings)
                );
            _filter = filter;
            // Mode is get-only and set only here; NewRecord copies it into Type, and the planned
            // and copy commands branch on the constructor argument.
            Mode = mode;
            //cache the mobile child collection
            using (DatabaseIntegration<SLMobileDeviceFields> tmpCustom = new DatabaseIntegration<SLMobileDeviceFields>())
            {
                // Custom field definitions for this table in Sequence order; HasCustom is only
                // ever set to true here, never reset.
                CustomFields = tmpCustom.GetRecords(new Dictionary<string, string> { { "IDO", "\'FSSROMatls\'" } }, orderBy: "Sequence ASC");
                if (CustomFields.Count > 0)
                    HasCustom = true;
            }
            using (DatabaseIntegration<SLMobileDeviceChildIDOs> tmpCustom = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
            {
                // ChildList holds the captions shown in the action sheet, and ChildCommand later
                // receives one of them as its selection.
                ChildCollections = tmpCustom.GetRecords(new Dictionary<string, string> { { "ParentIdoName", "\'FSSROMatls\'" } });
                //Make a list of ListCaption for the ActionSheet
                ChildList = new List<string>();
                foreach (var IDO in ChildCollections)
                    ChildList.Add(IDO.ListCaption);
            }
            //Setup the ListSource's
            Task ListSourceSetup = new Task(async () =>
                {
                    //Setup Listsource
                    ItemListSource = await _listSources.GetItemListSource();
                    WhseListSource = await _listSources.GetWhseListSource();
                    PartnerListSource = await _listSources.GetPartnerListSource();
                    ReasonListSource = await _listSources.GetReasonListSource();
                    UMListSource = await _listSources.GetUMListSource();
                    //Setup the data in the master list
                    if (!SkipRefresh)
                        await refresh(true);
                    //Get the instance parameter for this service
                    _servParm = (await new DatabaseIntegration<FSParms>().GetRecordAsync()) as FSParms;
                }
            );
            // Started here, after the fields it uses are assigned, but before the picker sources
            // and commands below are built.
            ListSourceSetup.Start();
            //Create Picker sources           
            _typeListSource = new ObservableCollection<LookupViewModel>() 
                { new LookupViewModel() { field1 = "P", field2 = AppResources.sSSSFSTransTypeP }
                    , new LookupViewModel() { field1 = "A", field2 = AppResources.sSSSFSTransTypeA } };
            // Bill code choices: the stored code goes in field1 and the localized caption in
            // field2, as in every LookupViewModel list here.
            _billCodeListSource = new ObservableCollection<LookupViewModel>()
                {new LookupViewModel() {field1 = "L", field2 = AppResources.sSSSFSBillCodeL}
                    ,new LookupViewModel() {field1 = "N", field2 = AppResources.sSSSFSBillCodeN}
                    ,new LookupViewModel() {field1 = "C", field2 = AppResources.sSSSFSBillCodeC}
                    ,new LookupViewModel() {field1 = "W", field2 = AppResources.sSSSFSBillCodeW}
                    ,new LookupViewModel() {field1 = "R", field2 = AppResources.sSSSFSBillCodeR}
                    ,new LookupViewModel() {field1 = "U", field2 = AppResources.sSSSFSBillCodeU} };
            // Transaction type choices; UIUpdate and TransTypeChanged show the Reason picker only
            // when the code is "H".
            _transTypeListSource = new ObservableCollection<LookupViewModel>()
                {new LookupViewModel() {field1 = "S", field2 = AppResources.sSSSFSSROMatlTransTypeS}
                    ,new LookupViewModel() {field1 = "H", field2 = AppResources.sSSSFSSROMatlTransTypeH}
                    ,new LookupViewModel() {field1 = "I", field2 = AppResources.sSSSFSSROMatlTransTypeI}
                    ,new LookupViewModel() {field1 = "R", field2 = AppResources.sSSSFSSROMatlTransTypeR}
                    ,new LookupViewModel() {field1 = "E", field2 = AppResources.sSSSFSSROMatlTransTypeE}
                    ,new LookupViewModel() {field1 = "X", field2 = AppResources.sSSSFSSROMatlTransTypeX}
                    ,new LookupViewModel() {field1 = "O", field2 = AppResources.sSSSFSSROMatlTransTypeO}
                    ,new LookupViewModel() {field1 = "A", field2 = AppResources.sSSSFSSROMatlTransTypeA} };

            // Opened once for the life of the view model instead of per lookup; Cleanup disposes
            // both.
            _partners = new DatabaseIntegration<FSPartners>();
            _items = new DatabaseIntegration<SLItems>();

            #region command constructors
            //Standingdata
            NewCommand = new Command<FSSROMatls>
                (execute: async (FSSROMatls _) =>
                {
                    // Records whether a record was open before NewRecord replaces CurrentTran; the
                    // edit page is pushed only when none was, because an open edit page just
                    // rebinds to the new CurrentTran.
                    bool bRunForm = (CurrentTran == null);
                    // NewRecord saves the current record first and returns false when that save or
                    // the open operation lookup fails, so nothing is shown.
                    if (await NewRecord(_sroNum, _sroLine, _sroOper))
						{
							if (bRunForm)
                                await App.NavPage.PushAsync(new Pages.ServiceOrderMatl(this));

                        
                    }
                }
                );

            // Refuses to delete a row that still has documents, notes or serials, each check
            // showing a toast that names what exists; only after all three checks pass is the row
            // deleted.
            DeleteCommand = new Command<FSSROMatls>(execute: async (FSSROMatls rec) =>
                {
                    bool bReturn = false;
                    using (var recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                    {
                        // Documents are linked by table name and the row's RowPointer, the same
                        // keys UIUpdate uses for the attachment icon.
                        recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "TableName", "'fs_sro_matl'" }, { "TableRowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sTransaction));
                            return;
                        }
                    }
                    //If notes exist stop
                    using (var recs = new DatabaseIntegration<SLObjectNotes>())
                    {
                        // Notes are linked by NhObjectName and RefRowPointer, matching the filter
                        // that NotesCommand opens.
                        recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_matl'" }, { "RefRowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sTransaction));
                            return;
                        }
                    }
                    //If serials exist stop
                    Dictionary<string,string> serfilter = new Dictionary<string, string>()
                    {
                        { "SroNum", Shared.ValueQuoted(rec.SroNum) },
                        { "SroLine", Shared.ValueQuoted(rec.SroLine.ToString()) },
                        { "SroOper", Shared.ValueQuoted(rec.SroOper.ToString()) },
                        { "TransNum", Shared.ValueQuoted(rec.TransNum.ToString()) },
                        { "Type", Shared.ValueQuoted(rec.Type) }
                    };
                    // The serial filter is given both to the handle and to the query itself.
                    using (var recs = new DatabaseIntegration<FSSROSerials>(serfilter))
                    {
                        recs.AllRecords = await recs.GetRecordsAsync(serfilter);
                        if (recs.AllRecords.Count > 0)
                        {
                            Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sSerial, AppResources.sTransaction));
                            return;
                        }
                    }
                    // A non-null _ItemId means the row exists on the server, so it is deleted
                    // there first; a row that was never sent is treated as already gone remotely.
                    if (rec._ItemId != null)
                        bReturn = await rest.DeleteRecord(rec._ItemId, rec.RowPointer);
                    else
                        bReturn = true;
                    // The local delete and the list refresh only happen when the server delete
                    // succeeded or was not needed.
                    if (bReturn)
                    {
                        await db.DeleteRecordAsync(rec.RowPointer);
                        await refresh(true);
                    }
                }
            );
            // Saves before opening notes so the notes attach to a stored RowPointer; a failed or
            // declined save leaves the user on the record.
            NotesCommand = new Command<FSSROMatls>(execute: async (FSSROMatls _) =>
                {
                    if (!await Save())
                        return;
                    ObjectNotesViewModel ONvm = new ObjectNotesViewModel(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_matl'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } }, refRowPointer: CurrentTran.RowPointer, tableName: "fs_sro_matl");
                    await App.NavPage.PushAsync(new Pages.ObjectNotes(ONvm));
                }
                );
            // Clearing CurrentTran also sets _origTran to null, because null serializes to "null",
            // and it skips Setup.
            BackCommand = new Command<FSSROMatls>(execute: (FSSROMatls _) => { CurrentTran = null; });

            // Same save-first rule, then opens the document list for this row's RowPointer.
            DocumentsCommand = new Command<FSSROMatls>(execute: async (FSSROMatls _) =>
                {
                    if (!await Save())
                        return;
                    await App.NavPage.PushAsync(new Pages.Documents("fs_sro_matl", CurrentTran.RowPointer));
                }
                );
            CameraCommand = new Command<FSSROMatls>(execute: async (FSSROMatls _) =>
                {
                    if (!await Save())
                        return;

                    // Camera and Photo differ only in the final argument to DoCamera (true here,
                    // false in PhotoCommand).
                    await DependencyService.Get<IIntent>().DoCamera("fs_sro_matl", CurrentTran.RowPointer, true);
                }
            );
            PhotoCommand = new Command<FSSROMatls>(execute: async (FSSROMatls _) =>
                {
                    if (!await Save())
                        return;

                    await DependencyService.Get<IIntent>().DoCamera("fs_sro_matl", CurrentTran.RowPointer, false);
                }
            );

            // Saves first, then opens serials filtered by the five key fields of the current row,
            // passing its RowPointer.
            SerialCommand = new Command<FSSROMatls>(execute: async (FSSROMatls _) =>
                {
                    if (!await Save())
                        return;

                    ServiceOrderSerialViewModel SRSvm = new ServiceOrderSerialViewModel(
                        new Dictionary<string, string>
                        { { "SroNum", Shared.ValueQuoted(CurrentTran.SroNum) },
                            { "SroLine", Shared.ValueQuoted(CurrentTran.SroLine.ToString()) },
                            { "SroOper", Shared.ValueQuoted(CurrentTran.SroOper.ToString()) },
                            { "TransNum", Shared.ValueQuoted(CurrentTran.TransNum.ToString()) },
                            { "Type", Shared.ValueQuoted(CurrentTran.Type) }
                        },
                        CurrentTran.RowPointer,
                        false);
                     await App.NavPage.PushAsync(new Pages.ServiceOrderSerials(SRSvm));
                }
            );
            // The command argument is discarded; the planned view is built from this instance's
            // filter and keys.
            PlannedCommand = new Command<FSSROLabors>(execute: async (FSSROLabors _) =>
                {
                    try
                    {
                        //Only for mode A
                        if (mode == "P")
                            return;
                        Dictionary<string, string> newFilter = new Dictionary<string, string>();
                        string key = "";
                        string val = "";
                        // Copies the filter, replacing only the Type value; for example
                        // {SroNum:'S1', Type:'A'} becomes {SroNum:'S1', Type:'P'}, and a filter
                        // without Type is copied unchanged.
                        foreach (KeyValuePair<string, string> kvp in _filter)
                        {
                            key = kvp.Key;
                            val = kvp.Value;
                            if (key == "Type")
                                val = "'P'";
                            newFilter.Add(key, val);
                        }
                        // SkipRefresh is true so the new instance's background task does not
                        // refresh; the explicit awaited refresh below fills the list before the
                        // page is pushed.
                        ServiceOrderMatlViewModel PlannedVM = new ServiceOrderMatlViewModel(newFilter, sroNum, sroLine, sroOper, true, "P");

                        await PlannedVM.refresh(true);
                        await App.NavPage.PushAsync(new Pages.ServiceOrderMatlTrans(PlannedVM));
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed, so the command never throws to the UI.
                        Shared.WriteToLog(true, "Matl Planned Command", ex.Message);
                    }
                }
            );
            // Planned mode only: makes a new actual row from one planned row, leaving the planned
            // row itself unchanged.
            CopyToActualCommand = new Command<FSSROMatls>(execute: async (FSSROMatls rec) =>
                {
                    try
                    {
                        //Only for planned mode
                        if (mode != "P")
                            return;

                        // A JSON round trip gives a deep copy, so the edits below do not touch the
                        // planned record shown in the list.
                        string jsonRecord = JsonConvert.SerializeObject(rec);
                        FSSROMatls newRecord = JsonConvert.DeserializeObject<FSSROMatls>
                            (jsonRecord);
                        // Resets identity and status: Type A, current partner, today's date, a new
                        // RowPointer, and _ItemId null so the row counts as not yet on the server,
                        // with TransNum 0 and Posted false.
                        newRecord.Type = "A";
                        newRecord.PartnerId = Shared.LocalSettings.gPartner;
                        newRecord.TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date;
                        // An existing PostDate from the planned row is kept; only a missing one
                        // takes the new TransDate.
                        if (newRecord.PostDate == null)
                            newRecord.PostDate = newRecord.TransDate;
                        newRecord.RowPointer = System.Guid.NewGuid().ToString();
                        newRecord._ItemId = null;
                        newRecord.TransNum = 0;
                        newRecord.Posted = false;

                        //Set the partner specific values
                        if (Shared.LocalSettings.gPartnerDetail != null)
                        {
                            // Partner defaults fill only a blank Whse or Dept, so values carried
                            // over from the planned row win.
                            if (newRecord.Whse == null)
                                newRecord.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                            if (newRecord.Dept == null)
                                newRecord.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                        }
                        // Saved with bSkipPrompt true, and no refresh follows, so the current list
                        // does not reload.
                        await db.SaveAsync(newRecord, bSkipPrompt: true);
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "Matl Copy To Actual Command", ex.Message);
                    }
                }
            );
            // Applies the same copy as CopyToActualCommand to every loaded planned row; the
            // command argument is ignored.
            CopyAllToActualCommand = new Command<FSSROMatls>(execute: async (FSSROMatls nothing) =>
            {
                try
                {
                    //Only for planned mode
                    if (mode != "P")
                        return;
                    // Iterates a ToList snapshot, so the loop is unaffected if MatlTrans is
                    // changed while saves are awaited.
                    foreach(FSSROMatls rec in MatlTrans.ToList())
                    {
                        string jsonRecord = JsonConvert.SerializeObject(rec);
                        FSSROMatls newRecord = JsonConvert.DeserializeObject<FSSROMatls>
                            (jsonRecord);
                        newRecord.Type = "A";
                        newRecord.PartnerId = Shared.LocalSettings.gPartner;
                        // Each copy asks the device for the time separately, so copies made across
                        // midnight can get different dates.
                        newRecord.TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date;
                        if (newRecord.PostDate == null)
                            newRecord.PostDate = newRecord.TransDate;
                        newRecord.RowPointer = System.Guid.NewGuid().ToString();
                        newRecord._ItemId = null;
                        newRecord.TransNum = 0;
                        newRecord.Posted = false;

                        //Set the partner specific values
                        if (Shared.LocalSettings.gPartnerDetail != null)
                        {
                            if (newRecord.Whse == null)
                                newRecord.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                            if (newRecord.Dept == null)
                                newRecord.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                        }
                        // Rows are saved one at a time; an exception on one row stops the loop,
                        // and rows already saved stay saved.
                        await db.SaveAsync(newRecord, bSkipPrompt: true);
                    }
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Matl Copy All To Actual Command", ex.Message);
                }
            }
            );
            
            // Saves first, then hands the selected caption, the current record, FSSROMatls's
            // runtime properties and the custom field definitions to Shared.CallCustomChild.
            ChildCommand = new Command<string>(execute: async (string selection) =>
            {
                if (!await Save())
                    return;
                if (CurrentTran != null)
                {
                    var type = typeof(FSSROMatls);
                    //Call child
                    Shared.CallCustomChild(ChildCollections, selection, CurrentTran, type.GetRuntimeProperties().ToArray(), CustomFields);
                }
            }
            );

            #endregion
        }
        #endregion

        #region properties
        /// <summary>
        /// Backing property for the AttachmentsImage binding (ImageSource)
        /// </summary>
        public FileImageSource AttachmentsImage
        {
            // Like each bindable property here, the setter stores the value and raises
            // PropertyChanged with the property's name, without checking whether it changed.
            get
            {
                return _attachmentsImage;
            }
            set
            {
                _attachmentsImage = value;
                RaisePropertyChanged("AttachmentsImage");
            }
        }
        /// <summary>
        /// Backing property for the ItemNotesImage binding (ImageSource)
        /// </summary>
        public FileImageSource NotesImage
        {
            get
            {
                return _notesImage;
            }

            set
            {
                _notesImage = value;
                RaisePropertyChanged("NotesImage");
            }
        }
        /// <summary>
        /// Coordinates display of new, delete, photograph, and back button
        /// </summary>
        public bool IsNew
        {
            // Set true by NewRecord and back to false at the start of Save, even when that save
            // then fails.
            get
            {
                return _isNew;
            }

            set
            {
                _isNew = value;
                RaisePropertyChanged("IsNew");
            }
        }
        /// <summary>
        /// The transaction on the FSSROMatls view
        /// </summary>
        public FSSROMatls CurrentTran
        {
            get
            {
                return _currentTran;
            }

            set
            {
                // The order matters: store the record, snapshot it, notify bindings, then run
                // Setup for the pickers and icons.
                _currentTran = value;
                // The serialize/deserialize round trip makes _origTran an independent copy, so
                // edits made through bindings on _currentTran do not change it.
                string origText = JsonConvert.SerializeObject(value);
                _origTran = JsonConvert.DeserializeObject<FSSROMatls>(origText);
                RaisePropertyChanged("CurrentTran");
                // Setup is skipped for null, so clearing the record leaves the picker sources and
                // flags as they were.
                if (_currentTran != null)
                {
                    Setup();
                }
            }
        }
        /// <summary>
        /// The collection of SROMatls records
        /// </summary>
        public ObservableCollection<Grouping<string, string, string, FSSROMatls>> GroupedTrans
        {
            // Replaced as a whole collection by refresh rather than edited in place.
            get
            {
                return _groupedTrans;
            }

            set
            {
                _groupedTrans = value;
                RaisePropertyChanged("GroupedTrans");
            }
        }
        /// <summary>
        /// Passthru for search dialog
        /// </summary>
        public string ItemSearchString
        {
            // Read-only passthrough to the ListSources instance that builds the item source.
            get { return _listSources.ItemSearchString; }
        }
        #endregion


        #region IDataBound

        #endregion
        #region Aliases
        /// <summary>
        /// db reads and writes the local FSSROMatls table; Cleanup disposes it.
        /// </summary>
        public DatabaseIntegration<FSSROMatls> db { get; set; }
        public RESTIntegration<FSSROMatls> rest { get; set; }
        public string Mode { get; }
        /// <summary>
        /// True only when the current TransType is "H"; both UIUpdate and TransTypeChanged apply
        /// this rule.
        /// </summary>
        public bool ReasonVisible
        {
            get
            {
                return _reasonVisible;
            }

            set
            {
                _reasonVisible = value;
                RaisePropertyChanged("ReasonVisible");
            }
        }
        /// <summary>
        /// DefaultLot reads this flag to decide whether to load a lot source at all.
        /// </summary>
        public bool LotTracked
        {
            get
            {
                return _lotTracked;
            }

            set
            {
                _lotTracked = value;
                RaisePropertyChanged("LotTracked");
            }
        }
        /// <summary>
        /// True only when the item is serial tracked and the current row's ReimbPartner is false.
        /// </summary>
        public bool SerialTracked
        {
            get
            {
                return _serialTracked;
            }

            set
            {
                _serialTracked = value;
                RaisePropertyChanged("SerialTracked");
            }
        }

        #endregion
        #region Collections

        /// <summary>
        /// Maintains the collection for ListView IDO source for material transactions
        /// </summary>
        public ObservableCollection<FSSROMatls> MatlTrans { get; set; }
        /// <summary>
        /// Maintains the collection for the Type picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> TypeListSource
        {
            get
            {
                return _typeListSource;
            }

            set
            {
                _typeListSource = value;
                RaisePropertyChanged("TypeListSource");
            }
        }

        /// <summary>
        /// Maintains the collection for the TransType picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> TransTypeListSource
        {
            get
            {
                return _transTypeListSource;
            }

            set
            {
                _transTypeListSource = value;
                RaisePropertyChanged("TransTypeListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the BillCode picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> BillCodeListSource
        {
            get
            {
                return _billCodeListSource;
            }

            set
            {
                _billCodeListSource = value;
                RaisePropertyChanged("BillCodeListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Partner picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> PartnerListSource
        {
            get
            {
                return _partnerListSource;
            }

            set
            {
                _partnerListSource = value;
                RaisePropertyChanged("PartnerListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Item picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> ItemListSource
        {
            get
            {
                return _itemListSource;
            }

            set
            {
                _itemListSource = value;
                RaisePropertyChanged("ItemListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Warehouse picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> WhseListSource
        {
            get
            {
                return _whseListSource;
            }

            set
            {
                _whseListSource = value;
                RaisePropertyChanged("WhseListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Reason picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> ReasonListSource
        {
            get
            {
                return _reasonListSource;
            }

            set
            {
                _reasonListSource = value;
                RaisePropertyChanged("ReasonListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the UM picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> UMListSource
        {
            get
            {
                return _umListSource;
            }

            set
            {
                _umListSource = value;
                RaisePropertyChanged("UMListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Loc picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> LocListSource
        {
            // Set by DefaultLoc to the locations for the current item and warehouse, or null when
            // none are returned.
            get
            {
                return _locListSource;
            }

            set
            {
                _locListSource = value;
                RaisePropertyChanged("LocListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the Lot picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> LotListSource
        {
            // Set by DefaultLot for lot-tracked items, otherwise null; also cleared by the item,
            // warehouse and location handlers.
            get
            {
                return _lotListSource;
            }

            set
            {
                _lotListSource = value;
                RaisePropertyChanged("LotListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the SroLine picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> SroLineListSource
        {
            // Loaded by Setup for the current order; SroOperListSource is reloaded whenever the
            // line changes.
            get
            {
                return _sroLineListSource;
            }

            set
            {
                _sroLineListSource = value;
                RaisePropertyChanged("SroLineListSource");
            }
        }
        /// <summary>
        /// Maintains the collection for the SroOper picker source
        /// </summary>
        public ObservableCollection<LookupViewModel> SroOperListSource
        {
            get
            {
                return _sroOperListSource;
            }

            set
            {
                _sroOperListSource = value;
                RaisePropertyChanged("SroOperListSource");
            }
        }
        #endregion
        #region Commands
        /// <summary>
        /// The Command interface alias for the New Button
        /// </summary>
        public ICommand NewCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Delete Button
        /// </summary>
        public ICommand DeleteCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Back button
        /// </summary>
        public ICommand BackCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Camera Button
        /// </summary>
        public ICommand CameraCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Photo Button
        /// </summary>
        public ICommand PhotoCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Attachments Button
        /// </summary>
        public ICommand DocumentsCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Notes Button
        /// </summary>
        public ICommand NotesCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Serials Button
        /// </summary>
        public ICommand SerialCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Planned Button
        /// </summary>
        public ICommand PlannedCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Copy to Actual Button
        /// </summary>
        public ICommand CopyToActualCommand { protected set; get; }
        /// <summary>
        /// The Command interface alias for the Copy All to Actual Button
        /// </summary>
        public ICommand CopyAllToActualCommand { protected set; get; }
        #endregion

        #region Methods override
        /// <summary>
        /// UIUpdate refreshes the document and note images and the Reason visibility
        /// </summary>
        public async override void UIUpdate()
        {
            // update document and note images
            if (CurrentTran != null)
            {
                // Any document linked to this row's RowPointer turns the attachment icon green.
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string> { { "TableRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) }
                        , { "TableName", "\'fs_sro_matl\'" } } );
                    if (docs.AllRecords.Count > 0)
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    else
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                }
                // Any note linked to this row's RowPointer turns the notes icon green.
                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>())
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "\'fs_sro_matl\'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } });
                    if (notes.AllRecords.Count > 0)
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    else
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                }
            }
			// Runs even when CurrentTran is null, in which case the Reason picker is hidden;
			// callers cannot await this async void method.
			if (CurrentTran != null && CurrentTran.TransType == "H")
			{
				ReasonVisible = true;
			}
            else
            {
			    ReasonVisible = false;
            }
        }
        /// <summary>
        /// Refresh the interface to the current MatlTrans determined by the filter in the constructor
        /// </summary>
        /// <param name="HasUI">If this is set to false, the UI is updated on the calling thread</param>
        public async override Task<bool> refresh(bool HasUI=true)
        {
            try
            {
                // Re-entry guard: a second call while one is running returns false at once without
                // loading anything.
                if (InRefresh)
                    return false;
                InRefresh = true;
                // Rows come back ordered by order, line, operation, Type and TransNum, so rows
                // keep that order within each group.
                List<FSSROMatls> AllTran = await db.GetRecordsAsync(_filter, orderBy:"SroNum,SroLine,SroOper,Type,TransNum ASC");
               
                // MatlTrans is cleared and refilled on the calling thread, before any UI
                // marshalling.
                MatlTrans.Clear();
                foreach (FSSROMatls item in AllTran)
                    MatlTrans.Add(item);
                // group the transactions by SroNum, SroLine, SroOper
                var grouped = MatlTrans.OrderBy(tran => tran.SroNum).ThenBy(tran => tran.SroLine).ThenBy(tran => tran.SroOper)
                    .GroupBy(tran => new { tran.SroNum, tran.SroLine, tran.SroOper })
                    .Select(tranGroup => new Grouping<string, string, string, FSSROMatls>(tranGroup.Key.SroNum, tranGroup.Key.SroLine.ToString(), tranGroup.Key.SroOper.ToString(), tranGroup));

                // With HasUI the collection swap is queued to the main thread and the method
                // returns true before it runs; InRefresh stays set until then, blocking other
                // refreshes.
                if (HasUI)
                    Device.BeginInvokeOnMainThread
                    (() =>
                        {
                            GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROMatls>>(grouped);
                            NoRecords = (GroupedTrans.Count == 0);
                            InRefresh = false;
                        }
                    );
                else
                {
                    // Without HasUI the same updates run on the calling thread.
                    GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROMatls>>(grouped);
                    NoRecords = (GroupedTrans.Count == 0);
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatlViewModel Refresh", ex.Message);
                // The guard is released on failure as well, so later refreshes are not blocked.
                InRefresh = false;
                return false;
            }
        }
        #endregion
        #region Methods Public
        /// <summary>
        /// Public passthrough method to ask UnderlyingTran to save itself.
        /// </summary>
        /// <returns>Boolean signifying whether the save was successful</returns>
        public async Task<bool> Save()
        {
            try
            {
                // With no current record there is nothing to save, and the method reports success.
                if (CurrentTran != null)
                {
                    // An actual row without an item asks for confirmation; answering No returns
                    // false, which stops every save-first command.
                    if (CurrentTran.Type == "A" && string.IsNullOrEmpty(CurrentTran.Item))
                    {
                        string ShowMsg = String.Format(AppResources.mEIsCompare, AppResources.sItem, AppResources.sblank);
                        ShowMsg = String.Format(AppResources.mQContinueNoYes, ShowMsg);
                        if (! await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, ShowMsg, AppResources.sYes, AppResources.sNo))
                            return false;
                    }

                    // Cleared before saving, so a failed save still leaves IsNew false.
                    IsNew = false;

                    // The snapshot taken when CurrentTran was assigned goes in as the original
                    // state; it is not re-taken after the save.
                    SaveResult<FSSROMatls> SaveRes = await db.SaveAsync(CurrentTran, _origTran);
                    //If new record was returned, we need to refresh all records and point to the new one
                    if (CurrentTran != SaveRes.record)
                        await refresh();
                    // The save's own result is returned, even when the reload above ran.
                    return (SaveRes.result);
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatlViewModel.Save", ex.Message);
                return false;
            }
        }
        #endregion
        #region Methods Private
        /// <summary>
        /// Creates a new record with the defaults and set the CurrentTran
        /// <USAGE>
        ///     bool bReturn = false;
        ///     bReturn = await NewRecord();
        /// </USAGE>
        /// </summary>
        /// <returns>Returns a boolean signifying if the save was successful</returns>
        /// 
        private async Task<bool> NewRecord(string sroNum, int? sroLine, int? sroOper)
        {
            // Returns true only after a new record has been built and assigned to CurrentTran; a
            // failed save, a missing open operation or an exception gives false and leaves
            // CurrentTran unchanged.
            try
            {
                using (DatabaseIntegration <FSSROs> tmpSROs = new DatabaseIntegration<FSSROs>())
                {
                    using (DatabaseIntegration<FSSROOpers> tmpSROOpers = new DatabaseIntegration<FSSROOpers>())
                    {
                        using (DatabaseIntegration<FSParms> ServParms = new DatabaseIntegration<FSParms>())
                        {
                            //Ensure current tran has been saved before creating a new record
                            if (! await Save())
                                return false;
                            // Service parameters are read afresh here rather than from _servParm,
                            // which may not be loaded yet.
                            FSParms ServParm = await ServParms.GetRecordAsync() as FSParms;
                            // check for renumbering before this sroNum.
                            // should 'TBDxxxxx'
                            string sroList = Shared.ValueQuoted(sroNum);
                            string oldSro = null;
                            using (DatabaseIntegration <LOCAL_RemapFields> Remap = new DatabaseIntegration <LOCAL_RemapFields>())
                            {
                                // A TBD number is looked up as the OriginalValue to find its new
                                // number; any other number is looked up as the NewValue to find
                                // the TBD number it replaced.
                                if (sroNum.StartsWith("TBD"))
                                {
                                    LOCAL_RemapFields recToReturn = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } }) as LOCAL_RemapFields;
                                    oldSro = recToReturn?.NewValue;
                                } else
                                {
                                    LOCAL_RemapFields recToReturn = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "NewValue", Shared.ValueQuoted(sroNum) } }) as LOCAL_RemapFields;
                                    oldSro = recToReturn?.OriginalValue;
                                }
                                if (oldSro != null)
                                {
                                    // Both numbers go into an SQL in-list so rows stored under
                                    // either one match, for example TBD00001 remapped to S100
                                    // gives ('S100','TBD00001').
                                    sroList = "('" + oldSro + "','" + sroNum + "')";
                                }
                            }
                            // fix old SroNum with TBD.
                            await tmpSROs.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList } });
                            //incoming null operation? Use in list of operations in the Line.
                            FSSROOpers tmpSROOper;
                            // Four cases, by which of line and operation were given; every case
                            // also requires operation status O or I, and with neither given any
                            // open operation on the order is taken.
                            if (!sroOper.HasValue && !sroLine.HasValue) {
                            tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "Stat", "(\'O\',\'I\')" } }) as FSSROOpers;
                            } else if (sroOper.HasValue && sroLine.HasValue) {
                                tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroLine", sroLine.Value.ToString() }, { "SroOper", sroOper.Value.ToString() }, { "Stat", "(\'O\',\'I\')" } }) as FSSROOpers;
                            } else if (sroOper.HasValue) {
                                tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroOper", sroOper.Value.ToString() }, { "Stat", "(\'O\',\'I\')" } }) as FSSROOpers;
                            } else {
                                tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroLine", sroLine.Value.ToString() }, { "Stat", "(\'O\',\'I\')" } }) as FSSROOpers;
                            }
                            // A missing operation or one without a RowPointer cancels the new
                            // record with a toast saying the operation must exist with status
                            // open.
                            if (tmpSROOper == null || tmpSROOper.RowPointer == null) {
                                Shared.DoToast(string.Format(AppResources.mEMustExistIs, AppResources.sOperation, AppResources.sStatus, AppResources.sOpen));
                                return false;
                            }
                            // at this point tmpSROOper.SroNum is the most recent SroNum.
                            //Instantiate a new class to a local variable and add data
                            FSSROMatls newSROMatl = new FSSROMatls();
                            // A fresh GUID becomes the RowPointer that notes, documents and serial
                            // links use.
                            newSROMatl.RowPointer = System.Guid.NewGuid().ToString();
                            newSROMatl.PartnerId = Shared.LocalSettings.gPartner;
                            // Keys are taken from the matched operation, so the new row carries
                            // whichever of the remapped numbers that operation holds.
                            newSROMatl.SroNum = tmpSROOper.SroNum;
                            newSROMatl.SroLine = tmpSROOper.SroLine;
                            newSROMatl.SroOper = tmpSROOper.SroOper;
                            newSROMatl.TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date;
                            // A negative number one below the lowest one in the loaded rows; see
                            // GetNextTransNum.
                            newSROMatl.TransNum = GetNextTransNum();
                            // Type follows the view's mode, so a planned view creates planned
                            // rows.
                            newSROMatl.Type = Mode;
                            // Starts with a conversion factor of 1 and no cost or price
                            // conversion.
                            newSROMatl.MatlQtyConv = 1.0M;
                            newSROMatl.CostConv = null;
                            newSROMatl.PriceConv = null;
                            newSROMatl.Posted = false;
                            newSROMatl.PostDate = newSROMatl.TransDate;
                            //Set the partner specific values
                            if (Shared.LocalSettings.gPartnerDetail != null)
                            {
                                // Partner details replace the PartnerId assigned above and also
                                // set department, warehouse and material reimbursement.
                                newSROMatl.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                                newSROMatl.PartnerId = Shared.LocalSettings.gPartnerDetail.PartnerId;
                                newSROMatl.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                                newSROMatl.ReimbPartner = Shared.LocalSettings.gPartnerDetail.ReimbMatl;
                            }
                            //Set the instance parameter values
                            if (ServParm != null)
                            {
                                // Without service parameters, TransType stays unset.
                                newSROMatl.TransType = ServParm.MatlTransType;
                            }
                            // IsNew is set before CurrentTran, whose setter snapshots the new
                            // record as the original and runs Setup.
                            IsNew = true;
                            CurrentTran = newSROMatl;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatlViewModel.NewRecord", ex.Message);
                return false;
            }

        }
        /// <summary>
        /// When the user changes the Item, the accompanying Loc and Lot ListSources must be built.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public async void ItemChanged(object sender, EventArgs e)
        {
            try
            {
                // Returns while PreDisplay is set, so nothing is cleared or defaulted while that
                // flag holds.
                if (PreDisplay)
                    return;
                if (CurrentTran == null)
                    return;
                // Clearing the item clears the fields and sources that depend on it and turns off
                // both tracking flags.
                if (CurrentTran.Item == null)
                {
                    CurrentTran.Loc = null;
                    CurrentTran.Lot = null;
                    CurrentTran.Description = null;
                    LotListSource = null;
                    LocListSource = null;
                    LotTracked = false;
                    SerialTracked = false;
                    return;
                }
                // new item, adjust picker sources for new warehouse, lot, location
                SLItems tmpItems = await _items.GetRecordAsync(new Dictionary<string, string> { { "Item", Shared.ValueQuoted(CurrentTran.Item) } }) as SLItems;
                if (tmpItems != null)
                {
                    CurrentTran.Description = tmpItems.Description;
                    LotTracked = tmpItems.LotTracked;
                    // Serial tracking is turned off when the row's partner is reimbursed for
                    // material.
                    SerialTracked = tmpItems.SerialTracked && !CurrentTran.ReimbPartner;
                    CurrentTran.UM = tmpItems.UM;
                    // DefaultLoc is awaited so the chosen location is in place before DefaultLot
                    // reads it; DefaultLot itself runs without being awaited.
                    await DefaultLoc();
                    DefaultLot();
                }
                // An unknown item clears the description, the UM and the flags, but leaves Loc and
                // Lot as they were.
                if (tmpItems == null)
                {
                    CurrentTran.Description = null;
                    CurrentTran.UM = null;
                    LotTracked = false;
                    SerialTracked = false;
                }

            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Item Changed", ex.Message);
            }
        }
        /// <summary>
        /// When the user changes the Warehouse, the accompanying Loc and Lot ListSources must be built.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public async void WhseChanged(object sender, EventArgs e)
        {
            try
            {
                if (PreDisplay)
                    return;
                if (CurrentTran == null)
                    return;
                // Without a warehouse no location or lot can be chosen, so both fields and sources
                // are cleared.
                if (CurrentTran.Whse == null)
                {
                    CurrentTran.Loc = null;
                    CurrentTran.Lot = null;
                    LotListSource = null;
                    LocListSource = null;
                    return;
                }
                // A new warehouse reruns the same default chain as a new item.
                await DefaultLoc();
                DefaultLot();
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Warehouse Changed", ex.Message);
            }
        }
        /// <summary>
        /// Recomputes ReasonVisible when the transaction type changes; only "H" shows the Reason
        /// picker.
        /// </summary>
        public void TransTypeChanged(object sender, EventArgs e)
        {
            try
            {
                if (PreDisplay)
                    return;
                if (CurrentTran == null)
                    return;
                if (CurrentTran.TransType == "H")
                {
                    ReasonVisible = true;
                }
                else
                {
                    ReasonVisible = false;

                }
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Transaction Type Changed", ex.Message);
            }
        }
        /// <summary>
        /// When the user changes the Location, the accompanying Lot ListSource must be built.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public void LocChanged(object sender, EventArgs e)
        {
            try
            {
                if (PreDisplay)
                    return;
                if (CurrentTran == null)
                    return;
                // Clearing the location clears the lot; otherwise only the lot default is
                // recomputed, and the location is kept.
                if (CurrentTran.Loc == null)
                {
                    CurrentTran.Lot = null;
                    LotListSource = null;
                    return;
                }
                DefaultLot();
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Location Changed", ex.Message);
            }
        }

        /// <summary>
        /// When the user changes the SroLine, the accompanying SroOper ListSource must be built.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public async void SroLineChanged(object sender, EventArgs e)
        {
            try
            {
                // Unlike the item, warehouse and location handlers, this one does not check
                // PreDisplay.
                if (CurrentTran == null)
                    return;
                if (CurrentTran.SroLine == 0)
                {
                    CurrentTran.SroOper = 0;
                    SroOperListSource = null;
                }
                SroOperListSource = await _listSources.GetSROOperListSource(CurrentTran.SroNum, CurrentTran.SroLine);
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Line Changed", ex.Message);
            }
        }
        /// <summary>
        /// When the user changes the Partner, set the ReimbPartner attribute.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public async void PartnerChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null)
                    return;
                // An empty partner clears ReimbPartner; a partner that is not found leaves the
                // previous value.
                if (string.IsNullOrEmpty(CurrentTran.PartnerId))
                {
                    CurrentTran.ReimbPartner = false;
                }
                else
                {
                    FSPartners tmpPartners = await _partners.GetRecordAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(CurrentTran.PartnerId) } }) as FSPartners;
                    if (tmpPartners != null)
                    {
                        CurrentTran.ReimbPartner = tmpPartners.ReimbMatl;
                    }
                }
                // SerialTracked depends on ReimbPartner, so it is recomputed after any partner
                // change.
                UpdateSerialTracked();
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model Partner Changed", ex.Message);
            }
        }
        /// <summary>
        /// When the user changes the SroOper, nothing needs to be done.
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public void SroOperChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// When a item or wharehouse has been selected, default the location to the item in that warehouse 
        /// </summary>
        private async Task DefaultLoc()
        {
            try
            {
                if (CurrentTran == null)
                    return;
                // Loc is cleared first, so no stale location remains when no source comes back.
                CurrentTran.Loc = null;
                LookupViewModel loc = null;
                // Sources are loaded for the current item and warehouse pair.
                var locs = await _listSources.GetLocListSource(CurrentTran.Item, CurrentTran.Whse);
                // A single location is taken as it is; among several, the one with the smallest
                // numeric field2 wins, so field2 values 3, 1, 2 pick the second entry, and ties
                // keep the earliest.
                if (locs != null && locs.Count == 1)
                    loc = locs[0];
                else if (locs != null && locs.Count > 1)
                {
                    //Need to find the one with the lowest priority
                    foreach (LookupViewModel tmploc in locs)
                    {
                        if (loc == null)
                            loc = tmploc;
                        else
                        {
                            if (Shared.GetInteger(loc.field2) > Shared.GetInteger(tmploc.field2))
                                loc = tmploc;
                        }
                    }
                }
                // The source is assigned whatever came back, including null, before the chosen
                // location is set.
                LocListSource = locs;
                // CurrentTran is checked again because it may have been cleared while the lookup
                // was awaited.
                if (loc != null && CurrentTran != null)
                    CurrentTran.Loc = loc.field1;
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model DefaultLoc", ex.Message);
            }
        }
        /// <summary>
        /// When a item, wharehouse and loc has been selected, default the lot to the item in that warehouse and loc
        /// </summary>
        private async void DefaultLot()
        {
            try
            {
                if (CurrentTran == null)
                    return;
                // The lot is always cleared first; a lot-tracked item gets a source for item,
                // warehouse and location, and its only lot is chosen when exactly one exists.
                CurrentTran.Lot = null;
                if (LotTracked)
                {
                    LotListSource = await _listSources.GetLotListSource(CurrentTran.Item, CurrentTran.Whse, CurrentTran.Loc);
                    if (LotListSource != null && LotListSource.Count == 1 && CurrentTran != null)
                        CurrentTran.Lot = LotListSource[0].field1;
                }
                else
                {
                    LotListSource = null;
                }
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Material View Model DefaultLot", ex.Message);
            }
        }
        /// <summary>
        /// Handles the remapping of Service Orders and Service Order Materials
        /// </summary>
        /// <param name="sender">The ListSource's Name</param>
        /// <param name="rfield">The remap object</param>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                // Handles two senders: an order renumber from FSSROs and key changes to the
                // current material row from FSSROMatls; any other sender is ignored.
                if (sender == null)
                    return;
                if (rfield == null)
                    return;
                if (sender.ToString() == "FSSROs")
                {
                    if (rfield.OriginalValue == null || rfield.NewValue == null)
                        return;
                    if (rfield.ColumnName == "SroNum")
                    {
                        // The open record follows the new order number before the filter is
                        // rebuilt.
                        if (CurrentTran != null && CurrentTran.SroNum == rfield.OriginalValue)
                            CurrentTran.SroNum = rfield.NewValue;
                        bool remakefilter = false;
                        Dictionary<string, string> newFilter = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> kvp in _filter)
                        {
                            // Filter values are stored quoted, so the old number is quoted before
                            // comparing.
                            if (kvp.Key == "SroNum" && kvp.Value == Shared.ValueQuoted(rfield.OriginalValue))
                            {
                                newFilter.Add(kvp.Key, Shared.ValueQuoted(rfield.NewValue));
                                remakefilter = true;
                            }
                            else
                                newFilter.Add(kvp.Key, kvp.Value);
                        }
                        if (remakefilter)
                        {
                            // The local rows are updated using the old _filter, so this must come
                            // before _filter is replaced; the call is not awaited, and RemapKeys
                            // returns without waiting for it.
                            db.UpdateRecordAsync(tablename: "FSSROMatls", column: "SroNum", NewValue: rfield.NewValue, filter: _filter);
                            _filter = newFilter;
                            // NewCommand now creates rows under the new number.
                            _sroNum = rfield.NewValue;
                        }

                    }
                }
                else if (sender.ToString() == "FSSROMatls")
                {
                    // Only the open record is updated, one key column per remap; numeric keys are
                    // compared as text, so SroLine 2 with OriginalValue "2" and NewValue "5"
                    // becomes 5.
                    if (rfield.OriginalValue == null || rfield.NewValue == null)
                        return;
                    if (CurrentTran != null)
                    {
                        if (rfield.ColumnName == "SroNum")
                        {
                            if (CurrentTran.SroNum == rfield.OriginalValue)
                                CurrentTran.SroNum = rfield.NewValue;
                        }
                        else if (rfield.ColumnName == "SroLine")
                        {
                            if (CurrentTran.SroLine.ToString() == rfield.OriginalValue)
                                CurrentTran.SroLine = Shared.GetInteger(rfield.NewValue);
                        }
                        else if (rfield.ColumnName == "SroOper")
                        {
                            if (CurrentTran.SroOper.ToString() == rfield.OriginalValue)
                                CurrentTran.SroOper = Shared.GetInteger(rfield.NewValue);
                        }
                        else if (rfield.ColumnName == "TransNum")
                        {
                            // Lets a locally numbered row, such as TransNum -1, take the number
                            // given in the remap.
                            if (CurrentTran.TransNum.ToString() == rfield.OriginalValue)
                                CurrentTran.TransNum = Shared.GetInteger(rfield.NewValue);
                        }
                    }

                }
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatlViewModel.RemapKeys", ex.Message);
            }

        }
        #endregion
        #region MethodsAsync Private
        /// <summary>
        /// Called from the CurrentTran setter for each non-null record; it refreshes the icons,
        /// loads the line and operation sources, and recomputes the tracking flags, and none of
        /// this is awaited by the setter.
        /// </summary>
        private async void Setup()
        {
            UIUpdate();
            // get SroLineListSource for view model
            SroLineListSource = await _listSources.GetSROLineListSource(CurrentTran.SroNum);
            // CurrentTran may have been cleared while the line source was loading, so the check
            // comes after the first await.
            if (CurrentTran == null)
                return;
            SroOperListSource = await _listSources.GetSROOperListSource(CurrentTran.SroNum, CurrentTran.SroLine);
            UpdateSerialTracked();
        }

        /// <summary>
        /// Recomputes only LotTracked and SerialTracked from the item and partner flags, leaving
        /// description, UM, location and lot as they are.
        /// </summary>
        private async void UpdateSerialTracked()
        {
            try
            {
                if (CurrentTran.Item != null)
                {
                    SLItems tmpItems = await _items.GetRecordAsync(new Dictionary<string, string> { { "Item", Shared.ValueQuoted(CurrentTran.Item) } }) as SLItems;
                    if (tmpItems != null)
                    {
                        LotTracked = tmpItems.LotTracked;
                        SerialTracked = tmpItems.SerialTracked && !CurrentTran.ReimbPartner;
                    }
                    else
                    {
                        LotTracked = false;
                        SerialTracked = false;
                    }
                }
                else
                {
                    LotTracked = false;
                    SerialTracked = false;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatlViewModel.UpdateSerialTracked", ex.Message);
            }
        }
        /// <summary>The table keys are usually backward to the natural order, this method finds
        /// the next available key at the unposted transaction level.</summary>
        private Int32 GetNextTransNum()
        {
            // Finds the lowest negative TransNum among the loaded rows and returns one less, or -1
            // when there is none; with TransNums 5, -1 and -3 it returns -4, and positive numbers
            // are ignored.
            Int32 transNum = 0;
            for (Int32 i = 0; i < MatlTrans.Count; i++)
            {
                if (MatlTrans[i].TransNum < 0 && MatlTrans[i].TransNum < transNum)
                {
                    transNum = MatlTrans[i].TransNum;
                }
            }
            if (transNum == 0)
            {
                transNum = -1;
            }
            else
            {
                transNum = transNum - 1;
            }
            return transNum;
        }
        #endregion
        /// <summary>
        /// Disposes the handles this class opened after the base cleanup runs.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
            _items.Dispose(true);
            _partners.Dispose(true);
        }
    }
}
