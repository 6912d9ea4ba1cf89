using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Forms;
using ZenlaTix.Pages;
using ZenlaTix.REST;

namespace ZenlaTix
{
    /// <summary>
    /// Lists and edits the records of one site-defined (custom) IDO. The records are kept in
    /// LocalCustomRecords under the IDO's name, and their values live in the Custom slots that the
    /// IDO's SLMobileDeviceFields map.
    /// </summary>
    public class CustomViewModel : BaseViewModel
    {
        private FileImageSource _attachmentsImage;
        private FileImageSource _notesImage;
        private LocalCustomRecords _currentRecord;
        private LocalCustomRecords _origRecord;
        private readonly Dictionary<string, string> _filter;

        /// <summary>
        /// The filter holds quoted values, as the other view models' filters do; a child list gets
        /// the parent's link values in it. Without an IDO entry, the records of collection are
        /// selected.
        /// </summary>
        public CustomViewModel(SLMobileDeviceIDOs collection, bool SkipRefresh, Dictionary<string, string> filter)
        {
            this.collection = collection;
            _filter = filter == null ? new Dictionary<string, string>() : new Dictionary<string, string>(filter);
            if (!_filter.ContainsKey("IDO"))
            {
                _filter.Add("IDO", Shared.ValueQuoted(collection.IdoName));
            }
            Records = new ObservableCollection<LocalCustomRecords>();
            // Changes are logged and uploaded under the IDO's own name, as the sync does.
            db = new DatabaseIntegration<LocalCustomRecords>(true, null, collection.IdoName);
            rest = new RESTIntegration<LocalCustomRecords>(_filter, new VersionSupport(Shared.LocalSettings), collection.IdoName);

            // Loaded here, not on a background task: the list and detail pages build their rows
            // from CustomFields as soon as they are created.
            using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
            {
                CustomFields = dbFields.GetRecords(new Dictionary<string, string> { { "IDO", Shared.ValueQuoted(collection.IdoName) } }, "", 0, "Sequence ASC");
                HasCustom = CustomFields.Count > 0;
            }
            using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbChildren = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
            {
                ChildCollections = dbChildren.GetRecords(new Dictionary<string, string> { { "ParentIdoName", Shared.ValueQuoted(collection.IdoName) } }, "", 0, "");
                ChildList = ChildCollections.Select(child => child.ListCaption).ToList();
            }

            if (!SkipRefresh)
            {
                new Task(async () => await refresh(true)).Start();
            }

            NewCommand = new Command<LocalCustomRecords>(async (nothing) =>
            {
                // The detail page is pushed only from the list; on the detail page the new record
                // replaces the one shown.
                bool bRunForm = CurrentRecord == null;
                if (await NewRecord() && bRunForm)
                {
                    await App.NavPage.PushAsync(new CustomDetail(this));
                }
            });

            DeleteCommand = new Command<LocalCustomRecords>(async record =>
            {
                // A record that never reached the server is removed only locally; otherwise the
                // local row is kept when the server delete fails.
                bool bReturn = true;
                if (record._ItemId != null)
                {
                    bReturn = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                if (bReturn)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh(true);
                }
            });

            BackCommand = new Command<LocalCustomRecords>((nothing) =>
            {
                CurrentRecord = null;
            });

            NotesCommand = new Command<LocalCustomRecords>(async (nothing) =>
            {
                // Saved first, so the notes refer to a stored row.
                await Save();
                ObjectNotesViewModel vm = new ObjectNotesViewModel(new Dictionary<string, string> { { "NhObjectName", Shared.ValueQuoted(collection.TableName) }, { "RefRowPointer", Shared.ValueQuoted(CurrentRecord.RowPointer) } },
                    collection.TableName, CurrentRecord.RowPointer, false);
                await App.NavPage.PushAsync(new ObjectNotes(vm));
            });

            DocumentsCommand = new Command<LocalCustomRecords>(async (nothing) =>
            {
                await Save();
                await App.NavPage.PushAsync(new Documents(collection.TableName, CurrentRecord.RowPointer));
            });

            CameraCommand = new Command<LocalCustomRecords>(async (nothing) =>
            {
                await Save();
                await DependencyService.Get<IIntent>().DoCamera(collection.TableName, CurrentRecord.RowPointer, true);
            });

            PhotoCommand = new Command<LocalCustomRecords>(async (nothing) =>
            {
                await Save();
                await DependencyService.Get<IIntent>().DoCamera(collection.TableName, CurrentRecord.RowPointer, false);
            });

            ChildCommand = new Command<string>(async (string selection) =>
            {
                // A child list opens only after a save that was not skipped.
                if (!await Save(true))
                {
                    return;
                }
                if (CurrentRecord != null)
                {
                    PropertyInfo[] prop = typeof(LocalCustomRecords).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentRecord, prop, CustomFields, null, null, null);
                }
            });
        }

        /// <summary>
        /// The custom IDO shown: its captions, whether records may be added or deleted, and which
        /// of notes, documents and camera it allows.
        /// </summary>
        public SLMobileDeviceIDOs collection { get; }

        public ObservableCollection<LocalCustomRecords> Records { get; set; }

        public DatabaseIntegration<LocalCustomRecords> db { get; set; }

        public RESTIntegration<LocalCustomRecords> rest { get; set; }

        /// <summary>
        /// Every assignment also takes a JSON deep copy of the record as it was when selected;
        /// Save hands it to SaveAsync as the original for comparison.
        /// </summary>
        public LocalCustomRecords CurrentRecord
        {
            get => _currentRecord;
            set
            {
                _currentRecord = value;
                _origRecord = JsonConvert.DeserializeObject<LocalCustomRecords>(JsonConvert.SerializeObject(value));
                RaisePropertyChanged("CurrentRecord");
                if (_currentRecord != null)
                {
                    UIUpdate();
                }
            }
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

        public bool ShowNotes => collection.AllowNotes;
        public bool ShowDocuments => collection.AllowDocuments;
        public bool ShowCamera => collection.AllowCamera;
        public bool ShowButtons => ShowNotes || ShowDocuments || ShowCamera;

        public ICommand NewCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        public ICommand NotesCommand { get; protected set; }
        public ICommand DocumentsCommand { get; protected set; }
        public ICommand CameraCommand { get; protected set; }
        public ICommand PhotoCommand { get; protected set; }

        /// <summary>
        /// A call made while a refresh runs returns false; with HasUI the list is replaced, and the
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
                List<LocalCustomRecords> recs = await db.GetRecordsAsync(_filter, "", 0, "");
                if (HasUI)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Records.Clear();
                        foreach (LocalCustomRecords rec in recs)
                        {
                            Records.Add(rec);
                        }
                        NoRecords = Records.Count == 0;
                        InRefresh = false;
                    });
                }
                else
                {
                    Records.Clear();
                    foreach (LocalCustomRecords rec in recs)
                    {
                        Records.Add(rec);
                    }
                    NoRecords = Records.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CustomViewModel.Refresh", ex.Message);
                InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Saves the open record; with no open record there is nothing to save and the result is
        /// true. With checkSkip, a save the user declined also counts as failure, so callers that
        /// navigate on do not leave unsaved edits behind.
        /// </summary>
        public async Task<bool> Save(bool checkSkip = false)
        {
            try
            {
                if (CurrentRecord == null)
                {
                    return true;
                }
                SaveResult<LocalCustomRecords> result = await db.SaveAsync(CurrentRecord, _origRecord, false, false, false, false);
                if (CurrentRecord != result.record)
                {
                    await refresh(true);
                }
                if (checkSkip)
                {
                    return result.result && !result.skipSave;
                }
                return result.result;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CustomViewModel.Save", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes a new record of the IDO the current one. In a child list it takes the parent's
        /// link values from the filter, so it belongs to the parent and shows in the list.
        /// </summary>
        private async Task<bool> NewRecord()
        {
            try
            {
                // The open record is saved first; if that fails, no record is made.
                if (!await Save())
                {
                    return false;
                }
                LocalCustomRecords newRecord = new LocalCustomRecords
                {
                    RowPointer = Guid.NewGuid().ToString(),
                    IDO = collection.IdoName
                };
                foreach (KeyValuePair<string, string> link in _filter)
                {
                    PropertyInfo prop = typeof(LocalCustomRecords).GetRuntimeProperty(link.Key);
                    // Filter values are quoted, with inner quotes doubled: 'O''Brien' is O'Brien.
                    if (prop == null || link.Key == "IDO" || link.Key == "RowPointer" || link.Value == null || link.Value.Length < 2 || !link.Value.StartsWith("'"))
                    {
                        continue;
                    }
                    string value = link.Value.Substring(1, link.Value.Length - 2).Replace("''", "'");
                    Type type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(newRecord, Convert.ChangeType(value, type));
                }
                CurrentRecord = newRecord;
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "CustomViewModel.NewRecord", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows the green attachment and note icons when the open record has documents or notes
        /// stored locally under the IDO's table name.
        /// </summary>
        public override async void UIUpdate()
        {
            if (CurrentRecord != null)
            {
                using (DatabaseIntegration<DocumentObjectAndRefViews> docs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    docs.AllRecords = await docs.GetRecordsAsync(new Dictionary<string, string> { { "TableRowPointer", Shared.ValueQuoted(CurrentRecord.RowPointer) }, { "TableName", Shared.ValueQuoted(collection.TableName) } });
                    AttachmentsImage = (FileImageSource)ImageSourceCustom.FromFile(docs.AllRecords.Count > 0 ? "attachgreen.png" : "attach.png");
                }
                using (DatabaseIntegration<SLObjectNotes> notes = new DatabaseIntegration<SLObjectNotes>())
                {
                    notes.AllRecords = await notes.GetRecordsAsync(new Dictionary<string, string> { { "NhObjectName", Shared.ValueQuoted(collection.TableName) }, { "RefRowPointer", Shared.ValueQuoted(CurrentRecord.RowPointer) } });
                    NotesImage = (FileImageSource)ImageSourceCustom.FromFile(notes.AllRecords.Count > 0 ? "notesgreen.png" : "notes.png");
                }
            }
        }

        /// <summary>
        /// The upload replaces temporary link values of custom records with the parent's server
        /// keys itself (RESTIntegration), so there is nothing to remap here.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
        }

        /// <summary>
        /// Disposes the local store; db must not be used after cleanup.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
        }
    }
}
