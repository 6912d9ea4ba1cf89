/*
 * Keeps the incident list and the one incident being edited for a Xamarin.Forms screen. The list
 * comes from the local store through `db` and is grouped by incident date. Commands act on that
 * incident, and most of them save it before they navigate or open a device action. Handlers for
 * customer, item, serial and status changes look up related records and fill in dependent fields.
 * The class shares state in `CurrentIncident`, its JSON snapshot `_origIncident`, the
 * `InValidation` flag and the lookup lists. After the constructor, `Initialize` must run before
 * any command exists, and `Cleanup` releases the store and lookups at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenlaTix.Interfaces;
using Newtonsoft.Json;
using Xamarin.Forms;
using static ZenlaTix.Shared;

namespace ZenlaTix
{
    /// <summary>
    /// Several members used here, such as `InValidation`, `NoRecords`, `CustomFields`, `HasCustom`,
    /// `ChildCollections` and `ChildList`, are not declared in this class and are used as inherited
    /// or shared state.
    /// </summary>
    public class IncidentViewModel : BaseViewModel, IIncidentViewModel
    {
        #region Construction/Destruction
        /// <summary>
        /// Writes failures to the log and shows alerts to the user; every catch block in this class
        /// reports through it.
        /// </summary>
        private readonly ILogger logger;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="IncidentViewModel"/> class.
        /// </summary>
        public IncidentViewModel(ListSources listSources, ObservableCollection<FSIncidents> incidents, IDatabaseIntegration<FSIncidents> db, IRESTIntegration<FSIncidents> rest,
                                 ObservableCollection<LookupViewModel> filteredItemListSource, ObservableCollection<LookupViewModel> filteredUnitListSource,
                                 ObservableCollection<LookupViewModel> durationUnitsListSource, ILogger logger, Dictionary<string, string> filter, Boolean serviceHistory)
        {
            // The constructor only stores its arguments and does no I/O; lookups, custom fields,
            // the incident list and the commands all come later from `Initialize`.
            _listSources = listSources;
            Incidents = incidents;
            this.db = db;
            this.rest = rest;
            _filter = filter;
            ServiceHistory = serviceHistory;
            // When `MyCurrent` is true, `refresh` applies `_filter`; when it is false, `refresh`
            // loads every incident.
            MyCurrent = true;
            _filteredItemListSource = filteredItemListSource;
            _filteredUnitListSource = filteredUnitListSource;
            _durationUnitsListSource = durationUnitsListSource;
            this.logger = logger;
        }


        /// <summary>
        /// Runs its setup steps in a fixed order: list sources, then custom fields, then (unless
        /// skipped) the incident list. It stops at the first step that returns false, logs it and
        /// returns false, so later steps and the commands are not set up. Commands are created only
        /// when `IncludeCommands` is true; otherwise every command property stays null.
        /// </summary>
        public async Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            var retval = await SetupListSources();
            if (!retval)
            {
                // The log write is started but not awaited, so the method returns while it is
                // still running.
                logger.WriteToLogAsync(true, "Error setting up list sources for IncidentViewModel");
                return retval;
            }

            retval = await RefreshCustom();
            if (!retval)
            {
                logger.WriteToLogAsync(true, "Error refreshing Custom Fields for IncidentViewModel");
                return retval;
            }

            // `SkipRefresh` lets a caller set up lookups and commands without loading `Incidents`
            // yet.
            if (!SkipRefresh)
            {
                retval = await refresh(HasUI);
                if (!retval)
                {
                    logger.WriteToLogAsync(true, "Error refreshing IncidentViewModel");
                    return retval;
                }
            }

            if (IncludeCommands)
            {
                // Does nothing in service-history mode. `bRunForm` is read before `NewRecord`
                // replaces `CurrentIncident`, so the detail page is pushed only when no incident
                // was open. If one was open, the new record replaces it without pushing another
                // page.
                NewCommand = new Command<FSIncidents>(async nothing =>
                {
                    if (ServiceHistory)
                        return;
                    var bRunForm = CurrentIncident == null;
                    // A customer list with one entry or fewer is taken as not loaded, so all
                    // lookups are fetched again before the new record is built.
                    if (CustomerListSource.Count <= 1)
                        await SetupListSources();
                    var newSuccess = await NewRecord();
                    if (newSuccess && bRunForm)
                        await App.NavPage.PushAsync(new Pages.IncidentDetail(this));
                    return;
                });

                // Refuses to delete an incident that still has linked documents or notes and
                // alerts instead. Otherwise it deletes through REST when the record has an
                // `_ItemId`, then deletes the local row and reloads the list.
                DeleteCommand = new Command<FSIncidents>(
                    async (record) =>
                    {
                        var success = false;

                        // Filter values are passed already wrapped in single quotes, either as
                        // literals such as `'fs_incident'` or through `ValueQuoted`.
                        using (var recs = new REST.DatabaseIntegration<DocumentObjectAndRefViews> (true, null, null))
                        {
                            recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<String, String> {
                                {"TableName", "'fs_incident'"},
                                {"TableRowPointer", ValueQuoted(record.RowPointer)}
                            }, "", 0, "");
                            if (recs.AllRecords.Count > 0)
                            {
                                logger.DoAlert("", string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sIncident));
                                return;
                            }
                        }

                        using (var recs = new REST.DatabaseIntegration<SLObjectNotes> (true, null, null))
                        {
                            recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<String, String> {
                                {"NhObjectName", "'fs_incident'"},
                                {"RefRowPointer", ValueQuoted(record.RowPointer)}
                            }, "", 0, "");
                            if (recs.AllRecords.Count > 0)
                            {
                                logger.DoAlert("", string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sIncident));
                                return;
                            }
                        }

                        // A null `_ItemId` skips the REST call and counts as success, so only the
                        // local row is removed.
                        if (record._ItemId != null)
                        {
                            success = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                        }
                        else
                            success = true;

                        // If the REST delete fails, the local row and the list are left unchanged.
                        if (success)
                        {
                            await db.DeleteRecordAsync(record.RowPointer);
                            await refresh(true);
                        }
                    });

                // Removes the local copies of the incident's documents and notes, then the
                // incident itself, without any REST call. The first linked record that is updated
                // or has a null `_ItemId` ends the whole command. Deletions already made stay
                // done, and the incident is kept.
                RemoveCommand = new Command<FSIncidents>(
                    async (inc) =>
                    {
                        if (inc == null)
                            return;

                        var Filter = new Dictionary<String, String>();
                        Filter.Add("TableName", "'fs_incident'");
                        Filter.Add("TableRowPointer", ValueQuoted(inc.RowPointer));
                        // This constructor overload takes the filter directly, and its
                        // `AllRecords` is iterated without a separate `GetRecordsAsync` call here.
                        using (var recs = new REST.DatabaseIntegration<DocumentObjectAndRefViews> (Filter, true, null))
                        {
                            foreach (var rec in recs.AllRecords)
                            {
                                if ((rec.IsUpdated) || (rec._ItemId == null)) 
                                    return; 

                                await recs.DeleteRecordAsync(rec.RowPointer);
                            }
                        }

                        var Filter2 = new Dictionary<String, String>();
                        Filter2.Add("NhObjectName", "'fs_incident'");
                        Filter2.Add("RefRowPointer", ValueQuoted(inc.RowPointer));
                        using (var recs = new ZenlaTix.REST.DatabaseIntegration<SLObjectNotes> (Filter2, true, null))
                        {
                            foreach (var rec in recs.AllRecords)
                            {
                                if ((rec.IsUpdated) || (rec._ItemId == null)) 
                                    return; 

                                await recs.DeleteRecordAsync(rec.RowPointer);
                            }
                        }

                        await db.DeleteRecordAsync(inc.RowPointer);
                        await refresh(true);
                    });

                // Assigning null goes through the `CurrentIncident` setter, which unsubscribes the
                // change handlers and resets the snapshot to null.
                BackCommand = new Command<FSIncidents>(
                    nothing =>
                    {
                        CurrentIncident = null;
                    });


                // Opens the customer detail only when both `CustNum` and `CustSeq` are set, the
                // save succeeds and not skipped, and the customer record is found. Otherwise it
                // does nothing.
                CustomerCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (CurrentIncident != null)
                        {
                            if (CurrentIncident.CustNum != null)
                            {
                                if (CurrentIncident.CustSeq != null)
                                {
                                    if (!await Save(true))
                                        return;
                                    // `CustSeq` is numeric, so it goes into the filter unquoted
                                    // through `.Value`, while `CustNum` is quoted.
                                    var custFilter = new Dictionary<String, String>() { { "CustNum", ValueQuoted(CurrentIncident.CustNum) }, { "CustSeq", CurrentIncident.CustSeq.Value.ToString() } };
                                    // Uses the same filter to build the customer view model and
                                    // then to load the single record shown as its current
                                    // customer.
                                    var custs = await (Application.Current.MainPage as Pages.MenuDetailPage).customerViewModelFactory.Create(custFilter, false, true, true);
                                    custs.CurrentCustomer = await custs.db.GetRecordAsync(custFilter);
                                    if (custs.CurrentCustomer != null)
                                        await App.NavPage.PushAsync(new Pages.CustomerDetail(custs));
                                }
                            }
                        }
                    });

                // Saves first, so the reasons page works against a stored incident number.
                ReasonCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (CurrentIncident != null)
                        {
                            if (!await Save(true))
                                return;
                            var reasons = new IncidentReasonViewModel(CurrentIncident.IncNum, false);
                            await App.NavPage.PushAsync(new Pages.IncidentReasons(reasons));
                        }
                    });

                // Uses the same notes filter as the checks in `DeleteCommand` and `UIUpdate`:
                // object name `fs_incident` and the incident's row pointer.
                NotesCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;
                        var notes = new ObjectNotesViewModel(new Dictionary<String, String> { { "NhObjectName", "'fs_incident'" },
                                                                                                  { "RefRowPointer", ValueQuoted(CurrentIncident.RowPointer) } }, "fs_incident", CurrentIncident.RowPointer, false);
                        await App.NavPage.PushAsync(new Pages.ObjectNotes(notes));
                    });

                // Documents are keyed by table name and row pointer, the same pair used when
                // checking for linked documents.
                DocumentsCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        await App.NavPage.PushAsync(new Pages.Documents("fs_incident", CurrentIncident.RowPointer));
                    });

                // `CameraCommand` and `PhotoCommand` differ only in the last `DoCamera` argument,
                // true here and false in `PhotoCommand`.
                CameraCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        await Xamarin.Forms.DependencyService.Get<IIntent>().DoCamera("fs_incident", CurrentIncident.RowPointer, true);
                    });

                PhotoCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        await Xamarin.Forms.DependencyService.Get<IIntent>().DoCamera("fs_incident", CurrentIncident.RowPointer, false);
                    });

                // Passes the ship-to fields, which `CurrentIncident_CustomerChanged` fills from
                // the customer record.
                MapCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        await Xamarin.Forms.DependencyService.Get<IIntent>().DoMapping(CurrentIncident.ShpToName, CurrentIncident.ShpToAddr1, CurrentIncident.ShpToCity, CurrentIncident.ShpToState, CurrentIncident.ShpToZip);
                    });

                // `DoCall` is not awaited; the dial request is handed to the platform service and
                // the command returns.
                PhoneCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        Xamarin.Forms.DependencyService.Get<IIntent>().DoCall(CurrentIncident.Phone);
                    });

                // Sends one recipient, the incident email, and uses the incident number as the
                // subject.
                EmailCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        Xamarin.Forms.DependencyService.Get<IIntent>().DoEmail(new string[] { CurrentIncident.Email }, CurrentIncident.IncNum, "", null);
                    });

                // The `FSSROLines` parameter is unused. The unit is found by `SerNum` and `Item`
                // together, and the detail page opens only when both are set and a unit matches.
                UnitCommand = new Command<FSSROLines>(
                    async nothing =>
                    {
                        if (CurrentIncident != null)
                        {
                            if (CurrentIncident.SerNum != null)
                            {
                                if (CurrentIncident.Item != null)
                                {
                                    if (!await Save(true))
                                        return;
                                    var unitFilter = new Dictionary<String, String>() { { "SerNum", ValueQuoted(CurrentIncident.SerNum) }, { "Item", ValueQuoted(CurrentIncident.Item) } };
                                    var units = await (Application.Current.MainPage as Pages.MenuDetailPage).unitViewModelFactory.Create(unitFilter, false, true);
                                    units.CurrentUnit = await units.db.GetRecordAsync(unitFilter);
                                    if (units.CurrentUnit != null)
                                        await App.NavPage.PushAsync(new Pages.UnitDetail(units));
                                }
                            }
                        }
                    });

                // Builds a work order view filtered on this incident number and loads it before
                // pushing the page, so the page opens with records already in place.
                WorkOrderCommand = new Command<FSIncidents>(
                    async nothing =>
                    {
                        if (!await Save(true))
                            return;

                        if (CurrentIncident != null)
                        {
                            var woView = new WorkOrderViewModel(new Dictionary<String, String> { { "IncNum", ValueQuoted(CurrentIncident.IncNum) } },
                                                                    "N", CurrentIncident.IncNum, null, null, false);
                            await woView.refresh(true);
                            await App.NavPage.PushAsync(new Pages.ServiceWorkOrder(woView));
                        }
                    });
                // `selection` is a caption from `ChildList`, and `CallCustomChild` takes it with
                // `ChildCollections`. The incident's runtime properties are read by reflection and
                // passed along with the custom field definitions.
                ChildCommand = new Command<string>(
                    async selection =>
                    {
                        if (!await Save(true))
                            return;

                        if (CurrentIncident != null)
                        {
                            var propInfos = typeof(FSIncidents).GetRuntimeProperties().ToArray();
                            Shared.CallCustomChild(ChildCollections, selection, CurrentIncident, propInfos, CustomFields, null, null, null);
                        }
                    });
            }
            // When every step succeeded, `retval` holds true from the last step that ran.
            return retval;
        }

        /// <summary>
        /// Loads the device field definitions for `FSIncidents` in `Sequence` order and the child
        /// collection definitions whose parent is `FSIncidents`. `ChildList` is rebuilt from each
        /// child's `ListCaption` in the same order as `ChildCollections`. Any exception is logged
        /// and gives false.
        /// </summary>
        public async Task<bool> RefreshCustom()
        {
            try
            {
                using (var dbFields = new REST.DatabaseIntegration<SLMobileDeviceFields>(true, null, null))
                {
                    CustomFields = await dbFields.GetRecordsAsync(new Dictionary<String, String>() { { "IDO", "'FSIncidents'" } }, "", 0, "Sequence ASC");
                    // `HasCustom` is only ever set to true here; a later call that finds no fields
                    // leaves an earlier true in place.
                    if (CustomFields.Count > 0)
                        HasCustom = true;
                }

                using (var dbChildren = new REST.DatabaseIntegration<SLMobileDeviceChildIDOs>(true, null, null))
                {
                    ChildCollections = await dbChildren.GetRecordsAsync(new Dictionary<String, String>() { { "ParentIdoName", "'FSIncidents'" } }, "", 0, "");
                    ChildList = new List<string>();
                    foreach (var child in ChildCollections)
                    {
                        ChildList.Add(child.ListCaption);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles a key remap for `IncNum` reported for `FSIncidents`; other senders, other
        /// columns and missing values are ignored. For example, when `OriginalValue` is TBD0000003
        /// and `NewValue` is 1042, an open incident numbered TBD0000003 takes 1042. Schedule rows
        /// with RefType N that pointed at TBD0000003 are repointed to 1042.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                if (sender == null)
                    return;
                if (rfield == null)
                    return;

                if (sender == "FSIncidents" && rfield.ColumnName == "IncNum")
                {
                    if ((rfield.OriginalValue == null) || (rfield.NewValue == null))
                        return;

                    if ((CurrentIncident != null) && (CurrentIncident.IncNum == rfield.OriginalValue))
                        CurrentIncident.IncNum = rfield.NewValue;

                    // This call is not awaited, so the method returns before the update finishes,
                    // and the catch block only sees exceptions thrown before its first await.
                    db.UpdateRecordAsync("FSSchedules", "RefNum", rfield.NewValue, new Dictionary<String, String>() { { "RefType", "'N'" }, { "RefNum", ValueQuoted(rfield.OriginalValue) } });
                }
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
            }
        }

        #endregion Construction/Destruction
        #region Connection Properties

        /// <summary>
        /// Both search strings are read through from the shared `ListSources` instance.
        /// </summary>
        public string UnitSearchString => _listSources.UnitSearchString;

        public string ItemSearchString => _listSources.ItemSearchString;

        #endregion Connection Properties
        #region Other Properties
        /// <summary>
        /// `db` is the local store for incidents; `rest` is the remote side used only by
        /// `DeleteCommand`'s server delete.
        /// </summary>
        public ZenlaTix.Interfaces.IDatabaseIntegration<FSIncidents> db { get; }
        public ZenlaTix.Interfaces.IRESTIntegration<FSIncidents> rest { get; set; }
        public ObservableCollection<FSIncidents> Incidents { get; set; }
        /// <summary>
        /// Fixed at construction. When true, the list is grouped newest first and `NewCommand` does
        /// nothing.
        /// </summary>
        public Boolean ServiceHistory { get; }
        private FileImageSource _attachmentsImage;
        /// <summary>
        /// Set by `UIUpdate` to the green icon when the incident has linked documents, and to the
        /// plain icon otherwise.
        /// </summary>
        public FileImageSource AttachmentsImage
        {
            get => _attachmentsImage;
            set
            {
                _attachmentsImage = value;
                RaisePropertyChanged("AttachmentsImage");
            }
        }
        private FileImageSource _notesImage;
        /// <summary>
        /// Set by `UIUpdate` the same way, according to whether the incident has notes.
        /// </summary>
        public FileImageSource NotesImage
        {
            get => _notesImage;
            set
            {
                _notesImage = value;
                RaisePropertyChanged("NotesImage");
            }
        }

        private ObservableCollection<LookupViewModel> _filteredUnitListSource;
        private ObservableCollection<LookupViewModel> _filteredItemListSource;

        private ObservableCollection<LookupViewModel> _durationUnitsListSource;

        private ObservableCollection<LookupViewModel> _customerListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        private ObservableCollection<LookupViewModel> _umListSource;
        private ObservableCollection<LookupViewModel> _priorCodeListSource;
        private ObservableCollection<LookupViewModel> _statCodeListSource;


        private FSIncidents _currentIncident;
        /// <summary>
        /// A separate copy of the incident as it was when assigned, made by a JSON round trip.
        /// `Save` passes it to `SaveAsync` with the edited record.
        /// </summary>
        private FSIncidents _origIncident;
        private readonly Dictionary<String, String> _filter;
        private ListSources _listSources;
        private ObservableCollection<Grouping<string, string, string, FSIncidents>> _groupedIncidents;
        /// <summary>
        /// Backs `PartnerEnable`, which `SetEnabled` recomputes.
        /// </summary>
        private bool _partnerEnable;

        public bool PartnerEnable
        {
            get => _partnerEnable;
            set
            {
                _partnerEnable = value;
                RaisePropertyChanged("PartnerEnable");
            }
        }
        public ObservableCollection<Grouping<string, string, string, FSIncidents>> GroupedIncidents
        {
            get => _groupedIncidents;
            set
            {
                _groupedIncidents = value;
                RaisePropertyChanged("GroupedIncidents");
            }
        }
        /// <summary>
        /// The setter unsubscribes the four change handlers only when replacing a non-null incident
        /// with null. It then takes a fresh JSON snapshot and starts `SetupAsync` without waiting
        /// for it. Assigning null snapshots to null, because the value is serialized as JSON null
        /// and deserializes back to null.
        /// </summary>
        public FSIncidents CurrentIncident
        {
            get => _currentIncident;
            set
            {
                if ((_currentIncident != null) && value == null)
                {
                    _currentIncident.ItemChanged -= CurrentIncident_ItemChanged;
                    _currentIncident.SerNumChanged -= CurrentIncident_SerNumChanged;
                    _currentIncident.CustomerChanged -= CurrentIncident_CustomerChanged;
                    _currentIncident.StatCodeChanged -= CurrentIncident_StatCodeChanged;
                }
                _currentIncident = value;
                var jsonObj = JsonConvert.SerializeObject(value);
                _origIncident = JsonConvert.DeserializeObject<FSIncidents>(jsonObj);
                RaisePropertyChanged("CurrentIncident");
                // `SetupAsync` is async void, so the setter returns before the icons and filtered
                // lists have been reloaded.
                SetupAsync();
            }
        }

        /// <summary>
        /// This list and the other lookup lists below, except the filtered and duration lists, are
        /// filled by `SetupListSources`.
        /// </summary>
        public ObservableCollection<LookupViewModel> CustomerListSource
        {
            get => _customerListSource;
            set
            {
                _customerListSource = value;
                RaisePropertyChanged("CustomerListSource");
            }
        }

        public ObservableCollection<LookupViewModel> PriorCodeListSource
        {
            get => _priorCodeListSource;
            set
            {
                _priorCodeListSource = value;
                RaisePropertyChanged("PriorCodeListSource");
            }
        }

        public ObservableCollection<LookupViewModel> StatCodeListSource
        {
            get => _statCodeListSource;
            set
            {
                _statCodeListSource = value;
                RaisePropertyChanged("StatCodeListSource");
            }
        }

        /// <summary>
        /// Reloaded by `SetupAsync` every time a non-null incident is assigned, and cleared in
        /// `Cleanup`.
        /// </summary>
        public ObservableCollection<LookupViewModel> FilteredItemListSource
        {
            get => _filteredItemListSource;
            set
            {
                _filteredItemListSource = value;
                RaisePropertyChanged("FilteredItemListSource");
            }
        }

        public ObservableCollection<LookupViewModel> FilteredUnitListSource
        {
            get => _filteredUnitListSource;
            set
            {
                _filteredUnitListSource = value;
                RaisePropertyChanged("FilteredUnitListSource");
            }
        }

        public ObservableCollection<LookupViewModel> UMListSource
        {
            get => _umListSource;
            set
            {
                _umListSource = value;
                RaisePropertyChanged("UMListSource");
            }
        }

        public ObservableCollection<LookupViewModel> PartnerListSource
        {
            get => _partnerListSource;
            set
            {
                _partnerListSource = value;
                RaisePropertyChanged("PartnerListSource");
            }
        }

        /// <summary>
        /// Comes only from the constructor argument; nothing in this class reloads it.
        /// </summary>
        public ObservableCollection<LookupViewModel> DurationUnitsListSource
        {
            get => _durationUnitsListSource;
            set
            {
                _durationUnitsListSource = value;
                RaisePropertyChanged("DurationUnitsListSource");
            }
        }


        #endregion Other Properties
        #region Command Properties

        /// <summary>
        /// Chooses between the filtered and the unfiltered load in `refresh`.
        /// </summary>
        public Boolean MyCurrent { get; set; }

        public ICommand NewCommand { get; protected set; }


        public ICommand BackCommand { get; protected set; }
        public ICommand CustomerCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand MapCommand { get; protected set; }
        public ICommand EmailCommand { get; protected set; }
        public ICommand PhoneCommand { get; protected set; }
        public ICommand UnitCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand RemoveCommand { get; protected set; }
        public ICommand WorkOrderCommand { get; protected set; }
        public ICommand ReasonCommand { get; protected set; }
        #endregion Command Properties
        
        #region Command Methods
        /// <summary>
        /// Explicit interface member that reads and writes the same `CustomFields` state used by
        /// `RefreshCustom` and `ChildCommand`.
        /// </summary>
        List<SLMobileDeviceFields> IIncidentViewModel.CustomFields { get { return CustomFields; } set { CustomFields = value; } }


        /// <summary>
        /// Saves `CurrentIncident` against its snapshot and returns true when there is no incident.
        /// `InValidation` is true while the serial number is expanded, so the serial and item
        /// handlers return at once if that assignment raises them. With `checkSkip`, a save that
        /// reports `skipSave` counts as failure, which is how the commands decide not to go on. On
        /// an exception, the flag is reset and false is returned.
        /// </summary>
        public async Task<Boolean> Save(Boolean checkSkip = false)
        {
            try
            {
                if (CurrentIncident != null)
                {
                    this.InValidation = true;
                    CurrentIncident.SerNum = await ExpandSerial(CurrentIncident.SerNum);
                    this.InValidation = false;
                    var rec = await db.SaveAsync(CurrentIncident, _origIncident, false, false, false, false);
                    // When `SaveAsync` hands back a record other than the current one, the list is
                    // reloaded with the default `HasUI` of true.
                    if (CurrentIncident != rec.record)
                        await refresh();
                    if (checkSkip)
                        return (rec.result & !rec.skipSave);
                    else
                        return rec.result;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
                this.InValidation = false;
                return false;
            }
        }

        /// <summary>
        /// Saves any open incident first, then builds a new one. Its site comes from the cached
        /// `Shared.Site` or, failing that, from the first site record, which is also cached with
        /// its time zone. It gets a new GUID row pointer, the device time, the partner as SSR and
        /// owner, and a temporary TBD number. Priority and status defaults come from the service
        /// parameter record when one exists. Returns false on a failed save, a missing site or an
        /// exception.
        /// </summary>
        private async Task<Boolean> NewRecord()
        {
            try
            {
                using (var ServParms = new ZenlaTix.REST.DatabaseIntegration<FSParms> (true, null, null))
                {
                    // The save happens before anything is read, so a failed or skipped save leaves
                    // the open incident in place.
                    if (!await Save(true))
                        return false;

                    var site = "";
                    // A null filter asks for the parameter record without conditions; a null
                    // result just leaves priority and status unset.
                    var ServParm = await ServParms.GetRecordAsync(null);
                    if (Shared.Site == null)
                    {
                        using (var Sites = new ZenlaTix.REST.DatabaseIntegration<SLSites>(true, null, null))
                        {
                            Sites.AllRecords = await Sites.GetRecordsAsync(null, "", 0, "");
                            if (Sites.AllRecords.Count() == 0)
                            {
                                logger.DoAlert("", "Site Record Not Found");
                                return false;
                            }
                            // The first record is used as returned, since no sort order is given.
                            site = Sites.AllRecords[0].Site;
                            Shared.SiteTimeZone = Sites.AllRecords[0].TimeZone;
                            Shared.Site = site;
                        }
                    }
                    else
                        site = Shared.Site;

                    var inc = new FSIncidents
                    {
                        RowPointer = Guid.NewGuid().ToString(),
                        IncDate = await Xamarin.Forms.DependencyService.Get<IIntent>().GetTime(),
                        SSR = Shared.LocalSettings.gPartner,
                        Owner = Shared.LocalSettings.gPartner,
                        IncNum = await GetNextTBD(),
                        WorkSite = site,
                        Site = site            
                    };
                    // `Enabled` is set here, but assigning `CurrentIncident` runs `SetEnabled`,
                    // which recomputes it from `DerClosed`.
                    inc.Enabled = true;
                    if (ServParm != null)
                    {
                        inc.PriorCode = ServParm.PriorCode;
                        inc.StatCode = ServParm.StatCode;
                    }

                    // Assigning through the property snapshots this new record, so its defaults
                    // become the baseline that `Save` compares against.
                    CurrentIncident = inc;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }

        #endregion Command Methods
        #region Other Methods

        /// <summary>
        /// Runs as async void from `SetupAsync`. It picks the green attachment and notes icons when
        /// any linked document or note exists, and the plain icons otherwise. It does nothing when
        /// no incident is open.
        /// </summary>
        public override async void UIUpdate()
        {
            try
            {
                if (CurrentIncident != null)
                {
                    using (var docs = new REST.DatabaseIntegration<DocumentObjectAndRefViews>(true, null, null))
                    {
                        docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>
                            {{"TableRowPointer", ValueQuoted(CurrentIncident.RowPointer)}, {"TableName", "'fs_incident'"}}, "", 0, "");
                        if (docs.AllRecords.Count > 0)
                            AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                        else
                            AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                    }

                    using (var notes = new REST.DatabaseIntegration<SLObjectNotes>(true, null, null))
                    {
                        notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>
                            {{"NhObjectName", "'fs_incident'"}, {"RefRowPointer", ValueQuoted(CurrentIncident.RowPointer)}}, "", 0, "");
                        if (notes.AllRecords.Count > 0)
                            NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                        else
                            NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
            }
        }

        #endregion Other Methods

        #region Refresh Methods

        /// <summary>
        /// Returns true without loading when `Incidents` or `db` is null, as after `Cleanup`. It
        /// reloads incidents in `IncNum` order, replaces the contents of `Incidents` under a lock,
        /// and regroups them by date. Errors are logged and give false.
        /// </summary>
        public override async Task<Boolean> refresh(Boolean HasUI = true)
        {
            try
            {
                if ((Incidents == null) || (db == null))
                    return true;

                IEnumerable<Grouping<string, string, string, FSIncidents>> Sorted;
                var incs = await db.GetRecordsAsync(MyCurrent ? _filter : null, "", 0, "IncNum ASC");
                // The clear and refill run under the lock so that another caller using the same
                // lock does not see the collection half rebuilt.
                lock (this)
                {
                    Incidents?.Clear();
                    foreach (var inc in incs)
                    {
                        Incidents?.Add(inc);
                    }
                }
                if (Incidents != null)
                {
                    // The grouping key is the incident date written in the current UI culture's
                    // long date pattern, so all incidents on one day share a group. Groups keep
                    // the order in which their first member appears after sorting. For service
                    // history that is newest first; otherwise it is oldest first.
                    if (ServiceHistory)
                        Sorted = from inc in Incidents.OrderByDescending(incident => incident.IncDate)
                                 group inc by inc.IncDate.ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern) into incGroup
                                 select new Grouping<string, string, string, FSIncidents>(incGroup.Key, null, null, incGroup);
                    else
                        Sorted = from inc in Incidents.OrderBy(incident => incident.IncDate)
                                 group inc by inc.IncDate.ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern) into incGroup
                                 select new Grouping<string, string, string, FSIncidents>(incGroup.Key, null, null, incGroup);
                    // `Sorted` is a deferred query, so with `HasUI` it is run on the main thread
                    // inside the lambda. It then reads `Incidents` as it stands at that moment.
                    if (HasUI)
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                                GroupedIncidents = new ObservableCollection<Grouping<string, string, string, FSIncidents>>(Sorted);
                                // `NoRecords` is true when there is no group at all, which happens
                                // only when no incident was loaded.
                                NoRecords = GroupedIncidents.Count() == 0;
                        });
                    else
                    {
                        GroupedIncidents = new ObservableCollection<Grouping<string, string, string, FSIncidents>>(Sorted);
                        NoRecords = GroupedIncidents.Count() == 0;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up the customer by `CustNum` and `CustSeq` and copies its name, address, contact,
        /// phone and email onto the incident. If either key is missing or no customer matches,
        /// those fields and `CustSeq` are cleared.
        /// </summary>
        public async void CurrentIncident_CustomerChanged(Object sender, EventArgs e)
        {
            try
            {
                if (CurrentIncident == null)
                    return;

                SLCustomers cust = null;
                if (CurrentIncident.CustNum != null)
                {
                    if (CurrentIncident.CustSeq != null)
                    {
                        using (var custs = new REST.DatabaseIntegration<SLCustomers>(true, null, null))
                        {
                            var Filter = new Dictionary<String, String>() { { "CustNum", ValueQuoted(CurrentIncident.CustNum) }, { "CustSeq", ValueQuoted(CurrentIncident.CustSeq?.ToString()) } };
                            cust = await custs.GetRecordAsync(Filter);
                            if (cust != null)
                            {
                                CurrentIncident.ShpToName = cust.Name;
                                CurrentIncident.ShpToAddr1 = cust.Addr_1;
                                CurrentIncident.ShpToCity = cust.City;
                                CurrentIncident.ShpToState = cust.State;
                                CurrentIncident.ShpToZip = cust.Zip;
                                CurrentIncident.ShpToZip = cust.Zip;
                                CurrentIncident.Contact = cust.Contact_1;
                                CurrentIncident.Phone = cust.Phone_1;
                                CurrentIncident.Email = cust.ExternalEmailAddr;
                            }
                        }
                    }
                }
                // For example, a `CustNum` set with a null `CustSeq` never runs the lookup, so
                // `cust` stays null and every ship-to field is cleared.
                if ((CurrentIncident.CustNum == null) || (cust == null))
                {
                    CurrentIncident.ShpToName = null;
                    CurrentIncident.CustSeq = null;
                    CurrentIncident.ShpToAddr1 = null;
                    CurrentIncident.ShpToCity = null;
                    CurrentIncident.ShpToState = null;
                    CurrentIncident.ShpToZip = null;
                    CurrentIncident.ShpToZip = null;
                    CurrentIncident.Contact = null;
                    CurrentIncident.Phone = null;
                    CurrentIncident.Email = null;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToLogAsync(true, ex.Message);
                return;
            }
        }


        /// <summary>
        /// Finds the highest temporary number in use and returns the next one. It checks the
        /// numbers in `Incidents` and the original values of `IncNum` remaps, so a number already
        /// remapped away is still counted. The comparison is by string, which orders correctly
        /// because every generated number is padded to seven digits. For example, TBD0000009 trims
        /// to 9, becomes 10, and gives TBD0000010; with none found, it gives TBD0000001.
        /// </summary>
        private async Task<String> GetNextTBD()
        {
            String tbdInc = "";
            try
            {
                for (int i=0; i<Incidents.Count; i++)
                {
                    if ((Incidents[i].IncNum.StartsWith("TBD")) && (String.Compare(Incidents[i].IncNum, tbdInc) > 0))
                        tbdInc = Incidents[i].IncNum;
                }
                using (var recs = new REST.DatabaseIntegration<ZenlaTix.LOCAL_RemapFields> (true, null, null))
                {
                    var recsColl = await recs.GetRecordsAsync(new Dictionary<String, String>() { { "ColumnName", "'IncNum'" } }, "", 0, "");
                    foreach (var rec in recsColl)
                    {
                        if ((rec.OriginalValue.StartsWith("TBD")) && (String.Compare(rec.OriginalValue, tbdInc) > 0))
                            tbdInc = rec.OriginalValue;
                    }
                }
                if (tbdInc == "")
                    tbdInc = "TBD0000001";
                else
                {
                    int numValue = Shared.GetInteger(tbdInc.Substring(3).TrimStart('0'));
                    numValue++;
                    tbdInc = "TBD" + numValue.ToString().PadLeft(7, '0');
                }
                return tbdInc;
            }
            catch (Exception e)
            {
                // On an exception the highest number found so far is returned, which is empty if
                // none was found.
                logger.WriteToLogAsync(true, e.Message);
                return tbdInc;
            }
        }
        /// <summary>
        /// Ignored while `Save` expands the serial number. It acts only when an item is set and the
        /// serial number is empty, because a serial number drives the item through
        /// `CurrentIncident_SerNumChanged`. It copies the item description and unit of measure, and
        /// sets `MatlQtyConv` to 1 when it is 0.
        /// </summary>
        public async void CurrentIncident_ItemChanged(Object sender, EventArgs e)
        {
            try
            {
                if (InValidation)
                    return;

                if (CurrentIncident == null)
                    return;
                if (String.IsNullOrEmpty(CurrentIncident.Item))
                    return;

                if (!String.IsNullOrEmpty(CurrentIncident.SerNum))
                    return;

                SLItems tmpItem = null;
                if (String.IsNullOrEmpty(CurrentIncident.Item))
                {
                    CurrentIncident.ItemDesc = null;
                    tmpItem = null;
                    CurrentIncident.MatlQtyConv = 0;
                }
                else
                {
                    using (var itms = new REST.DatabaseIntegration<SLItems>(true, null, null))
                    {
                        itms.AllRecords = await itms.GetRecordsAsync(new Dictionary<String, String>() { { "Item", ValueQuoted(CurrentIncident.Item) } }, "", 0, "");
                        if (itms.AllRecords.Count() > 0)
                        {
                            tmpItem = itms.AllRecords[0];
                        }
                    }
                }
                // When no item matches, the description is cleared but the unit of measure keeps
                // its earlier value.
                if (tmpItem != null)
                {
                    CurrentIncident.ItemDesc = tmpItem.Description;
                    CurrentIncident.UM = tmpItem.UM;
                }
                else
                    CurrentIncident.ItemDesc = null;

                if (CurrentIncident.MatlQtyConv == 0)
                    CurrentIncident.MatlQtyConv = 1;
            }
            catch (Exception ex)
            {
                logger.WriteToLogAsync(true, ex.Message);
                return;
            }
        }


        /// <summary>
        /// Ignored while `Save` expands the serial number. An empty serial reopens the serial field
        /// according to `Enabled` and refreshes the description from the item, if there is one. A
        /// serial number takes the item and description from its unit record, then the unit of
        /// measure from the item. It also sets the conversion to 1 and locks the serial field.
        /// </summary>
        public async void CurrentIncident_SerNumChanged(Object sender, EventArgs e)
        {
            try
            {
                if (InValidation)
                    return;

                if (CurrentIncident == null)
                    return;

                if (String.IsNullOrEmpty(CurrentIncident.SerNum))
                {
                    CurrentIncident.SerNumEnabled = CurrentIncident.Enabled;

                    if (!String.IsNullOrEmpty(CurrentIncident.Item))
                    {
                        using (var Items = new REST.DatabaseIntegration<SLItems>(true, null, null))
                        {
                            Items.AllRecords = await Items.GetRecordsAsync(new Dictionary<String, String>() { { "Item", ValueQuoted(CurrentIncident.Item) } }, "", 0, "");
                            if (Items.AllRecords.Count() > 0)
                            {
                                CurrentIncident.ItemDesc = Items.AllRecords[0].Description;
                                CurrentIncident.UM = Items.AllRecords[0].UM;
                            }
                            else
                                CurrentIncident.ItemDesc = null;
                        }
                    }
                    else
                        CurrentIncident.ItemDesc = null;
                    // Returns here so the unit lookup below runs only for a non-empty serial
                    // number.
                    return;
                }

                FSUnits unit;
                var DB = new ZenlaTix.REST.DatabaseIntegration<FSUnits>(true, null, null);
                unit = await DB.GetRecordAsync(new Dictionary<String, String>() { { "SerNum", ValueQuoted(CurrentIncident.SerNum) } });
                // With no matching unit, `Item` keeps its current value, and the item lookup below
                // uses that.
                if (unit != null)
                {
                    CurrentIncident.ItemDesc = unit.Description;
                    CurrentIncident.Item = unit.Item;
                }
                using (var Items = new REST.DatabaseIntegration<SLItems>(true, null, null))
                {
                    Items.AllRecords = await Items.GetRecordsAsync(new Dictionary<String, String>() { { "Item", ValueQuoted(CurrentIncident.Item) } }, "", 0, "");
                    if (Items.AllRecords.Count() > 0)
                    {
                        // The unit's own description wins; the item description is used only when
                        // the unit left it empty.
                        if (String.IsNullOrEmpty(CurrentIncident.ItemDesc))
                            CurrentIncident.ItemDesc = Items.AllRecords[0].Description;
                        CurrentIncident.UM = Items.AllRecords[0].UM;
                    }
                    else
                    {
                        CurrentIncident.ItemDesc = null;
                    }
                }
                CurrentIncident.MatlQtyConv = 1;
                CurrentIncident.SerNumEnabled = false;
            }
            catch (Exception ex)
            {
                logger.WriteToLogAsync(true, ex.Message);
                return;
            }
        }

        /// <summary>
        /// Refreshes the icons without waiting for them. For a non-null incident, it recomputes the
        /// enabled flags and reloads the filtered item and unit lists.
        /// </summary>
        private async void SetupAsync()
        {
            try
            {
                UIUpdate();
                if (CurrentIncident != null)
                {
                    SetEnabled();
                    FilteredItemListSource = await _listSources.GetItemListSource();
                    FilteredUnitListSource = await _listSources.GetUnitListSource();
                }
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
            }
        }
        /// <summary>
        /// A closed incident is read-only. The serial field is editable only when the serial is
        /// empty and the record is enabled. Partner editing needs an `_ItemId` that is not empty
        /// and not `uploaded`, on an enabled record.
        /// </summary>
        private void SetEnabled()
        {
            if (CurrentIncident != null)
            {
                if (CurrentIncident.DerClosed)
                    CurrentIncident.Enabled = false;
                else
                    CurrentIncident.Enabled = true;

                if (String.IsNullOrEmpty(CurrentIncident.SerNum))
                    CurrentIncident.SerNumEnabled = CurrentIncident.Enabled;
                else
                    CurrentIncident.SerNumEnabled = false;

                PartnerEnable = !String.IsNullOrEmpty(CurrentIncident._ItemId) && CurrentIncident._ItemId != "uploaded" && CurrentIncident.Enabled;
            }
        }
        
        /// <summary>
        /// Looks up the new status code and sets `DerClosed` from it. `CloseDate` is stamped with
        /// device time the first time a closed status is accepted. An unknown or empty code leaves
        /// the incident open. `SetEnabled` runs at the end so the read-only state follows the
        /// status.
        /// </summary>
        public async void CurrentIncident_StatCodeChanged (Object sender, EventArgs e)
        {
            try
            {
                FSStatCodes stat = null;
                if (CurrentIncident == null)
                    return;
                if (CurrentIncident.StatCode != null)
                {
                    var statCodes = new REST.DatabaseIntegration<FSStatCodes>(true, null, null);
                    stat = await statCodes.GetRecordAsync(new Dictionary<String, String>() { { "StatCode", ValueQuoted(CurrentIncident.StatCode) } });
                    if (stat != null)
                    {
                        if  (stat.Closed)
                        {
                            // A closed status cannot be set on a record that is new or marked
                            // "uploaded"; the user is warned and the stored status is put back, or
                            // the status is cleared if the record has never been saved. The change
                            // handler that this raises then sets the record for that status.
                            if (String.IsNullOrEmpty(CurrentIncident._ItemId) || CurrentIncident._ItemId == "uploaded")
                            {
                                logger.DoAlert("", String.Format(AppResources.mWNoCompare1, AppResources.sIncident, AppResources.sClosed, AppResources.sState, AppResources.sNew));
                                using (var inc = new REST.DatabaseIntegration<FSIncidents>(true, null, null))
                                {
                                    var incRec = await inc.GetRecordAsync(new Dictionary<String, String>() { { "RowPointer", ValueQuoted(CurrentIncident.RowPointer) } });
                                    if ((incRec != null) && (incRec.RowPointer != null))
                                        CurrentIncident.StatCode = incRec.StatCode;
                                    else
                                        CurrentIncident.StatCode = null;
                                }
                                return;
                            }
                        }
                        // Reached only when the closed status is allowed; `CloseDate` is kept if
                        // it is already set.
                        if (stat.Closed)
                        {
                            if (CurrentIncident.CloseDate == null)
                                CurrentIncident.CloseDate = await Xamarin.Forms.DependencyService.Get<IIntent>().GetTime();
                        }
                        CurrentIncident.DerClosed = stat.Closed;
                    }
                }
                // Covers both a null code and a code with no matching status record.
                if ((CurrentIncident.StatCode == null) || (stat == null))
                    CurrentIncident.DerClosed = false;

                SetEnabled();
            }
            catch (Exception ex)
            {
                logger.WriteToLogAsync(true, ex.Message);
                return;
            }
        }

        /// <summary>
        /// Returns false when the list sources are gone, as after `Cleanup`. Otherwise it loads
        /// each lookup in turn and returns the base class result.
        /// </summary>
        public override async Task<Boolean> SetupListSources()
        {
            if (_listSources == null)
                return false;

            CustomerListSource = await _listSources.GetCustomerListSource(null);
            PriorCodeListSource = await _listSources.GetPriorCodeListSource();
            StatCodeListSource = await _listSources.GetStatCodeListSource();
            UMListSource = await _listSources.GetUMListSource();
            PartnerListSource = await _listSources.GetPartnerListSource();
            return await base.SetupListSources();
        }

        /// <summary>
        /// Unsubscribes the handlers, clears the current incident, disposes the local store and
        /// drops the lists and sources. After this, `refresh` returns true without loading and
        /// `SetupListSources` returns false.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                base.Cleanup();
                FilteredItemListSource = null;
                FilteredItemListSource = null;
                if (_currentIncident != null)
                {
                           _currentIncident.ItemChanged -= CurrentIncident_ItemChanged;
                            _currentIncident.SerNumChanged -= CurrentIncident_SerNumChanged;
                            _currentIncident.CustomerChanged -= CurrentIncident_CustomerChanged;
                            _currentIncident.StatCodeChanged -= CurrentIncident_StatCodeChanged;
                }
                // Goes through the setter, so the snapshot becomes null and `SetupAsync` runs with
                // no incident, leaving the icons and lists alone.
                CurrentIncident = null;
                db.Dispose(true);
                this.rest = null;
                Incidents = null;
                _listSources = null;
            }
            catch (Exception e)
            {
                logger.WriteToLogAsync(true, e.Message);
            }
        }

        #endregion Refresh Methods
    }
}
