/*
 * Manages the notes attached to one record, identified by a table name and that record's
 * RowPointer. The constructor sets up local database and REST access, starts a background refresh
 * that loads the matching notes into Notes, and wires the commands. New saves any open note and
 * then creates a fresh one. Delete removes a note remotely when it has an _ItemId and then
 * locally. Back closes the open note. CurrentNote holds the note being edited, plus a JSON copy
 * taken on each assignment that Save passes to the database as the prior state.
 */
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using ZenlaTix.REST;
using Newtonsoft.Json;
using System.Windows.Input;
using System.Threading.Tasks;
using ZenlaTix.Pages;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZenlaTix
{
    public class ObjectNotesViewModel : BaseViewModel
    {
        #region declarations
        /// <summary>
        /// Answers the toolset version check that decides whether Save must deal with commas.
        /// </summary>
        private readonly ZenlaTix.Interfaces.IVersionSupport versionSupport;

        SLObjectNotes _currentNote;

        SLObjectNotes _origNote;

        /// <summary>
        /// _tableName and _refRowPointer select which notes refresh loads. They are also stamped
        /// onto every note that NewRecord creates.
        /// </summary>
        string _tableName;

        string _refRowPointer;

        #endregion

        #region constructors

        public ObjectNotesViewModel(Dictionary<string, string> filter, string tableName, string refRowPointer, bool SkipRefresh = false)
        {
            Notes = new ObservableCollection<SLObjectNotes>();
            db = new DatabaseIntegration<SLObjectNotes>(true);
            versionSupport = new VersionSupport(Shared.LocalSettings);
            // The filter goes only to the REST side. Local loading in refresh builds its own
            // filter from tableName and refRowPointer.
            rest = new RESTIntegration<SLObjectNotes>(filter, versionSupport);
            _tableName = tableName;
            _refRowPointer = refRowPointer;
            // The refresh runs on a started task, so the constructor returns before Notes is
            // filled. With SkipRefresh, Notes stays empty until refresh is called elsewhere.
            Task tsk = new Task(async () =>
            {
                if (!SkipRefresh)
                {
                    await refresh();
                }
            });
            tsk.Start();

            NewCommand = new Command<SLObjectNotes>(async (nothing) =>
            {
                // Captured before NewRecord, because NewRecord assigns CurrentNote. The detail
                // page is pushed only when no note was open; otherwise the new note replaces the
                // open one on the page already showing.
                bool bRunForm = CurrentNote == null;
                if (await NewRecord() && bRunForm)
                {
                    await App.NavPage.PushAsync(new ObjectNoteDetail(this));
                }
            });

            DeleteCommand = new Command<SLObjectNotes>(async (nothing) =>
            {

                bool success;
                // The parameter is the note to delete. A note without an _ItemId skips the REST
                // call and counts as deleted remotely. The local row, keyed by RowPointer, is
                // removed only after the remote delete succeeds.
                if (nothing._ItemId != null)
                {
                    success = await rest.DeleteRecord(nothing._ItemId, nothing.RowPointer);
                }
                else
                {
                    success = true;
                }
                if (success)
                {
                    await db.DeleteRecordAsync(nothing.RowPointer);
                    await refresh();
                }
                // Sent whether or not the delete succeeded.
                MessagingCenter.Send<string>("", "UIUpdate");
            });

            BackCommand = new Command<SLObjectNotes>((SLObjectNotes nothing) =>
            {
                CurrentNote = null;
            });

            ChildCommand = new Command<string>(async (selection) =>
            {
                //Make sure we are in an edit or insert mode
                if (!await Save()) return;
                if (CurrentNote != null)
                {
                    // Child navigation uses the note's runtime properties together with the custom
                    // field and child collection definitions held by the view model.
                    PropertyInfo[] propertyInfos = typeof(SLObjectNotes).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentNote, propertyInfos, this.CustomFields, null);
                }
            });
        }
        #endregion

        #region properties
        public SLObjectNotes CurrentNote
        {
            get { return this._currentNote; }
            set
            {
                this._currentNote = value;
                // The JSON round trip makes _origNote a separate object holding the assigned
                // values, and assigning null leaves _origNote null. Later edits to CurrentNote do
                // not touch it, so Save can pass both states.
                string s = JsonConvert.SerializeObject(value);
                _origNote = JsonConvert.DeserializeObject<SLObjectNotes>(s);
                this.RaisePropertyChanged("CurrentNote");
            }
        }

        public DatabaseIntegration<SLObjectNotes> db { get; set; }

        public RESTIntegration<SLObjectNotes> rest { get; set; }

        public ObservableCollection<SLObjectNotes> Notes { get; set; }
        #endregion
        #region commands
        public ICommand NewCommand { get; protected set; }

        public ICommand DeleteCommand { get; protected set; }

        public ICommand BackCommand { get; protected set; }

        public ICommand CameraCommand { get; protected set; }

        #endregion


        #region methods

        /// <summary>
        /// This is an async void event handler, so failures are caught and logged here instead of
        /// propagating to the raiser.
        /// </summary>
        private async void Rest_PostProcessAll(object sender, EventArgs e)
        {
            try
            {
                await refresh();
            }
            catch (Exception f)
            {
                Shared.WriteToLog(true, "ObjectNotesViewModel.PostProcessAll", f.Message);
            }
        }


        public override async Task<bool> refresh(bool HasUI = true)
        {

            List<SLObjectNotes> recs = null;
            try
            {
                if (this.InRefresh)
                    return false;

                InRefresh = true;
                // Values are quoted with Shared.ValueQuoted before going into the filter. Results
                // are ordered by DerDesc ascending.
                Dictionary<string, string> filter2 = new Dictionary<string, string>
                {
                    ["NhObjectName"] = $"{Shared.ValueQuoted(_tableName)}",
                    ["RefRowPointer"] = $"{Shared.ValueQuoted(_refRowPointer)}"
                };
                recs = await db.GetRecordsAsync(filter2, "", 0, "DerDesc ASC");

                if (HasUI)
                {
                    // With a UI, Notes is changed on the main thread. InRefresh stays true until
                    // that callback runs, so a refresh arriving in between returns false.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Notes.Clear();
                        foreach (var a in recs)
                        {
                            Notes.Add(a);
                        }
                        NoRecords = Notes.Count == 0;

                        InRefresh = false;
                    });
                }
                else
                {
                    Notes.Clear();
                    foreach (var a in recs)
                    {
                        Notes.Add(a);
                    }
                    NoRecords = Notes.Count == 0;

                    InRefresh = false;
                }
                return true;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "ObjectNotesViewModel.Refresh", e.Message);
                this.InRefresh = false;
                return false;
            };

        }

        public async Task<bool> Save()
        {

            // With no open note there is nothing to save, and the result is true.
            if (CurrentNote != null)
            {
                //quick validation
                if (String.IsNullOrEmpty(CurrentNote.DerContent))
                {
                    // Both DerContent and DerDesc must be non-empty. The user is told which field
                    // is blank, and nothing is saved.
                    await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, String.Format(AppResources.mWMayNotBlank, AppResources.sNote), AppResources.sOK);
                    return false;
                }
                if (String.IsNullOrEmpty(CurrentNote.DerDesc))
                {
                    await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, String.Format(AppResources.mWMayNotBlank, AppResources.sDescription), AppResources.sOK);
                    return false;
                }
                //if either field has , prompt
                if (CurrentNote.DerContent.Contains(",") || CurrentNote.DerDesc.Contains(","))
                {
                    // Comma handling applies only when the version check fails. The user is asked
                    // to confirm; on OK every comma is removed from both fields, so content "a,b"
                    // becomes "ab". Cancel aborts the save with false.
                    if (!versionSupport.IsToolsetMinimumSupported(2021, 4, 0, 0, 9, 3, 0, 81))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat(AppResources.mEInvalidChar, "\",\"", AppResources.sNotes);
                        sb.AppendLine();
                        sb.AppendFormat(AppResources.mQRemoveForNoYes, "\",\"");
                        sb.AppendLine();
                        sb.AppendFormat(AppResources.mQCmdContinueNoYes, AppResources.sSave);
                        if (await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, sb.ToString(), AppResources.sOK, AppResources.sCancel))
                        {
                            CurrentNote.DerContent = CurrentNote.DerContent.Replace(",", "");
                            CurrentNote.DerDesc = CurrentNote.DerDesc.Replace(",", "");
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                // SaveAsync gets the edited note and the snapshot taken when it was assigned. When
                // it returns a record other than CurrentNote, the list is reloaded.
                var result = await db.SaveAsync(CurrentNote, _origNote);
                if (CurrentNote != result.record)
                {
                    await refresh();
                }
                // The UIUpdate message is sent after every save that reaches SaveAsync, and the
                // database result becomes the return value.
                MessagingCenter.Send<string>("", "UIUpdate");
                return result.result;
            }
            return true;
        }

        async Task<bool> NewRecord()
        {
            // The open note is saved first. If it fails validation or the save, no new note is
            // created and the caller sees false.
            if (!await Save())
                return false;

            SLObjectNotes snote = new SLObjectNotes
            {
                DerDesc = (await DependencyService.Get<IIntent>().GetTime()).ToString("yyyy/MM/dd HH:mm:ss"),
                DerSystem = false,
                DerReusable = false,
                DerType = "Specific",
                RowPointer = System.Guid.NewGuid().ToString(),
                UBTableName = _tableName,
                NhObjectName = _tableName,
                RefRowPointer = _refRowPointer,
                NhNoteFlag = true
            };
            CurrentNote = snote;
            return true;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Disposes the notes database created in the constructor.
            db.Dispose(true);
        }

        public override void UIUpdate()
        {
        }

        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {

        }

        #endregion
    }
}
