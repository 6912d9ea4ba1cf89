using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Forms;
using ZenlaTix.Factory;
using ZenlaTix.Pages;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// View model for the labor transactions of a service order, grouped by line and operation.
    /// Mode "P" shows planned labor and enables copying it to actual; other modes create labor of
    /// that type. Only ServiceOrderLaborVMFactory builds it, after it has read the list sources,
    /// the service parameters and the custom field definitions.
    /// </summary>
    public class ServiceOrderLaborViewModel : BaseViewModel
    {
        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private ObservableCollection<LookupViewModel> _typeListSource;
        private ObservableCollection<LookupViewModel> _billCodeListSource;
        private ObservableCollection<LookupViewModel> _partnerListSource;
        private ObservableCollection<LookupViewModel> _workCodeListSource;
        private ObservableCollection<LookupViewModel> _sroLineListSource;
        private ObservableCollection<LookupViewModel> _sroOperListSource;
        private ObservableCollection<Grouping<string, string, string, FSSROLabors>> _groupedTrans;
        private readonly DatabaseIntegration<FSPartners> _partners;
        private readonly DatabaseIntegration<FSWorkCodes> _workCodes;
        private readonly ListSources _listSources;
        private readonly FSParms _servParm;
        private FSSROLabors _currentTran;
        private FSSROLabors _origTran;
        private Dictionary<string, string> _filter;
        private bool _isNew;
        public string _sroNum;
        public int? _sroLine;
        public int? _sroOper;

        public ServiceOrderLaborViewModel(Dictionary<string, string> filter, string sroNum, int? sroLine, int? sroOper, bool SkipRefresh, string mode, bool inClockOff,
            ListSources listSources, ObservableCollection<FSSROLabors> laborTrans, DatabaseIntegration<FSSROLabors> db, RESTIntegration<FSSROLabors> rest,
            ObservableCollection<LookupViewModel> typeListSource, FSParms servParm, ObservableCollection<LookupViewModel> partnerListSource,
            ObservableCollection<LookupViewModel> workCodeListSource, List<SLMobileDeviceFields> customFields, List<SLMobileDeviceChildIDOs> childIDOs,
            List<string> childIDOList, ObservableCollection<LookupViewModel> billCodeList, DatabaseIntegration<FSPartners> dbFSPartners,
            DatabaseIntegration<FSWorkCodes> dbFSWorkCodes)
        {
            _filter = filter;
            _sroNum = sroNum;
            _sroLine = sroLine;
            _sroOper = sroOper;
            Mode = mode;
            InClockOff = inClockOff;
            _listSources = listSources;
            LaborTrans = laborTrans;
            this.db = db;
            this.rest = rest;
            _typeListSource = typeListSource;
            _servParm = servParm;
            _partnerListSource = partnerListSource;
            _workCodeListSource = workCodeListSource;
            _billCodeListSource = billCodeList;
            _partners = dbFSPartners;
            _workCodes = dbFSWorkCodes;
            CustomFields = customFields;
            HasCustom = CustomFields.Count > 0;
            // ChildList holds the captions in ChildCollections order, so a choice from the action
            // sheet is matched back to its child by CallCustomChild.
            ChildCollections = childIDOs;
            ChildList = childIDOList;

            // When SkipRefresh is true the caller runs refresh itself, as PlannedCommand does
            // before it shows the page.
            if (!SkipRefresh)
            {
                new Task(async () => await refresh(true)).Start();
            }

            NewCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                // Read before NewRecord, which assigns CurrentTran. The detail page is pushed only
                // from the list; on the detail page the new record replaces the one shown.
                bool bRunForm = CurrentTran == null;
                if (await NewRecord(_sroNum, _sroLine, _sroOper, false) && bRunForm)
                {
                    await App.NavPage.PushAsync(new ServiceOrderLabor(this));
                }
            });

            DeleteCommand = new Command<FSSROLabors>(async record =>
            {
                // Labor with attached documents or notes cannot be deleted.
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "TableName", "'fs_sro_labor'" }, { "TableRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sDocument, AppResources.sTransaction));
                        return;
                    }
                }
                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_labor'" }, { "RefRowPointer", Shared.ValueQuoted(record.RowPointer) } });
                    if (recs.AllRecords.Count > 0)
                    {
                        Shared.DoToast(string.Format(AppResources.mIExistFor0, AppResources.sNote, AppResources.sTransaction));
                        return;
                    }
                }

                // A record without _ItemId has never reached the server and is removed only
                // locally; otherwise the local row goes only after the server delete succeeded.
                bool bReturn = true;
                if (record._ItemId != null)
                {
                    bReturn = await this.rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                if (bReturn)
                {
                    await this.db.DeleteRecordAsync(record.RowPointer);
                    await refresh(true);
                }
            });

            NotesCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                // Saved first, so the notes refer to a stored row.
                await Save();
                ObjectNotesViewModel vm = new ObjectNotesViewModel(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_labor'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } },
                    "fs_sro_labor", CurrentTran.RowPointer, false);
                await App.NavPage.PushAsync(new ObjectNotes(vm));
            });

            // Clearing CurrentTran makes the next NewCommand push the detail page again.
            BackCommand = new Command<FSSROLabors>((nothing) =>
            {
                CurrentTran = null;
            });

            DocumentsCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                await Save();
                await App.NavPage.PushAsync(new Documents("fs_sro_labor", CurrentTran.RowPointer));
            });

            CameraCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                await Save();
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_labor", CurrentTran.RowPointer, true);
            });

            PhotoCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                await Save();
                await DependencyService.Get<IIntent>().DoCamera("fs_sro_labor", CurrentTran.RowPointer, false);
            });

            PlannedCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                try
                {
                    if (mode == "P")
                    {
                        return;
                    }
                    // The same filter with Type forced to planned; a filter without Type gets no
                    // type restriction.
                    Dictionary<string, string> filter2 = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> k in _filter)
                    {
                        filter2.Add(k.Key, k.Key == "Type" ? "'P'" : k.Value);
                    }
                    ServiceOrderLaborViewModel PlannedVM = await ServiceOrderLaborVMFactory.CreateAsync(filter2, _sroNum, _sroLine, _sroOper, true, "P");
                    await PlannedVM.refresh(true);
                    await App.NavPage.PushAsync(new ServiceOrderLaborTrans(PlannedVM));
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Labor Planned Command", ex.Message);
                }
            });

            // Only a planned list copies, so an actual list never copies onto itself. No refresh
            // follows: the actual copies do not show in a list filtered on Type 'P'.
            CopyToActualCommand = new Command<FSSROLabors>(async (record) =>
            {
                try
                {
                    if (mode != "P")
                    {
                        return;
                    }
                    await CopyToActual(record);
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Labor Copy To Actual Command", ex.Message);
                }
            });

            CopyAllToActualCommand = new Command<FSSROLabors>(async (nothing) =>
            {
                try
                {
                    if (mode != "P")
                    {
                        return;
                    }
                    // ToList takes a snapshot, so a refresh during the awaits does not disturb the
                    // loop. An exception stops the remaining copies; those saved stay saved.
                    foreach (FSSROLabors record in LaborTrans.ToList())
                    {
                        await CopyToActual(record);
                    }
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "Labor Copy All To Actual Command", ex.Message);
                }
            });

            ChildCommand = new Command<string>(async (string selection) =>
            {
                // Child collections open only after a successful save.
                if (!await Save())
                {
                    return;
                }
                if (CurrentTran != null)
                {
                    PropertyInfo[] prop = typeof(FSSROLabors).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentTran, prop, CustomFields, CurrentTran.SroNum, CurrentTran.SroLine, CurrentTran.SroOper);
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
        /// Every assignment, null included, also takes a JSON deep copy of the record as it was
        /// when selected; Save hands it to SaveAsync as the original for comparison.
        /// </summary>
        public FSSROLabors CurrentTran
        {
            get => _currentTran;
            set
            {
                _currentTran = value;
                _origTran = JsonConvert.DeserializeObject<FSSROLabors>(JsonConvert.SerializeObject(value));
                RaisePropertyChanged("CurrentTran");
                if (_currentTran != null)
                {
                    SetupAsync();
                }
            }
        }

        public string Mode { get; }

        /// <summary>
        /// Set when the page is opened by clocking off, which gives it the clock-off title.
        /// </summary>
        public bool InClockOff { get; }

        public ObservableCollection<Grouping<string, string, string, FSSROLabors>> GroupedTrans
        {
            get => _groupedTrans;
            set
            {
                _groupedTrans = value;
                RaisePropertyChanged("GroupedTrans");
            }
        }
        public DatabaseIntegration<FSSROLabors> db { get; set; }
        public RESTIntegration<FSSROLabors> rest { get; set; }
        public ObservableCollection<FSSROLabors> LaborTrans { get; set; }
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
        public ObservableCollection<LookupViewModel> WorkCodeListSource
        {
            get => _workCodeListSource;
            set
            {
                _workCodeListSource = value;
                RaisePropertyChanged("WorkCodeListSource");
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
        public ICommand NotesCommand { get; protected set; }
        public ICommand PlannedCommand { get; protected set; }
        public ICommand CopyToActualCommand { get; protected set; }
        public ICommand CopyAllToActualCommand { get; protected set; }

        /// <summary>
        /// Shows the green attachment and note icons when the open record has documents or notes
        /// stored locally.
        /// </summary>
        public override async void UIUpdate()
        {
            if (CurrentTran != null)
            {
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string> { { "TableRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) }, { "TableName", "'fs_sro_labor'" } });
                    AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile(docs.AllRecords.Count > 0 ? "attachgreen.png" : "attach.png");
                }
                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>())
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", "'fs_sro_labor'" }, { "RefRowPointer", Shared.ValueQuoted(CurrentTran.RowPointer) } });
                    NotesImage = (FileImageSource)ImageSourceCustom.FromFile(notes.AllRecords.Count > 0 ? "notesgreen.png" : "notes.png");
                }
            }
        }

        /// <summary>
        /// Reloads LaborTrans under the filter and regroups it by order, line and operation. A call
        /// made while a refresh runs returns false; with HasUI the groups are replaced, and the
        /// guard cleared, on the main thread.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                if (InRefresh)
                {
                    return false;
                }
                InRefresh = true;

                List<FSSROLabors> listTransactions = await db.GetRecordsAsync(_filter, "", 0, "SroNum,SroLine,SroOper,Type,TransNum ASC");
                LaborTrans.Clear();
                foreach (FSSROLabors tran in listTransactions)
                {
                    LaborTrans.Add(tran);
                }

                // OrderBy is stable, so the Type and TransNum order of the query is kept inside
                // each group.
                var sorted =
                    from tran in LaborTrans
                    orderby tran.SroNum, tran.SroLine, tran.SroOper
                    group tran by new { tran.SroNum, tran.SroLine, tran.SroOper }
                    into tranGroup
                    select new Grouping<string, string, string, FSSROLabors>(tranGroup.Key.SroNum, tranGroup.Key.SroLine.ToString(), tranGroup.Key.SroOper.ToString(), tranGroup);

                if (HasUI)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROLabors>>(sorted);
                        NoRecords = GroupedTrans.Count == 0;
                        InRefresh = false;
                    });
                }
                else
                {
                    GroupedTrans = new ObservableCollection<Grouping<string, string, string, FSSROLabors>>(sorted);
                    NoRecords = GroupedTrans.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLaborViewModel Refresh", ex.Message);
                InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Saves the open record. Actual labor without a work code needs the user's confirmation;
        /// answering No saves nothing and returns false. With no open record there is nothing to
        /// save and the result is true. The server-side defaults and validation (the pre-upload
        /// methods of FSSROLabors) run when the saved record is uploaded.
        /// </summary>
        public async Task<bool> Save()
        {
            try
            {
                if (CurrentTran == null)
                {
                    return true;
                }
                if (CurrentTran.Type == "A" && string.IsNullOrEmpty(CurrentTran.WorkCode))
                {
                    string strMsg = string.Format(AppResources.mEIsCompare, AppResources.sSSSFSWorkCode, AppResources.sblank);
                    strMsg = string.Format(AppResources.mQContinueNoYes, strMsg);
                    if (!await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, strMsg, AppResources.sYes, AppResources.sNo))
                    {
                        return false;
                    }
                }

                // Cleared before saving; if SaveAsync fails it stays false.
                IsNew = false;
                SaveResult<FSSROLabors> objResult = await db.SaveAsync(CurrentTran, _origTran, false, false, false, false);
                // A different instance handed back means the stored record changed, so the list
                // is reloaded.
                if (CurrentTran != objResult.record)
                {
                    await refresh(true);
                }
                return objResult.result;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLaborViewModel.Save", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a labor record under an open operation of the order and makes it CurrentTran.
        /// The operation is looked up by whichever of line and operation are given; order, line and
        /// operation of the record come from the operation found. ClockOff passes skipSave, since
        /// its view model is new and has no open record to save first.
        /// </summary>
        public async Task<bool> NewRecord(string sroNum, int? sroLine, int? sroOper, bool skipSave)
        {
            try
            {
                // The open record is saved first; if the user declines, no record is made.
                if (!skipSave && !await Save())
                {
                    return false;
                }

                string sroList = Shared.ValueQuoted(sroNum);
                using (DatabaseIntegration<LOCAL_RemapFields> Remap = new DatabaseIntegration<LOCAL_RemapFields>())
                {
                    // An order created on the device carries a "TBD" number that the remap table
                    // pairs with the server number; operations may be stored under either.
                    LOCAL_RemapFields rfield;
                    string tmpSroNum;
                    if (sroNum.StartsWith("TBD"))
                    {
                        rfield = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(sroNum) } });
                        tmpSroNum = rfield?.NewValue;
                    }
                    else
                    {
                        rfield = await Remap.GetRecordAsync(new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "NewValue", Shared.ValueQuoted(sroNum) } });
                        tmpSroNum = rfield?.OriginalValue;
                    }
                    if (tmpSroNum != null)
                    {
                        sroList = "(" + Shared.ValueQuoted(tmpSroNum) + "," + Shared.ValueQuoted(sroNum) + ")";
                    }
                }

                FSSROOpers tmpSROOper;
                using (DatabaseIntegration<FSSROOpers> tmpSROOpers = new DatabaseIntegration<FSSROOpers>())
                {
                    Dictionary<string, string> operFilter = new Dictionary<string, string> { { "SroNum", sroList } };
                    if (sroLine.HasValue)
                    {
                        operFilter.Add("SroLine", sroLine.Value.ToString());
                    }
                    if (sroOper.HasValue)
                    {
                        operFilter.Add("SroOper", sroOper.Value.ToString());
                    }
                    operFilter.Add("Stat", "('O','I')");
                    tmpSROOper = await tmpSROOpers.GetRecordAsync(operFilter);
                }
                if (tmpSROOper == null || tmpSROOper.RowPointer == null)
                {
                    Shared.DoToast(string.Format(AppResources.mEMustExistIs, AppResources.sOperation, AppResources.sStatus, AppResources.sOpen));
                    return false;
                }

                FSSROLabors newTran = new FSSROLabors()
                {
                    RowPointer = Guid.NewGuid().ToString(),
                    PartnerId = Shared.LocalSettings.gPartner,
                    SroNum = tmpSROOper.SroNum,
                    SroLine = tmpSROOper.SroLine,
                    SroOper = tmpSROOper.SroOper,
                    TransDate = (await DependencyService.Get<IIntent>().GetTime()).Date,
                    TransNum = 0,
                    Type = Mode,
                    // The operation's bill code, or the service parameters' one when it has none.
                    BillCode = tmpSROOper.BillCode ?? _servParm?.BillCode,
                    Posted = false
                };
                newTran.PostDate = newTran.TransDate;
                if (Shared.LocalSettings.gPartnerDetail != null)
                {
                    newTran.PartnerId = Shared.LocalSettings.gPartnerDetail.PartnerId;
                    newTran.Dept = Shared.LocalSettings.gPartnerDetail.Dept;
                    newTran.Whse = Shared.LocalSettings.gPartnerDetail.Whse;
                }

                // IsNew is set before CurrentTran; SetupAsync derives it again from the missing
                // _ItemId, so it stays true.
                IsNew = true;
                CurrentTran = newTran;
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLaborViewModel.NewRecord", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The work code's description is shown with the record; a cleared or unknown code clears
        /// it.
        /// </summary>
        public async void WorkCodeChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null)
                {
                    return;
                }
                FSWorkCodes workCode = null;
                if (!string.IsNullOrEmpty(CurrentTran.WorkCode))
                {
                    workCode = await _workCodes.GetRecordAsync(new Dictionary<string, string>() { { "WorkCode", Shared.ValueQuoted(CurrentTran.WorkCode) } });
                }
                // CurrentTran is checked again because it can be cleared during the await.
                if (CurrentTran != null)
                {
                    CurrentTran.WorkCodeDescription = workCode?.Description;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Labor View Model Work Code Changed", ex.Message);
            }
        }

        /// <summary>
        /// The labor takes the department and warehouse of the partner chosen; a blank or unknown
        /// partner leaves them as they were.
        /// </summary>
        public async void PartnerChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null || string.IsNullOrEmpty(CurrentTran.PartnerId))
                {
                    return;
                }
                FSPartners partner = await _partners.GetRecordAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(CurrentTran.PartnerId) } });
                if (partner != null && CurrentTran != null)
                {
                    CurrentTran.Dept = partner.Dept;
                    CurrentTran.Whse = partner.Whse;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Labor View Model Partner Changed", ex.Message);
            }
        }

        public async void SroLineChanged(object sender, EventArgs e)
        {
            try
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
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Labor View Model Line Changed", ex.Message);
            }
        }

        /// <summary>
        /// The labor takes the bill code of the operation chosen, when that operation has one.
        /// </summary>
        public async void SroOperChanged(object sender, EventArgs e)
        {
            try
            {
                if (CurrentTran == null)
                {
                    return;
                }
                using (DatabaseIntegration<FSSROOpers> opers = new DatabaseIntegration<FSSROOpers>())
                {
                    FSSROOpers oper = await opers.GetRecordAsync(new Dictionary<string, string> { { "SroNum", Shared.ValueQuoted(CurrentTran.SroNum) }, { "SroLine", CurrentTran.SroLine.ToString() }, { "SroOper", CurrentTran.SroOper.ToString() } });
                    if (oper?.BillCode != null && CurrentTran != null)
                    {
                        CurrentTran.BillCode = oper.BillCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Labor View Model Operation Changed", ex.Message);
            }
        }

        /// <summary>
        /// Only SroNum remaps coming from FSSROs are handled: the open record is renamed if it
        /// carries the old number, and the stored rows and the filter move to the new number.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                if (sender != typeof(FSSROs).Name || rfield == null || rfield.OriginalValue == null || rfield.NewValue == null || rfield.ColumnName != "SroNum")
                {
                    return;
                }
                if (CurrentTran != null && CurrentTran.SroNum == rfield.OriginalValue)
                {
                    CurrentTran.SroNum = rfield.NewValue;
                }
                bool bFound = false;
                Dictionary<string, string> filter2 = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> k in _filter)
                {
                    // Filter values are stored quoted, so the old number is compared quoted.
                    if (k.Key == "SroNum" && k.Value == Shared.ValueQuoted(rfield.OriginalValue))
                    {
                        filter2.Add(k.Key, Shared.ValueQuoted(rfield.NewValue));
                        bFound = true;
                    }
                    else
                    {
                        filter2.Add(k.Key, k.Value);
                    }
                }
                // The stored rows are found with the old filter, so it is replaced only after.
                if (bFound)
                {
                    db.UpdateRecordAsync("FSSROLabors", "SroNum", rfield.NewValue, _filter);
                    _filter = filter2;
                    _sroNum = rfield.NewValue;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLaborViewModel.RemapKeys", ex.Message);
            }
        }

        /// <summary>
        /// Saves an actual copy of a planned record for this partner and today, as a new record
        /// that has not been synced. The partner's warehouse and department fill only blanks. The
        /// JSON round trip leaves the planned record unchanged.
        /// </summary>
        private async Task CopyToActual(FSSROLabors record)
        {
            FSSROLabors newRecord = JsonConvert.DeserializeObject<FSSROLabors>(JsonConvert.SerializeObject(record));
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
            }
            await db.SaveAsync(newRecord, null, false, true, false, false);
        }

        /// <summary>
        /// Called from the CurrentTran setter: refreshes the icons, loads the line and operation
        /// lists of the record's order and derives IsNew from the server _ItemId.
        /// </summary>
        private async void SetupAsync()
        {
            try
            {
                UIUpdate();
                SroLineListSource = await _listSources.GetSROLineListSource(CurrentTran.SroNum);
                SroOperListSource = await _listSources.GetSROOperListSource(CurrentTran.SroNum, CurrentTran.SroLine);
                IsNew = string.IsNullOrEmpty(CurrentTran._ItemId);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLaborViewModel.SetupAsync", ex.Message);
            }
        }

        /// <summary>
        /// Disposes the stores kept for the view model's lifetime; they must not be used after.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
            _partners.Dispose(true);
            _workCodes.Dispose(true);
        }
    }
}
