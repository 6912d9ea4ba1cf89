/*
 * Keeps a list of document records for one filter and lets the user add, delete and save them. The
 * constructor builds local database and REST helpers. Unless told to skip, it starts a background
 * refresh and reloads again whenever the REST helper raises PostProcessAll. refresh reads the
 * matching rows from the local database and passes each through AddDoc. When online, AddDoc
 * fetches file content a row lacks, stores it locally and lists the re-read row. CurrentDoc keeps
 * a snapshot of the record as it was set, which Save hands to the database with the edited record,
 * while NewRecord builds a record from a picked file and saves it directly.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using Newtonsoft.Json;

namespace ZenlaTix
{
    public class DocumentObjectViewModel : BaseViewModel
    {
        /// <summary>
        /// Table name and row pointer written onto every record NewRecord creates, tying the new
        /// document to that row.
        /// </summary>
        readonly string _TableName;
        readonly string _TableRowPointer;
        DocumentObjectAndRefViews _currentDoc;
        /// <summary>
        /// Copy of CurrentDoc taken when it was set; Save passes it as the original beside the
        /// edited record.
        /// </summary>
        DocumentObjectAndRefViews _origDoc;
        /// <summary>
        /// Given to the REST helper and used for every local query in refresh.
        /// </summary>
        readonly Dictionary<string, string> _filter;
        private bool _gettingData;

        public DocumentObjectViewModel(Dictionary<string, string> filter, bool SkipRefresh, string tableName, string refRowPointer)
        {
            Docs = new ObservableCollection<DocumentObjectAndRefViews>();
            db = new DatabaseIntegration<DocumentObjectAndRefViews>(true, null, null);
            VersionSupport vs = new VersionSupport(Shared.LocalSettings);
            rest = new RESTIntegration<DocumentObjectAndRefViews>(filter, vs);
            _filter = filter;
            _TableName = tableName;
            _TableRowPointer = refRowPointer;
            // With SkipRefresh the list is neither loaded here nor reloaded after REST processing,
            // so Docs stays empty until refresh is called from elsewhere.
            if (!SkipRefresh)
            {
                // The refresh runs on a thread-pool thread and is not awaited, so the constructor
                // returns at once; with the default HasUI, refresh posts the rebuild of Docs to
                // the main thread.
                Task.Run(async () => { await refresh(); });
                // Every PostProcessAll event from the REST helper reloads the list through
                // Rest_PostProcessAll.
                rest.PostProcessAll += Rest_PostProcessAll;
            }
            // The command parameter is ignored; NewRecord picks a file and saves a new record.
            NewCommand = new Command<DocumentObjectAndRefViews>(async(nothing) =>
            {
                await NewRecord();
            });
            DeleteCommand = new Command<DocumentObjectAndRefViews>(async (DocumentObjectAndRefViews record) =>
            {
                // A record without an _ItemId skips the REST delete and is deletable at once; with
                // one, the local row is removed only when DeleteRecord returns true.
                bool local = false;
                if (record._ItemId != null)
                {
                    local = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                else
                {
                    local = true;
                }
                if (local)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh();
                }
                // UIUpdate is broadcast whether or not anything was deleted.
                MessagingCenter.Send<string>(string.Empty, "UIUpdate");
            });
            BackCommand = new Command<DocumentObjectAndRefViews>(async (nothing) =>
            {
                // The result of Save is not checked: CurrentDoc is cleared even when saving fails,
                // which also sets _origDoc to null.
                await Save();
                CurrentDoc = null;
            });
        }

        public DocumentObjectAndRefViews CurrentDoc
        {
            get { return _currentDoc; }
            set
            {
                _currentDoc = value;
                // Serializing to JSON and back gives _origDoc a separate object, so edits made
                // through CurrentDoc do not reach the snapshot; setting null leaves both null.
                string temp = JsonConvert.SerializeObject(value);
                _origDoc = JsonConvert.DeserializeObject<DocumentObjectAndRefViews>(temp);
                RaisePropertyChanged("CurrentDoc");
            }
        }
        public bool GettingData
        {
            get { return _gettingData; }
            set
            {
                // Set true by AddDoc when a download starts and back to false at the end of
                // refresh.
                _gettingData = value;
                RaisePropertyChanged("GettingData");
            }
        }
        public DatabaseIntegration<DocumentObjectAndRefViews> db { get; set; }
        public RESTIntegration<DocumentObjectAndRefViews> rest { get; set; }
        public ObservableCollection<DocumentObjectAndRefViews> Docs { get; set; }
        public ICommand NewCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        /// <summary>
        /// An async void event handler, so exceptions are caught and logged here rather than left
        /// to escape.
        /// </summary>
        private async void Rest_PostProcessAll(object sender, EventArgs e)
        {
            try
            {
                await refresh();
            }
            catch (Exception excp)
            {
                Shared.WriteToLog(true, "DocumentObjectViewModel.PostProcessAll", excp.Message);
            }
        }
        /// <summary>
        /// Last download error shown in a toast; a record failing with the same message again is
        /// added without another toast, so one refresh with three identical failures shows one
        /// toast.
        /// </summary>
        private string DocError;
        private async Task<bool> AddDoc(DocumentObjectAndRefViews doc)
        {
            // Only rows with no file content are fetched, and only while Shared.online is true;
            // otherwise the row is listed as read.
            if (doc.DocumentObject == null && Shared.online)
            {
                GettingData = true;
                DownloadFileResult fileresult = await rest.DownLoadFileStream(db._IDO, "DocumentObject", doc.RowPointer);
                if (fileresult.result)
                {
                    await db.UpdateImageAsync(db._IDO, "DocumentObject", doc.RowPointer, fileresult.file);
                    // After storing the file, the row is read back by RowPointer and that copy is
                    // listed in place of doc.
                    DocumentObjectAndRefViews newdoc = await db.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(doc.RowPointer) } });
                    Docs.Add(newdoc);
                }
                else
                {
                    if (fileresult.error != null && fileresult.error != DocError)
                    {
                        Shared.DoToast(fileresult.error);
                        DocError = fileresult.error;
                    }
                    // A failed download still lists the row, without its content.
                    Docs.Add(doc);
                }
            }
            else
            {
                Docs.Add(doc);
            }
            // Always true; failures show up only as a toast or a row without content.
            return true;
        }

        public override async Task<bool> refresh(bool HasUI = true)
        {
            List<DocumentObjectAndRefViews> collect;
            try
            {
                // InRefresh stops overlapping reloads: a call made while one runs returns false
                // and changes nothing.
                if (InRefresh)
                {
                    return false;
                }
                InRefresh = true;
                collect = await db.GetRecordsAsync(_filter);
                if (HasUI)
                {
                    // Changes to Docs go through the main thread; refresh returns true before this
                    // work finishes, and InRefresh stays set until it does.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            Docs.Clear();
                            foreach (DocumentObjectAndRefViews rec in collect)
                            {
                                await AddDoc(rec);
                            }
                            GettingData = false;
                            NoRecords = Docs.Count == 0;
                            InRefresh = false;
                        }
                        catch (Exception excp)
                        {
                            // Errors while rebuilding are logged and both flags reset, so later
                            // refreshes can run.
                            Shared.WriteToLog(true, "DocumentObjectViewModel.Refresh", excp.Message);
                            GettingData = false;
                            InRefresh = false;
                        }
                    });
                }
                else
                {
                    // Without HasUI the list is rebuilt on the calling thread and finished before
                    // refresh returns.
                    Docs.Clear();
                    foreach (DocumentObjectAndRefViews rec in collect)
                    {
                        await AddDoc(rec);
                    }
                    GettingData = false;
                    NoRecords = Docs.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Errors from the database read or the inline rebuild are logged and InRefresh is
                // reset; GettingData is not reset on this path.
                Shared.WriteToLog(true, "DocumentObjectViewModel.Refresh", e.Message);
                InRefresh = false;
                return false;
            }
        }

        private async Task<bool> Save()
        {
            // With no open document there is nothing to save, and true is returned.
            if (CurrentDoc != null)
            {
                SaveResult<DocumentObjectAndRefViews> tmp =  await db.SaveAsync(CurrentDoc, _origDoc);
                // When SaveAsync hands back a record that does not compare equal to CurrentDoc,
                // the list is reloaded; the save's result flag is returned either way.
                if (!(CurrentDoc == tmp.record)) 
                { 
                    await refresh();
                }
                return tmp.result;
            }
            else
            {
                return true;
            }
        }
        private async Task<bool> NewRecord()
        {
            string lowerExtension = "";
            try
            {
                // Only document types with StorageMethod D are offered, matching the StorageMethod
                // set on the new record.
                Dictionary<string, string> filter = new Dictionary<string, string>() { { "StorageMethod", "'D'" } };
                using (DatabaseIntegration<DocumentTypes> docs = new DatabaseIntegration<DocumentTypes>(filter, true))
                {
                    docs.AllRecords = await docs.GetRecordsAsync(filter);
                    if (docs.AllRecords.Count == 0)
                    {
                        // Without any such type no file dialog is shown and false is returned.
                        Shared.DoToast("No Document Type found.");
                        return false;
                    }
                    List<string> exts = new List<string>();
                    List<string> mtypes = new List<string>();
                    foreach (DocumentTypes dt in docs.AllRecords)
                    {
                        if (dt.DocumentExtension != null)
                        {
                            // Extensions are lower-cased with exactly one leading dot, so '*.PDF'
                            // and 'PDF' both become '.pdf'; duplicates are dropped.
                            string temp = dt.DocumentExtension.TrimStart('*').ToLower();
                            if (!temp.StartsWith("."))
                            {
                                temp = "." + temp;
                            }
                            if (!exts.Contains(temp))
                            {
                                exts.Add(temp);
                            }
                        }
                        if (dt.MediaType != null)
                        {
                            if (!mtypes.Contains(dt.MediaType))
                            {
                                mtypes.Add(dt.MediaType);
                            }
                        }
                    }
                    // The platform's IFileInput picks the file from these extensions and media
                    // types; a null result or missing contents ends the command with no record and
                    // still returns true.
                    IFileInput input = DependencyService.Get<IFileInput>();
                    FileInputResult file = await input.ReadFileAsync(exts, mtypes);
                    if (file != null && file.Contents != null)
                    {
                        using (DatabaseIntegration<DocumentObjectAndRefViews> records = new DatabaseIntegration<DocumentObjectAndRefViews>(true))
                        {
                            // The picked extension and each type's extension are compared without
                            // case, '*' or '.', so '.PDF' matches a type listed as '*.pdf'; First
                            // throws InvalidOperationException when no type matches, which the
                            // first handler below reports.
                            lowerExtension = file.Extension.ToLower().TrimStart('*').TrimStart('.');
                            DocumentTypes crec = docs.AllRecords.First(x => x.DocumentExtension?.ToLower().TrimStart('*').TrimStart('.') == lowerExtension);
                            // The new record gets a fresh RowPointer, the file's name and
                            // contents, its extension without the leading dot but in its original
                            // case, the matched type's DocumentType and MediaType, and the parent
                            // table and row from the constructor.
                            DocumentObjectAndRefViews newrecord = new DocumentObjectAndRefViews()
                            {
                                RowPointer = Guid.NewGuid().ToString(),
                                StorageMethod = "D",
                                DocumentName = file.FileName,
                                DocumentExtension = file.Extension.TrimStart('.'),
                                DocumentObject = file.Contents,
                                DocumentType = crec.DocumentType,
                                MediaType = crec.MediaType,
                                TableName = _TableName,
                                TableRowPointer = _TableRowPointer
                            };
                            // The new record is passed as both current and original; UIUpdate is
                            // broadcast only when the save reports success.
                            if (((await records.SaveAsync(newrecord, newrecord, false, true)).result))
                            {
                                MessagingCenter.Send<string>(string.Empty, "UIUpdate");
                            }
                        }
                    }
                }
                return true;
            }
            catch (InvalidOperationException r)
            {
                // The raw exception text is logged with false, then a localized message naming the
                // unmatched extension is logged with true.
                Shared.WriteToLog(false, "DocumentObjectViewModel New", r.Message);
                Shared.WriteToLog(true, "DocumentObjectViewModel New", String.Format(AppResources.mEMustExistIs, AppResources.sDocumentType, AppResources.sExtension, lowerExtension));
                return false;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "DocumentObjectViewModel New", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Disposes the database helper created in the constructor after the base cleanup.
        /// </summary>
        public override void Cleanup() { base.Cleanup(); db.Dispose(true); }
        /// <summary>
        /// Empty, so neither UIUpdate nor key remapping changes this view model.
        /// </summary>
        public override void UIUpdate()
        {
        }
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
        }
    }
}
