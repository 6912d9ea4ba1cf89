/*
 * Drives the screens that list, create, edit, delete and copy service-order miscellaneous
 * transactions, and keeps a grouped list in step with the local database. The constructor loads
 * lookup lists, custom-field and child-collection setup, and an optional first refresh on a
 * background task, then wires every command. Editing centres on CurrentTran: setting it takes a
 * JSON snapshot into _origTran and starts SetupAsync, and Save later passes both copies to the
 * database layer. NewRecord, Delete and the navigation commands call Save or refresh, so the
 * selected record and the grouped list change together. Records that already have an _ItemId are
 * deleted through the REST layer before the local copy is removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using ZenlaTix.Interfaces;

namespace ZenlaTix
{
    /// <summary>
    /// View model shared by the list page, the single-record form and the planned-transaction view;
    /// Mode tells a planned instance ("P") from the default one ("A").
    /// </summary>
    public class ServiceOrderMiscViewModel : BaseViewModel
    {
        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private ObservableCollection<LookupViewModel> _billCodeListSource;
        private ObservableCollection<LookupViewModel> _sroLineListSource;
        private ObservableCollection<LookupViewModel> _sroOperListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        private ObservableCollection<LookupViewModel> _miscCodeListSource;
        private ObservableCollection<LookupViewModel> _fsPayTypeListSource;
        private ObservableCollection<LookupViewModel> _typeListSource;
        /// <summary>
        /// Misc-code lookup used by both NewRecord and MiscCodeChanged to copy a code's description
        /// and price into a transaction.
        /// </summary>
        private DatabaseIntegration<FSMiscCodes> _miscCodes;
        private FSParms _servParm;
        /// <summary>
        /// The record being edited; assign it through CurrentTran so the snapshot and setup steps
        /// run.
        /// </summary>
        private FSSROMiscs _currentTran;
        /// <summary>
        /// Deep copy of CurrentTran taken when it was assigned, passed to db.SaveAsync next to the
        /// edited record.
        /// </summary>
        private FSSROMiscs _origTran;
        /// <summary>
        /// Query filter whose values are already quoted SQL literals; PlannedCommand copies it and
        /// RemapKeys rewrites its SroNum entry.
        /// </summary>
        private Dictionary<string, string> _filter;
        private ListSources _listSources = new ListSources();
        private ObservableCollection<Grouping<string, string, string, FSSROMiscs>> _groupedTrans;
        /// <summary>
        /// Backing field for IsNew; NewRecord and SetupAsync set it true and Save sets it false
        /// before storing.
        /// </summary>
        private bool _isNew;
        private bool _showDetail;
        /// <summary>
        /// Operation key for new records; NewCommand passes these three fields to NewRecord, and
        /// RemapKeys can replace _sroNum.
        /// </summary>
        public string _sroNum;
        public int? _sroLine;
        public int? _sroOper;

        /// <summary>
        /// Stores the keys and filter, builds the static pick lists, starts background loading and
        /// creates the commands; SkipRefresh lets a caller run refresh itself, as PlannedCommand
        /// does.
        /// </summary>
        public ServiceOrderMiscViewModel(Dictionary<string, string> filter, string sroNum, int? sroLine = null, int? sroOper = null, bool SkipRefresh = false, string mode = "A")
        {
            _sroNum = sroNum;
            _sroLine = sroLine;
            _sroOper = sroOper;
            MiscTrans = new ObservableCollection<FSSROMiscs>();
            db = new DatabaseIntegration<FSSROMiscs>();
            IVersionSupport versionSupport = new VersionSupport(Shared.LocalSettings);
            rest = new RESTIntegration<FSSROMiscs>(filter, versionSupport);
            _filter = filter;
            Mode = mode;
            // Transaction types offered in the form; "P" is also the Mode given to the planned
            // view that PlannedCommand opens.
            _typeListSource = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "P", field2 = AppResources.sSSSFSTransTypeP},
                new LookupViewModel { field1 = "A", field2 = AppResources.sSSSFSTransTypeA}
            };
            // Bill codes are a fixed list of one-letter keys paired with localized captions rather
            // than a database lookup.
            _billCodeListSource = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "L", field2 = AppResources.sSSSFSBillCodeL},
                new LookupViewModel { field1 = "N", field2 = AppResources.sSSSFSBillCodeN},
                new LookupViewModel { field1 = "C", field2 = AppResources.sSSSFSBillCodeC},
                new LookupViewModel { field1 = "W", field2 = AppResources.sSSSFSBillCodeW},
                new LookupViewModel { field1 = "R", field2 = AppResources.sSSSFSBillCodeR},
                new LookupViewModel { field1 = "U", field2 = AppResources.sSSSFSBillCodeU},
        };

        
            _miscCodes = new DatabaseIntegration<FSMiscCodes>();

            // The constructor does not wait for this task, so the list sources, custom fields and
            // the first refresh reach the view later through property change notifications.
            new Task(async () =>
            {
      
                PartnerListSource = await _listSources.GetPartnerListSource();
                MiscCodeListSource = await _listSources.GetMiscCodeListSource();
                FsPayTypeListSource = await _listSources.GetFSPayTypeListSource();
                _servParm = await new DatabaseIntegration<FSParms>().GetRecordAsync(null);

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
                {
                    // Custom fields for FSSROMiscs come back ordered by Sequence; HasCustom is
                    // only switched on when at least one is found.
                    CustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROMiscs'" } }, orderBy: "Sequence ASC");
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
                {
                    // ChildList keeps the captions in the same order as ChildCollections, so a
                    // caption picked in the view can be matched back to its child definition.
                    ChildCollections = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROMiscs'" } });
                    ChildList = new List<string>();
                    foreach (var child in ChildCollections)
                    {
                        ChildList.Add(child.ListCaption);
                    }
                }

                // Skipped when the caller will call refresh itself, which avoids a second load
                // that the InRefresh guard would reject.
                if (!SkipRefresh)
                {
                    await refresh(true);

                }

            }).Start();

            // The parameter is ignored; the new record always uses the keys given to the
            // constructor.
            NewCommand = new Command<FSSROMiscs>(async (nothing) =>
            {
                // Read before NewRecord runs because NewRecord assigns CurrentTran; the form page
                // is pushed only when no record was open, otherwise the open form just switches to
                // the new record.
                bool bRunForm = CurrentTran == null;

                bool bReturn = await NewRecord(_sroNum, _sroLine, _sroOper);
                if (bReturn && bRunForm)
                {
                    await App.NavPage.PushAsync(new ServiceOrderMisc(this));
                }
            });

            // Deletion is refused while documents or notes still reference the row, so attachments
            // are never orphaned by this command.
            DeleteCommand = new Command<FSSROMiscs>(async record =>
            {
                bool bReturn = false;

                // check for documents
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    // Documents are matched on table name plus the record's RowPointer.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "TableName", "'fs_sro_misc'" } , { "TableRowPointer", Shared.ValueQuoted(record.RowPointer) } } );
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sTransaction));
                        return;
                    }
                }

                // check for notes
                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    // Notes are matched the same way, using the object name and the referencing
                    // row pointer.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_misc'" }, { "RefRowPointer", Shared.ValueQuoted(record.RowPointer) } } );
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sTransaction));
                        return;
                    }
                }

                // A record with an _ItemId exists on the server and must be deleted there first;
                // one without it exists only locally, so the local delete goes ahead directly.
                if (record._ItemId != null)
                {
                    bReturn = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                else
                {
                    bReturn = true;
                }

                // The local row is removed and the list reloaded only after the server delete
                // reports success, so a failed server call leaves both copies in place.
                if (bReturn)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh(true);
                }
            });

            // Save runs first so pending edits to CurrentTran are stored before the notes page
            // opens for that row.
            NotesCommand =  new Command<FSSROMiscs>(async (nothing) =>
            {
                // save current first
                await Save();

                ObjectNotesViewModel vm = new ObjectNotesViewModel(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_misc'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } },
                    "fs_sro_misc",  
                    CurrentTran.RowPointer, 
                    false);
                await App.NavPage.PushAsync(new ObjectNotes(vm));
            });

            // Clearing CurrentTran makes the setter detach the change handlers from the record
            // being left.
            BackCommand = new Command<FSSROMiscs>((nothing) =>
            {
                CurrentTran = null;
            });

            // Documents are attached by table name and the record's RowPointer, after any pending
            // edits are saved.
            DocumentsCommand = new Command<FSSROMiscs>(async (nothing) =>
            {
                // save current first
                await Save();

                // do documents
                await App.NavPage.PushAsync(new Documents("fs_sro_misc", CurrentTran.RowPointer));
            });

            // Camera and photo differ only in the last DoCamera argument; both save the current
            // record first.
            CameraCommand = new Command<FSSROMiscs>(async (nothing) =>
            {
                // save current first
                await Save();

                // do camera
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_misc", CurrentTran.RowPointer, true);
            });

            PhotoCommand = new Command<FSSROMiscs>(async (nothing) =>
            {
                await Save();
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_misc", CurrentTran.RowPointer, false);

            });

            // Toggles the detail section of the form; no data is reloaded.
            ShowDetailCommand = new Command<FSSROMiscs>((nothing) =>
            {
                ShowDetail = !ShowDetail;
            });

            // Opens a second instance showing planned transactions; does nothing when this
            // instance is already the planned one.
            PlannedCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                try
                {
                    if (mode == "P")
                    {
                        return;
                    }
                    Dictionary<string, string> filter2 = new Dictionary<string, string>();
                    string key;
                    string val;
                    // Copies every filter entry unchanged except Type, which is forced to the
                    // quoted literal 'P'; for example Type='A' with SroNum='S1' becomes Type='P'
                    // with the same SroNum.
                    foreach (KeyValuePair<string, string> k in _filter)
                    {
                        key = k.Key;
                        val = k.Value;
                        if (key == "Type")
                        {
                            val = "'" + "P" + "'";
                        }
                        filter2.Add(key, val);
                    }
                    // SkipRefresh is true here so the awaited refresh on the next line is the only
                    // load before the page is pushed.
                    ServiceOrderMiscViewModel PlannedVM = new ServiceOrderMiscViewModel(filter2, sroNum: sroNum, sroLine: sroLine, sroOper: sroOper, true, "P");
                    await PlannedVM.refresh(true);
                    await App.NavPage.PushAsync(new ServiceOrderMiscTrans(PlannedVM));
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Misc Planned Command", ex.Message);
                }
            });

            // Works only in planned mode; turns one planned record into a new actual record and
            // stores it locally.
            CopyToActualCommand = new Command<FSSROMiscs>(async (record) =>
            {
                try
                {
                    if (mode != "P")
                    {
                        return;
                    }
                    // The JSON round trip gives an independent copy, so changing newRecord leaves
                    // the planned record in the list untouched.
                    string serialized = JsonConvert.SerializeObject(record);
                    FSSROMiscs newRecord = JsonConvert.DeserializeObject<FSSROMiscs>(serialized);
                    newRecord.Type = "A";
                    newRecord.PartnerId = Shared.LocalSettings.gPartner;
                    // The transaction date is the device time with its time-of-day removed;
                    // PostDate falls back to it only when the planned record had none.
                    newRecord.TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date;
                    if (!newRecord.PostDate.HasValue)
                    {
                        newRecord.PostDate = newRecord.TransDate;
                    }
                    // A fresh RowPointer, a null _ItemId and TransNum 0 make the copy a new,
                    // unsent, unposted row instead of an update to the planned one.
                    newRecord.RowPointer = Guid.NewGuid().ToString();
                    newRecord._ItemId = null;
                    newRecord.TransNum = 0;
                    newRecord.Posted = false;
                    // Partner defaults fill only fields the planned record left null, so values
                    // already on the plan are kept.
                    if (Shared.LocalSettings.gPartnerDetail != null)
                    {
                        if (newRecord.Whse == null)
                        {
                            newRecord.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                        }

                        if (newRecord.Dept == null)
                        {
                            newRecord.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                        }

                        if (newRecord.MiscCode == null)
                        {
                            newRecord.MiscCode = Shared.LocalSettings.gPartnerDetail.MiscCode;
                        }

                    }
                    await db.SaveAsync(newRecord, null, false, true, false, false);
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Misc Copy To Actual Command", ex.Message);
                }
            });

            // Same conversion as CopyToActualCommand, applied to every loaded planned record in
            // turn.
            CopyAllToActualCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                try
                {
                    if (mode != "P")
                    {
                        return;
                    }

                    // ToList takes a snapshot so the loop is not disturbed if MiscTrans is
                    // refilled while the saves are awaited; an exception stops the loop, leaving
                    // earlier copies saved.
                    foreach (FSSROMiscs record in MiscTrans.ToList())
                    {
                        string serialized = JsonConvert.SerializeObject(record);
                        FSSROMiscs newRecord = JsonConvert.DeserializeObject<FSSROMiscs>(serialized);
                        newRecord.Type = "A";
                        newRecord.PartnerId = Shared.LocalSettings.gPartner;
                        newRecord.TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date;
                        if (!newRecord.PostDate.HasValue)
                        {
                            newRecord.PostDate = newRecord.TransDate;
                        }
                        newRecord.RowPointer = Guid.NewGuid().ToString();
                        newRecord._ItemId = null;
                        newRecord.TransNum = 0;
                        newRecord.Posted = false;
                        if (Shared.LocalSettings.gPartnerDetail != null)
                        {
                            if (newRecord.Whse == null)
                            {
                                newRecord.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                            }

                            if (newRecord.Dept == null)
                            {
                                newRecord.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                            }

                            if (newRecord.MiscCode == null)
                            {
                                newRecord.MiscCode = Shared.LocalSettings.gPartnerDetail.MiscCode;
                            }

                        }
                        await db.SaveAsync(newRecord, null, false, true, false, false);
                    }
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Misc Copy All To Actual Command", ex.Message);
                }
            });

            // Opens a custom child collection for the selected caption, but only after the current
            // record saves without being declined.
            ChildCommand = new Command<string>(async (string selection) =>
            {
                if (!await Save())
                {
                    return;
                }
                if (CurrentTran != null)
                {
                    // The runtime property list lets Shared.CallCustomChild read field values from
                    // the record by name.
                    var prop = typeof(FSSROMiscs).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentTran, prop, CustomFields);
                }
            });
        }

        public FileImageSource AttachmentsImage
        {
            get => _attachmentsImage;
            set
            {
                _attachmentsImage = value;
                RaisePropertyChanged("AttachmentsImage");
            }
        }

        public FileImageSource NotesImage
        {
            get => _notesImage;
            set
            {
                _notesImage = value;
                RaisePropertyChanged("NotesImage");
            }
        }

        public bool IsNew
        {
            get => _isNew;
            set
            {
                _isNew = value;
                RaisePropertyChanged("IsNew");
            }
        }

        /// <summary>
        /// Assigning a record resets the comparison snapshot and reloads its line and operation
        /// lists; assigning null only detaches handlers.
        /// </summary>
        public FSSROMiscs CurrentTran
        {
            get => _currentTran;
            set
            {
                // Handlers are detached only when switching to null, as BackCommand does.
                if ((_currentTran != null) && (value == null))
                {
                    _currentTran.MiscCodeChanged -= MiscCodeChanged;
                    _currentTran.SroLineChanged -= SroLineChanged;
                    _currentTran.SroOperChanged -= SroOperChanged;
                    _currentTran.CostChanged -= CostChanged;
                    _currentTran.PriceChanged -= PriceChanged;
                }
                _currentTran = value;
                // Serializing null yields the JSON literal null, which deserializes back to null,
                // so _origTran is null whenever CurrentTran is.
                string serialized = JsonConvert.SerializeObject(value);
                _origTran = JsonConvert.DeserializeObject<FSSROMiscs>(serialized);
                RaisePropertyChanged("CurrentTran");

                // SetupAsync is async void and is not awaited, so the setter returns before the
                // line and operation lists are loaded.
                if (_currentTran != null)
                {
                    SetupAsync();
                }
            }
        }

        /// <summary>
        /// Set once in the constructor; NewRecord uses it as the Type of each new transaction and
        /// the copy commands check it.
        /// </summary>
        public string Mode
        {
            get;
        }


        /// <summary>
        /// Transactions grouped by order, line and operation for the list view; rebuilt as a new
        /// collection on every refresh.
        /// </summary>
        public ObservableCollection<Grouping<string, string, string, FSSROMiscs>> GroupedTrans
        {
            get => _groupedTrans;
            set
            {
                _groupedTrans = value;
                RaisePropertyChanged("GroupedTrans");
            }
        }
        public DatabaseIntegration<FSSROMiscs> db { get; set; }
        public RESTIntegration<FSSROMiscs> rest { get; set; }
        public ObservableCollection<FSSROMiscs> MiscTrans { get; set; }
        public bool ShowDetail
        {
            get => _showDetail;
            set
            {
                _showDetail = value;
                RaisePropertyChanged("ShowDetail");
            }
        }
        public ObservableCollection<LookupViewModel> TypeListSource
        {
            get => _typeListSource;
            set
            {
                _typeListSource = value;
                RaisePropertyChanged("TypeListSource");
            }
        }
        public ObservableCollection<LookupViewModel> BillCodeListSource
        {
            get => _billCodeListSource;
            set
            {
                _billCodeListSource = value;
                RaisePropertyChanged("BillCodeListSource");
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
        public ObservableCollection<LookupViewModel> MiscCodeListSource
        {
            get => _miscCodeListSource;
            set
            {
                _miscCodeListSource = value;
                RaisePropertyChanged("MiscCodeListSource");
            }
        }
        public ObservableCollection<LookupViewModel> FsPayTypeListSource
        {
            get => _fsPayTypeListSource;
            set
            {
                _fsPayTypeListSource = value;
                RaisePropertyChanged("FsPayTypeListSource");
            }
        }
        public ObservableCollection<LookupViewModel> SroLineListSource
        {
            get => _sroLineListSource;
            set
            {
                _sroLineListSource = value;
                RaisePropertyChanged("SroLineListSource");
            }
        }
        public ObservableCollection<LookupViewModel> SroOperListSource
        {
            get => _sroOperListSource;
            set
            {
                _sroOperListSource = value;
                RaisePropertyChanged("SroOperListSource");
            }
        }
        public ICommand NewCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand ShowDetailCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand PlannedCommand { get; protected set; }
        public ICommand CopyToActualCommand { get; protected set; }
        public ICommand CopyAllToActualCommand { get; protected set; }

        /// <summary>
        /// Chooses the green attachment and notes icons when at least one document or note
        /// references the current record, and the plain icons otherwise.
        /// </summary>
        public override async void UIUpdate()
        {
            if (CurrentTran != null)
            {
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    // Uses the same table name and row pointer keys as the delete check, so the
                    // icon matches whether deletion will be blocked.
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string> { { "TableRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) }, { "TableName", "'fs_sro_misc'" } } );

                    if (docs.AllRecords.Count > 0)
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    }
                    else
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");

                    }
                }

                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>())
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_misc'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } } );

                    if (notes.AllRecords.Count > 0)
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    }
                    else
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");

                    }
                }
            }
        }
        /// <summary>
        /// Reloads MiscTrans from the local database using _filter, then rebuilds GroupedTrans;
        /// returns false when a refresh is already running or an exception is logged.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // InRefresh works as a simple reentry guard: a second call while one is running
                // returns false at once instead of waiting.
                if (InRefresh)
                {
                    return false;
                }
                else
                {
                    InRefresh = true;
                }

                // Rows are ordered by order, line, operation, type and transaction number, so each
                // group lists planned and actual rows together in number order.
                var listTransactions = await db.GetRecordsAsync(_filter, "", 0, "SroNum,SroLine,SroOper,Type,TransNum ASC");

                // MiscTrans is cleared and refilled in place, so views bound to it keep the same
                // collection instance.
                MiscTrans.Clear();

                foreach (FSSROMiscs tran in listTransactions)
                {
                    MiscTrans.Add(tran);
                }

                var sorted =
                    from tran in MiscTrans
                    orderby tran.SroNum, tran.SroLine, tran.SroOper
                    group tran by new { tran.SroNum, tran.SroLine, tran.SroOper }
                    into tranGroup
                    select new Grouping<string, string, string, FSSROMiscs>(tranGroup.Key.SroNum, tranGroup.Key.SroLine.ToString(), tranGroup.Key.SroOper.ToString(), tranGroup);

                // With a UI the assignment is posted to the main thread and InRefresh stays true
                // until that callback runs, so a call arriving in between is rejected.
                if (HasUI)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROMiscs>>(sorted);
                        NoRecords = GroupedTrans.Count == 0;
                        InRefresh = false;
                    });
                }
                else
                {
                        // Without a UI the collection is built on the calling thread.
                        GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROMiscs>>(sorted);
                        NoRecords = GroupedTrans.Count == 0;
                        InRefresh = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel Refresh", ex.Message);
                // The guard is released on failure too, otherwise every later refresh would return
                // false.
                InRefresh = false;
                return false;
            }

        }
        /// <summary>
        /// Stores CurrentTran after optional confirmation prompts; returns true when there is
        /// nothing to save and false when the user declines, the store fails or an exception is
        /// logged.
        /// </summary>
        public async Task<bool> Save()
        {
            try
            {
                // Actual-type records with a blank misc code, a blank payment type or both get a
                // single combined Yes/No prompt; answering No aborts the save.
                if (CurrentTran != null)
                {
                    // Both blank is tested first so the user sees one message listing both fields
                    // instead of two prompts.
                    if ((CurrentTran.Type == "A") && string.IsNullOrEmpty(CurrentTran.MiscCode) && string.IsNullOrEmpty(CurrentTran.FsPayType))
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.AppendFormat(AppResources.mEIsCompare, AppResources.sSSSFSMiscCode, AppResources.sblank);
                        sb.AppendLine();
                        sb.AppendFormat(AppResources.mEIsCompare, AppResources.sPaymentType, AppResources.sblank);
                        sb.AppendLine();
                        string strMsg = string.Format(AppResources.mQContinueNoYes, sb.ToString());

                        if (!await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, strMsg, AppResources.sYes, AppResources.sNo))
                        {
                            return false;
                        }
                    }
                    else if ((CurrentTran.Type == "A") && string.IsNullOrEmpty(CurrentTran.MiscCode))
                    {
                        // Only the misc code is blank: the compare message is wrapped in the
                        // continue question.
                        string strMsg = string.Format(AppResources.mEIsCompare, AppResources.sSSSFSMiscCode, AppResources.sblank);
                        strMsg = string.Format(AppResources.mQContinueNoYes, strMsg);
                        if (!await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, strMsg, AppResources.sYes, AppResources.sNo))
                        {
                            return false;
                        }
                    }
                    else if ((CurrentTran.Type == "A") && string.IsNullOrEmpty(CurrentTran.FsPayType))
                    {
                        // Only the payment type is blank: same prompt built for the payment-type
                        // caption.
                        string strMsg = string.Format(AppResources.mEIsCompare, AppResources.sPaymentType, AppResources.sblank);
                        strMsg = string.Format(AppResources.mQContinueNoYes, strMsg);

                        if (!await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, strMsg, AppResources.sYes, AppResources.sNo))
                        {
                            return false;
                        }
                    }


                    // IsNew is cleared before storing, so a record that has been saved once is no
                    // longer treated as new by the form.
                    IsNew = false;
                    var objResult = await db.SaveAsync(CurrentTran, _origTran, false, false, false, false);
                    // The list is reloaded only when SaveAsync returns a record other than the one
                    // passed in.
                    if (CurrentTran != objResult.record)
                    {
                        await refresh(true);
                    }

                    return objResult.result;
                }

                // With no current record there is nothing to store, so callers that save first
                // carry on.
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel.Save", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Saves any open record, finds an open operation for the requested keys, and makes a
        /// defaulted transaction the new CurrentTran; returns false when saving or the lookup
        /// fails.
        /// </summary>
        private async Task<bool> NewRecord(string sroNum, int? sroLine, int? sroOper)
        {
            try
            {
                using (DatabaseIntegration<FSSROs> tmpSROs = new DatabaseIntegration<FSSROs>())
                using (DatabaseIntegration<FSSROOpers> tmpSROOpers = new DatabaseIntegration<FSSROOpers>())
                using (DatabaseIntegration<FSParms> servParms = new DatabaseIntegration<FSParms>())
                {
                    // A declined or failed save of the open record stops creation, so unsaved
                    // edits are not replaced.
                    if (! await Save())
                    {
                        return false;
                    }
                    FSSROOpers tmpSROOper = null;
                    // The order number filter starts as one quoted value and may become a
                    // two-value list below.
                    string sroList = Shared.ValueQuoted(sroNum);

                    using (DatabaseIntegration<LOCAL_RemapFields> Remap = new DatabaseIntegration<LOCAL_RemapFields>())
                    {
                        string tmpSroNum = null;
                        // A number starting with "TBD" is looked up as an OriginalValue to find
                        // what it was remapped to; any other number is looked up as a NewValue to
                        // find what it replaced.
                        if (sroNum.StartsWith("TBD"))
                        {
                            LOCAL_RemapFields rfield = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } });
                            tmpSroNum = rfield?.NewValue;
                        }
                        else
                        {
                            LOCAL_RemapFields rfield = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "NewValue", Shared.ValueQuoted(sroNum) } });
                            tmpSroNum = rfield?.OriginalValue;
                        }
                        if (tmpSroNum != null)
                        {
                            // When a remap pair exists both numbers are searched, the remapped one
                            // first, so records stored under either number are found.
                            sroList = "(" + Shared.ValueQuoted(tmpSroNum) + "," + Shared.ValueQuoted(sroNum) + ")";
                        }
                    }

                    // The order header is read with the same number list as the operation lookup.
                    FSSROs tmpSRO = await tmpSROs.GetRecordAsync(new Dictionary<string, string> { { "SroNum",  sroList } } );

                    // Four cases pick the filter: no line or operation matches any operation of
                    // the order, both narrow to one operation, and one key alone narrows by that
                    // key; each case accepts only Stat values O or I.
                    if (((!sroOper.HasValue) && (!sroLine.HasValue)))
                    {
                        tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "Stat", "('" + "O" + "','" + "I" + "')" } } );
                    }
                    else if (sroOper.HasValue && sroLine.HasValue)
                    {
                        tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroLine", sroLine.Value.ToString() }, { "SroOper", sroOper.Value.ToString() }, { "Stat", "('" + "O" + "','" + "I" + "')" } } );
                    }
                    else if (sroOper.HasValue)
                    {
                        tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroOper", sroOper.Value.ToString() }, { "Stat", "('" + "O" + "','" + "I" + "')" } } );
                    }
                    else
                    {
                        tmpSROOper = await tmpSROOpers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", sroList }, { "SroLine", sroLine.Value.ToString() }, { "Stat", "('" + "O" + "','" + "I" + "')" } } );
                    }

                    // With no matching operation a toast says the operation must exist with an
                    // open status, and no record is created.
                    if ((tmpSROOper == null) || (tmpSROOper.RowPointer == null))
                    {
                        Shared.DoToast(string.Format(AppResources.mEMustExistIs, AppResources.sOperation, AppResources.sStatus, AppResources.sOpen));
                        return false;
                    }

                    // Keys come from the operation that was found rather than the arguments, so
                    // the order number stored is the one on the matching operation.
                    FSSROMiscs newTran = new FSSROMiscs()
                    {
                        RowPointer = Guid.NewGuid().ToString(),
                        PartnerId = Shared.LocalSettings.gPartner,
                        SroNum = tmpSROOper.SroNum,
                        SroLine = tmpSROOper.SroLine,
                        SroOper = tmpSROOper.SroOper,
                        TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date,
                        TransNum = 0,
                        Type = Mode,
                        Qty = 1,
                        MatlCost = 0,
                        LbrCost = 0,
                        FovhdCost = 0,
                        VovhdCost = 0,
                        OutCost = 0,
                        Cost = 0,
                        Posted = false
                    };
                    // The post date starts equal to the transaction date.
                    newTran.PostDate = newTran.TransDate;
                    // Partner details, when loaded, replace the partner id and supply department,
                    // misc code, warehouse and payment type.
                    if (Shared.LocalSettings.gPartnerDetail != null)
                    {

                        newTran.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                        newTran.PartnerId = Shared.LocalSettings.gPartnerDetail.PartnerId;
                        newTran.MiscCode = Shared.LocalSettings.gPartnerDetail.MiscCode;
                        newTran.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                        newTran.FsPayType = Shared.LocalSettings.gPartnerDetail.FsPayType;
                        
                    }

                    // When the defaulted misc code has a price it becomes Price, MatlCost and Cost
                    // together; a code priced 25 gives all three the value 25.
                    FSMiscCodes miscCode = await _miscCodes.GetRecordAsync(new Dictionary<string, string>() { { "MiscCode", Shared.ValueQuoted(newTran.MiscCode) } } );
                    if (miscCode != null)
                    {
                        newTran.Description = miscCode.Description;
                        if (miscCode.Price.HasValue)
                        {
                            newTran.Price = miscCode.Price.Value;
                            newTran.MatlCost = newTran.Price;
                            newTran.Cost = newTran.Price;
                        }
                    }

                    // IsNew is set before CurrentTran; the setter's SetupAsync sets it true again
                    // because the new record has no _ItemId.
                    IsNew = true;
                    CurrentTran = newTran;
                }

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel.NewRecord", ex.Message);
                return false;
            }

        }
        /// <summary>
        /// Refreshes description and price from the misc code table when the record's misc code
        /// changes; an unknown code leaves the record unchanged.
        /// </summary>
        public async void MiscCodeChanged(object sender, EventArgs e)
        {
            if (CurrentTran == null)
            {
                return;
            }
            if (CurrentTran.MiscCode == null)
            {
                return;
            }

            // A code with no price sets Price to 0 and leaves the cost fields as they were.
            FSMiscCodes miscCode = await _miscCodes.GetRecordAsync(new Dictionary<string, string>() { { "MiscCode", Shared.ValueQuoted(CurrentTran.MiscCode) } } );
            if (miscCode != null)
            {
                CurrentTran.Description = miscCode.Description;
                if (miscCode.Price.HasValue)
                {
                    CurrentTran.Price = miscCode.Price.Value;
                    CurrentTran.MatlCost = CurrentTran.Price;
                    // A priced code puts the whole price into material cost and zeroes the other
                    // four parts; a price of 40 gives MatlCost 40 and zero for the rest.
                    CurrentTran.LbrCost = 0;
                    CurrentTran.FovhdCost = 0;
                    CurrentTran.VovhdCost = 0;
                    CurrentTran.OutCost = 0;
                }
                else
                {
                    CurrentTran.Price = 0;
                }
            }
        }
        /// <summary>
        /// Reloads the operation pick list for the record's order and newly chosen line.
        /// </summary>
        public async void SroLineChanged(object sender, EventArgs e)
        {
            if (CurrentTran == null)
            {
                return;
            }
            if (CurrentTran.SroLine == 0)
            {
                CurrentTran.SroOper = 0;
                SroOperListSource = null;
            }
            SroOperListSource = await _listSources.GetSROOperListSource(CurrentTran.SroNum, CurrentTran.SroLine);
        }
        /// <summary>
        /// Keeps Cost equal to the sum of the five cost parts, counting a missing part as zero.
        /// </summary>
        public void CostChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null)
                {
                    return;
                }

                decimal matlCost = 0;
                decimal lbrCost = 0;
                decimal fovhdCost = 0;
                decimal vovhdCost = 0;
                decimal outCost = 0;

                if (CurrentTran.MatlCost.HasValue)
                {
                    matlCost = CurrentTran.MatlCost.Value;
                }
                if (CurrentTran.LbrCost.HasValue)
                {
                    lbrCost = CurrentTran.LbrCost.Value;
                }
                if (CurrentTran.FovhdCost.HasValue)
                {
                    fovhdCost = CurrentTran.FovhdCost.Value;
                }
                if (CurrentTran.VovhdCost.HasValue)
                {
                    vovhdCost = CurrentTran.VovhdCost.Value;
                }
                if (CurrentTran.OutCost.HasValue)
                {
                    outCost = CurrentTran.OutCost.Value;
                }

                // For example material 10, labour 5 and the other three missing give Cost 15.
                CurrentTran.Cost = matlCost + lbrCost + fovhdCost + vovhdCost + outCost;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel.CostChanged", ex.Message);
            }
        }
        /// <summary>
        /// A price change moves the full price into material cost, zeroes the other parts and
        /// recomputes the extended price.
        /// </summary>
        public void PriceChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null)
                {
                    return;
                }

                if (CurrentTran.Price.HasValue)
                {
                    CurrentTran.MatlCost = CurrentTran.Price.Value;
                    CurrentTran.LbrCost = 0;
                    CurrentTran.VovhdCost = 0;
                    CurrentTran.FovhdCost = 0;
                    CurrentTran.OutCost = 0;
                    // Extended price is unit price times quantity, so Price 12.5 and Qty 4 give
                    // ExtPrice 50.
                    CurrentTran.ExtPrice = CurrentTran.Price.Value * CurrentTran.Qty;
                }
                else
                {
                    // A cleared price zeroes every cost part and the extended price.
                    CurrentTran.MatlCost = 0;
                    CurrentTran.LbrCost = 0;
                    CurrentTran.VovhdCost = 0;
                    CurrentTran.FovhdCost = 0;
                    CurrentTran.OutCost = 0;
                    CurrentTran.ExtPrice = 0;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel.PriceChanged", ex.Message);
            }
        }
        /// <summary>
        /// Applies an order-number remap reported for FSSROs to the open record, the stored rows
        /// and this view's filter; other senders or columns are ignored.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                if (sender == null)
                {
                    return;
                }
                if (rfield == null)
                {
                    return;
                }

                // Only order-number remaps raised for the FSSROs type are handled, and only when
                // both old and new values are present.
                if ((string)sender == typeof(FSSROs).Name)
                {
                    if ((rfield.OriginalValue == null) || (rfield.NewValue == null))
                    {
                        return;
                    }
                    if (rfield.ColumnName == "SroNum")
                    {
                        // The open record is updated only when it still carries the old number.
                        if ((CurrentTran != null) && (CurrentTran.SroNum == rfield.OriginalValue))
                        {
                            CurrentTran.SroNum = rfield.NewValue;
                        }
                        // Builds a copy of the filter with the SroNum entry swapped to the new
                        // number; bFound records whether the filter pointed at the remapped order
                        // at all.
                        bool bFound = false;
                        Dictionary<string, string> filter2 = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> k in _filter)
                        {
                            if ((k.Key == "SroNum") && (k.Value == Shared.ValueQuoted(rfield.OriginalValue)))
                            {
                                filter2.Add(k.Key, Shared.ValueQuoted(rfield.NewValue));
                                bFound = true;
                            }
                            else
                            {
                                filter2.Add(k.Key, k.Value);

                            }
                        }
                        if (bFound)
                        {
                            // The stored rows are updated with the old filter before it is
                            // replaced, because only the old filter still selects rows holding the
                            // old number.
                            db.UpdateRecordAsync("FSSROMiscs", "SroNum", rfield.NewValue, _filter);
                            _filter = filter2;
                            _sroNum = rfield.NewValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMiscViewModel.RemapKeys", ex.Message);
            }
        }
        public void SroOperChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Runs after each non-null CurrentTran assignment: refreshes the icons, loads the line and
        /// operation lists for the record's order, and derives IsNew from whether it has an
        /// _ItemId.
        /// </summary>
        private async void SetupAsync()
        {
            UIUpdate();
            SroLineListSource = await _listSources.GetSROLineListSource(CurrentTran.SroNum);
            SroOperListSource = await _listSources.GetSROOperListSource(CurrentTran.SroNum, CurrentTran.SroLine);
           
            // A record without an _ItemId has not been sent to the server yet, so the form treats
            // it as new.
            if (string.IsNullOrEmpty(CurrentTran._ItemId))
            {
                IsNew = true;
            }
            else
            {
                IsNew = false;

            }
        }

        /// <summary>
        /// Releases the local database wrapper after the base class cleanup; the instance should
        /// not run queries afterwards.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            db.Dispose(true);
        }

    }
}
