/*
 * A view model for service units (FSUnits). It loads a filtered list of units from the local
 * database into Units and tracks one CurrentUnit, keeping a JSON-copied snapshot of it so Save can
 * pass both the edited and the original record to the database layer. Initialize must run before
 * use. It fills the lookup lists, then loads custom field and child collection definitions, then
 * optionally the unit list, and finally builds the commands. Every navigation command saves the
 * current unit first and then opens a related page. Setting CurrentUnit also re-checks documents
 * and notes to pick the attachment and notes icons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using ZenlaTix.Pages;
using System.Threading.Tasks;
using ZenlaTix.REST;
using Newtonsoft.Json;
using Xamarin.Essentials;
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using System.Reflection;

namespace ZenlaTix
{
    /// <summary>
    /// Exposes unit data, lookups and navigation commands to the unit pages through IUnitViewModel.
    /// </summary>
    public class UnitViewModel : BaseViewModel, IUnitViewModel
    {
        /// <summary>
        /// EssentialsWrapper and AppFeature are injected here only so they can be handed on to the
        /// UnitConfigViewModel that ConfigCommand builds.
        /// </summary>
        readonly IEssentialsWrapper EssentialsWrapper;
        readonly IAppFeature AppFeature;
        readonly ILogger logger;

        #region fields

#pragma warning disable CS0414 // Field is assigned but its value is never used
        readonly bool _specific = false;
        readonly bool _bUseSettings = false;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        FileImageSource _attachmentsImage;
        FileImageSource _notesImage;
        FSUnits _currentUnit;
        /// <summary>
        /// Deep copy of CurrentUnit, taken in its setter and passed to SaveAsync as the original
        /// record for comparison.
        /// </summary>
        FSUnits _origUnit;
        /// <summary>
        /// Column name to SQL value map used by refresh. Values are already in quoted or expression
        /// form, as the command filters show.
        /// </summary>
        Dictionary<string, string> _filter;
        ListSources _listSources;
        string _item;
        string _unit;
        ObservableCollection<LookupViewModel> _unitStatCodeListSource;
        ObservableCollection<LookupViewModel> _unitListSource;
        ObservableCollection<LookupViewModel> _itemListSource;
        #endregion
        #region constructors

        /// <summary>
        /// Only stores its collaborators and does no loading, so Initialize has to be awaited
        /// before the lists or commands are usable.
        /// </summary>
        public UnitViewModel(ListSources listSources, ObservableCollection<FSUnits> units, IDatabaseIntegration<FSUnits> db,
            IRESTIntegration<FSUnits> rest, ILogger logger, IEssentialsWrapper essentialsWrapper, IAppFeature appFeature, Dictionary<string, string> filter)
        {
            _listSources = listSources;

            Units = units;
            this.db = db;
            this.rest = rest;
            this.EssentialsWrapper = essentialsWrapper;
            this.AppFeature = appFeature;

            _filter = filter;
            this.logger = logger;
        }
        #endregion

        #region methods
        #region group methods

        /// <summary>
        /// Each stage stops the sequence at its first failure, logs the failure and returns false.
        /// When IncludeCommands is false, the command properties stay null. The final ret is true
        /// only if every stage that ran succeeded.
        /// </summary>
        public async Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            bool ret = await SetupListSources();
            if (!ret)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.Initialize", "Error setting up list sources for IncidentViewModel", true, null);
                return ret;
            }

            ret = await RefreshCustom();
            if (!ret)
            {
                Shared.WriteToLog(true, "ServiceOrderViewModel.Initialize", "Error refreshing Custom Fields for IncidentViewModel", true, null);
                return ret;
            }

            if (!SkipRefresh)
            {
                ret = await refresh(HasUI);
                if (!ret)
                {
                    Shared.WriteToLog(true, "ServiceOrderViewModel.Initialize", "Error refreshing IncidentViewModel", true, null);
                    return ret;
                }
            }

            if (IncludeCommands)
            {
                // Setting CurrentUnit to null also resets the snapshot to null through the setter,
                // and UIUpdate is skipped.
                BackCommand = new Command<FSUnits>((nothing) =>
                {
                    CurrentUnit = null;
                });
                // The customer page opens only when the unit has both CustNum and CustSeq and the
                // save succeeds. Otherwise the command does nothing.
                CustomerCommand = new Command<FSUnits>(async (nothing) =>
                {
                    if (CurrentUnit != null && CurrentUnit.CustNum != null)
                    {
                        if (CurrentUnit.CustSeq != null)
                        {
                            if (!await Save())
                                return;
                            Dictionary<string, string> custFilter = new Dictionary<string, string>();
                            custFilter.Add("CustNum", Shared.ValueQuoted(CurrentUnit.CustNum));
                            // CustSeq is numeric, so it goes into the filter unquoted, while
                            // CustNum is quoted.
                            custFilter.Add("CustSeq", CurrentUnit.CustSeq.Value.ToString());
                            // Casts the main page to MenuDetailPage to reach its factory, so this
                            // command needs that page to be the application's main page.
                            var custs = await ((MenuDetailPage)Application.Current.MainPage).customerViewModelFactory.Create(custFilter, false, true, true);
                            // The factory call does not set a current record, so the matching
                            // customer is fetched with the same filter before the detail page is
                            // pushed.
                            custs.CurrentCustomer = await custs.db.GetRecordAsync(custFilter);

                            await App.NavPage.PushAsync(new CustomerDetail(custs));
                        }
                    }
                });
                NotesCommand = new Command<FSUnits>(async (nothing) =>
                {
                    // The result of Save is not checked here, so the notes page opens even if
                    // saving fails, unlike in CustomerCommand and ChildCommand.
                    await Save();
                    
                    // Uses the same NhObjectName and RefRowPointer keys that UIUpdate queries to
                    // choose the notes icon.
                    ObjectNotesViewModel ovm = new ObjectNotesViewModel(new Dictionary<string, string>() { { "NhObjectName", "'fs_unit'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentUnit.RowPointer) } }, "fs_unit", CurrentUnit.RowPointer, false);
                    await App.NavPage.PushAsync(new ObjectNotes(ovm));
                });
                DocumentsCommand = new Command<FSUnits>(async (nothing) =>
                {
                    await Save();
                    
                    await App.NavPage.PushAsync(new Documents("fs_unit", CurrentUnit.RowPointer));
                });
                CameraCommand = new Command<FSUnits>(async (nothing) =>
                {
                    await Save();
                    // CameraCommand and PhotoCommand differ only in the boolean passed to
                    // DoCamera.
                    await DependencyService.Get<IIntent>().DoCamera("fs_unit", CurrentUnit.RowPointer, true);
                });
                PhotoCommand = new Command<FSUnits>(async (nothing) =>
                {
                    await Save();
                    await DependencyService.Get<IIntent>().DoCamera("fs_unit", CurrentUnit.RowPointer, false);
                });
                IncidentHistoryCommand = new Command<FSUnits>(async (nothing) =>
                {
                    await Save();
                    // Incidents are filtered by both serial number and item of the current unit.
                    // The page title uses the trimmed serial number.
                    var ivm = await ((MenuDetailPage)Application.Current.MainPage).incidentViewModelFactory.Create(new Dictionary<string, string> { { "SerNum", Shared.ValueQuoted(CurrentUnit.SerNum) }, { "Item", Shared.ValueQuoted(CurrentUnit.Item) } }, false, true, true);
                    await App.NavPage.PushAsync(new Incidents(ivm, false, String.Format(AppResources.mIFor0, AppResources.fIncidents, CurrentUnit.SerNum.Trim())));
                });
                ServiceHistoryCommand = new Command<FSUnits>(async (nothing) =>
                {
                    await Save();
                    // The SroNum value is a raw subquery rather than a single value. It selects
                    // every service order that has a line for this unit's SerNum and Item.
                    Dictionary<string, string> filter = new Dictionary<string, string>() { { "SroNum", String.Format("(SELECT DISTINCT SroNum FROM FSSroLines WHERE SerNum = {0} AND Item = {1})", Shared.ValueQuoted(CurrentUnit.SerNum), Shared.ValueQuoted(CurrentUnit.Item)) } };
                    var sovm = await ((MenuDetailPage)Application.Current.MainPage).serviceOrderViewModelFactory.Create(filter, false, true, true);
                    await App.NavPage.PushAsync(new ServiceOrders(sovm, false, String.Format(AppResources.mIFor0, AppResources.fServiceOrders, CurrentUnit.SerNum.Trim())));
                });
                ConfigCommand = new Command<FSUnits>(async (nothing) =>
                {
                    // Any exception while building the configuration view is logged, and the
                    // configuration page is then not pushed.
                    try
                    {
                        await Save();
                        Dictionary<string, string> cfilter = new Dictionary<string, string>();
                        cfilter.Clear();
                        cfilter.Add("CompId", Shared.ValueQuoted(CurrentUnit.CompId.ToString()));
                        // The as-of date comes from the platform IIntent service's GetTime.
                        UnitConfigViewModel configs = new UnitConfigViewModel(this.EssentialsWrapper, this.AppFeature) { AsOfDate = await DependencyService.Get<IIntent>().GetTime() };
                        configs.SetFilter(cfilter);
                        await configs.refresh(false);
                        // Falls back to an empty FSConfigs when no configuration matches the
                        // unit's CompId, so the page always has a current config.
                        configs.CurrentConfig = configs?.Configs.Count > 0 ? configs.Configs[0] : new FSConfigs();
                        // UnitCompId is set before BuildChildList runs.
                        configs.UnitCompId = CurrentUnit.CompId;
                        configs.BuildChildList();
                        await App.NavPage.PushAsync(new UnitConfiguration(configs));
                    }
                    catch (Exception e)
                    {
                        Shared.WriteToLog(true, "Config Command UnitViewModel", e.Message, true, null);
                    }
                });

                // The selection string is passed with CurrentUnit, the runtime properties of
                // FSUnits and the custom fields to CallCustomChild. Nothing happens if saving
                // fails or no unit is selected.
                ChildCommand = new Command<string>(async (selection) =>
                {
                    if (!await Save())
                        return;
                    if (CurrentUnit != null)
                    {
                        var pi = typeof(FSUnits).GetRuntimeProperties().ToArray();
                        Shared.CallCustomChild(ChildCollections, selection, CurrentUnit, pi, CustomFields);
                    }
                });
            }

            return ret;
        }

        /// <summary>
        /// Reads the field definitions for the FSUnits IDO, ordered by Sequence, and the child IDO
        /// definitions whose parent is FSUnits. ChildList gets each child's ListCaption in the same
        /// order as ChildCollections. HasCustom is only ever set to true here and never cleared.
        /// Any exception is logged and reported as false.
        /// </summary>
        public async Task<bool> RefreshCustom()
        {
            try
            {
                // Each lookup uses its own short-lived DatabaseIntegration, disposed at the end of
                // its using block.
                using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    var t = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSUnits'" } }, "", 0, "Sequence ASC");
                    this.CustomFields = t;
                    if (this.CustomFields.Count > 0)
                    {
                        this.HasCustom = true;
                    }
                }
                using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    var t = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSUnits'" } }, "", 0, "");
                    this.ChildCollections = t;
                    ChildList = new List<string>();
                    foreach (SLMobileDeviceChildIDOs cc in ChildCollections)
                    {
                        ChildList.Add(cc.ListCaption);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "UnitViewModel.RefreshCustom", e.Message, true, null);
                return false;
            }
        }
        #endregion
        #region get & fill methods

        /// <summary>
        /// The three lookups are awaited one after another, and the base class's result decides the
        /// return value. Exceptions from the list sources are not caught here, so they propagate to
        /// Initialize's caller.
        /// </summary>
        public override async Task<bool> SetupListSources()
        {
            ItemListSource = await _listSources.GetItemListSource();
            UnitListSource = await _listSources.GetUnitListSource();
            UnitStatCodeListSource = await _listSources.GetUnitStatCodeListSource();
            
            return await base.SetupListSources();
        }

        /// <summary>
        /// Both search strings come straight from the shared ListSources instance.
        /// </summary>
        public string UnitSearchString
        {
            get
            {
                return _listSources.UnitSearchString;
            }
        }

        public string ItemSearchString
        {
            get
            {
                return _listSources.ItemSearchString;
            }
        }
        #endregion
        #region properties

        public IDatabaseIntegration<FSUnits> db { get; set; }
        public IRESTIntegration<FSUnits> rest { get; set; }
        
        public ObservableCollection<FSUnits> Units { get; set; }

        public FileImageSource AttachmentsImage
        {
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
        /// The JSON round trip gives the snapshot its own object, so edits made to the bound unit
        /// do not change it. A null value serializes to "null" and deserializes back to null.
        /// Assigning the same unit again retakes the snapshot. UIUpdate is async void and is not
        /// awaited.
        /// </summary>
        public FSUnits CurrentUnit
        {
            get { return this._currentUnit; }
            set
            {
                this._currentUnit = value;
                var x = JsonConvert.SerializeObject(value);
                _origUnit = JsonConvert.DeserializeObject<FSUnits>(x);
                RaisePropertyChanged("CurrentUnit");
                if (value != null)
                    UIUpdate();
            }
        }
        public Dictionary<string, string> Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                RaisePropertyChanged("Filter");
            }
        }
        public string Item
        {
            get { return _item; }
            set
            {
                _item = value;
                RaisePropertyChanged("Item");
            }
        }
        public string Unit
        {
            get { return _unit; }
            set
            {
                _unit = value;
                RaisePropertyChanged("Unit");
            }
        }
        public ObservableCollection<LookupViewModel> ItemListSource
        {
            get { return _itemListSource; }
            set
            {
                _itemListSource = value;
                RaisePropertyChanged("ItemListSource");
            }
        }
        public ObservableCollection<LookupViewModel> UnitListSource
        {
            get { return _unitListSource; }
            set
            {
                _unitListSource = value;
                RaisePropertyChanged("UnitListSource");
            }
        }
        public ObservableCollection<LookupViewModel> UnitStatCodeListSource
        {
            get { return _unitStatCodeListSource; }
            set
            {
                _unitStatCodeListSource = value;
                RaisePropertyChanged("UnitStatCodeListSource");
            }
        }
        #endregion
        #region commands

        public ICommand BackCommand { get; protected set; }
        public ICommand CustomerCommand { get; protected set; }
        public ICommand ConfigCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand IncidentHistoryCommand { get; protected set; }
        public ICommand ServiceHistoryCommand { get; protected set; }
        #endregion

        /// <summary>
        /// Explicit interface member that forwards to the inherited CustomFields property.
        /// </summary>
        List<SLMobileDeviceFields> IUnitViewModel.CustomFields { get => CustomFields; set => CustomFields = value; }

        #region get & fill methods

        /// <summary>
        /// Returns true when there is no current unit. When SaveAsync hands back a record that
        /// compares unequal (!=) to CurrentUnit, the list is reloaded, but CurrentUnit itself is
        /// left as it was. The return value is the save result, whatever the refresh returns.
        /// </summary>
        public async Task<bool> Save()
        {
            if (CurrentUnit != null)
            {
                var tmp = await db.SaveAsync(CurrentUnit, _origUnit);
                if (this.CurrentUnit != tmp.record)
                {
                    await refresh(true);
                }


                return tmp.result;
            }
            return true;
        }
        /// <summary>
        /// Units remap no keys, so this override is empty.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields field)
        {
        }
        /// <summary>
        /// Runs as async void, so callers continue before the icons change and any exception is not
        /// caught here. For example, two attached documents for this RowPointer give
        /// attachgreen.png, and none gives attach.png. The notes icon works the same way.
        /// </summary>
        public override async void UIUpdate()
        {
            if (CurrentUnit != null)
            {
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(CurrentUnit.RowPointer) }, { "TableName", "'fs_unit'" } }, "", 0, "");
                    if (docs.AllRecords.Count > 0)
                    {
                        this.AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    }
                    else
                    {
                        this.AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                    }
                }
                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>(true))
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_unit'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentUnit.RowPointer) } }, "", 0, "");
                    if (notes.AllRecords.Count > 0)
                    {
                        this.NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    }
                    else
                    {
                        this.NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                    }
                }
            }
        }
        /// <summary>
        /// The InRefresh guard makes a call that overlaps a running refresh return false without
        /// loading anything.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                if (InRefresh)
                    return false;
                InRefresh = true;
                // Passes the current filter, 20 and the "SerNum,Item ASC" ordering to the database
                // layer.
                var list = await db.GetRecordsAsync(this._filter, "", 20, "SerNum,Item ASC");
                if (HasUI)
                {
                    // With a UI, the collection update is posted to the main thread. The method
                    // then returns true before Units changes, and InRefresh stays true until the
                    // posted action runs.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            Units.Clear();
                            foreach (var v in list)
                                Units.Add(v);

                            if (Units.Count == 0)
                                this.NoRecords = true;
                            else
                                this.NoRecords = false;
                            // InRefresh is cleared on both the success path and the failure path
                            // of the posted action. If it stayed set, every later refresh would
                            // return false.
                            this.InRefresh = false;
                        }
                        catch (Exception e)
                        {
                            Shared.WriteToLog(true, "UnitViewModel.RefreshInternal", e.Message, true, null);
                            this.InRefresh = false;
                        }
                    });
                }
                else
                {
                    // Without a UI, the list is replaced on the calling thread before returning.
                    Units.Clear();
                    foreach (var v in list)
                        Units.Add(v);

                    if (Units.Count == 0)
                        this.NoRecords = true;
                    else
                        this.NoRecords = false;
                    this.InRefresh = false;
                }
                return true;
            }
            catch(Exception e)
            {
                Shared.WriteToLog(true, "UnitViewModel.Refresh", e.Message, true, null);
                // Clears the guard after a failed query so later refreshes can still run.
                this.InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Calls the base cleanup first, then disposes db with true, so the view model's database
        /// access must not be used afterwards.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            this.db.Dispose(true);
        }
        #endregion
        #endregion
    }
}
