/*
 * Manages the lines of one service order. It loads matching FSSROLines rows from the local
 * database, groups them by SroNum for a list, and holds one CurrentLine for editing. The
 * constructor builds the database and REST integrations, then starts a background task that loads
 * lookup lists, custom field definitions and child collection captions, and refreshes unless told
 * to skip. Most commands first call Save(true) and go on to a related page only when that save
 * succeeds and is not skipped. Assigning CurrentLine snapshots a JSON copy into _origLine, which
 * Save later hands to SaveAsync. Order numbers are translated through LOCAL_RemapFields rows in
 * refresh and NewRecord, and RemapKeys rewrites the filter when an order number is remapped.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Works with two lists: SROLines and GroupedLines, which refresh rebuilds from _filter, and
    /// CurrentLine, the single line the detail page edits. Save, NewRecord and the change handlers
    /// all act on CurrentLine.
    /// </summary>
    public class ServiceOrderLineViewModel : BaseViewModel
    {
        /// <summary>
        /// Created by ClockOffFactory; ClockOnCommand uses it to toggle the clock state of the
        /// current line.
        /// </summary>
        private readonly IClockOff clockOff;
        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private FileImageSource _clockOnImage;
        private ObservableCollection<LookupViewModel> _filteredUnitListSource;
        private ObservableCollection<LookupViewModel> _filteredItemListSource;
        private ObservableCollection<LookupViewModel> _sroLineStatListSource;
        private ObservableCollection<LookupViewModel> _umListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        private ObservableCollection<LookupViewModel> _inspectTypeListSource;
        /// <summary>
        /// Rebuilt by refresh, with one group per SroNum and the lines in each group sorted by
        /// SroLine.
        /// </summary>
        private ObservableCollection<Grouping<string, string, string, FSSROLines>> _groupedLines;
        private FSSROLines _currentLine;
        /// <summary>
        /// A separate copy of CurrentLine made through a JSON round trip when CurrentLine is
        /// assigned. Save passes it to db.SaveAsync next to the edited line, so later edits to
        /// CurrentLine do not change it.
        /// </summary>
        private FSSROLines _origLine;
        /// <summary>
        /// Values are already quoted for the database layer, e.g. "SroNum" -&gt; "'1000'".
        /// RemapKeys swaps in a new dictionary when the order number is remapped.
        /// </summary>
        private Dictionary<string, string> _filter;
        private ListSources _listSources;
        private bool _isNew;
        /// <summary>
        /// Looks up SroNum remap rows (ColumnName, OriginalValue, NewValue) for refresh and
        /// NewRecord.
        /// </summary>
        private readonly DatabaseIntegration<LOCAL_RemapFields> remapdb;
        /// <summary>
        /// Order number that NewCommand passes to NewRecord. RemapKeys replaces it when the order
        /// number is remapped.
        /// </summary>
        public string _sroNum;
        /// <summary>
        /// When true, NewCommand returns without creating a line.
        /// </summary>
        public bool ServiceHistory = false;

        /// <summary>
        /// filter selects the lines to list. sroNum is the order that new lines belong to.
        /// SkipRefresh stops the first load from the background task. serviceHistory disables
        /// NewCommand.
        /// </summary>
        public ServiceOrderLineViewModel(Dictionary<string, string> filter, string sroNum = null, bool SkipRefresh = false, bool serviceHistory = false)
        {
            clockOff = ClockOffFactory.Create();
            _listSources = new ListSources();
            _sroNum = sroNum;
            ServiceHistory = serviceHistory;
            SROLines = new ObservableCollection<FSSROLines>();
            db = new DatabaseIntegration<FSSROLines>();
            remapdb = new DatabaseIntegration<LOCAL_RemapFields>();
            var version = new VersionSupport(Shared.LocalSettings);
            // The REST client gets the same filter and a VersionSupport built from local settings.
            // DeleteCommand uses it to remove lines that have an _ItemId.
            rest = new RESTIntegration<FSSROLines>(filter: filter, versionSupport: version);
            _filter = filter;

            // The async lambda is taken as an Action by new Task, so the task ends at its first
            // await and nothing waits for the loading. The constructor returns at once, and
            // UMListSource, PartnerListSource, InspectTypeListSource, CustomFields and ChildList
            // stay unset until their awaits finish.
            new Task(async () =>
            {
                UMListSource = await _listSources.GetUMListSource();
                PartnerListSource = await _listSources.GetPartnerListSource();
                InspectTypeListSource = await _listSources.GetInspectTypeListSource();
                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
                {
                    // Custom field definitions for the FSSROLines IDO, in Sequence order.
                    // HasCustom turns true only when at least one exists.
                    CustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROLines'" } }, "", 0, "Sequence ASC");
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
                {
                    // Child IDOs whose parent is FSSROLines. Their ListCaption values go into
                    // ChildList in the order the database returns them.
                    ChildCollections = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROLines'" } }, "", 0, "");
                    ChildList = new List<string>();
                    foreach (SLMobileDeviceChildIDOs child in ChildCollections)
                    {
                        ChildList.Add(child.ListCaption);
                    }
                }

                // Lines load only after all lookup lists have loaded, because the refresh is the
                // last step of this task.
                if (!SkipRefresh)
                {
                    await refresh(true);
                }
            }).Start();

            // Start empty so bindings have a collection. SetupAsync replaces both with the real
            // lists whenever a line is selected.
            _filteredItemListSource = new ObservableCollection<LookupViewModel>();
            _filteredUnitListSource = new ObservableCollection<LookupViewModel>();

            // Creates a new line for _sroNum. bRunForm is read before NewRecord because NewRecord
            // assigns CurrentLine. The detail page is pushed only when no line was open; if one
            // was open, that page is already showing and now displays the new line.
            NewCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (ServiceHistory)
                {
                    return;
                }

                bool bRunForm = CurrentLine == null;

                if (await NewRecord(_sroNum) && bRunForm)
                {
                    await App.NavPage.PushAsync(new ServiceOrderLine(this));
                }
            });

            // Refuses to delete a line that still has documents, notes or operations. The checks
            // run in that order, and the first match shows a toast and stops the command.
            DeleteCommand = new Command<FSSROLines>(async (FSSROLines record) =>
            {
                bool bReturn = false;

                using (var recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    // Documents are matched by the table name fs_sro_line and the line's
                    // RowPointer.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "TableName", "'fs_sro_line'" }, { "TableRowPointer", Shared.ValueQuoted(record.RowPointer) } }, "", 0, "");
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sLine));
                        return;
                    }
                }

                using (var recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro_line'" }, { "RefRowPointer", Shared.ValueQuoted(record.RowPointer) } }, "", 0, "");
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sLine));
                        return;
                    }
                }

                // Operations are matched by order number plus line number, with both values
                // quoted.
                var filters = new Dictionary<string, string>()
                {
                    { "SroNum", Shared.ValueQuoted(record.SroNum) },
                    { "SroLine", Shared.ValueQuoted(record.SroLine.ToString()) }
                };

                using (var recs = new DatabaseIntegration<FSSROOpers>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(filters, "", 0, "");
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sOperation, AppResources.sLine));
                        return;
                    }
                }

                // A line with an _ItemId is first deleted through REST, and the local row is
                // removed only if that call returns true. A line without one is removed only
                // locally.
                if (record._ItemId != null)
                {
                    bReturn = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                else
                {
                    bReturn = true;
                }

                if (bReturn)
                {
                    // The list is reloaded so the deleted line leaves GroupedLines.
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh(HasUI: true);
                }
            });

            // Clearing CurrentLine detaches the line's change handlers. The JSON round trip of
            // null also sets _origLine to null.
            BackCommand = new Command<FSSROLines>((FSSROLines nothing) =>
            {
                CurrentLine = null;
            });

            // Saves the line first, then toggles the clock through clockOff. Results holds
            // success, the new clocked-on state and its time, and only a successful result updates
            // the line and the icon.
            ClockOnCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                try
                {
                    if (CurrentLine == null)
                    {
                        return;
                    }

                    if (!await Save(true))
                    {
                        return;
                    }

                    var Results = await clockOff.Process(CurrentLine.SroNum, CurrentLine.SroLine, null);
                    if (Results.Item1)
                    {
                        CurrentLine.DerClockedOn = Results.Item2;
                        CurrentLine.DerClockedOnTime = Results.Item3;
                        if (CurrentLine.DerClockedOn)
                        {
                            ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                        }
                        else
                        {
                            ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Shared.WriteToLog(true, "ServiceOrderLineViewModel.ClockOnCommand", ex.Message, true, null, null);
                    MessagingCenter.Send<string>("", "UIUpdate");
                }
            });

            // Notes are linked by object name fs_sro_line and the line's RowPointer. The save
            // comes first so the line exists in storage before notes are attached to it.
            NotesCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                var filter = new Dictionary<string, string>() { { "NhObjectName", "'fs_sro_line'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentLine.RowPointer) } };
                ObjectNotesViewModel noteView = new ObjectNotesViewModel(filter, "fs_sro_line", CurrentLine.RowPointer);
                await App.NavPage.PushAsync(new ObjectNotes(noteView));
            });

            // Opens the document list for this line after the same save gate used by the other
            // attachment commands.
            DocumentsCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                await App.NavPage.PushAsync(new Documents("fs_sro_line", CurrentLine.RowPointer));
            });

            // Calls the platform IIntent service with true as its last argument. PhotoCommand
            // below makes the same call with false.
            CameraCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_line", CurrentLine.RowPointer, true);
            });

            PhotoCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_line", CurrentLine.RowPointer, false);
            });

            // Labor needs at least one operation on the order; any line of the order counts, since
            // the check filters only by SroNum. Without one a toast appears and no page opens. The
            // labor view model is filtered to this line with Type 'A'.
            LaborCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                using (var tmpRecs = new DatabaseIntegration<FSSROOpers>())
                {
                    if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) } }) != null)
                    {
                        var filter = new Dictionary<string, string>()
                        {
                            { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                            { "SroLine", Shared.ValueQuoted(CurrentLine.SroLine.ToString()) },
                            { "Type", "'A'" }
                        };
                        var labVM = await ServiceOrderLaborVMFactory.CreateAsync(filter, CurrentLine.SroNum, CurrentLine.SroLine);
                        await App.NavPage.PushAsync(new ServiceOrderLaborTrans(labVM));
                    }
                    else
                    {
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                }
            });

            // Same gate and filter as LaborCommand, opening the miscellaneous transactions page.
            MiscCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                using (var tmpRecs = new DatabaseIntegration<FSSROOpers>())
                {
                    if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) } }) != null)
                    {
                        var filter = new Dictionary<string, string>()
                        {
                            { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                            { "SroLine", Shared.ValueQuoted(CurrentLine.SroLine.ToString()) },
                            { "Type", "'A'" }
                        };
                        var miscVM = new ServiceOrderMiscViewModel(filter, CurrentLine.SroNum, CurrentLine.SroLine);
                        await App.NavPage.PushAsync(new ServiceOrderMiscTrans(miscVM));
                    }
                    else
                    {
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                }
            });

            // Same gate and filter as LaborCommand, opening the material transactions page.
            MatlCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                using (var tmpRecs = new DatabaseIntegration<FSSROOpers>())
                {
                    if (await tmpRecs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) } }) != null)
                    {
                        var filter = new Dictionary<string, string>()
                        {
                            { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                            { "SroLine", Shared.ValueQuoted(CurrentLine.SroLine.ToString()) },
                            { "Type", "'A'" }
                        };
                        var matlVM = new ServiceOrderMatlViewModel(filter, CurrentLine.SroNum, CurrentLine.SroLine);
                        await App.NavPage.PushAsync(new ServiceOrderMatlTrans(matlVM));
                    }
                    else
                    {
                        Shared.DoToast(string.Format(AppResources.mEMustExistFor0, AppResources.sOperation, AppResources.sSRO));
                    }
                }
            });

            // Runs SignOffCommand with IsEstimate false. The property is read when this command
            // executes, so it is set by then even though it is assigned below.
            WorkOrderCommand = new Command<FSSROLines>((FSSROLines nothing) =>
            {
                SignOffCommand.Execute(false); ;
            });

            // Saves, then builds a WorkOrderViewModel of type "S" for this line. The model is
            // refreshed before its page is pushed, so the page opens with data loaded.
            SignOffCommand = new Command<bool>(async (bool IsEstimate) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                if (CurrentLine != null)
                {
                    var filter = new Dictionary<string, string>()
                    {
                        { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                        { "SroLine", Shared.ValueQuoted(CurrentLine.SroLine.ToString()) }
                    };

                    WorkOrderViewModel woView = new WorkOrderViewModel(filter, "S", CurrentLine.SroNum, CurrentLine.SroLine.ToString(), null, IsEstimate);
                    await woView.refresh();
                    await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                }
            });

            // Acts only when the line has both a serial number and an item; otherwise nothing
            // happens and no save is made. The unit view model comes from the factory on the main
            // page, which must be a MenuDetailPage for the cast to work.
            UnitCommand = new Command<FSSROLines>(async (FSSROLines nothing) =>
            {
                if (CurrentLine != null)
                {
                    if (CurrentLine.SerNum != null && CurrentLine.Item != null)
                    {
                        if (!await Save(true))
                        {
                            return;
                        }
                        Dictionary<string, string> unitFilter = new Dictionary<string, string>
                        {
                            { "SerNum", Shared.ValueQuoted(CurrentLine.SerNum) },
                            { "Item", Shared.ValueQuoted(CurrentLine.Item) }
                        };
                        var units = await ((MenuDetailPage)Application.Current.MainPage).unitViewModelFactory.Create(unitFilter, false, true);
                        // The detail page opens only if a unit with this serial number and item
                        // exists in the database.
                        units.CurrentUnit = await units.db.GetRecordAsync(unitFilter);
                        if (units.CurrentUnit != null)
                        {
                            await App.NavPage.PushAsync(new UnitDetail(units));
                        }
                    }
                }
            });

            // Opens the operations list for the current line after saving it.
            OperationCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                var operVM = new ServiceOrderOperViewModel(new Dictionary<string, string>
                {
                    { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                    { "SroLine", CurrentLine.SroLine.ToString() }
                }, CurrentLine.SroNum, CurrentLine.SroLine);
                await App.NavPage.PushAsync(new ServiceOrderOperations(operVM));
            });

            // Creates the inspections view model for this line and refreshes it before pushing the
            // page.
            InspectionCommand = new Command<FSSROs>(async (FSSROs nothing) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                var SROInspections = new ServiceOrderInspectionViewModel(new Dictionary<string, string>
                {
                    { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) },
                    { "SroLine", CurrentLine.SroLine.ToString() }
                }, CurrentLine.SroNum, CurrentLine.SroLine, true);
                await SROInspections.refresh();
                await App.NavPage.PushAsync(new ServiceOrderInspections(SROInspections));
            });

            // selection names one of the child collections. CallCustomChild receives the runtime
            // properties of FSSROLines together with the current line and the custom field
            // definitions.
            ChildCommand = new Command<string>(async (string selection) =>
            {
                if (!await Save(true))
                {
                    return;
                }
                if (CurrentLine != null)
                {
                    PropertyInfo[] propInfos = typeof(FSSROLines).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentLine, propInfos, CustomFields);
                }
            });
        }

        /// <summary>
        /// Attachment icon: UIUpdate sets it green when documents exist for the line and plain when
        /// none do.
        /// </summary>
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

        /// <summary>
        /// Notes icon: UIUpdate sets it green when notes exist for the line and plain when none do.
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
        /// Clock icon, set from DerClockedOn by UIUpdate and by ClockOnCommand.
        /// </summary>
        public FileImageSource ClockOnImage
        {
            get
            {
                return _clockOnImage;
            }

            set
            {
                _clockOnImage = value;
                RaisePropertyChanged("ClockOnImage");
            }
        }

        /// <summary>
        /// True for a line created by NewRecord until the next Save. CurrentLine_StatChanged also
        /// sets it. Save runs its duplicate line-number check only while this is true.
        /// </summary>
        public bool IsNew
        {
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
        /// The setter first detaches the three change handlers when a line is cleared, then stores
        /// the new line. It snapshots the line into _origLine, raises the change, and starts
        /// SetupAsync without waiting for it.
        /// </summary>
        public FSSROLines CurrentLine
        {
            get
            {
                return _currentLine;
            }
            set
            {
                if (_currentLine != null && value == null)
                {
                    _currentLine.ItemChanged -= CurrentLine_ItemChanged;
                    _currentLine.SerNumChanged -= CurrentLine_SerNumChanged;
                    _currentLine.StatChanged -= CurrentLine_StatChanged;
                }
                _currentLine = value;
                // Serializing and deserializing gives _origLine its own object, so edits made
                // through CurrentLine do not reach the snapshot.
                var json = JsonConvert.SerializeObject(value);
                _origLine = JsonConvert.DeserializeObject<FSSROLines>(json);
                RaisePropertyChanged("CurrentLine");
                SetupAsync();
            }
        }

        /// <summary>
        /// Passed through from ListSources, which holds the search text for the unit picker.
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

        /// <summary>
        /// Local store of lines, used by refresh, Save, NewRecord, DeleteCommand and RemapKeys.
        /// Cleanup disposes it.
        /// </summary>
        public DatabaseIntegration<FSSROLines> db { get; set; }
        public RESTIntegration<FSSROLines> rest { get; set; }

        /// <summary>
        /// Flat list of the lines from the last refresh, in the order the query returned them.
        /// GroupedLines is built from it.
        /// </summary>
        public ObservableCollection<FSSROLines> SROLines { get; set; }

        public ObservableCollection<Grouping<string, string, string, FSSROLines>> GroupedLines
        {
            get
            {
                return _groupedLines;
            }

            set
            {
                _groupedLines = value;
                RaisePropertyChanged("GroupedLines");
            }
        }

        /// <summary>
        /// Built on first read with two entries: "O" for open and "C" for closed.
        /// </summary>
        public ObservableCollection<LookupViewModel> SroLineStatListSource
        {
            get
            {
                if (_sroLineStatListSource == null)
                {
                    _sroLineStatListSource = new ObservableCollection<LookupViewModel>()
                    {
                        new LookupViewModel() { field1="O", field2 = AppResources.sOpen },
                        new LookupViewModel() { field1="C", field2 = AppResources.sClosed }
                    };
                }
                return _sroLineStatListSource;
            }
        }

        public ObservableCollection<LookupViewModel> FilteredItemListSource
        {
            get
            {
                return _filteredItemListSource;
            }

            set
            {
                _filteredItemListSource = value;
                RaisePropertyChanged("FilteredItemListSource");
            }
        }

        public ObservableCollection<LookupViewModel> FilteredUnitListSource
        {
            get
            {
                return _filteredUnitListSource;
            }

            set
            {
                _filteredUnitListSource = value;
                RaisePropertyChanged("FilteredUnitListSource");
            }
        }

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

        public ObservableCollection<LookupViewModel> InspectTypeListSource
        {
            get
            {
                return _inspectTypeListSource;
            }

            set
            {
                _inspectTypeListSource = value;
                RaisePropertyChanged("InspectTypeListSource");
            }
        }

        /// <summary>
        /// All command properties are assigned once in the constructor and typed to their own
        /// parameter types.
        /// </summary>
        public ICommand NewCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        public ICommand ClockOnCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand LaborCommand { get; protected set; }
        public ICommand MiscCommand { get; protected set; }
        public ICommand MatlCommand { get; protected set; }
        public ICommand WorkOrderCommand { get; protected set; }
        public ICommand SignOffCommand { get; protected set; }
        public ICommand OperationCommand { get; protected set; }
        public ICommand UnitCommand { get; protected set; }
        public ICommand InspectionCommand { get; protected set; }

        /// <summary>
        /// Sets the three icons for the current line by checking the database for documents and
        /// notes. It is async void, so callers such as SetupAsync continue before the icons change.
        /// </summary>
        public override async void UIUpdate() //ServiceOrderLineViewModel
        {
            if (CurrentLine != null)
            {
                using (var docs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(CurrentLine.RowPointer) }, { "TableName", "'fs_sro_line'" } }, "", 0, "");
                    if (docs.AllRecords.Count > 0)
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    }
                    else
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                    }
                }
                using (var notes = new DatabaseIntegration<SLObjectNotes>())
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro_line'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentLine.RowPointer) } }, "", 0, "");
                    if (notes.AllRecords.Count > 0)
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    }
                    else
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                    }
                }
                if (CurrentLine.DerClockedOn)
                {
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                }
                else
                {
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                    // A line that is not clocked on has its clock-on time cleared, so a stale time
                    // is not shown.
                    CurrentLine.DerClockedOnTime = null;
                }
            }
        }

        /// <summary>
        /// Loads lines matching _filter into SROLines and GroupedLines. InRefresh blocks
        /// overlapping calls, which return false, and a null filter also returns false. With HasUI
        /// true the grouped list is published on the main thread.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                if (InRefresh)
                {
                    return false;
                }
                if (_filter == null)
                {
                    return false;
                }
                InRefresh = true;
                // Lines are ordered by SroNum and then SroLine.
                var records = await db.GetRecordsAsync(_filter, "", 0, "SroNum,SroLine ASC");

                // When nothing matches, the SroNum filter value is translated through the remap
                // table and the query runs again. Example: "'TBD1'" starts with the quoted TBD
                // prefix, so the row with OriginalValue 'TBD1' is looked up and its NewValue
                // becomes the new filter value. A non-TBD value is looked up by NewValue and
                // translated back to its OriginalValue.
                if (records.Count == 0)
                {
                    string remapval = null;
                    Dictionary<string, string> tmpfilter = new Dictionary<string, string>();
                    foreach (var pair in _filter)
                    {
                        if (pair.Key == "SroNum")
                        {
                            var tmpval = pair.Value;
                            // Filter values carry their quotes, so the prefix test includes the
                            // leading quote.
                            if (tmpval.StartsWith("\'TBD"))
                            {
                                remapval = (await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "\'SroNum\'" }, { "OriginalValue", tmpval } }))?.NewValue;
                            }
                            else
                            {
                                remapval = (await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "\'SroNum\'" }, { "NewValue", tmpval } }))?.OriginalValue;
                            }
                            tmpfilter.Add(pair.Key, Shared.ValueQuoted(remapval));
                        }
                        else
                        {
                            // All keys other than SroNum are copied into the retry filter
                            // unchanged.
                            tmpfilter.Add(pair.Key, pair.Value);
                        }
                    }
                    // If no remap row was found, no second query runs and the empty result stands.
                    if (remapval != null)
                    {
                        records = await db.GetRecordsAsync(tmpfilter, "", 0, "SroNum,SroLine ASC");
                    }
                }

                // SROLines is cleared and refilled in place rather than replaced, so anything
                // bound to the same instance sees the change.
                SROLines.Clear();
                foreach (FSSROLines s in records)
                {
                    SROLines.Add(s);
                }
                // Groups follow SroNum order and keep the lines sorted by SroLine inside each
                // group. Each group is keyed by its SroNum, with empty strings as its second and
                // third keys.
                var Sorted =
                 from line in SROLines
                 orderby line.SroNum, line.SroLine ascending
                 group line by line.SroNum into lineGroup
                 select new Grouping<string, string, string, FSSROLines>(lineGroup.Key, "", "", lineGroup);

                if (HasUI)
                {
                    // InRefresh is cleared only inside the dispatched action, so another refresh
                    // stays blocked until the list has been published. The method still returns
                    // true before that happens.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        GroupedLines = new ObservableCollection<Grouping<string, string, string, FSSROLines>>(Sorted);
                        NoRecords = (GroupedLines?.Count == 0);
                        InRefresh = false;
                    });
                }
                else
                {
                    GroupedLines = new ObservableCollection<Grouping<string, string, string, FSSROLines>>(Sorted);
                    NoRecords = (GroupedLines?.Count == 0);
                    InRefresh = false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Clearing InRefresh here keeps a failed load from blocking every later refresh.
                Shared.WriteToLog(true, "ServiceOrderLineViewModel Refresh", ex.Message, true, null, null);
                InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Saves CurrentLine through db.SaveAsync and returns true when no line is open. With
        /// checkSkip, a save the user chose to skip counts as a failure. SkipPrompt is passed on as
        /// bSkipPrompt.
        /// </summary>
        public async Task<bool> Save(bool checkSkip = false, bool SkipPrompt = false)
        {
            try
            {
                if (CurrentLine != null)
                {
                    if (IsNew)
                    {
                        // Duplicate check for new lines. The check covers all stored lines of the
                        // same order number but itself, and a matching SroLine rejects the save with a toast.
                        using (var recs = new DatabaseIntegration<FSSROLines>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentLine.SroNum) } }))
                        {
                            foreach (FSSROLines s in recs.AllRecords)
                            {
                                if (s.SroLine == CurrentLine.SroLine && s.RowPointer != CurrentLine.RowPointer)
                                {
                                    Shared.DoToast(string.Format(AppResources.mEExist2, new object[] { AppResources.sLine, AppResources.sSRO, CurrentLine.SroNum, AppResources.sLine, CurrentLine.SroLine.ToString() }));
                                    return false;
                                }
                            }
                        }
                    }
                    // IsNew is cleared before the save is tried, so a later failure does not
                    // restore it.
                    IsNew = false;
                    // InValidation is held while ExpandSerial rewrites SerNum, so
                    // CurrentLine_SerNumChanged and CurrentLine_ItemChanged return early instead
                    // of doing their lookups.
                    InValidation = true;
                    CurrentLine.SerNum = await Shared.ExpandSerial(CurrentLine.SerNum);
                    InValidation = false;
                    // The snapshot taken when the line was assigned is passed in next to the
                    // edited line.
                    var data = await db.SaveAsync(CurrentLine, _origLine, bSkipPrompt: SkipPrompt); ;

                    // A different record coming back from SaveAsync triggers a reload of the list.
                    if (CurrentLine != data.record)
                    {
                        await refresh(HasUI: true);
                    }
                    // Example: result true with skipSave true returns false here, so the commands
                    // do not navigate, while Save() with checkSkip false returns true.
                    if (checkSkip)
                    {
                        return data.result && !data.skipSave;
                    }
                    else
                    {
                        return data.result;
                    }
                }
                return true;

            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLineViewModel.Save", ex.Message, true, null, null);
                // Clears the flag in case ExpandSerial threw while it was set.
                InValidation = false;
                return false;
            }

        }

        /// <summary>
        /// Prepares a new open line for order sroNum and makes it the current line. It fails with a
        /// toast when the order is not found. sroNum must not be null, because StartsWith is called
        /// on it.
        /// </summary>
        public async Task<bool> NewRecord(string sroNum)
        {
            try
            {
                var tmpSROs = new DatabaseIntegration<FSSROs>();
                var ParmDB = new DatabaseIntegration<FSParms>();
                var ServParm = await ParmDB.GetRecordAsync();

                int maxLine = 0;

                string sroList = Shared.ValueQuoted(sroNum);

                // Translates the order number in either direction: a TBD number is looked up by
                // OriginalValue, any other number by NewValue.
                string remapval = null;
                if (sroNum.StartsWith("TBD"))
                {
                    remapval = (await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "\'SroNum\'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } }))?.NewValue;
                }
                else
                {
                    remapval = (await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "\'SroNum\'" }, { "NewValue", Shared.ValueQuoted(sroNum) } }))?.OriginalValue;
                }
                if (remapval != null)
                {
                    // When a mapping exists, the filter value becomes a parenthesised pair of both
                    // quoted numbers, e.g. ('1000','TBD1'). It is used for both the order lookup
                    // and the line lookup below.
                    sroList = "(" + Shared.ValueQuoted(remapval) + "," + Shared.ValueQuoted(sroNum) + ")";
                }

                FSSROs tmpSRO = await tmpSROs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", sroList } });
                // A missing order, or one without a RowPointer, stops the creation with a toast.
                if (tmpSRO == null || tmpSRO.RowPointer == null)
                {
                    Shared.DoToast(string.Format(AppResources.mEMustExistIs, AppResources.sSRO, AppResources.sStatus, AppResources.sOpen));
                    return false;
                }
                // The line already open is saved before it is replaced. If that save fails, no new
                // line is created.
                if (!await Save())
                {
                    return false;
                }
                FSSROLines newLine = new FSSROLines();
                var records = await db.GetRecordsAsync(new Dictionary<string, string>() { { "SroNum", sroList } }, "", 0, "");
                // A fresh GUID gives the line its RowPointer. Partner and product code come from
                // local settings and the order.
                newLine.RowPointer = System.Guid.NewGuid().ToString();
                newLine.PartnerId = Shared.LocalSettings.gPartner;
                newLine.SroNum = tmpSRO.SroNum;
                newLine.ProductCode = tmpSRO.ProductCode;
                newLine.Stat = "O";

                for (int i = 0; i < records.Count; i++)
                {
                    if (records[i].SroLine > maxLine)
                    {
                        maxLine = records[i].SroLine;
                    }
                }
                maxLine = maxLine + 1;
                newLine.SroLine = maxLine;

                newLine.BillCode = tmpSRO.BillCode;
                newLine.BillType = tmpSRO.BillType;

                // Bill code and bill type fall back to the FSParms record only when the order has
                // none and parameters exist.
                if (tmpSRO.BillCode == null && ServParm != null)
                {
                    newLine.BillCode = ServParm.BillCode;
                }
                if (tmpSRO.BillType == null && ServParm != null)
                {
                    newLine.BillType = ServParm.BillType;
                }
                newLine.Enabled = true;
                newLine.SerNumEnabled = true;
                // CurrentLine is assigned before IsNew is set. SetupAsync sees Stat "O" and
                // enables the line, and IsNew then allows the duplicate check in the next Save.
                CurrentLine = newLine;
                IsNew = true;
                return true;
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLineViewModel.NewRecord", ex.Message, true, null, null);
                return false;
            }
        }

        /// <summary>
        /// Fills Description and UM from the item record when the line's item changes. It does
        /// nothing while Save is validating or when Item is null.
        /// </summary>
        public async void CurrentLine_ItemChanged(object sender, System.EventArgs e)
        {
            if (CurrentLine.Item == null) return;
            if (InValidation) return;

            SLItems a;
            // Only an empty string reaches this branch, since null returned above. It clears the
            // description and sets QtyConv to 0.
            if (string.IsNullOrEmpty(CurrentLine.Item))
            {
                CurrentLine.Description = null;
                a = null;
                CurrentLine.QtyConv = 0;
            }
            else
            {
                a = await new DatabaseIntegration<SLItems>().GetRecordAsync(new Dictionary<string, string>() { { "Item", Shared.ValueQuoted(CurrentLine.Item) } });
                if (a != null)
                {
                    // A returned record with a null Item is treated as not found.
                    if (a.Item == null)
                    {
                        a = null;
                    }
                }
                // A quantity conversion of 0 is raised to 1 whenever an item is entered, even if
                // no item record was found.
                if (CurrentLine.QtyConv == 0)
                {
                    CurrentLine.QtyConv = 1;
                }
            }
            if (a != null)
            {
                CurrentLine.Description = a.Description;
                CurrentLine.UM = a.UM;
            }
        }

        #region Remap Functions
        /// <summary>
        /// Reacts only to an FSSROs SroNum remap that has both an old and a new value. It moves
        /// CurrentLine, the stored lines and _filter from the old number to the new one.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                if (sender == null) return;
                if (rfield == null) return;
                if (sender.ToString() == "FSSROs")
                {
                    if (rfield.OriginalValue == null) return;
                    if (rfield.NewValue == null) return;
                    if (rfield.ColumnName == "SroNum")
                    {
                        if (CurrentLine != null)
                        {
                            // The open line is renamed only when it carries the old number.
                            if (CurrentLine.SroNum == rfield.OriginalValue)
                            {
                                CurrentLine.SroNum = rfield.NewValue;
                            }
                        }
                        if (_filter != null)
                        {
                            bool filterChanged = false;
                            Dictionary<string, string> newFilter = new Dictionary<string, string>();
                            foreach (var pair in _filter)
                            {
                                // Filter values are quoted, so the old number is quoted before
                                // comparing.
                                if (pair.Key == "SroNum" && pair.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                {
                                    newFilter.Add(pair.Key, Shared.ValueQuoted(rfield.NewValue));
                                    filterChanged = true;
                                }
                                else
                                {
                                    newFilter.Add(pair.Key, pair.Value);
                                }
                            }
                            if (filterChanged)
                            {
                                // The stored lines are updated with the filter from before the
                                // swap, which still selects them by the old number. The call is
                                // not awaited.
                                db.UpdateRecordAsync("FSSROLines", "SroNum", rfield.NewValue, _filter);
                                _filter = newFilter;
                                // Later NewCommand calls then create lines under the new number.
                                _sroNum = rfield.NewValue;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLineViewModel.RemapKeys", ex.Message, true, null, null);
            }
        }
        #endregion

        /// <summary>
        /// Runs when the line's status changes. Closing a line whose _ItemId is empty or "uploaded"
        /// shows a toast and sets the status back to "O". Enabled then follows the status.
        /// </summary>
        public void CurrentLine_StatChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (CurrentLine.Stat == "C")
                {
                    if (string.IsNullOrEmpty(CurrentLine._ItemId) || CurrentLine._ItemId == "uploaded") //If the line has not been uploaded then display warning
                    {
                        Shared.DoToast(string.Format(AppResources.mWNoCompare1, AppResources.sLine, AppResources.sClosed, AppResources.sState, AppResources.sNew));
                        CurrentLine.Stat = "O";
                    }
                }
                if (CurrentLine.Stat == "C")
                {
                    CurrentLine.Enabled = false;
                }
                else
                {
                    CurrentLine.Enabled = true;
                }
                // IsNew is true only for a line whose _ItemId is empty or "uploaded" and that is
                // still enabled. Example: such a line at status "O" gets IsNew true; a line with
                // any other _ItemId always gets false.
                if (string.IsNullOrEmpty(CurrentLine._ItemId) || CurrentLine._ItemId == "uploaded")  //If the line has not been uploaded then enable editing
                {
                    if (CurrentLine.Enabled)
                    {
                        IsNew = true;
                    }
                    else
                    {
                        IsNew = false;
                    }
                }
                else
                {
                    IsNew = false;
                }
                // An empty serial field follows Enabled. A filled one keeps its current
                // SerNumEnabled.
                if (string.IsNullOrEmpty(CurrentLine.SerNum))
                {
                    CurrentLine.SerNumEnabled = CurrentLine.Enabled;
                }
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLineViewModel StatChanged", ex.Message, true, null, null);
            }
        }

        /// <summary>
        /// Runs when the serial number changes, unless Save is validating. A cleared serial number
        /// re-enables the field and takes the item's description, or null when there is no item. A
        /// filled one copies the unit's description, item and UM.
        /// </summary>
        public async void CurrentLine_SerNumChanged(object sender, System.EventArgs e)
        {
            if (CurrentLine == null) return;
            if (InValidation) return;

            if (string.IsNullOrEmpty(CurrentLine.SerNum))
            {
                FSUnits unit = null;
                CurrentLine.SerNumEnabled = CurrentLine.Enabled;
                if (!string.IsNullOrEmpty(CurrentLine.Item))
                {
                    using (var Items = new DatabaseIntegration<SLItems>())
                    {
                        var iteminfo = await Items.GetRecordAsync(new Dictionary<string, string>() { { "Item", Shared.ValueQuoted(CurrentLine.Item) } });
                        if (iteminfo != null)
                        {
                            CurrentLine.Description = iteminfo.Description;
                        }
                        // Returns even when no item record is found, leaving the description
                        // unchanged.
                        return;
                    }
                }
                CurrentLine.Description = null;
                return;
            }
            else
            {
                using (var units = new DatabaseIntegration<FSUnits>())
                {
                    FSUnits unit = await units.GetRecordAsync(new Dictionary<string, string>() { { "SerNum", Shared.ValueQuoted(CurrentLine.SerNum) } });
                    if (unit != null)
                    {
                        CurrentLine.Description = unit.Description;
                        // Setting the item from the unit ties the line's item to the serial
                        // number.
                        CurrentLine.Item = unit.Item;
                        using (var Items = new DatabaseIntegration<SLItems>())
                        {
                            var iteminfo = await Items.GetRecordAsync(new Dictionary<string, string>() { { "item", Shared.ValueQuoted(unit.Item) } });
                            if (iteminfo != null)
                            {
                                CurrentLine.UM = iteminfo.UM;
                                // The item's description is used only when the unit has none.
                                if (string.IsNullOrEmpty(CurrentLine.Description))
                                {
                                    CurrentLine.Description = iteminfo.Description;
                                }
                            }
                        }
                    }

                    // Once a serial number is entered, the field is locked and QtyConv set to 1,
                    // whether or not a matching unit exists.
                    CurrentLine.SerNumEnabled = false;
                    CurrentLine.QtyConv = 1;
                }
            }
        }

        /// <summary>
        /// Runs after each CurrentLine assignment. It sets Enabled from the status, locks the
        /// serial field when a serial number is present, starts UIUpdate without waiting for it,
        /// then loads the item and unit picker lists.
        /// </summary>
        private async void SetupAsync()
        {
            if (CurrentLine != null)
            {
                if (CurrentLine.Stat == "C")
                {
                    CurrentLine.Enabled = false;
                }
                else
                {
                    CurrentLine.Enabled = true;
                }
                // Only a null serial number leaves the field editable; an empty string locks it
                // here.
                if (CurrentLine.SerNum == null)
                {
                    CurrentLine.SerNumEnabled = CurrentLine.Enabled;
                }
                else
                {
                    CurrentLine.SerNumEnabled = false;
                }
                UIUpdate();
                FilteredItemListSource = await _listSources.GetItemListSource();
                FilteredUnitListSource = await _listSources.GetUnitListSource();
            }
        }
        /// <summary>
        /// Releases the picker lists and disposes db, so this view model cannot load or save
        /// afterwards.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            FilteredItemListSource = null;
            FilteredUnitListSource = null;
            db.Dispose(true);
        }
    }
}
