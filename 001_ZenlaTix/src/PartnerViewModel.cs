/*
 * Presents a list of partner records and the one being edited, with its dependencies passed into
 * the constructor. Initialize must run before use. It loads the partner lookup list, then the
 * custom field and child collection definitions, then optionally the list itself, and only then
 * creates the commands, stopping at the first failing step. CurrentPartner holds the open record
 * plus a JSON snapshot used by Save, and each non-null assignment updates NotesImage from the
 * notes stored for that partner. The notes, phone, email and map commands save the open partner
 * before handing off.
 */
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using ZenlaTix.Interfaces;
using Newtonsoft.Json;
using System.Windows.Input;
using System.Threading.Tasks;
using ZenlaTix.REST;
using ZenlaTix.Pages;
using System.Linq;
using System.Reflection;

namespace ZenlaTix
{
    public class PartnerViewModel : BaseViewModel, IPartnerViewModel
    {
        #region fields

        /// <summary>
        /// Used by Initialize to record which setup step failed.
        /// </summary>
        private readonly ILogger logger;

        ObservableCollection<LookupViewModel> _partnerListSource;
        FileImageSource _notesImage;
        /// <summary>
        /// Passed unchanged to the database query in refresh. The Filter property replaces it and
        /// raises a change notice.
        /// </summary>
        Dictionary<String, String> _filter;

        FSPartners _currentPartner;
        FSPartners _origPartner;
        String _name;

        ListSources _listSources;
        #endregion


        #region constructors

        /// <summary>
        /// Stores the dependencies only. Nothing is loaded, and the commands stay null until
        /// Initialize runs.
        /// </summary>
        public PartnerViewModel(ListSources listSources, ObservableCollection<FSPartners> partners, IDatabaseIntegration<FSPartners> db, IRESTIntegration<FSPartners> rest, ILogger logger, Dictionary<string, string> filter)
        {
            Partners = partners;
            this.db = db;
            this.rest = rest;
            this.logger = logger;
            _filter = filter;
            this._listSources = listSources;
        }


        public async Task<bool> Initialize(bool SkipRefresh, bool HasUI, bool IncludeCommands)
        {
            bool success = await SetupListSources();
            // Each failure is logged and returned immediately, so later steps and command creation
            // are skipped.
            if (!success)
            {
                logger.WriteToLogAsync(true, "Error setting up list sources for PartnerViewModel");
                return success;
            }
            success = await RefreshCustom();
            if (!success)
            {
                logger.WriteToLogAsync(true, "Error refreshing Custom Fields for PartnerViewModel");
                return success;
            }
            // With SkipRefresh, Partners keeps whatever the caller passed in.
            if (!SkipRefresh)
            {
                success = await refresh(HasUI);
                if (!success)
                {
                    logger.WriteToLogAsync(true, "Error refreshing PartnerViewModel");
                    return success;
                }
            }
            // When IncludeCommands is false the command properties stay null, but the view model
            // can still load and save.
            if (IncludeCommands)
            {
                BackCommand = new Command<FSPartners>((FSPartners nothing) =>
                {
                    CurrentPartner = null;
                });

                NotesCommand = new Command<FSPartners>(async (nothing) =>
                {
                    await Save();
                    // Opens the notes for this partner under the table name fs_partner. The new
                    // view model starts its own refresh because SkipRefresh is false.
                    ObjectNotesViewModel vm = new ObjectNotesViewModel(
                        new Dictionary<string, string>
                        {
                            ["NhObjectName"] = "'fs_partner'",
                            ["RefRowPointer"] = Shared.ValueQuoted(this.CurrentPartner.RowPointer)
                        }, "fs_partner", CurrentPartner.RowPointer, false);
                    await App.NavPage.PushAsync(new ObjectNotes(vm));
                });

                PhoneCommand = new Command<FSPartners>(async (nothing) =>
                {
                    await Save();
                    DependencyService.Get<IIntent>().DoCall(CurrentPartner.DerPhone);
                });

                EmailCommand = new Command<FSPartners>(async (nothing) =>
                {
                    await Save();
                    DependencyService.Get<IIntent>().DoEmail(new string[] { CurrentPartner.Email }, CurrentPartner.Name, "");
                });

                LocationCommand = new Command<FSPartners>(async (nothing) =>
                {
                    // Both coordinates must be set; otherwise the command does nothing, not even a
                    // save.
                    if (CurrentPartner.GpsLastLatitude != null)
                    {
                        if (CurrentPartner.GpsLastLongitude != null)
                        {
                            await Save();
                            // The nullable coordinates are cast to double only after both null
                            // checks.
                            await DependencyService.Get<IIntent>().DoMapping(CurrentPartner.Name, null, null, null, null, (double)CurrentPartner.GpsLastLatitude, (double)CurrentPartner.GpsLastLongitude);
                        }
                    }
                });

                ChildCommand = new Command<string>(async (selection) =>
                {
                    //Make sure we are in an edit or insert mode
                    if (!await Save()) return;
                    if (CurrentPartner != null)
                    {
                        PropertyInfo[] propertyInfos = typeof(FSPartners).GetRuntimeProperties().ToArray();
                        Shared.CallCustomChild(ChildCollections, selection, CurrentPartner, propertyInfos, this.CustomFields, null);
                    }
                });
            }
            return success;
        }

        public async Task<bool> RefreshCustom()
        {
            try
            {
                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // Field definitions for the FSPartners IDO are read in Sequence order.
                    // HasCustom is set true when any exist and is not reset here when none do.
                    CustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string> { ["IDO"] = "'FSPartners'" }, "", 0, "Sequence ASC");
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    ChildCollections = await dbFields.GetRecordsAsync(new Dictionary<string, string> { ["ParentIdoName"] = "'FSPartners'" }, "");
                    // ChildList is rebuilt from scratch, with one ListCaption per child collection
                    // in the order the query returned them.
                    ChildList = new List<string>();
                    foreach (var itm in ChildCollections)
                    {
                        ChildList.Add(itm.ListCaption);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any error is logged and reported as false, which makes Initialize stop.
                Shared.WriteToLog(true, "PartnerViewModel.RefreshCustom", ex.Message);
                return false;
            }

        }

        #endregion


        public override async Task<bool> SetupListSources()
        {
            // The partner lookup list is loaded before the base setup runs.
            PartnerListSource = await _listSources.GetPartnerListSource();
            return await base.SetupListSources();
        }

        #region properties
        public IDatabaseIntegration<FSPartners> db { get; set; }

        public IRESTIntegration<FSPartners> rest { get; set; }

        /// <summary>
        /// Explicit interface member that reads and writes the same CustomFields that RefreshCustom
        /// fills.
        /// </summary>
        List<SLMobileDeviceFields> IPartnerViewModel.CustomFields
        {
            get { return CustomFields; }
            set { CustomFields = value; }
        }

        public FileImageSource NotesImage
        {
            get { return _notesImage; }
            set
            {
                _notesImage = value;
                this.RaisePropertyChanged("NotesImage");
            }
        }

        public ObservableCollection<FSPartners> Partners { get; set; }

        public Dictionary<String, String> Filter
        {
            get { return this._filter; }
            set
            {
                this._filter = value;
                this.RaisePropertyChanged("Filter");
            }
        }

        public FSPartners CurrentPartner
        {
            get { return this._currentPartner; }
            set
            {

                this._currentPartner = value;
                // The JSON round trip gives _origPartner a separate copy of the assigned values
                // for Save to compare against. A null assignment stays null.
                String s = JsonConvert.SerializeObject(value);
                _origPartner = JsonConvert.DeserializeObject<FSPartners>(s);
                this.RaisePropertyChanged("CurrentPartner");
                // Only a non-null partner triggers UIUpdate, so clearing the selection keeps the
                // last NotesImage.
                if (value != null)
                {
                    UIUpdate();
                }
            }
        }

        public String Name
        {

            get { return this._name; }
            set
            {
                this._name = value;
                this.RaisePropertyChanged("Name");
            }
        }

        public ObservableCollection<LookupViewModel> PartnerListSource
        {
            get { return this._partnerListSource; }
            set
            {
                this._partnerListSource = value;
                this.RaisePropertyChanged("PartnerListSource");
            }
        }
        #endregion
        #region commands
        public ICommand BackCommand { get; protected set; }

        public ICommand EmailCommand { get; protected set; }

        public ICommand PhoneCommand { get; protected set; }

        public ICommand NotesCommand { get; protected set; }

        public ICommand LocationCommand { get; protected set; }
        #endregion

        #region methods

        public async Task<bool> Save()
        {

            // With no open partner, Save succeeds without touching the database.
            if (CurrentPartner != null)
            {
                var result = await db.SaveAsync(CurrentPartner, _origPartner);
                // When SaveAsync returns a record other than CurrentPartner, the list is reloaded
                // so Partners reflects what was stored.
                if (CurrentPartner != result.record)
                {
                    await refresh();
                }
                return result.result;
            }
            return true;
        }

        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {

        }

        /// <summary>
        /// This is async void, so callers such as the CurrentPartner setter do not wait for the
        /// image to change.
        /// </summary>
        public async override void UIUpdate()
        {
            //custom refresh for notes image
            if (CurrentPartner != null)
            {

                using (var notes = new DatabaseIntegration<SLObjectNotes>(true))
                {
                    // Notes are matched on NhObjectName fs_partner and the partner's RowPointer,
                    // the same keys NotesCommand uses when opening them.
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { ["NhObjectName"] = "'fs_partner'", ["RefRowPointer"] = Shared.ValueQuoted(this.CurrentPartner.RowPointer) }, "");
                    if (notes.AllRecords.Count > 0)
                    {
                        // Any stored note selects notesgreen.png, and none selects notes.png.
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    }
                    else
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                    }
                }
            }
        }

        public override async Task<bool> refresh(bool HasUI = true)
        {

            List<FSPartners> list = null;
            try
            {
                // If Partners or db is missing, the call ends with true without loading anything.
                if (this.Partners == null || this.db == null)
                    return true;

                if (this.InRefresh)
                    return false;

                this.InRefresh = true;
                // Reads the partners matching _filter, ordered by Name ascending.
                list = await db.GetRecordsAsync(_filter, "", 25, "Name ASC");
                if (HasUI)
                {
                    // InRefresh is cleared inside the main-thread callback, so it stays true until
                    // Partners has been replaced there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Partners.Clear();
                        foreach (var a in list)
                        {
                            Partners.Add(a);
                        }
                        NoRecords = Partners.Count == 0;
                        this.InRefresh = false;
                    });
                }
                else
                {
                    this.Partners.Clear();
                    foreach (var a in list)
                    {
                        Partners.Add(a);
                    }
                    NoRecords = Partners.Count == 0;
                    this.InRefresh = false;
                }

                return true;
            }
            catch (Exception e)
            {
                // On error the message is logged, InRefresh is cleared and false is returned. If
                // the failure happened during the query, Partners is left as it was.
                Shared.WriteToLog(true, "PartnerViewModel.Refresh", e.Message);
                this.InRefresh = false;
                return false;
            };

        }
        public override void Cleanup()
        {
            base.Cleanup();
            // Disposes the database passed into the constructor.
            db.Dispose(true);
        }
        #endregion
    }
}
