using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenlaTix.Interfaces;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Customer form view model
    /// </summary>
    public class CustomerViewModel : BaseViewModel, Interfaces.ICustomerViewModel
    {
        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// list to show
        /// </summary>
        public ObservableCollection<SLCustomers> Customers { get; set;}

        // whether ship-to records are shown
        public bool ShowShipTos { get;}

        /// <summary>
        /// Current Notes Image source
        /// </summary>
        Xamarin.Forms.FileImageSource _notesImage = null;
        /// <summary>
        /// The image is chosen by UIUpdate: notesgreen.png when the current customer has notes,
        /// otherwise notes.png.
        /// </summary>
        public Xamarin.Forms.FileImageSource NotesImage
        {
            get { return _notesImage; }
            set
            {
                _notesImage = value;
                RaisePropertyChanged("NotesImage");
            }
        }

        /// <summary>
        /// gets/sets the customer currently highlighted in the list
        /// </summary>
        SLCustomers _currentCustomer;
        /// <summary>
        /// Selecting a customer starts a background notes lookup. Clearing the selection leaves
        /// NotesImage as it was.
        /// </summary>
        public SLCustomers CurrentCustomer
        {
            get { return _currentCustomer; }
            set
            {
                _currentCustomer = value;
                RaisePropertyChanged("CurrentCustomer");
                
                // filter the other panes
                if (value != null)
                    UIUpdate();
            }
        }

        /// <summary>
        /// replaces the filter, but only on the next refresh intentionally 
        /// (The main form will use this to filter the Name)
        /// </summary>
        Dictionary<string, string> _filter;
        /// <summary>
        /// The new filter takes effect only on the next refresh, which also reloads
        /// CustomerListSource with it.
        /// </summary>
        public Dictionary<string, string> Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                RaisePropertyChanged("Filter");
            }
        }

        /// <summary>
        /// gets/sets the database integration for this ido
        /// </summary>
        public IDatabaseIntegration<SLCustomers> db { get; set; }

        /// <summary>
        /// gets/sets the rest integration for this ido
        /// </summary>
        public IRESTIntegration<SLCustomers> rest { get; set; }

        /// <summary>
        /// Name field moved to the parent model even though it is a field
        /// from this ido because it is the only field shared across the children
        /// </summary>
        string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// List of available customers for the contact form
        /// </summary>
        ObservableCollection<LookupViewModel> _customerListSource;
        /// <summary>
        /// A change notification is raised, so bindings see a list replaced by refresh.
        /// </summary>
        public ObservableCollection<LookupViewModel> CustomerListSource
        {
            get { return _customerListSource; }
            set
            {
                _customerListSource = value;
                RaisePropertyChanged("CustomerListSource");
            }
        }

        /// <summary>
        /// empty list of ListSource objects
        /// </summary>
        ListSources _listSource;
        /// <summary>
        /// Custom constructor
        /// </summary>
        /// <param name="customers"></param>
        /// <param name="db"></param>
        /// <param name="rest"></param>
        public CustomerViewModel(ListSources listSources, ObservableCollection<SLCustomers> customers,
                                 IDatabaseIntegration<SLCustomers> db, IRESTIntegration<SLCustomers> rest, ILogger logger,
                                 ObservableCollection<LookupViewModel> customerListSource, Dictionary<string, string> filter, bool showShipTo)
        {
            // The collection is kept by reference, and refresh changes its contents in place
            // instead of replacing it, so existing bindings keep working.
            Customers = customers;
            CustomerListSource = customerListSource;

            _listSource = listSources;

            this.db = db;
            this.rest = rest;

            // DoDocs and TableName are settings on BaseViewModel. TableName "customer" matches the
            // notes object name used below.
            DoDocs = false;
            TableName = "customer";

            ShowShipTos = showShipTo;
            _filter = filter;
            this.logger = logger;
        }

        /// <summary>
        /// Custom fields load first. A failure there returns false before the list is refreshed or
        /// any commands are created, and the commands stay null.
        /// </summary>
        public async Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            // Must finish before the commands, because ChildCommand uses ChildCollections and
            // CustomFields.
            bool ok = await RefreshCustom();
            if (!ok)
            {
                // The log write is not awaited, so this method can return before the entry is
                // written.
                logger.WriteToLogAsync(true, "Error refreshing Custom Fields for CustomerViewModel");
                return ok;
            }

            // get the current form information
            if (!SkipRefresh)
            {
                ok = await refresh(HasUI);
                if (!ok)
                {
                    logger.WriteToLogAsync(true, "Error refreshing CustomerViewModel");
                    return ok;
                }
            }

            // not all clients want all commands activate when they don't have a UI
            if (IncludeCommands)
            {
                // set the commands
                BackCommand = new Command<SLCustomers>((nothing) =>
                {
                    // Backing out clears the selection. Because CurrentCustomer is null, UIUpdate
                    // is skipped.
                    CurrentCustomer = null;
                });

                // set the commands
                NotesCommand = new Command<SLCustomers>(async (nothing) =>
                {
                    // Unlike the contact commands, this one does not check for a null
                    // CurrentCustomer, so it needs a selected customer. The filter matches the
                    // note lookup in UIUpdate.
                    ObjectNotesViewModel anotesView = new ObjectNotesViewModel(new Dictionary<string, string>() { {"NhObjectName", "'customer'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentCustomer.RowPointer) }}, "customer", CurrentCustomer.RowPointer);
                    await App.NavPage.PushAsync(new Pages.ObjectNotes(anotesView));
                });

                MapCommand = new Command<SLCustomers>(async (nothing) =>
                {
                    // Each contact action does nothing when there is no customer or the target
                    // field is null. An empty string still gets passed through.
                    if (CurrentCustomer != null && CurrentCustomer.Addr_1 != null)
                        await DependencyService.Get<IIntent>().DoMapping(CurrentCustomer.Name, CurrentCustomer.Addr_1,
                                                                         CurrentCustomer.City, CurrentCustomer.State, CurrentCustomer.Zip);
                });

                PhoneCommand = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.Phone_1 != null)
                        DependencyService.Get<IIntent>().DoCall(CurrentCustomer.Phone_1);
                });

                EmailCommand = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.ExternalEmailAddr != null)
                        DependencyService.Get<IIntent>().DoEmail(new string[1] { CurrentCustomer.ExternalEmailAddr }, CurrentCustomer.Name, "");
                });

                Phone2Command = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.Phone_2 != null)
                        DependencyService.Get<IIntent>().DoCall(CurrentCustomer.Phone_2);
                });

                Email2Command = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.ShipToEmail != null)
                        DependencyService.Get<IIntent>().DoEmail(new string[1] { CurrentCustomer.ShipToEmail }, CurrentCustomer.Name, "");
                });
 
                Phone3Command = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.Phone_3 != null)
                        DependencyService.Get<IIntent>().DoCall(CurrentCustomer.Phone_3);
                });

                Email3Command = new Command<SLCustomers>((nothing) =>
                {
                    if (CurrentCustomer != null && CurrentCustomer.BillToEmail != null)
                        DependencyService.Get<IIntent>().DoEmail(new string [1] {CurrentCustomer.BillToEmail }, CurrentCustomer.Name, "");
                });

                // to to the incident history form for this customer
                IncidentHistoryCommand = new Command<SLCustomers>(async (nothing) =>
                {
                    // This casts MainPage to MenuDetailPage, so it only works while that page is
                    // the app's main page.
                    var incView = await ((Pages.MenuDetailPage)Application.Current.MainPage).incidentViewModelFactory.Create(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentCustomer.CustNum) },
                                                                                                                                                                                                             { "CustSeq", CurrentCustomer.CustSeq.ToString()} }, false, true, true);
                    await App.NavPage.PushAsync(new Pages.Incidents(incView, false, string.Format(AppResources.mIFor0, AppResources.fIncidents, CurrentCustomer.Name)));
                });

                // to to the incident history form for this customer
                ServiceHistoryCommand = new Command<SLCustomers>(async (nothing) =>
                {
                    // Only customer number and sequence are passed, so the history covers this one
                    // ship-to sequence.
                    var srvView = await ((Pages.MenuDetailPage)Application.Current.MainPage).serviceOrderViewModelFactory.Create(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentCustomer.CustNum) },
                                                                                                                                                                     { "CustSeq", CurrentCustomer.CustSeq.ToString()} }, false, true, true);
                    await App.NavPage.PushAsync(new Pages.ServiceOrders(srvView, false, string.Format(AppResources.mIFor0, AppResources.fServiceOrders, CurrentCustomer.Name)));
                });

                // to to the unit form for this customer
                UnitCommand = new Command<SLCustomers>(async (nothing) =>
                {
                    var unitView = await ((Pages.MenuDetailPage)Application.Current.MainPage).unitViewModelFactory.Create(new Dictionary<string, string>() { { "CustNum", Shared.ValueQuoted(CurrentCustomer.CustNum) },
                                                                                                                                                       { "CustSeq", CurrentCustomer.CustSeq.ToString()} }, false, true);
                    await App.NavPage.PushAsync(new Pages.Units(unitView, string.Format(AppResources.mIFor0, AppResources.fUnits, CurrentCustomer.Name)));
                });

                // Child collections are resolved by reflection over all SLCustomers runtime
                // properties for the selected caption.
                ChildCommand = new Command<string>((selection) =>
                {
                    var properties = typeof(SLCustomers).GetRuntimeProperties().ToArray();
                    var classProperties = properties;
                    Shared.CallCustomChild(ChildCollections, selection, CurrentCustomer, classProperties, CustomFields);
                });
            }
            
          
            return ok;
        }

        // get the current form information
        public async Task<bool> RefreshCustom()
        {
            try
            {
                using (REST.DatabaseIntegration<SLMobileDeviceFields> dbFields = new REST.DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // Custom fields are sorted by Sequence so they display in their configured
                    // order. HasCustom is only ever set to true here, never reset.
                    CustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "IDO", "'SLCustomers'" } }, "", 0, "Sequence ASC");
                    if (CustomFields.Count > 0)
                        HasCustom = true;
                }
                using (REST.DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new REST.DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    // ChildList is rebuilt on every call, while ChildCollections is replaced. Both
                    // stay in the same order, so a caption's position matches its record.
                    ChildCollections = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "ParentIdoName", "'SLCustomers'" } }, "", 0, "");
                    ChildList = new List<string>();

                    foreach (var record in ChildCollections)
                    {
                        ChildList.Add(record.ListCaption);
                    }
                }

                return true;
            }
            catch (Exception e) { logger.WriteToLogAsync(true, e.Message); return false; }
        }

        #region "Commands"

        /// <summary>
        /// The custom command that will send back to this customer list form
        /// </summary>
        public ICommand BackCommand { get; protected set; }

        /// <summary>
        /// The custom command that will display the user's map
        /// </summary>
        public ICommand MapCommand { get; protected set; }

        // phone contact command
        public ICommand PhoneCommand { get; protected set; }

        // email contact command
        public ICommand EmailCommand { get; protected set; }
        // alternate phone contact command
        public ICommand Phone2Command { get; protected set; }

        // alternate email contact command
        public ICommand Email2Command { get; protected set; }
        // alternate phone contact command
        public ICommand Phone3Command { get; protected set; }

        // alternate email contact command
        public ICommand Email3Command { get; protected set; }
        /// <summary>
        /// The custom command that will go to the incidents history for this customer
        /// </summary>
        public ICommand IncidentHistoryCommand { get; protected set; }

        /// <summary>
        /// The custom command that will go to the service order history for this customer
        /// </summary>
        public ICommand ServiceHistoryCommand { get; protected set; }

        /// <summary>
        /// The custom command that will go to the units for this customer
        /// </summary>
        public ICommand UnitCommand { get; protected set; }

        /// <summary>
        /// The custom command that will show notes for this parent pr any child
        /// </summary>
        public ICommand NotesCommand { get; protected set; }
        #endregion // "Commands"

        #region "BaseViewModel Overrides and Interface implementation"

        /// <summary>
        /// This explicit interface member shares the same CustomFields storage as the base view
        /// model.
        /// </summary>
        List<SLMobileDeviceFields> Interfaces.ICustomerViewModel.CustomFields
        {
            get { return CustomFields;  }
            set { CustomFields = value; }
        }
        /// <summary>
        /// updating the form in the background to reflect other changes
        /// </summary>
        public async override void UIUpdate()
        {
            // This handler is async void, so a failed notes lookup is not seen by the setter that
            // called it.
            if (CurrentCustomer != null)
            {
                // check for existing notes - update button text accordingly  
                using (REST.DatabaseIntegration<SLObjectNotes> notes = new REST.DatabaseIntegration<SLObjectNotes>(true))
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'customer'" },
                                                                                                       { "RefRowPointer", Shared.ValueQuoted(CurrentCustomer.RowPointer) } });
                    if (notes.AllRecords.Count > 0)
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    else
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                }
            }
        }

        // whenever the screen is refreshed, refresh the customer List
        public async override Task<bool> refresh(bool HasUI = true)
        {
            // InRefresh is reset on every path. With a UI it is reset only once the main-thread
            // update runs, so a second refresh before then returns false.
            try
            {
                // guard against re-entrancy
                if (InRefresh)
                    return false;

                // This flag is a plain field, not a lock, so two threads could both pass the check
                // above.
                InRefresh = true;


                // this is the same filter, but, used for the list contant smart control
                var taskList = await db.GetRecordsAsync(_filter, "", 25, "Name ASC");

                // update on the main thread
                if (HasUI)
                {
                    // Only the first 25 records, sorted by name, are shown. The collection is
                    // changed on the UI thread because the ObservableCollection is bound.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Customers.Clear();
                        foreach (var record in taskList)
                            Customers.Add(record);

                        NoRecords = Customers.Count == 0;

                        InRefresh = false;
                    });
                }
                else
                {
                    // Without a UI the list is filled on the caller's thread. This is why callers
                    // pass HasUI false when nothing is bound.
                    Customers.Clear();
                    foreach (var record in taskList)
                        Customers.Add(record);

                    NoRecords = Customers.Count == 0;

                    InRefresh = false;
                }

                // reload the customer lookup list with the same filter
                CustomerListSource = await _listSource.GetCustomerListSource(_filter);

                // and always succeed
                return true;
            }
            catch (Exception e)
            {
                // An exception from the list source also ends here, after the records have already
                // been loaded.
                Shared.WriteToLog(true, "CustomerViewModel Refresh", e.Message);
                InRefresh = false;
                return false;
            }
        }

        // release handles and other resources
        public override void Cleanup()
        {
            // The db handle passed in is disposed here. The view model must not be used after
            // Cleanup.
            base.Cleanup();

            // kill the db handle
            db.Dispose(true);
        }

        // map the master date and times to the detail objects
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield){}
        #endregion // "BaseViewModel Overrides and Interface implementation"

    }
}
