/*
 * Keeps the list of operations on a service order line and the single operation being edited in
 * step with the local database. The constructor builds the fixed lookup lists at once. A
 * background task then loads the other lookups, the custom-field and child-collection metadata,
 * and runs refresh. refresh reads matching rows from the local store and groups them by order
 * number and line into GroupedOpers. Assigning CurrentOper keeps a JSON deep copy in _origOper,
 * which Save later passes to db.SaveAsync as the baseline, and then starts UIUpdate. Most commands
 * first call Save(true) and stop when it fails or was skipped. RemapKeys rewrites the filter when
 * an order number is remapped.
 */
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// View model for the operations of one service order line, with list, edit, delete and
    /// navigation commands bound by the pages it is handed to.
    /// </summary>
    public class ServiceOrderOperViewModel : BaseViewModel
    {
        /// <summary>
        /// Icon for the attachments button. UIUpdate picks one of two images, depending on whether
        /// any document rows point at the current operation's RowPointer.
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
        /// Icon for the notes button. UIUpdate picks one of two images, depending on whether any
        /// note rows reference the current operation under the fs_sro_oper object name.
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
        /// Icon for the clock button, chosen from CurrentOper.DerClockedOn. UIUpdate sets it, and
        /// ClockOnCommand sets it again after a successful clock call.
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
        /// True after NewRecord, and when SetEnabled finds an enabled record with no _ItemId or the
        /// "uploaded" marker. Save runs its duplicate-number check only while this is true, then
        /// clears it.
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
        /// The operation being edited. Each assignment also replaces _origOper with a separate
        /// copy, so edits made later through the bound page do not reach the baseline that Save
        /// compares against.
        /// </summary>
        public FSSROOpers CurrentOper
        {
            get
            {
                return _currentOper;
            }
            set
            {
                _currentOper = value;
                // The serialize and deserialize round trip gives a deep copy rather than a second
                // reference to the same object. A null value comes back as null.
                string serialized = JsonConvert.SerializeObject(value);
                _origOper = JsonConvert.DeserializeObject<FSSROOpers>(serialized);

                RaisePropertyChanged("CurrentOper");
                // Clearing the selection, as BackCommand does, skips UIUpdate, because every step
                // there reads CurrentOper.
                if (value != null)
                {
                    UIUpdate();
                }
            }
        }

        /// <summary>
        /// Rebuilt by refresh. Each group's first key is SroNum and its second is SroLine as a
        /// string; the third key is always null here.
        /// </summary>
        public ObservableCollection<Grouping<string, string, string, FSSROOpers>> GroupedOpers
        {
            get
            {
                return _groupedOpers;
            }

            set
            {
                _groupedOpers = value;
                RaisePropertyChanged("GroupedOpers");
            }
        }

        /// <summary>
        /// Local store for operation rows, used by refresh, Save, NewRecord and DeleteCommand.
        /// Cleanup disposes it.
        /// </summary>
        public DatabaseIntegration<FSSROOpers> db { get; set; }
        /// <summary>
        /// Remote endpoint built from the same filter. Here it is used only by DeleteCommand, for
        /// records that have an _ItemId.
        /// </summary>
        public RESTIntegration<FSSROOpers> rest { get; set; }
        /// <summary>
        /// Flat list of the rows last read by refresh. It is cleared and refilled before each
        /// regrouping.
        /// </summary>
        public ObservableCollection<FSSROOpers> SROOpers { get; set; }
        public ObservableCollection<LookupViewModel> StatListSource
        {
            get
            {
                return _statListSource;
            }

            set
            {
                _statListSource = value;
                RaisePropertyChanged("StatListSource");
            }
        }

        /// <summary>
        /// Fixed bill type choices C and P. SetEnabled turns on BillTypeEnabled only when the
        /// operation's BillType is "P".
        /// </summary>
        public ObservableCollection<LookupViewModel> BillTypeListSource
        {
            get
            {
                return _billTypeListSource;
            }

            set
            {
                _billTypeListSource = value;
                RaisePropertyChanged("BillTypeListSource");
            }
        }

        /// <summary>
        /// Fixed list of six bill code values with localized captions, built once in the
        /// constructor.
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
        /// Filled by the constructor's background task, so it stays null until that task reaches
        /// this assignment.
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
        /// Filled by the background task before the partner list. The description for a chosen code
        /// is looked up separately in CurrentOper_OperCodeChanged.
        /// </summary>
        public ObservableCollection<LookupViewModel> OperCodeListSource
        {
            get
            {
                return _operCodeListSource;
            }

            set
            {
                _operCodeListSource = value;
                RaisePropertyChanged("OperCodeListSource");
            }
        }

        /// <summary>
        /// Lines of the current operation's order. UIUpdate reloads it each time a non-null
        /// operation is assigned.
        /// </summary>
        public ObservableCollection<LookupViewModel> SroLineListSource
        {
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
        /// new hides the base class properties of the same name, so code that reaches this object
        /// through a BaseViewModel reference gets the base members, not these.
        /// </summary>
        public new ICommand NewCommand { get; protected set; }
        public new ICommand DeleteCommand { get; protected set; }
        /// <summary>
        /// Drops the edited operation without saving it.
        /// </summary>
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
        public ICommand ReasonCommand { get; protected set; }

        /// <summary>
        /// Created by ClockOffFactory. Its Process call returns a tuple of success flag, clocked-on
        /// flag and clock time, which ClockOnCommand reads.
        /// </summary>
        private readonly IClockOff clockOff;

        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private FileImageSource _clockOnImage;

        /// <summary>
        /// Table pairing an original order number with its new value. refresh and NewRecord use it
        /// to try the other form of a number when the given one finds nothing.
        /// </summary>
        private DatabaseIntegration<LOCAL_RemapFields> remapdb;

        private ObservableCollection<LookupViewModel> _statListSource;
        private ObservableCollection<LookupViewModel> _billTypeListSource;
        private ObservableCollection<LookupViewModel> _billCodeListSource;
        private ObservableCollection<LookupViewModel> _sroLineListSource;
        private ObservableCollection<LookupViewModel> _operCodeListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        private FSSROOpers _currentOper;
        private FSSROOpers _origOper;
        /// <summary>
        /// Column-to-value conditions whose values are already quoted. refresh queries with it, and
        /// RemapKeys swaps in a rewritten copy when the order number changes.
        /// </summary>
        private Dictionary<string, string> _filter;
        private ListSources _listSources;
        private ObservableCollection<Grouping<string, string, string, FSSROOpers>> _groupedOpers;
        private bool _isNew;
        /// <summary>
        /// Order number and line handed to NewRecord by NewCommand. RemapKeys replaces _sroNum when
        /// the order number is remapped.
        /// </summary>
        public string _sroNum;
        public int _sroLine;

        /// <summary>
        /// filter holds the quoted conditions for the list, and sroNum and sroLine are the defaults
        /// for new operations. SkipRefresh leaves the initial refresh out of the background task.
        /// Commands are wired after the task is started, so the constructor returns before the
        /// lists and data arrive.
        /// </summary>
        public ServiceOrderOperViewModel(Dictionary<string, string> filter, string sroNum, int sroLine, bool SkipRefresh = false)
        {
            clockOff = ClockOffFactory.Create();

            _listSources = new ListSources();

            _sroNum = sroNum;
            _sroLine = sroLine;

            SROOpers = new ObservableCollection<FSSROOpers>();
            db = new DatabaseIntegration<FSSROOpers>(true);
            remapdb = new DatabaseIntegration<LOCAL_RemapFields>(true);
            var versionSupport = new VersionSupport(Shared.LocalSettings);
            rest = new RESTIntegration<FSSROOpers>(filter, versionSupport);
            _filter = filter;

            _statListSource = new ObservableCollection<LookupViewModel>();
            _statListSource = new ObservableCollection<LookupViewModel>()
            {
                new LookupViewModel ()
                {
                    // field1 holds the stored code and field2 the caption shown to the user. The
                    // same layout is used for the bill code and bill type lists below.
                    field1 = "O",
                    field2 = AppResources.sOpen
                },
                new LookupViewModel ()
                {
                    field1 = "C",
                    field2 = AppResources.sClosed
                },
                new LookupViewModel ()
                {
                    field1 = "I",
                    field2 = AppResources.sInvoice
                },
            };

            _billCodeListSource = new ObservableCollection<LookupViewModel>()
            {
                new LookupViewModel ()
                {
                    field1 = "L",
                    field2 = AppResources.sSSSFSBillCodeL
                },
                new LookupViewModel ()
                {
                    field1 = "N",
                    field2 = AppResources.sSSSFSBillCodeN
                },
                new LookupViewModel ()
                {
                    field1 = "C",
                    field2 = AppResources.sSSSFSBillCodeC
                },
                new LookupViewModel ()
                {
                    field1 = "W",
                    field2 = AppResources.sSSSFSBillCodeW
                },
                new LookupViewModel ()
                {
                    field1 = "R",
                    field2 = AppResources.sSSSFSBillCodeR
                },
                new LookupViewModel ()
                {
                    field1 = "U",
                    field2 = AppResources.sSSSFSBillCodeU
                },
            };

            _billTypeListSource = new ObservableCollection<LookupViewModel>()
            {
                new LookupViewModel ()
                {
                    field1 = "C",
                    field2 = AppResources.sSSSFSBillTypeC
                },
                new LookupViewModel ()
                {
                    field1 = "P",
                    field2 = AppResources.sSSSFSBillTypeP
                }
            };
            // The async lambda runs as a fire-and-forget delegate, so Start returns at the first
            // await. The results reach bound views through the property setters' change
            // notifications.
            new Task(async () =>
            {
                // Operation codes are loaded before partners, one after the other. A bound view
                // may see one list filled while the other is still empty.
                OperCodeListSource = await _listSources.GetOperCodeListSource();
                PartnerListSource = await _listSources.GetPartnerListSource();

                using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // Custom field definitions registered for FSSROOpers, in ascending Sequence
                    // order. HasCustom is set only when at least one exists and is never cleared
                    // here.
                    var fields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROOpers'" } }, orderBy: "Sequence ASC");
                    CustomFields = fields;
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
                {
                    // Child collections whose parent is FSSROOpers. ChildList keeps their captions
                    // in the same order, and ChildCommand later receives one of those captions as
                    // its selection.
                    var children = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROOpers'" } });
                    ChildCollections = children;
                    ChildList = new List<string>();
                    foreach (var child in ChildCollections)
                    {
                        ChildList.Add(child.ListCaption);
                    }
                }


                // With SkipRefresh the list stays empty until a caller runs refresh.
                if (!SkipRefresh)
                {
                    await refresh();
                }
            }).Start();

            // bRunForm is read before NewRecord, because NewRecord assigns CurrentOper. The edit
            // page is pushed only when no operation was open; otherwise the open page simply gets
            // the new record through binding.
            NewCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool bRunForm = CurrentOper == null;
                if (await NewRecord(_sroNum, _sroLine) && bRunForm)
                {
                    await App.NavPage.PushAsync(new ServiceOrderOperation(this));
                }
            });

            // Refuses to delete an operation that still has documents, notes, miscellaneous, labor
            // or material rows. The checks run in that order, and the first hit shows a toast and
            // returns without deleting.
            DeleteCommand = new Command<FSSROOpers>(async (record) =>
            {
                bool SuccessRemote = false;
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "TableName", "'fs_sro_oper'" }, { "TableRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sOperation));
                        return;
                    }
                }

                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>(true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro_oper'" }, { "RefRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sOperation));
                        return;
                    }
                }

                // Key of this operation, every value quoted. It is shared by the three
                // transaction-table checks that follow.
                var srofilter = new Dictionary<string, string>()
                {
                    { "SroNum", Shared.ValueQuoted(record.SroNum) },
                    { "SroLine", Shared.ValueQuoted(record.SroLine.ToString()) },
                    { "SroOper", Shared.ValueQuoted(record.SroOper.ToString()) },
                };

                using (DatabaseIntegration<FSSROMiscs> recs = new DatabaseIntegration<FSSROMiscs>(srofilter, true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(srofilter);
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sMiscellaneous, AppResources.sOperation));
                        return;
                    }
                }

                using (DatabaseIntegration<FSSROLabors> recs = new DatabaseIntegration<FSSROLabors>(srofilter, true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(srofilter);
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sLabor, AppResources.sOperation));
                        return;
                    }
                }

                using (DatabaseIntegration<FSSROMatls> recs = new DatabaseIntegration<FSSROMatls>(srofilter, true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(srofilter);
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sMaterial, AppResources.sOperation));
                        return;
                    }
                }
                // A record with an _ItemId is deleted remotely first. A record without one exists
                // only locally and goes straight to the local delete.
                if (record._ItemId != null)
                {
                    SuccessRemote = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                else
                {
                    SuccessRemote = true;
                }

                // The local row is removed and the list refreshed only after the remote delete
                // reports success. If that delete fails, the operation stays in both places.
                if (SuccessRemote)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh();
                }
            });

            // Clears the selection only. Unsaved edits are discarded, and UIUpdate is not run for
            // null.
            BackCommand = new Command<FSSROOpers>((nothing) =>
            {
                CurrentOper = null;
            });

            // Saves the operation, then asks clockOff to toggle clocking for its order, line and
            // operation. On success the clocked-on flag, its time and the icon are copied from the
            // tuple.
            ClockOnCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                try
                {
                    if (CurrentOper == null)
                    {
                        return;
                    }

                    // Save(true) returns false when the save failed or was skipped, so clocking
                    // happens only against a stored record.
                    bool successed = await Save(true);
                    if (!successed)
                    {
                        return;
                    }

                    var clockResult = await clockOff.Process(CurrentOper.SroNum, CurrentOper.SroLine, CurrentOper.SroOper);
                    if (clockResult.Item1)
                    {
                        CurrentOper.DerClockedOn = clockResult.Item2;
                        CurrentOper.DerClockedOnTime = clockResult.Item3;

                        if (CurrentOper.DerClockedOn)
                        {
                            ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                        }
                        else
                        {
                            ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged, then a "UIUpdate" message is sent with an empty
                    // sender so that subscribers can redraw.
                    Shared.WriteToLog(true, "ServiceOrderOperViewModel.ClockOnCommand", ex.Message);
                    MessagingCenter.Send("", "UIUpdate");
                }
            });

            // The notes list is filtered on the fs_sro_oper object name and this operation's
            // RowPointer, the same pair UIUpdate and DeleteCommand use for notes.
            NotesCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                Dictionary<string, string> rdfilter = new Dictionary<string, string>()
                            {
                                { "NhObjectName", "'fs_sro_oper'" },
                                { "RefRowPointer", Shared.ValueQuoted(CurrentOper.RowPointer) }
                            };
                ObjectNotesViewModel onote = new ObjectNotesViewModel(rdfilter, "fs_sro_oper", CurrentOper.RowPointer, false);
                await App.NavPage.PushAsync(new ObjectNotes(onote));
            });

            // Opens the document list for this operation's table name and RowPointer, after saving
            // it.
            DocumentsCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                await App.NavPage.PushAsync(new Documents("fs_sro_oper", CurrentOper.RowPointer));
            });

            // The camera and photo commands differ only in the final flag passed to DoCamera. Both
            // save first and attach to the same table name and RowPointer.
            CameraCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                await DependencyService.Get<IIntent>().DoCamera("fs_sro_oper", CurrentOper.RowPointer, true);
            });

            PhotoCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                await DependencyService.Get<IIntent>().DoCamera("fs_sro_oper", CurrentOper.RowPointer, false);
            });

            // The labor view model is built asynchronously through its factory and filtered on
            // order, line, operation and a Type of 'A'.
            LaborCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                ServiceOrderLaborViewModel laborView = await ServiceOrderLaborVMFactory.CreateAsync(new Dictionary<string, string>()
                {
                    { "SroNum", Shared.ValueQuoted(CurrentOper.SroNum) },
                    { "SroLine", Shared.ValueQuoted(CurrentOper.SroLine.ToString()) },
                    { "SroOper", Shared.ValueQuoted(CurrentOper.SroOper.ToString()) },
                    { "Type", "'A'" },
                }, CurrentOper.SroNum, CurrentOper.SroLine, CurrentOper.SroOper);

                await App.NavPage.PushAsync(new ServiceOrderLaborTrans(laborView));

            });

            // Same filter and keys as the labor command, but the view model is constructed
            // directly.
            MiscCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                ServiceOrderMiscViewModel miscView = new ServiceOrderMiscViewModel(new Dictionary<string, string>()
                    {
                        { "SroNum", Shared.ValueQuoted(CurrentOper.SroNum) },
                        { "SroLine", Shared.ValueQuoted(CurrentOper.SroLine.ToString()) },
                        { "SroOper", Shared.ValueQuoted(CurrentOper.SroOper.ToString()) },
                        { "Type", "'A'" },
                    }, CurrentOper.SroNum, CurrentOper.SroLine, CurrentOper.SroOper);

                await App.NavPage.PushAsync(new ServiceOrderMiscTrans(miscView));
            });

            // Material transactions for this operation, opened with the same four-condition filter
            // as labor and miscellaneous.
            MatlCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }

                ServiceOrderMatlViewModel matlView = new ServiceOrderMatlViewModel(new Dictionary<string, string>()
                {
                    { "SroNum", Shared.ValueQuoted(CurrentOper.SroNum) },
                    { "SroLine", Shared.ValueQuoted(CurrentOper.SroLine.ToString()) },
                    { "SroOper", Shared.ValueQuoted(CurrentOper.SroOper.ToString()) },
                    { "Type", "'A'" },
                }, CurrentOper.SroNum, CurrentOper.SroLine, CurrentOper.SroOper);

                await App.NavPage.PushAsync(new ServiceOrderMatlTrans(matlView));

            });

            // Calls SignOffCommand with false, so the work order is opened as not an estimate.
            WorkOrderCommand = new Command<FSSROOpers>((nothing) =>
            {
                SignOffCommand.Execute(false);
            });

            // IsEstimate comes from the command parameter. The work order view model is refreshed
            // before its page is pushed, so the page opens with data already loaded.
            SignOffCommand = new Command<bool>(async (IsEstimate) =>
            {
                bool successed = await Save(true);
                if (!successed)
                {
                    return;
                }
                if (CurrentOper != null)
                {
                    WorkOrderViewModel woView = new WorkOrderViewModel(new Dictionary<string, string>()
                        {
                            { "SroNum", Shared.ValueQuoted(CurrentOper.SroNum) },
                            { "SroLine", Shared.ValueQuoted(CurrentOper.SroLine.ToString()) },
                            { "SroOper", Shared.ValueQuoted(CurrentOper.SroOper.ToString()) },
                        }, "S", CurrentOper.SroNum, CurrentOper.SroLine.ToString(), CurrentOper.SroOper.ToString(), IsEstimate);
                    await woView.refresh();
                    await App.NavPage.PushAsync(new ServiceWorkOrder(woView));
                }
            });

            // Unlike most commands, this one checks CurrentOper before saving, so with no
            // selection it does nothing at all.
            ReasonCommand = new Command<FSSROOpers>(async (nothing) =>
            {
                if (CurrentOper != null)
                {
                    bool successed = await Save(true);
                    if (!successed)
                    {
                        return;
                    }

                    ServiceOrderReasonViewModel reasonView = new ServiceOrderReasonViewModel(CurrentOper.SroNum, CurrentOper.SroLine, CurrentOper.SroOper);
                    await App.NavPage.PushAsync(new ServiceOrderReasons(reasonView));
                }
            });


            // Uses Save(false), so a save the user chose to skip still counts as success here;
            // only a failed save stops it. The operation's runtime properties are handed on with
            // the selected caption and the custom field definitions.
            ChildCommand = new Command<string>(async (selection) =>
            {
                bool successed = await Save(false);
                if (!successed)
                {
                    return;
                }

                if (CurrentOper != null)
                {
                    PropertyInfo[] propInfos = typeof(FSSROOpers).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentOper, propInfos, CustomFields);
                }
            });
        }

        /// <summary>
        /// Runs as async void from the CurrentOper setter, so the setter returns before the queries
        /// below finish. The icons are set from existing document and note rows, then the line list
        /// is reloaded and SetEnabled is applied.
        /// </summary>
        public override async void UIUpdate()
        {
            if (CurrentOper != null)
            {
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string>() { { "TableRowPointer", Shared.ValueQuoted(CurrentOper.RowPointer) }, { "TableName", "'fs_sro_oper'" } });
                    if (docs.AllRecords.Count > 0)
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attachgreen.png");
                    }
                    else
                    {
                        AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile("attach.png");
                    }
                }

                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>(true))
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string>() { { "NhObjectName", "'fs_sro_oper'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentOper.RowPointer) } });
                    if (notes.AllRecords.Count > 0)
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notesgreen.png");
                    }
                    else
                    {
                        NotesImage = (FileImageSource)ImageSourceCustom.FromFile("notes.png");
                    }
                }

                // The clock icon follows the stored flag. When the operation is not clocked on,
                // its clock time is cleared so no old time is shown.
                if (CurrentOper.DerClockedOn)
                {
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("timegreen.png");
                }
                else
                {
                    ClockOnImage = (FileImageSource)ImageSourceCustom.FromFile("time.png");
                    CurrentOper.DerClockedOnTime = null;
                }

                SroLineListSource = await _listSources.GetSROLineListSource(CurrentOper.SroNum);

                // Runs last, so status checks see the operation after the line list and the icons
                // are set.
                SetEnabled();
            }
        }
        /// <summary>
        /// Returns false when a refresh is already running, when there is no filter, or when an
        /// exception is caught. HasUI decides whether the grouped list is published through the
        /// main thread or set directly.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            IEnumerable<Grouping<string, string, string, FSSROOpers>> Sorted = null;
            try
            {
                // InRefresh acts as a reentry guard. With HasUI it is cleared only inside the
                // main-thread callback, so a call made before that callback runs still returns
                // false.
                if (InRefresh)
                {
                    return false;
                }

                if (_filter == null)
                {
                    return false;
                }
                InRefresh = true;

                var list = await db.GetRecordsAsync(_filter, orderBy: "SroNum,SroLine,SroOper ASC");

                // When nothing matches, the order number may have been remapped. A quoted value
                // starting with 'TBD is looked up as an original value to get its new value; any
                // other value is looked up as a new value to get its original. For example, SroNum
                // 'TBD5' with a remap row TBD5 to S100 retries with S100 quoted.
                if (list.Count == 0)
                {
                    string sroNum = null;
                    Dictionary<string, string> tmpfilter = new Dictionary<string, string>();
                    foreach (var item in _filter)
                    {
                        if (item.Key == "SroNum")
                        {
                            var val = item.Value;
                            if (val.StartsWith("'TBD"))
                            {
                                var field = await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", val } });
                                sroNum = field?.NewValue;
                            }
                            else
                            {
                                var field = await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "NewValue", val } });
                                sroNum = field?.OriginalValue;
                            }
                            tmpfilter.Add(item.Key, Shared.ValueQuoted(sroNum));
                        }
                        else
                        {
                            tmpfilter.Add(item.Key, item.Value);
                        }
                    }
                    // Without a remap row sroNum stays null, the retry is skipped, and the empty
                    // result is published.
                    if (sroNum != null)
                    {
                        list = await db.GetRecordsAsync(tmpfilter, orderBy: "SroNum,SroLine,SroOper ASC");
                    }
                }

                // The flat list is refilled before the grouping query, which reads from it.
                SROOpers.Clear();
                foreach (var def in list)
                {
                    SROOpers.Add(def);
                }

                // The query is deferred: it runs when GroupedOpers is built from it. Groups come
                // out in order of their first appearance in the sorted rows, so order numbers and
                // lines come out ascending and each group's operations are ascending.
                Sorted = from oper in SROOpers
                         orderby oper.SroNum, oper.SroLine, oper.SroOper
                         group oper by new { oper.SroNum, oper.SroLine } into lineGroup
                         select new Grouping<string, string, string, FSSROOpers>(lineGroup.Key.SroNum, lineGroup.Key.SroLine.ToString(), null, lineGroup);

                if (HasUI)
                {
                    // The grouped collection replaces GroupedOpers on the main thread, and
                    // NoRecords is set from the number of groups.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (Sorted == null)
                        {
                            NoRecords = true;
                        }
                        else
                        {
                            GroupedOpers = new ObservableCollection<Grouping<string, string, string, FSSROOpers>>(Sorted);
                            NoRecords = GroupedOpers.Count == 0;
                        }

                        InRefresh = false;
                    });
                }
                else
                {
                    if (Sorted == null)
                    {
                        NoRecords = true;
                    }
                    else
                    {
                        GroupedOpers = new ObservableCollection<Grouping<string, string, string, FSSROOpers>>(Sorted);
                        NoRecords = GroupedOpers.Count == 0;
                    }

                    InRefresh = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel Refresh", ex.Message);
                InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Handles remaps announced by the order view model. Only an SroNum remap sent from
        /// "FSSROs" with both values present has an effect. The open operation, the list filter and
        /// the stored rows then move to the new number.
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

                if (sender.ToString() == "FSSROs")
                {
                    if (rfield.OriginalValue == null || rfield.NewValue == null)
                    {
                        return;
                    }

                    //Keep the Current record updated
                    if (rfield.ColumnName == "SroNum")
                    {
                        if (CurrentOper != null)
                        {
                            // The open operation is renumbered only when it still carries the old
                            // number, so an operation on another order is left alone.
                            if (CurrentOper.SroNum == rfield.OriginalValue)
                            {
                                CurrentOper.SroNum = rfield.NewValue;
                            }
                        }

                        if (_filter != null)
                        {
                            var FilterChanged = false;
                            var filter = new Dictionary<string, string>();
                            // The filter is copied entry by entry. Only an SroNum entry equal to
                            // the quoted old value is replaced, and every other condition is kept.
                            foreach (var pair in _filter)
                            {
                                if (pair.Key == "SroNum" && pair.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                {
                                    filter.Add(pair.Key, Shared.ValueQuoted(rfield.NewValue));
                                    FilterChanged = true;
                                }
                                else
                                {
                                    filter.Add(pair.Key, pair.Value);
                                }
                            }
                            if (FilterChanged)
                            {
                                // The update receives the old filter, so the stored rows that
                                // still carry the old number are the ones changed. _filter is
                                // replaced only after this call.
                                db.UpdateRecordAsync("FSSROOpers", "SroNum", rfield.NewValue, _filter);
                                _filter = filter;
                                _sroNum = rfield.NewValue;
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel.RemapKeys", error.Message);
            }
        }

        /// <summary>
        /// Returns true when there is no operation to save. checkSkip makes a save the user skipped
        /// count as failure, and SkipPrompt is passed on to db.SaveAsync. Any exception is logged
        /// and returns false.
        /// </summary>
        public async Task<bool> Save(bool checkSkip = false, bool SkipPrompt = false)
        {
            try
            {
                if (CurrentOper != null)
                {
                    if (IsNew)
                    {
                        // For a new record, the duplicate check compares the operation number
                        // against the other stored operations on the same order and line; a match blocks
                        // the save with a message.
                        using (DatabaseIntegration<FSSROOpers> tmpRecs = new DatabaseIntegration<FSSROOpers>(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(CurrentOper.SroNum) }, { "SroLine", Shared.ValueQuoted(CurrentOper.SroLine.ToString()) } }, true))
                        {
                            foreach (var rec in tmpRecs.AllRecords)
                            {
                                // The RowPointer test keeps the record from matching its own
                                // stored copy when a new record is saved a second time.
                                if (rec.SroOper == CurrentOper.SroOper && rec.RowPointer != CurrentOper.RowPointer)
                                {
                                    Shared.DoToast(string.Format(AppResources.mEExist3, AppResources.sOperation, AppResources.sSRO, CurrentOper.SroNum, AppResources.sLine, CurrentOper.SroLine.ToString(), AppResources.sOperation, CurrentOper.SroOper.ToString()));
                                    return false;
                                }
                            };
                        }
                    }
                    // Cleared before SaveAsync whatever its result, so a retry after a failed save
                    // skips the duplicate check.
                    IsNew = false;

                    // _origOper, the copy taken when CurrentOper was assigned, is passed as the
                    // baseline for the save.
                    SaveResult<FSSROOpers> AnswerHolder = await db.SaveAsync(CurrentOper, _origOper, false, SkipPrompt);

                    // When SaveAsync hands back a different record object than the one passed in,
                    // the list is reloaded so that it shows the stored version.
                    if (CurrentOper != AnswerHolder.record)
                    {
                        await refresh();
                    }

                    // For example, result true with skipSave true returns false when checkSkip is
                    // set and true when it is not.
                    if (checkSkip == true) { return AnswerHolder.result && AnswerHolder.skipSave == false; }
                    return AnswerHolder.result;
                }

                return true;
            }
            catch (Exception error)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel.Save", error.Message);
                return false;
            }
        }

        /// <summary>
        /// Event handler for status edits. It reapplies the enabled state and the closed-status
        /// rule.
        /// </summary>
        public void CurrentOper_StatChanged(object sender, EventArgs e)
        {
            SetEnabled();
        }

        /// <summary>
        /// An operation not yet sent, with an empty _ItemId or the "uploaded" marker, cannot be
        /// closed: a toast is shown and Stat goes back to "O". A closed operation is disabled.
        /// BillTypeEnabled is only ever switched on here. For example, Stat "C" with a null _ItemId
        /// ends as Stat "O", Enabled true and IsNew true.
        /// </summary>
        void SetEnabled()
        {
            try
            {
                if (CurrentOper == null)
                {
                    return;
                }

                if (CurrentOper.Stat == "C")
                {
                    if (string.IsNullOrEmpty(CurrentOper._ItemId) || CurrentOper._ItemId == "uploaded")
                    {
                        Shared.DoToast(string.Format(AppResources.mWNoCompare1, AppResources.sOperation, AppResources.sClosed, AppResources.sState, AppResources.sNew));
                        CurrentOper.Stat = "O";
                    }
                }

                // Checked again after the revert above, so a reverted record is treated as open.
                if (CurrentOper.Stat == "C")
                {
                    CurrentOper.Enabled = false;
                }
                else
                {
                    CurrentOper.Enabled = true;
                    if (CurrentOper.BillType == "P")
                    {
                        CurrentOper.BillTypeEnabled = true;
                    }
                }

                // Marks unsent, editable records as new, so the next Save checks for a duplicate
                // operation number.
                if ((string.IsNullOrEmpty(CurrentOper._ItemId) || CurrentOper._ItemId == "uploaded") && CurrentOper.Enabled)
                {
                    IsNew = true;
                }
                else
                {
                    IsNew = false;
                }
            }
            catch (Exception error)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel SetEnabled", error.Message);
            }
        }

        /// <summary>
        /// Runs when the operation code changes. An empty code clears the description; otherwise
        /// the first matching code's description is copied. With no match the old description is
        /// kept.
        /// </summary>
        public async void CurrentOper_OperCodeChanged(object sender, EventArgs e)
        {
            if (CurrentOper == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(CurrentOper.OperCode))
            {
                CurrentOper.Description = null;
            }
            else
            {
                using (DatabaseIntegration<FSOperCodes> tmpOper = new DatabaseIntegration<FSOperCodes>(true))
                {
                    tmpOper.AllRecords = await tmpOper.GetRecordsAsync(new Dictionary<string, string>() { { "OperCode", Shared.ValueQuoted(CurrentOper.OperCode) } });
                    if (tmpOper.AllRecords.Count > 0)
                    {
                        CurrentOper.Description = tmpOper.AllRecords[0].Description;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current operation first, then builds a new one on the given line, or on the
        /// first open line of the order when no line is given. Returns false when there is no order
        /// number, when the save fails, when no open line is found, or when an exception is caught.
        /// </summary>
        public async Task<bool> NewRecord(string sroNum, int? sroLine = null)
        {
            try
            {
                DatabaseIntegration<FSSROs> tmpSROs = new DatabaseIntegration<FSSROs>(true);
                DatabaseIntegration<FSSROLines> tmpSROLines = new DatabaseIntegration<FSSROLines>(true);
                DatabaseIntegration<FSParms> ServParms = new DatabaseIntegration<FSParms>(true);
                List<FSSROOpers> operList = null;

                if (sroNum == null)
                {
                    return false;
                }

                bool successed = await Save(true);
                if (!successed)
                {
                    return false;
                }

                FSParms ServParm = await ServParms.GetRecordAsync();
                int maxOper = 0;
                string sroList = Shared.ValueQuoted(sroNum);

                string tmpSroNum = null;
                // Looks up the other form of the order number in the remap table, original for new
                // or new for original, so that order and line rows stored under either form are
                // found.
                if (sroNum.StartsWith("TBD"))
                {
                    var field = await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } });
                    tmpSroNum = field?.NewValue;
                }
                else
                {
                    var field = await remapdb.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "NewValue", Shared.ValueQuoted(sroNum) } });
                    tmpSroNum = field?.OriginalValue;
                }
                if (tmpSroNum != null)
                {
                    // The value becomes a parenthesized list of both numbers, with any single
                    // quote doubled. For example, TBD7 remapped to S100 gives ('S100','TBD7').
                    sroList = "('" + tmpSroNum.Replace("'", "''") + "','" + sroNum.Replace("'", "''") + "')";
                }

                FSSROs tmpSRO = await tmpSROs.GetRecordAsync(new Dictionary<string, string>() { { "SroNum", sroList } });
                FSSROLines tmpSROLine;

                // With an explicit line, existing operations are read only when that line's Stat
                // is "O". The line number is passed unquoted.
                if (sroLine != null)
                {
                    var filter = new Dictionary<string, string>()
                    {
                        { "SroNum", sroList },
                        { "SroLine", sroLine.Value.ToString() }
                    };
                    tmpSROLine = tmpSROLines.GetRecord(filter);
                    if (tmpSROLine != null && tmpSROLine.Stat == "O")
                    {
                        operList = await db.GetRecordsAsync(filter);
                    }
                }
                else
                {
                    // Without a line, the first open line of the order is used, and its operations
                    // are read through the synchronous GetRecords.
                    tmpSROLine = tmpSROLines.GetRecord(new Dictionary<string, string>() { { "SroNum", sroList }, { "Stat", "'O'" } });
                    if (tmpSROLine != null)
                    {
                        var filter = new Dictionary<string, string>()
                        {
                            { "SroNum", Shared.ValueQuoted(tmpSROLine.SroNum) },
                            { "SroLine", tmpSROLine.SroLine.ToString() }
                        };
                        operList = db.GetRecords(filter);
                    }
                }
                // The line must exist, have a RowPointer and not be closed, or a toast explains
                // that it must be open.
                if (tmpSROLine == null || tmpSROLine.RowPointer == null || tmpSROLine.Stat == "C")
                {
                    Shared.DoToast(string.Format(AppResources.mEMustExistIs, AppResources.sLine, AppResources.sStatus, AppResources.sOpen));
                    return false;
                }

                if (tmpSRO == null || tmpSROLine == null) { return false; }

                // The new operation gets a fresh GUID RowPointer, the partner from local settings,
                // the number from the order record, and the line and product code from the line
                // record.
                FSSROOpers newSROOper = new FSSROOpers() { RowPointer = Guid.NewGuid().ToString(), PartnerId = Shared.LocalSettings.gPartner, SroNum = tmpSRO.SroNum, SroLine = tmpSROLine.SroLine, ProductCode = tmpSROLine.ProductCode };

                // The new operation number is 10 past the highest existing one. For example, 10,
                // 20 and 30 give 40, and no operations give 10.
                for (int i = 0; i < operList.Count; i++)
                {
                    if (operList[i].SroOper > maxOper)
                    {
                        maxOper = operList[i].SroOper;
                    }
                }
                maxOper += 10;

                newSROOper.SroOper = maxOper;
                newSROOper.BillCode = tmpSROLine.BillCode;
                newSROOper.BillType = tmpSROLine.BillType;

                // Bill code and bill type fall back from the line to the order, then to the
                // service parameters below.
                if (newSROOper.BillCode == null)
                {
                    newSROOper.BillCode = tmpSRO.BillCode;
                }
                if (newSROOper.BillType == null)
                {
                    newSROOper.BillType = tmpSRO.BillType;
                }

                // Status comes from the service parameters' OpStat when those exist, and is "O"
                // otherwise.
                if (ServParm != null)
                {
                    newSROOper.Stat = ServParm.OpStat;
                    if (newSROOper.BillCode == null)
                    {
                        newSROOper.BillCode = ServParm.BillCode;
                    }
                    if (newSROOper.BillType == null)
                    {
                        newSROOper.BillType = ServParm.BillType;
                    }
                }
                else
                {
                    newSROOper.Stat = "O";
                }

                // Assigning CurrentOper stores the baseline copy and starts UIUpdate. IsNew makes
                // the first Save run the duplicate-number check.
                CurrentOper = newSROOper;
                IsNew = true;

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel.NewRecord", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Disposes the local operation store after the base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
        }
    }
}
