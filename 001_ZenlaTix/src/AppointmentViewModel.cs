/*
 * View model for the appointment list and the appointment detail screen. The list comes from the
 * local database, is sorted by scheduled date and is grouped by long-date string. Setting
 * CurrentAppt takes a JSON snapshot of the record for later saves, works out whether it is new,
 * and starts SetupAsync, which sets the reference pickers and the status icons. Initialize has to
 * run before the commands are used: it loads list sources, custom fields and the list, and only
 * then builds the commands. Nearly every navigation command first calls Save(true) and stops if
 * that returns false, so the open appointment is written before another page opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using Newtonsoft.Json;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;
using Page = Xamarin.Forms.Page;
using MessagingCenter = Xamarin.Forms.MessagingCenter;
using DependencyService = Xamarin.Forms.DependencyService;

namespace ZenlaTix
{
    public class AppointmentViewModel : BaseViewModel, IAppointmentViewModel
    {
        /// <summary>
        /// Service behind ClockOnCommand. Its Process call returns a tuple: success, whether the
        /// technician is now clocked on, and the clock-on time.
        /// </summary>
        private readonly IClockOff clockOff;
        private readonly ILogger logger;
        /// <summary>
        /// Filter passed to db.GetRecordsAsync in refresh, but only while MyCurrent is true;
        /// otherwise refresh loads every appointment.
        /// </summary>
        private readonly Dictionary<string, string> _filter;
        /// <summary>
        /// Copy of CurrentAppt taken by JSON round trip whenever CurrentAppt is set. It is a
        /// separate object, so later edits to CurrentAppt do not change it, and Save passes it to
        /// db.SaveAsync as the original next to the edited record.
        /// </summary>
        private FSSchedules _origAppt;
        /// <summary>
        /// Supplies the SRO, incident, status and partner pickers. Cleanup sets it to null, after
        /// which SetupListSources returns false.
        /// </summary>
        private ListSources _listSources;

        /// <summary>
        /// Only stores the collaborators; nothing is loaded here. MyCurrent starts true, so a later
        /// refresh uses the given filter until the caller clears it.
        /// </summary>
        public AppointmentViewModel(ListSources listSources, ObservableCollection<FSSchedules> appointments, IDatabaseIntegration<FSSchedules> db, IRESTIntegration<FSSchedules> rest, ObservableCollection<LookupViewModel> refTypeListSource, ILogger logger, IClockOff clockOff, Dictionary<string, string> filter)
        {
            this.clockOff = clockOff;
            _listSources = listSources;
            Appointments = appointments;
            this.db = db;
            this.logger = logger;
            this.rest = rest;
            _filter = filter;
            MyCurrent = true;
            _refTypeListSource = refTypeListSource;
        }

        #region Helper Properties

        public IDatabaseIntegration<FSSchedules> db { get; set; }
        public IRESTIntegration<FSSchedules> rest { get; set; }
        /// <summary>
        /// Flat list that refresh clears and refills; GroupedAppointments is built from it.
        /// </summary>
        public ObservableCollection<FSSchedules> Appointments { get; set; }
        #endregion

        #region Databinding

        private ObservableCollection<LookupViewModel> _refNumListSource;
        /// <summary>
        /// Choices for the reference-number picker. EnableReference and RemapKeys replace it with
        /// the SRO or incident list that matches RefType.
        /// </summary>
        public ObservableCollection<LookupViewModel> RefNumListSource
        {
            get { return _refNumListSource; }
            set
            {
                _refNumListSource = value;
                RaisePropertyChanged(nameof(RefNumListSource));
            }
        }

        private bool _bRefType;
        /// <summary>
        /// Whether the reference-type field can be edited. EnableReference sets it from _localRef,
        /// and it is forced to false while the appointment is Complete.
        /// </summary>
        public bool bRefType
        {
            get { return _bRefType; }
            set
            {
                _bRefType = value;
                RaisePropertyChanged(nameof(bRefType));
            }
        }

        private string _refTypeString;
        /// <summary>
        /// Caption for the reference field, taken from the SRO, incident or miscellaneous resource
        /// string according to RefType.
        /// </summary>
        public string RefTypeString
        {
            get { return _refTypeString; }
            set
            {
                _refTypeString = value;
                RaisePropertyChanged(nameof(RefTypeString));
            }
        }

        private bool _bReference;
        /// <summary>
        /// Whether the reference-number field can be edited. It is always false for RefType "C" or
        /// a completed appointment, and otherwise follows _localRef.
        /// </summary>
        public bool bReference
        {
            get { return _bReference; }
            set
            {
                _bReference = value;
                RaisePropertyChanged(nameof(bReference));
            }
        }

        ImageSource _attachmentsImage;
        public ImageSource AttachmentsImage
        {
            get { return _attachmentsImage; }
            set
            {
                _attachmentsImage = value;
                RaisePropertyChanged(nameof(AttachmentsImage));
            }
        }

        ImageSource _notesImage;
        public ImageSource NotesImage
        {
            get { return _notesImage; }
            set
            {
                _notesImage = value;
                RaisePropertyChanged(nameof(NotesImage));
            }
        }

        ImageSource _clockOnImage;
        public ImageSource ClockOnImage
        {
            get { return _clockOnImage; }
            set
            {
                _clockOnImage = value;
                RaisePropertyChanged(nameof(ClockOnImage));
            }
        }

        private bool _isNew;
        /// <summary>
        /// True when CurrentAppt has an empty _ItemId or the value "uploaded". PartnerEnable is
        /// kept as its inverse.
        /// </summary>
        public bool IsNew
        {
            get { return _isNew; }
            set
            {
                _isNew = value;
                RaisePropertyChanged(nameof(IsNew));
            }
        }

        private bool _partnerEnable;
        public bool PartnerEnable
        {
            get { return _partnerEnable; }
            set
            {
                _partnerEnable = value;
                RaisePropertyChanged(nameof(PartnerEnable));
            }
        }

        private FSSchedules _currentAppt;
        public FSSchedules CurrentAppt
        {
            get { return _currentAppt; }
            // Assigning a record snapshots it, sets IsNew and PartnerEnable, and starts
            // SetupAsync. Assigning null detaches the four change handlers from the previous
            // record, and the snapshot also becomes null.
            set
            {
                // Handlers are detached only when the value goes from a record to null. Replacing
                // one record with another directly leaves the old record's handlers attached.
                if (_currentAppt != null && value == null)
                {
                    _currentAppt.ApptStatChanged -= CurrentAppt_ApptStatChanged;
                    _currentAppt.RefNumChanged -= CurrentAppt_RefNumChanged;
                    _currentAppt.RefTypeChanged -= CurrentAppt_RefTypeChanged;
                    _currentAppt.CompleteChanged -= CurrentAppt_CompleteChanged;
                }

                _currentAppt = value;
                // Serializing null gives "null", which deserializes back to null, so _origAppt
                // stays in step with a cleared CurrentAppt.
                var tmp = JsonConvert.SerializeObject(value);
                _origAppt = JsonConvert.DeserializeObject<FSSchedules>(tmp);

                if (_currentAppt != null)
                {
                    // Example: a record built by NewRecord has no _ItemId, so IsNew is true and
                    // PartnerEnable is false until it gets a server id.
                    if (string.IsNullOrEmpty(_currentAppt._ItemId) || _currentAppt._ItemId == "uploaded")
                        IsNew = true;
                    else
                        IsNew = false;

                    PartnerEnable = !IsNew;
                }

                RaisePropertyChanged(nameof(CurrentAppt));
                // SetupAsync is async void and is not awaited. The setter returns before the
                // reference pickers and icons are updated, so code that reads bReference or
                // RefNumListSource right after the assignment may see old values.
                SetupAsync();
            }
        }

        private ObservableCollection<Grouping<string, string, string, FSSchedules>> _groupedAppointments;
        /// <summary>
        /// Date groups shown in the list. Each group key is the long-date text of SchedDate, and
        /// the groups are built in refresh.
        /// </summary>
        public ObservableCollection<Grouping<string, string, string, FSSchedules>> GroupedAppointments
        {
            get { return _groupedAppointments; }
            set
            {
                _groupedAppointments = value;
                RaisePropertyChanged(nameof(GroupedAppointments));
            }
        }

        private ObservableCollection<LookupViewModel> _refTypeListSource;
        public ObservableCollection<LookupViewModel> RefTypeListSource
        {
            get { return _refTypeListSource; }
            set
            {
                _refTypeListSource = value;
                RaisePropertyChanged(nameof(RefTypeListSource));
            }
        }

        private ObservableCollection<LookupViewModel> _apptStatListSource;
        public ObservableCollection<LookupViewModel> ApptStatListSource
        {
            get { return _apptStatListSource; }
            set
            {
                _apptStatListSource = value;
                RaisePropertyChanged(nameof(ApptStatListSource));
            }
        }

        private ObservableCollection<LookupViewModel> _partnerListSource;
        public ObservableCollection<LookupViewModel> PartnerListSource
        {
            get { return _partnerListSource; }
            set
            {
                _partnerListSource = value;
                RaisePropertyChanged(nameof(PartnerListSource));
            }
        }
        /// <summary>
        /// Chooses between the filtered list (true, the constructor default) and all appointments
        /// (false) in refresh.
        /// </summary>
        public bool MyCurrent { get; set; }
        #endregion

        #region Commands

        public ICommand NewCommand { get; protected set; }

        public ICommand DeleteCommand { get; protected set; }

        public ICommand BackCommand { get; protected set; }

        public ICommand ClockOnCommand { get; protected set; }

        public ICommand CustomerCommand { get; protected set; }

        public ICommand MapCommand { get; protected set; }

        public ICommand PhoneCommand { get; protected set; }

        public ICommand LaborCommand { get; protected set; }

        public ICommand MiscCommand { get; protected set; }

        public ICommand MatlCommand { get; protected set; }

        public ICommand LineCommand { get; protected set; }

        public ICommand OperCommand { get; protected set; }

        public ICommand ReasonCommand { get; protected set; }

        public ICommand SignOffCommand { get; protected set; }

        public ICommand WorkOrderCommand { get; protected set; }

        public ICommand ReferenceCommand { get; protected set; }

        public ICommand PhotoCommand { get; protected set; }

        public ICommand CameraCommand { get; protected set; }

        public ICommand NotesCommand { get; protected set; }

        public ICommand DocumentsCommand { get; protected set; }

        #endregion

        #region Interface Properties

        /// <summary>
        /// Explicit interface member that forwards to the inherited CustomFields, so the interface
        /// and the base class share one list.
        /// </summary>
        List<SLMobileDeviceFields> IAppointmentViewModel.CustomFields { get => CustomFields; set => CustomFields = value; }

        #endregion

        #region Methods

        /// <summary>
        /// Loads the custom-field definitions and child collections for FSSchedules from local
        /// tables. ChildCommand and Shared.CallCustomChild use both. Any exception is logged and
        /// reported as false, and Initialize then stops before the list refresh and before the
        /// commands are built.
        /// </summary>
        public async Task<Boolean> RefreshCustom()
        {
            try
            {
                using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // The filter value carries its own single quotes, like the values built with
                    // Shared.ValueQuoted elsewhere. The rows are ordered by Sequence, so the
                    // fields appear in configured order.
                    var tmpRecs = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSchedules'" } }, "", 0, "Sequence ASC");
                    CustomFields = tmpRecs;

                    // HasCustom is only ever set to true here. An empty result leaves it at
                    // whatever value it had before.
                    if (CustomFields.Count > 0)
                        HasCustom = true;
                }

                using (DatabaseIntegration<SLMobileDeviceChildIDOs> db = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    var tmpRecs = await db.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSchedules'" } }, "", 0, "");
                    ChildCollections = tmpRecs;

                    // ChildList holds one caption per child collection, in query order.
                    // ChildCommand receives one of these captions as its selection.
                    ChildList = new List<string>();
                    foreach (var collection in ChildCollections)
                        ChildList.Add(collection.ListCaption);
                }

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.RefreshCustom", ex.Message.ToString(), true, null, null);
                return false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order and the first failure returns false at once: list
        /// sources, then custom fields, then the list (unless SkipRefresh), then the commands. If
        /// an early step fails, the commands stay null. When SkipRefresh is true, the value
        /// returned is the one from RefreshCustom.
        /// </summary>
        public async Task<Boolean> Initialize(Boolean SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            var result = await SetupListSources();
            if (!result)
            {
                logger.WriteToLogAsync(true, "Error setting up list sources for IncidentViewModel");
                return result;
            }

            result = await RefreshCustom();
            if (!result)
            {
                logger.WriteToLogAsync(true, "Error refreshing Custom Fields for IncidentViewModel");
                return result;
            }

            if (!SkipRefresh)
            {
                result = await refresh(HasUI);
                if (!result)
                {
                    logger.WriteToLogAsync(true, "Error refreshing IncidentViewModel");
                    return result;
                }
            }

            if (IncludeCommands)
            {
                #region Commands

                // bRunForm is read before NewRecord replaces CurrentAppt. The detail page is
                // pushed only when the command runs from the list. From the detail page, the new
                // record simply takes the place of the one on screen.
                NewCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    bool bRunForm = CurrentAppt == null;
                    // A status list with one entry or none is treated as not yet loaded, so the
                    // pickers are reloaded before a blank record is shown.
                    if (ApptStatListSource.Count <= 1)
                        await SetupListSources();    //force a list sources setup
                    if (await NewRecord())
                    {
                        if (bRunForm)
                            await App.NavPage.PushAsync(new AppointmentDetail(this));
                    }
                });

                DeleteCommand = new Command<FSSchedules>(async (FSSchedules record) =>
                {
                    Boolean deleted = false;
                    // A record without a server id exists only on the device and is just deleted
                    // locally. Otherwise the remote delete has to succeed before the local row is
                    // removed and the list reloaded.
                    if (record._ItemId != null)
                        deleted = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                    else
                        deleted = true;

                    if (deleted)
                    {
                        await db.DeleteRecordAsync(record.RowPointer);
                        await refresh(true);
                    }
                });

                BackCommand = new Command<FSSchedules>((FSSchedules nothing) =>
                {
                    // Clearing CurrentAppt detaches the record's change handlers, and SetupAsync
                    // does nothing for null.
                    CurrentAppt = null;
                });

                ClockOnCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    try
                    {
                        // Clocking on applies only to SRO appointments (RefType "S"). Any other
                        // type, or no open appointment, only shows a toast.
                        if (CurrentAppt == null || CurrentAppt.RefType != "S")
                        {
                            Shared.DoToast("Only Valid on SROs.");
                            return;
                        }

                        var saveResult = await Save(true);
                        if (!saveResult)
                            return;

                        // The tuple fields are only applied when Item1 is true. On failure the
                        // appointment's clock state and icon stay as they were.
                        var clockResult = await clockOff.Process(CurrentAppt.RefNum, CurrentAppt.RefLineSuf, CurrentAppt.RefRelease);
                        if (clockResult.Item1)
                        {
                            CurrentAppt.DerClockedOn = clockResult.Item2;
                            CurrentAppt.DerClockedOnTime = clockResult.Item3;

                            if (CurrentAppt.DerClockedOn)
                                ClockOnImage = ImageSourceCustom.FromFile("timegreen.png");
                            else
                                ClockOnImage = ImageSourceCustom.FromFile("time.png");
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "AppointmentViewModel.ClockOnCommand", ex.Message.ToString(), true, null, null);
                        // After an exception, a UIUpdate message is broadcast so that listeners
                        // can redraw from the record's current state.
                        MessagingCenter.Send<string>("", "UIUpdate");
                    }
                });

                CustomerCommand = new Command<FSSchedules>(async (nothing) =>
                {
                    if (CurrentAppt != null)
                    {
                        if (CurrentAppt.DerRefCustNum != null)
                        {
                            if (CurrentAppt.DerRefCustSeq != null)
                            {
                                var saveResult = await Save(true);
                                if (!saveResult)
                                    return;

                                // Both DerRefCustNum and DerRefCustSeq have to be set, and
                                // CurrentAppt_RefNumChanged fills them from the referenced record.
                                // CustNum is quoted, while CustSeq goes in as plain text from
                                // ToString.
                                var custFilter = new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentAppt.DerRefCustNum) }, { "CustSeq", (CurrentAppt.DerRefCustSeq).ToString() } };

                                // The factory is reached by casting the main page to
                                // MenuDetailPage, so this only works while that page is the
                                // application's main page.
                                ICustomerViewModel custs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).customerViewModelFactory.Create(custFilter);
                                custs.CurrentCustomer = await custs.db.GetRecordAsync(custFilter);
                                // The customer page opens only if the customer row is on the
                                // device; otherwise nothing happens.
                                if (custs.CurrentCustomer != null)
                                    await App.NavPage.PushAsync(new CustomerDetail(custs));
                            }
                        }
                    }
                });

                MapCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    // The address comes from the Der* location fields that
                    // CurrentAppt_RefNumChanged copies from the referenced SRO or incident.
                    await DependencyService.Get<IIntent>().DoMapping(CurrentAppt.DerRefShpToName, CurrentAppt.DerLocAddr1, CurrentAppt.DerLocCity, CurrentAppt.DerLocState, CurrentAppt.DerLocZip, 0, 0);
                });

                PhoneCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    DependencyService.Get<IIntent>().DoCall(CurrentAppt.DerPhone);
                });

                LaborCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    // Labor, misc and material entry share one gate: an SRO appointment with a
                    // reference number. After saving, at least one local FSSROOpers row must exist
                    // for that SRO number before the transaction page opens.
                    if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                    {
                        var saveResult = await Save(true);
                        if (!saveResult)
                            return;

                        //see if we have an SRO for this
                        using (DatabaseIntegration<FSSROOpers> tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                        {
                            // GetRecordAsync serves only as an existence check here; the row it
                            // returns is not used further.
                            var selectedRec = await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } });
                            if (selectedRec != null)
                            {
                                // Labor is the only one of the three whose view model comes from
                                // an async factory. Misc and material construct theirs directly
                                // with the same filter and arguments.
                                ServiceOrderLaborViewModel vm = await ZenlaTix.Factory.ServiceOrderLaborVMFactory.CreateAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) }, { "Type", "'A'" } }, CurrentAppt.RefNum, CurrentAppt.RefLineSuf, CurrentAppt.RefRelease, false, "A");

                                await App.NavPage.PushAsync(new ServiceOrderLaborTrans(vm));
                            }
                            else
                                Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                        }
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                });

                MiscCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                    {
                        var saveResult = await Save(true);
                        if (!saveResult)
                            return;

                        //see if we have an SRO for this
                        using (DatabaseIntegration<FSSROOpers> tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                        {
                            var selectedRec = await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } });
                            if (selectedRec != null)
                            {
                                // Same filter and arguments as the labor view model. The view
                                // model is built by its constructor, so any loading happens inside
                                // it or on its page.
                                ServiceOrderMiscViewModel vm = new ServiceOrderMiscViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) }, { "Type", "'A'" } }, CurrentAppt.RefNum, CurrentAppt.RefLineSuf, CurrentAppt.RefRelease, false, "A");

                                await App.NavPage.PushAsync(new ServiceOrderMiscTrans(vm));
                            }
                            else
                                Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                        }
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                });

                ReasonCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    // Opens without a save and without checking RefType, using the appointment's
                    // RefNum as it stands.
                    IncidentReasonViewModel vm = new IncidentReasonViewModel(CurrentAppt.RefNum, false);
                    await App.NavPage.PushAsync(new IncidentReasons(vm));
                });

                MatlCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                    {
                        var saveResult = await Save(true);
                        if (!saveResult)
                            return;

                        //see if we have an SRO for this
                        using (DatabaseIntegration<FSSROOpers> tmpRecs = new DatabaseIntegration<FSSROOpers>(true))
                        {
                            var selectedRec = await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } });
                            if (selectedRec != null)
                            {
                                // Same pattern as labor and misc, for material transactions on the
                                // referenced SRO.
                                var vm = new ServiceOrderMatlViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) }, { "Type", "'A'" } }, CurrentAppt.RefNum, CurrentAppt.RefLineSuf, CurrentAppt.RefRelease, false, "A");

                                await App.NavPage.PushAsync(new ServiceOrderMatlTrans(vm));
                            }
                            else
                                Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                        }
                    }
                    else
                        Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                });

                LineCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    try
                    {
                        if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                        {
                            var saveResult = await Save(true);
                            if (!saveResult)
                                return;

                            // Example: RefLineSuf null or 0 lists every line of the SRO, while
                            // RefLineSuf 2 adds SroLine=2 and shows only that line.
                            var tmpFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };
                            if (CurrentAppt.RefLineSuf != null)
                            {
                                if (CurrentAppt.RefLineSuf.Value != 0)
                                    tmpFilter.Add("SroLine", CurrentAppt.RefLineSuf.Value.ToString());
                            }

                            var vm = new ServiceOrderLineViewModel(tmpFilter, CurrentAppt.RefNum, true, false);
                            // The list is loaded before the page is pushed, so the page opens
                            // filled.
                            await vm.refresh(true);
                            await App.NavPage.PushAsync(new ServiceOrderLines(vm));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "LineCommand", ex.Message.ToString(), true, null, null);
                    }
                });

                OperCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    try
                    {
                        if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                        {
                            var saveResult = await Save(true);
                            if (!saveResult)
                                return;

                            var tmpFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                            Int32 tmpLine = 1;
                            if (CurrentAppt.RefLineSuf != null)
                            {
                                if (CurrentAppt.RefLineSuf.Value != 0)
                                {
                                    tmpLine = CurrentAppt.RefLineSuf.Value;
                                    tmpFilter.Add("SroLine", CurrentAppt.RefLineSuf.Value.ToString());

                                    if (CurrentAppt.RefRelease != null)
                                    {
                                        if (CurrentAppt.RefRelease.Value != 0)
                                            tmpFilter.Add("SroOper", CurrentAppt.RefRelease.Value.ToString());
                                    }
                                }
                            }

                            var vm = new ServiceOrderOperViewModel(tmpFilter, CurrentAppt.RefNum, tmpLine, true);
                            await vm.refresh(true);
                            await App.NavPage.PushAsync(new ServiceOrderOperations(vm));
                        }
                        else
                            Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "OperCommand", ex.Message.ToString(), true, null, null);
                    }
                });

                WorkOrderCommand = new Command<FSSchedules>((FSSchedules nothing) =>
                {
                    // SignOffCommand is read from the property when this runs, not when it is
                    // created, so it being assigned just after this line does not matter. The
                    // false argument opens the sign-off view rather than an estimate.
                    SignOffCommand.Execute(false);
                });

                // For SROs, the branch depends on how much of the line and release are set: all
                // three parts, number plus line, or number only. Each branch saves first and then
                // opens the work order view, already loaded. For incidents ("N"), the view opens
                // only for a non-estimate with a reference number, and an estimate shows a toast.
                // Any other RefType does nothing.
                SignOffCommand = new Command<Boolean>(async (bool IsEstimate) =>
                {
                    if (CurrentAppt != null)
                    {
                        if (CurrentAppt.RefType == "S")
                        {
                            if (CurrentAppt.RefNum != null)
                            {
                                if (CurrentAppt.RefLineSuf != null)
                                {
                                    if (CurrentAppt.RefRelease != null)
                                    {
                                        var saveResult = await Save(true);
                                        if (!saveResult)
                                            return;

                                        var tmpFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };
                                        var woView = new WorkOrderViewModel(tmpFilter, CurrentAppt.RefType, CurrentAppt.RefNum, CurrentAppt.RefLineSuf.Value.ToString(), CurrentAppt.RefRelease.Value.ToString(), IsEstimate);
                                        await woView.refresh(true);

                                        await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                                    }
                                    else
                                    {
                                        var saveResult = await Save(true);
                                        if (!saveResult)
                                            return;

                                        var tmpFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };
                                        // The line is passed as text and the release as null, so
                                        // the work order covers the whole line.
                                        var woView = new WorkOrderViewModel(tmpFilter, CurrentAppt.RefType, CurrentAppt.RefNum, CurrentAppt.RefLineSuf.Value.ToString(), null, IsEstimate);
                                        await woView.refresh(true);

                                        await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                                    }
                                }
                                else
                                {
                                    var saveResult = await Save(true);
                                    if (!saveResult)
                                        return;

                                    var tmpFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };
                                    // Only the SRO number is known here, so line and release are
                                    // both null.
                                    var woView = new WorkOrderViewModel(tmpFilter, CurrentAppt.RefType, CurrentAppt.RefNum, null, null, IsEstimate);
                                    await woView.refresh(true);

                                    await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                                }
                            }
                        }
                        else if (CurrentAppt.RefType == "N")
                        {
                            // An incident sign-off needs a reference number. A non-estimate
                            // without one falls through silently, since the toast below covers
                            // only the estimate case.
                            if (CurrentAppt.RefNum != null && IsEstimate == false)
                            {
                                if (IsEstimate == false)
                                {
                                    var saveResult = await Save(true);
                                    if (!saveResult)
                                        return;

                                    var tmpFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };
                                    var woView = new WorkOrderViewModel(tmpFilter, CurrentAppt.RefType, CurrentAppt.RefNum, null, null, IsEstimate);
                                    await woView.refresh(true);

                                    await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                                }
                            }
                            else if (IsEstimate == true)
                                Shared.DoToast(string.Format(AppResources.mEMustCompare, AppResources.sReference, AppResources.sSRO));
                        }
                    }
                });

                // Saves, then opens the referenced SRO or incident, but only if its row is already
                // on the device. A toast reports a row that is missing. A miscellaneous
                // appointment ("C") only gets saved.
                ReferenceCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    if (CurrentAppt.RefType == "S")
                    {
                        // Filter for the SRO that the appointment points to; it is also used to
                        // read the record back.
                        var sroFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IServiceOrderViewModel SROs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).serviceOrderViewModelFactory.Create(sroFilter);
                        SROs.CurrentSRO = await SROs.db.GetRecordAsync(sroFilter);
                        if (SROs.CurrentSRO != null)
                            await App.NavPage.PushAsync(new ServiceOrderDetail(SROs));
                        else
                        {
                            Shared.DoToast("Record not on device.");
                        }
                    }
                    else if (CurrentAppt.RefType == "N")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IIncidentViewModel Incidents = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).incidentViewModelFactory.Create(sroFilter);
                        Incidents.CurrentIncident = await Incidents.db.GetRecordAsync(sroFilter);
                        if (Incidents.CurrentIncident != null)
                            await App.NavPage.PushAsync(new IncidentDetail(Incidents));
                        else
                        {
                            Shared.DoToast("Record not on device.");
                        }
                    }
                });

                // Notes belong to the referenced SRO or incident, not to the appointment. The note
                // filter uses that record's RowPointer together with its object name, fs_sro or
                // fs_incident.
                NotesCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    try
                    {
                        var saveResult = await Save(true);
                        if (!saveResult)
                            return;

                        if (CurrentAppt.RefType == "S")
                        {
                            var sroFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                            IServiceOrderViewModel SROs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).serviceOrderViewModelFactory.Create(sroFilter);
                            SROs.CurrentSRO = await SROs.db.GetRecordAsync(sroFilter);
                            if (SROs.CurrentSRO != null)
                            {
                                var tmpFilter = new Dictionary<string, string>() { { "NhObjectName", "'fs_sro'" }, { "RefRowPointer", Shared.ValueQuoted(SROs.CurrentSRO.RowPointer) } };

                                ObjectNotesViewModel vm = new ObjectNotesViewModel(tmpFilter, "fs_sro", SROs.CurrentSRO.RowPointer);

                                await App.NavPage.PushAsync(new ObjectNotes(vm));
                            }
                        }
                        else if (CurrentAppt.RefType == "N")
                        {
                            var sroFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                            IIncidentViewModel Incs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).incidentViewModelFactory.Create(sroFilter);
                            Incs.CurrentIncident = await Incs.db.GetRecordAsync(sroFilter);
                            if (Incs.CurrentIncident != null)
                            {
                                var tmpFilter = new Dictionary<string, string>() { { "NhObjectName", "'fs_incident'" }, { "RefRowPointer", Shared.ValueQuoted(Incs.CurrentIncident.RowPointer) } };
                                ObjectNotesViewModel vm = new ObjectNotesViewModel(tmpFilter, "fs_incident", Incs.CurrentIncident.RowPointer);

                                await App.NavPage.PushAsync(new ObjectNotes(vm));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(true, "NoteCommand", ex.Message.ToString(), true, null, null);
                    }
                });

                // Opens the document list for the referenced SRO or incident, keyed by object name
                // and that record's RowPointer. If the record is not on the device, nothing opens.
                DocumentsCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    if (CurrentAppt.RefType == "S")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IServiceOrderViewModel SROs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).serviceOrderViewModelFactory.Create(sroFilter);
                        SROs.CurrentSRO = await SROs.db.GetRecordAsync(sroFilter);
                        if (SROs.CurrentSRO != null)
                            await App.NavPage.PushAsync(new Documents("fs_sro", SROs.CurrentSRO.RowPointer));
                    }
                    else if (CurrentAppt.RefType == "N")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IIncidentViewModel Incs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).incidentViewModelFactory.Create(sroFilter);
                        Incs.CurrentIncident = await Incs.db.GetRecordAsync(sroFilter);
                        if (Incs.CurrentIncident != null)
                            await App.NavPage.PushAsync(new Documents("fs_incident", Incs.CurrentIncident.RowPointer));
                    }
                });

                // Same lookup as PhotoCommand. The two commands differ only in the final boolean
                // passed to DoCamera: true here, false there.
                CameraCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    if (CurrentAppt.RefType == "S")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IServiceOrderViewModel SROs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).serviceOrderViewModelFactory.Create(sroFilter);
                        SROs.CurrentSRO = await SROs.db.GetRecordAsync(sroFilter);
                        if (SROs.CurrentSRO != null)
                            await DependencyService.Get<IIntent>().DoCamera("fs_sro", SROs.CurrentSRO.RowPointer, true);
                    }
                    else if (CurrentAppt.RefType == "N")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IIncidentViewModel Incs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).incidentViewModelFactory.Create(sroFilter);
                        Incs.CurrentIncident = await Incs.db.GetRecordAsync(sroFilter);
                        if (Incs.CurrentIncident != null)
                            await DependencyService.Get<IIntent>().DoCamera("fs_incident", Incs.CurrentIncident.RowPointer, true);
                    }
                });

                PhotoCommand = new Command<FSSchedules>(async (FSSchedules nothing) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    if (CurrentAppt.RefType == "S")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IServiceOrderViewModel SROs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).serviceOrderViewModelFactory.Create(sroFilter);
                        SROs.CurrentSRO = await SROs.db.GetRecordAsync(sroFilter);
                        if (SROs.CurrentSRO != null)
                            await DependencyService.Get<IIntent>().DoCamera("fs_sro", SROs.CurrentSRO.RowPointer, false);
                    }
                    else if (CurrentAppt.RefType == "N")
                    {
                        var sroFilter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } };

                        IIncidentViewModel Incs = await ((MenuDetailPage)Xamarin.Forms.Application.Current.MainPage).incidentViewModelFactory.Create(sroFilter);
                        Incs.CurrentIncident = await Incs.db.GetRecordAsync(sroFilter);
                        if (Incs.CurrentIncident != null)
                            await DependencyService.Get<IIntent>().DoCamera("fs_incident", Incs.CurrentIncident.RowPointer, false);
                    }
                });

                // selection is one of the ChildList captions. The runtime property list of
                // FSSchedules is passed so that Shared.CallCustomChild can read values from
                // CurrentAppt by property.
                ChildCommand = new Command<string>(async (string selection) =>
                {
                    var saveResult = await Save(true);
                    if (!saveResult)
                        return;

                    if (CurrentAppt != null)
                    {
                        var properties = typeof(FSSchedules).GetRuntimeProperties().ToArray();
                        Shared.CallCustomChild(ChildCollections, selection, CurrentAppt, properties, CustomFields);
                    }
                });
                #endregion
            }

            return result;
        }

        /// <summary>
        /// With no open appointment there is nothing to write, and the result is true. With
        /// checkSkip, a save that succeeded but was marked skipSave counts as a failure, so callers
        /// stop instead of moving on. Example: result true with skipSave true returns false.
        /// </summary>
        public async Task<Boolean> Save(bool checkSkip = false)
        {
            try
            {
                if (CurrentAppt != null)
                {
                    var result = await db.SaveAsync(CurrentAppt, _origAppt);

                    // This is a reference comparison. When SaveAsync hands back a different object
                    // than the one passed in, the list is reloaded.
                    if (CurrentAppt != result.record)
                        await refresh(true);    //this is a new record that got resaved.  We need to clean up the view.

                    if (checkSkip)
                        return result.result == true && result.skipSave == false;

                    return result.result;
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.Save", ex.Message.ToString(), true, null, null);
                return false;
            }
        }

        /// <summary>
        /// Saves the open appointment first and gives up if that fails. It then builds a
        /// miscellaneous ("C") record with a fresh RowPointer GUID, the local partner, the device
        /// time and one hour. Assigning it to CurrentAppt takes the snapshot and runs SetupAsync.
        /// </summary>
        private async Task<Boolean> NewRecord()
        {
            try
            {
                var saveResult = await Save(true);
                if (!saveResult)
                    return false;

                CurrentAppt = new FSSchedules()
                {
                    RowPointer = Guid.NewGuid().ToString(),
                    RefType = "C",
                    PartnerId = Shared.LocalSettings.gPartner,
                    SchedDate = await DependencyService.Get<IIntent>().GetTime(),
                    Hrs = 1
                };

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.NewRecord", ex.Message.ToString(), true, null, null);
                return false;
            }
        }

        /// <summary>
        /// async void, so all errors are logged here. sender names the table whose key changed.
        /// Only the current appointment is updated, and only when its RefType matches the table and
        /// its RefNum equals OriginalValue.
        /// </summary>
        public override async void RemapKeys(String sender, LOCAL_RemapFields rfield)
        {
            try
            {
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
                        //where the RefNum equals the OriginalValue and it's a 'S' type we need to remap
                        if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum == rfield.OriginalValue)
                        {
                            // RefNum is cleared first and set to the new number only after
                            // RefNumListSource has been rebuilt around NewValue, so the new number
                            // is already in the picker list when it is selected.
                            CurrentAppt.RefNum = null;
                            var tmpSource = await _listSources.GetSROListSource(rfield.NewValue);
                            RefNumListSource = tmpSource.ListSource;

                            CurrentAppt.RefNum = rfield.NewValue;
                        }
                    }
                }
                else if (sender.ToString() == "FSIncidents")
                {
                    if (rfield.OriginalValue == null || rfield.NewValue == null)
                        return;

                    if (rfield.ColumnName == "IncNum")
                    {
                        //where the RefNum equals the OriginalValue and it's a 'N' type we need to remap
                        if (CurrentAppt != null && CurrentAppt.RefType == "N" && CurrentAppt.RefNum == rfield.OriginalValue)
                        {
                            CurrentAppt.RefNum = null;
                            var tmpSource = await _listSources.GetIncidentListSource(rfield.NewValue);
                            RefNumListSource = tmpSource.ListSource;

                            CurrentAppt.RefNum = rfield.NewValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.RemapKeys", ex.Message.ToString());
            }
        }

        /// <summary>
        /// Sets the attachment, notes and clock icons, and the NotMisc flag, from local data for
        /// the open appointment. Documents and notes are looked up through the RowPointer of the
        /// first matching SRO or incident row. If that row is not on the device, the two icons keep
        /// their previous images.
        /// </summary>
        public override async void UIUpdate()
        {
            try
            {
                if (CurrentAppt != null)
                {
                    //check for docs attached
                    if (CurrentAppt != null && CurrentAppt.RefType == "S" && CurrentAppt.RefNum != null)
                    {
                        using (DatabaseIntegration<FSSROs> refs = new DatabaseIntegration<FSSROs>(true))
                        {
                            refs.AllRecords = await refs.GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentAppt.RefNum) } }, "", 0, "");
                            if (refs.AllRecords.Count > 0)
                            {
                                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                                {
                                    // The document lookup uses the SRO row's RowPointer under
                                    // table name fs_sro. Any matching row turns the attachment
                                    // icon green.
                                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(refs.AllRecords[0].RowPointer) }, { "TableName", "'fs_sro'" } }, "", 0, "");
                                    if (docs.AllRecords.Count > 0)
                                        AttachmentsImage = ImageSourceCustom.FromFile("attachgreen.png");
                                    else
                                        AttachmentsImage = ImageSourceCustom.FromFile("attach.png");
                                }

                                //check for notes attached
                                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>(true))
                                {
                                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro'" }, { "RefRowPointer", Shared.ValueQuoted(refs.AllRecords[0].RowPointer) } }, "", 0, "");

                                    if (notes.AllRecords.Count > 0)
                                        NotesImage = ImageSourceCustom.FromFile("notesgreen.png");
                                    else
                                        NotesImage = ImageSourceCustom.FromFile("notes.png");
                                }
                            }
                        }
                    }
                    else if (CurrentAppt != null && CurrentAppt.RefType == "N" && CurrentAppt.RefNum != null)
                    {
                        using (DatabaseIntegration<FSIncidents> refs = new DatabaseIntegration<FSIncidents>(true))
                        {
                            refs.AllRecords = await refs.GetRecordsAsync(new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(CurrentAppt.RefNum) } }, "", 0, "");
                            if (refs.AllRecords.Count > 0)
                            {
                                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                                {
                                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(refs.AllRecords[0].RowPointer) }, { "TableName", "'fs_incident'" } }, "", 0, "");
                                    if (docs.AllRecords.Count > 0)
                                        AttachmentsImage = ImageSourceCustom.FromFile("attachgreen.png");
                                    else
                                        AttachmentsImage = ImageSourceCustom.FromFile("attach.png");
                                }

                                //check for notes attached
                                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>(true))
                                {
                                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_incident'" }, { "RefRowPointer", Shared.ValueQuoted(refs.AllRecords[0].RowPointer) } }, "", 0, "");

                                    if (notes.AllRecords.Count > 0)
                                        NotesImage = ImageSourceCustom.FromFile("notesgreen.png");
                                    else
                                        NotesImage = ImageSourceCustom.FromFile("notes.png");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Miscellaneous appointments, and references without a number, always show
                        // the plain attachment and notes icons.
                        AttachmentsImage = ImageSourceCustom.FromFile("attach.png");
                        NotesImage = ImageSourceCustom.FromFile("notes.png");
                    }


                    if (CurrentAppt != null && CurrentAppt.DerClockedOn)
                        ClockOnImage = ImageSourceCustom.FromFile("timegreen.png");
                    else
                    {
                        ClockOnImage = ImageSourceCustom.FromFile("time.png");
                        // The stored clock-on time is cleared when the appointment is not clocked
                        // on, so a stale time cannot stay next to the grey icon.
                        CurrentAppt.DerClockedOnTime = null;
                    }

                    // NotMisc is false only for RefType "C". Every other type, null included, sets
                    // it to true.
                    if (CurrentAppt != null && CurrentAppt.RefType == "C")
                        CurrentAppt.NotMisc = false;
                    else
                        CurrentAppt.NotMisc = true;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.UIUpdate", ex.Message.ToString());
            }
        }

        /// <summary>
        /// Loads from the database ordered by SchedDate, using _filter when MyCurrent is true and
        /// no filter otherwise. The flat Appointments list is refilled under the lock, then
        /// regrouped. Errors are logged and returned as false.
        /// </summary>
        public override async Task<Boolean> refresh(bool HasUI = true)
        {
            try
            {
                var tmpFilter = (MyCurrent == true) ? _filter : null;

                List<FSSchedules> result = await db.GetRecordsAsync(tmpFilter, "", 0, "SchedDate ASC");
                // Refreshes that overlap (the sync's "DoRefresh" reaches this view model and the
                // home page) fill the list one at a time.
                lock (this)
                {
                    Appointments?.Clear();
                    foreach (var appt in result)
                    {
                        Appointments?.Add(appt);
                    }
                }

                if (Appointments != null)
                {
                    // OrderBy runs before GroupBy, and GroupBy keeps the order of first
                    // appearance, so the groups and the items in each group come out in date
                    // order. Example: appointments at 14:00 and 09:00 on one day form one group
                    // with 09:00 first. The query is lazy and only runs when the
                    // ObservableCollection is built.
                    var Sorted = Appointments.OrderBy(appointment => appointment.SchedDate)
                                              .GroupBy(appointment => appointment.SchedDate.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern))
                                              .Select(apptGroup => new Grouping<string, string, string, FSSchedules>(apptGroup.Key, null, null, apptGroup));

                    if (HasUI)
                    {
                        // With a UI, the grouped list is built and assigned on the main thread,
                        // and only then does the bound list change. Without a UI it is assigned on
                        // the calling thread.
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            GroupedAppointments = new ObservableCollection<Grouping<string, string, string, FSSchedules>>(Sorted);
                            NoRecords = (GroupedAppointments.Count == 0);
                        });
                    }
                    else
                    {
                        GroupedAppointments = new ObservableCollection<Grouping<string, string, string, FSSchedules>>(Sorted);
                        NoRecords = (GroupedAppointments.Count == 0);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.Refresh", ex.Message.ToString(), true, null, null);
                return false;
            }
        }

        /// <summary>
        /// Copies the ship-to name and address, the customer number and sequence, the phone and the
        /// description from the referenced SRO or incident into the appointment. It then broadcasts
        /// UIUpdate. If the referenced row is not on the device, the fields keep their earlier
        /// values.
        /// </summary>
        public async void CurrentAppt_RefNumChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentAppt == null)
                    return;
                if (CurrentAppt.RefNum == null)
                    return;

                var filter = new Dictionary<string, string>();
                if (CurrentAppt.RefType == "S")
                {
                    filter.Clear();
                    filter.Add("SroNum", Shared.ValueQuoted(CurrentAppt.RefNum));

                    using (DatabaseIntegration<FSSROs> SROs = new DatabaseIntegration<FSSROs>(true))
                    {
                        var tmpSRO = await SROs.GetRecordAsync(filter);
                        if (tmpSRO != null)
                        {
                            CurrentAppt.DerRefShpToName = tmpSRO.ShpToName;
                            CurrentAppt.DerRefCustNum = tmpSRO.CustNum;
                            CurrentAppt.DerRefCustSeq = tmpSRO.CustSeq;
                            CurrentAppt.DerLocAddr1 = tmpSRO.ShpToAddr1;
                            CurrentAppt.DerLocCity = tmpSRO.ShpToCity;
                            CurrentAppt.DerLocState = tmpSRO.ShpToState;
                            CurrentAppt.DerLocZip = tmpSRO.ShpToZip;
                            CurrentAppt.Description = tmpSRO.Description;
                            CurrentAppt.DerPhone = tmpSRO.Phone;
                        }
                    }
                }
                else if (CurrentAppt.RefType == "N")
                {
                    filter.Clear();
                    filter.Add("IncNum", Shared.ValueQuoted(CurrentAppt.RefNum));

                    using (DatabaseIntegration<FSIncidents> Incidents = new DatabaseIntegration<FSIncidents>(true))
                    {
                        var tmpInc = await Incidents.GetRecordAsync(filter);
                        if (tmpInc != null)
                        {
                            CurrentAppt.DerRefShpToName = tmpInc.ShpToName;
                            CurrentAppt.DerRefCustNum = tmpInc.CustNum;
                            CurrentAppt.DerRefCustSeq = tmpInc.CustSeq;
                            CurrentAppt.DerLocAddr1 = tmpInc.ShpToAddr1;
                            CurrentAppt.DerLocCity = tmpInc.ShpToCity;
                            CurrentAppt.DerLocState = tmpInc.ShpToState;
                            CurrentAppt.DerLocZip = tmpInc.ShpToZip;
                            CurrentAppt.Description = tmpInc.Description;
                            CurrentAppt.DerPhone = tmpInc.Phone;
                        }
                    }
                }

                MessagingCenter.Send<string>("", "UIUpdate");
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.CurrentAppt_RefNumChanged", ex.Message.ToString());
            }
        }

        /// <summary>
        /// When RefType changes, the pickers and edit flags are rebuilt for the new type, then
        /// UIUpdate is broadcast. A null RefType is ignored.
        /// </summary>
        public async void CurrentAppt_RefTypeChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentAppt == null)
                    return;
                if (CurrentAppt.RefType == null)
                    return;

                await EnableReference();
                MessagingCenter.Send<string>("", "UIUpdate");
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel.CurrentAppt_RefTypeChanged", ex.Message.ToString());
            }
        }

        /// <summary>
        /// Sets Complete from the chosen status's Closed flag. A status that is not in the local
        /// table counts as not complete. Unlike the other handlers, this one has no try/catch.
        /// </summary>
        public async void CurrentAppt_ApptStatChanged(object sender, EventArgs e)
        {
            if (CurrentAppt == null)
                return;

            using (DatabaseIntegration<FSApptStats> ApptStats = new DatabaseIntegration<FSApptStats>(true))
            {
                var tmpApptStat = await ApptStats.GetRecordAsync(new Dictionary<string, string>() { { "ApptStat", Shared.ValueQuoted(CurrentAppt.ApptStat) } });
                if (tmpApptStat != null)
                    CurrentAppt.Complete = tmpApptStat.Closed;
                else
                    CurrentAppt.Complete = false;
            }
        }

        /// <summary>
        /// A completed appointment locks the partner, reference number and reference type.
        /// Otherwise these flags are restored from _localRef, which the last EnableReference call
        /// set.
        /// </summary>
        public void CurrentAppt_CompleteChanged(object sender, EventArgs e)
        {
            if (CurrentAppt == null)
                return;

            if (CurrentAppt.Complete)
            {
                PartnerEnable = false;
                bReference = false;
                bRefType = false;
            }
            else
            {
                PartnerEnable = !IsNew;
                // The reference-type flag goes back to _localRef. The reference number is also
                // restored unless the type is miscellaneous.
                bRefType = _localRef;
                if (CurrentAppt.RefType == "C")
                    bReference = false;
                else
                    bReference = _localRef;
            }
        }

        /// <summary>
        /// Whether the reference fields may be edited once completion is ignored. EnableReference
        /// sets it: for SROs and incidents it is the list source's IsValid, or true when no number
        /// is set yet; for any other type it is always true.
        /// </summary>
        private Boolean _localRef;
        /// <summary>
        /// Runs from the CurrentAppt setter without being awaited. The pickers and flags are set
        /// first and the icons after, so UIUpdate sees the RefNumListSource that EnableReference
        /// has just loaded.
        /// </summary>
        private async void SetupAsync()
        {
            if (CurrentAppt != null)
            {
                await EnableReference();
                UIUpdate();
            }
        }
        /// <summary>
        /// Loads the reference-number picker for the current RefType, sets the caption and computes
        /// _localRef. It then applies completion, which overrides every edit flag. Exceptions are
        /// logged, and the method still returns true.
        /// </summary>
        private async Task<Boolean> EnableReference()
        {
            try
            {
                if (CurrentAppt == null)
                    return false;

                _localRef = false;
                if (CurrentAppt.RefType == "S")
                {
                    // The list source is built around the current RefNum, and its IsValid decides
                    // whether the reference stays editable.
                    var tmpSource = await _listSources.GetSROListSource(CurrentAppt.RefNum);
                    RefNumListSource = tmpSource.ListSource;
                    _localRef = tmpSource.IsValid;

                    // With no reference number chosen yet, the field has to stay editable so one
                    // can be picked, whatever IsValid said.
                    if (CurrentAppt.RefNum == null)
                        _localRef = true;

                    bRefType = _localRef;
                    RefTypeString = AppResources.sSRO;
                }
                else if (CurrentAppt.RefType == "N")
                {
                    var tmpSource = await _listSources.GetIncidentListSource(CurrentAppt.RefNum);
                    RefNumListSource = tmpSource.ListSource;
                    _localRef = tmpSource.IsValid;

                    if (CurrentAppt.RefNum == null)
                        _localRef = true;

                    bRefType = _localRef;
                    RefTypeString = AppResources.sIncident;
                }
                else
                {
                    _localRef = true;

                    bRefType = _localRef;
                    RefTypeString = AppResources.sMiscellaneous;
                }

                if (CurrentAppt.Complete)
                {
                    bReference = false;
                    bRefType = false;
                    PartnerEnable = false;
                }
                else
                {
                    // A miscellaneous appointment has no reference number to pick, so that field
                    // stays disabled even when _localRef is true.
                    if (CurrentAppt.RefType == "C")
                        bReference = false;
                    else
                        bReference = _localRef;
                    PartnerEnable = !IsNew;
                }

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentViewModel EnableReference", ex.Message.ToString(), true, null, null);
                return true;
            }
        }

        /// <summary>
        /// Loads the status and partner pickers and then the base list sources. After Cleanup has
        /// cleared _listSources, it returns false without touching anything, so a later Initialize
        /// fails at its first step.
        /// </summary>
        public override async Task<Boolean> SetupListSources()
        {
            if (_listSources == null)
                return false;

            ApptStatListSource = await _listSources.GetApptStatListSource();
            PartnerListSource = await _listSources.GetPartnerListSource();

            return await base.SetupListSources();
        }
        /// <summary>
        /// Runs the base cleanup first, then disposes the database handle and clears _listSources.
        /// Commands that use db, or a later refresh, should not run after this.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            db.Dispose(true);
            _listSources = null;
        }
        #endregion
    }
}
