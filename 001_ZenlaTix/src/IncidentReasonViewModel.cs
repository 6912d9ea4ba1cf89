/*
 * Manages the reason records of one incident, selected by IncNum: it lists them grouped by
 * incident, edits one at a time through CurrentReason and supplies the lookup lists for editing. A
 * background task started by the constructor decides from the incident whether editing is Enabled.
 * It then loads the custom field and child collection definitions for FSIncReasons and, unless
 * skipped, runs the first refresh. Changing a reason or resolution resets its spec and reloads
 * that spec list. Save passes the edited reason with a snapshot taken when CurrentReason was set,
 * and RemapKeys follows a renumbered parent incident.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Pages;
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace ZenlaTix
{
    public class IncidentReasonViewModel : BaseViewModel
    {
        /// <summary>
        /// Reasons grouped by IncNum, replaced by a new collection on each refresh.
        /// </summary>
        ObservableCollection<Grouping<string, string, string, FSIncReasons>> _groupedReasons;
        ObservableCollection<LookupViewModel> _reasonListSource;
        ObservableCollection<LookupViewModel> _reasonSpecListSource;
        ObservableCollection<LookupViewModel> _resolutionListSource;
        ObservableCollection<LookupViewModel> _resolutionSpecListSource;
        ObservableCollection<LookupViewModel> _durationUnitsListSource;

        FSIncReasons _currentReason;
        /// <summary>
        /// Copy of CurrentReason from when it was set; Save passes it as the original.
        /// </summary>
        FSIncReasons _origReason;
        readonly Dictionary<string, string> _filter;
        readonly ListSources _listSources;
        /// <summary>
        /// Not readonly because RemapKeys replaces it; NewRecord stamps it on each new reason.
        /// </summary>
        string _incNum;
        bool _enabled;
        public IncidentReasonViewModel(string incNum, bool SkipRefresh = false)
        {
            // The filter holds the incident number in quoted form; RemapKeys compares and rewrites
            // it in that same form.
            _filter = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(incNum) } };
            _incNum = incNum;
            _listSources = new ListSources();
            Reasons = new ObservableCollection<FSIncReasons>();
            db = new DatabaseIntegration<FSIncReasons>(true);
            VersionSupport vs = new VersionSupport(Shared.LocalSettings);
            rest = new RESTIntegration<FSIncReasons>(_filter, vs);
            // The task is started but not awaited, so the constructor goes on to assign list
            // sources and commands while it runs; inside, the steps run in order, so the first
            // refresh comes after Enabled, CustomFields and ChildList are set.
            new Task(async () =>
           {
               using (DatabaseIntegration<FSIncidents> inc = new DatabaseIntegration<FSIncidents>(_filter, true))
               {
                   inc.AllRecords = await inc.GetRecordsAsync(_filter);
                   // Editing is enabled only when at least one incident matches and the first one
                   // is not DerClosed; no match disables it.
                   if (!(inc == null || inc.AllRecords == null || inc.AllRecords.Count() == 0 || inc.AllRecords[0].DerClosed))
                   {
                       Enabled = true;
                   }
                   else
                   {
                       Enabled = false;
                   }
               }
               using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
               {
                   // Custom field definitions for FSIncReasons in Sequence order; HasCustom is set
                   // true only when there is at least one, and is not cleared otherwise.
                   List<SLMobileDeviceFields> tmp = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSIncReasons'" } }, "", 0, "Sequence ASC");
                   CustomFields = tmp;
                   if (CustomFields.Count > 0)
                   {
                       HasCustom = true;
                   }
               }
               using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
               {
                   // Child collections whose parent is FSIncReasons; ChildList holds their
                   // captions in the same order.
                   List<SLMobileDeviceChildIDOs> tmp = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSIncReasons'" } });
                   ChildCollections = tmp;
                   ChildList = new List<string>();
                   foreach (var child in ChildCollections)
                   {
                       ChildList.Add(child.ListCaption);
                   }
               }
               if (!SkipRefresh)
               {
                   await refresh();
               }
           }).Start();

            _reasonListSource = new ObservableCollection<LookupViewModel>();
            _reasonSpecListSource = new ObservableCollection<LookupViewModel>();
            _resolutionListSource = new ObservableCollection<LookupViewModel>();
            _resolutionSpecListSource = new ObservableCollection<LookupViewModel>();
            // Duration units are fixed to two entries, H and D, with localized captions, and are
            // never fetched.
            _durationUnitsListSource = new ObservableCollection<LookupViewModel>() { new LookupViewModel() { field1 = "H", field2 = AppResources.sHours }, new LookupViewModel { field1 = "D", field2 = AppResources.sDays } };
            NewCommand = new Command<FSIncReasons>(async (nothing) =>
            {
                // Read before NewRecord replaces CurrentReason: the edit page is set up and pushed
                // only when no reason was open; otherwise only CurrentReason changes.
                bool runForm = CurrentReason == null;
                if (await NewRecord() & runForm)
                {
                    await SetupAsync();
                    await App.NavPage.PushAsync(new IncidentReason(this));
                }
            });
            DeleteCommand = new Command<FSIncReasons>(async (FSIncReasons record) =>
            {
                bool local = false;
                // Without an _ItemId the local row is deleted at once; with one, only after the
                // REST DeleteRecord returns true.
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
            });
            // Deletes only the local row, without the REST call, and ignores a null parameter.
            RemoveCommand = new Command<FSIncReasons>(async (FSIncReasons reas) =>
            {
                if (reas == null)
                {
                    return;
                }
                await db.DeleteRecordAsync(reas.RowPointer);
                await refresh();
            });
            // Closes the edit without calling Save; CurrentReason and its snapshot both become
            // null.
            BackCommand = new Command<FSIncReasons>((FSIncReasons nothing) =>
            {
                CurrentReason = null;
            });
            ChildCommand = new Command<String>(async(string selection) =>
            {
                // The open reason is saved first, and a failed save stops the child from opening.
                if (!(await Save()))
                {
                    return;
                }
                if (CurrentReason != null)
                {
                    // call child here in case foreign key values were changed on screen.
                    PropertyInfo[] props = typeof(FSIncReasons).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentReason, props, CustomFields);
                }
            });
        }

        public DatabaseIntegration<FSIncReasons> db { get; set; }
        public RESTIntegration<FSIncReasons> rest { get; set; }
        public ObservableCollection<FSIncReasons> Reasons { get; set; }
        public ObservableCollection<Grouping<string, string, string, FSIncReasons>> GroupedReasons
        {
            get
            {
                return _groupedReasons;
            }
            set
            {
                _groupedReasons = value;
                RaisePropertyChanged("GroupedReasons");
            }
        }
        public FSIncReasons CurrentReason
        {
            get { return _currentReason; }
            set
            {
                _currentReason = value;
                string temp = JsonConvert.SerializeObject(value);
                _origReason = JsonConvert.DeserializeObject<FSIncReasons>(temp);
                RaisePropertyChanged("CurrentReason");
            }
        }

        public async Task<bool> SetupAsync()
        {
            // With no open reason there are no lists to load.
            if (CurrentReason == null)
            {
                return true;
            }
            else
            {
                return await SetListSources();
            }
        }
        /// <summary>
        /// Needs CurrentReason to be set, since it reads Reason and Resolution; each spec list is
        /// loaded for its chosen parent value or emptied when there is none.
        /// </summary>
        public async Task<bool> SetListSources()
        {
            ReasonListSource = await _listSources.GetFSReasonListSource();
            if (CurrentReason.Reason != null)
            {
                ReasonSpecListSource = await _listSources.GetFSReasonSpecListSource(CurrentReason.Reason);
            }
            else
            {
                // Clear empties the collection already in place instead of replacing it, so the
                // setter and its property change are not triggered.
                ReasonSpecListSource.Clear();
            }
            ResolutionListSource = await _listSources.GetFSResolutionListSource();
            if (CurrentReason.Resolution != null)
            {
                ResolutionSpecListSource = await _listSources.GetFSResolutionSpecListSource(CurrentReason.Resolution);
            }
            else
            {
                ResolutionSpecListSource.Clear();
            }
            return true;
        }
        /// <summary>
        /// Empty, so changing the resolution spec updates nothing else.
        /// </summary>
        public void CurrentReason_ResolutionSpecChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A new resolution clears the chosen spec and loads the specs for the new value; clearing
        /// the resolution also empties the spec list and the resolution notes.
        /// </summary>
        public async void CurrentReason_ResolutionChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentReason.Resolution))
            {
                CurrentReason.ResolutionSpec = null;
                ResolutionSpecListSource = await _listSources.GetFSResolutionSpecListSource(CurrentReason.Resolution);
            }
            else
            {
                CurrentReason.ResolutionSpec = null;
                ResolutionSpecListSource.Clear();
                CurrentReason.ResolutionNotes = null;
            }
        }

        /// <summary>
        /// Copies Duration and DurationUnits from the first FSReasonSpecs row matching both the
        /// current Reason, as ReasonGen, and the chosen spec; with no match or an empty spec the
        /// values stay as they were.
        /// </summary>
        public async void CurrentReason_ReasonSpecChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentReason.ReasonSpec))
            {
                using (DatabaseIntegration<FSReasonSpecs> recs = new DatabaseIntegration<FSReasonSpecs>(true))
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "ReasonGen", Shared.ValueQuoted(CurrentReason.Reason) }, { "ReasonSpec", Shared.ValueQuoted(CurrentReason.ReasonSpec) } });
                    if (recs.AllRecords.Count > 0)
                    {
                        CurrentReason.Duration = recs.AllRecords[0].Duration;
                        CurrentReason.DurationUnits = recs.AllRecords[0].DurationUnits;
                    }
                }
            }
        }
        /// <summary>
        /// A new reason clears the spec and reloads the spec list; clearing the reason also clears
        /// notes, spec, Duration and DurationUnits, undoing what ReasonSpecChanged copied.
        /// </summary>
        public async void CurrentReason_ReasonChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentReason.Reason))
            {
                CurrentReason.ReasonSpec = null;
                ReasonSpecListSource = await _listSources.GetFSReasonSpecListSource(CurrentReason.Reason);
            }
            else
            {
                ReasonSpecListSource.Clear();
                CurrentReason.ReasonNotes = null;
                CurrentReason.ReasonSpec = null;
                CurrentReason.Duration = null;
                CurrentReason.DurationUnits = null;
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                RaisePropertyChanged("Enabled");
            }
        }
        public ObservableCollection<LookupViewModel> DurationUnitsListSource
        {
            get { return _durationUnitsListSource; }
            set
            {
                _durationUnitsListSource = value;
                RaisePropertyChanged("DurationUnitsListSource");
            }
        }
        public ObservableCollection<LookupViewModel> ReasonListSource
        {
            get { return _reasonListSource; }
            set
            {
                _reasonListSource = value;
                RaisePropertyChanged("ReasonListSource");
            }
        }
        public ObservableCollection<LookupViewModel> ReasonSpecListSource
        {
            get { return _reasonSpecListSource; }
            set
            {
                _reasonSpecListSource = value;
                RaisePropertyChanged("ReasonSpecListSource");
            }
        }
        public ObservableCollection<LookupViewModel> ResolutionSpecListSource
        {
            get { return _resolutionSpecListSource; }
            set
            {
                _resolutionSpecListSource = value;
                RaisePropertyChanged("ResolutionSpecListSource");
            }
        }
        public ObservableCollection<LookupViewModel> ResolutionListSource
        {
            get { return _resolutionListSource; }
            set
            {
                _resolutionListSource = value;
                RaisePropertyChanged("ResolutionListSource");
            }
        }
        public ICommand NewCommand { get; protected set; }
        public ICommand BackCommand { get; protected set; }
        public ICommand DeleteCommand { get; protected set; }
        public ICommand RemoveCommand { get; protected set; }

        public async Task<bool> Save()
        {
            SaveResult<FSIncReasons> tmp;
            // With no open reason true is returned; otherwise the edited reason and its snapshot
            // go to SaveAsync, the list reloads when the returned record does not compare equal to
            // CurrentReason, and the save's result flag is returned.
            if (CurrentReason != null)
            {
                tmp = await db.SaveAsync(CurrentReason, _origReason);
                if (!(CurrentReason == tmp.record))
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
            // save any lingering changes if they exist
            if (!(await Save()))
            {
                // A failed save keeps the old reason open and creates nothing.
                return false;
            }
            // The new reason gets a fresh RowPointer, the current incident number and Seq 0; this
            // method does not save it.
            FSIncReasons newreason = new FSIncReasons()
            {
                RowPointer = Guid.NewGuid().ToString(),
                IncNum = _incNum,
                Seq = 0
            };
            // Setting CurrentReason also snapshots the blank reason as its original.
            CurrentReason = newreason;
            return true;
        }
        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // InRefresh prevents overlapping reloads; a call made while one runs returns
                // false.
                if (InRefresh)
                {
                    return false;
                }
                InRefresh = true;
                // Rows come ordered by Reason then ReasonSpec; Reasons is refilled on the calling
                // thread, not the main thread.
                List<FSIncReasons> collect = await db.GetRecordsAsync(_filter, "", 0, "Reason,ReasonSpec ASC");
                Reasons.Clear();
                foreach (FSIncReasons rec in collect)
                {
                    Reasons.Add(rec);
                }
                // The query is deferred and is enumerated only when the ObservableCollection is
                // built below, reading Reasons at that moment; OrderBy is stable and grouping
                // keeps element order, so the Reason, ReasonSpec order holds inside each group.
                var Sorted = from reas in Reasons.OrderBy(x => x.IncNum)
                             group reas by reas.IncNum into incGroup
                             select new Grouping<string, string, string, FSIncReasons>(incGroup.Key, "", "", incGroup);
                if (HasUI)
                {
                    // With HasUI, GroupedReasons and NoRecords are set on the main thread, and
                    // InRefresh stays set until then, while refresh has already returned true.
                    Device.BeginInvokeOnMainThread(() =>
                   {
                       GroupedReasons = new ObservableCollection<Grouping<string, string, string, FSIncReasons>>(Sorted);
                       NoRecords = Reasons.Count == 0;
                       InRefresh = false;
                   });
                }
                else
                {
                    GroupedReasons = new ObservableCollection<Grouping<string, string, string, FSIncReasons>>(Sorted);
                    NoRecords = Reasons.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Errors are logged and InRefresh is reset so later refreshes can run.
                Shared.WriteToLog(true, "Refresh IncidentReasonViewModel", e.Message);
                InRefresh = false;
                return false;
            }
       }
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            try
            {
                // A renumbered parent incident (a temporary number replaced on upload) moves the
                // open reason, the stored reasons, the list's filter and new reasons to the new
                // number.
                if (sender != "FSIncidents" || rfield?.ColumnName != "IncNum" || rfield.OriginalValue == null || rfield.NewValue == null)
                {
                    // Other senders or columns, and remaps missing either value, are ignored.
                    return;
                }
                // Only the live reason is renumbered; the _origReason snapshot keeps the old
                // number.
                if (CurrentReason != null && CurrentReason.IncNum == rfield.OriginalValue)
                {
                    CurrentReason.IncNum = rfield.NewValue;
                }
                // Compared in the quoted form the constructor stored, so only a list opened for
                // the old number follows the remap.
                if (_filter["IncNum"] == Shared.ValueQuoted(rfield.OriginalValue))
                {
                    // The update reads the filter before it is changed below.
                    db.UpdateRecordAsync("FSIncReasons", "IncNum", rfield.NewValue, _filter);
                    _filter["IncNum"] = Shared.ValueQuoted(rfield.NewValue);
                    // Later NewRecord calls stamp the new number.
                    _incNum = rfield.NewValue;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "IncidentReasonViewModel.RemapKeys", ex.Message);
            }
        }
        /// <summary>
        /// Empty, so UIUpdate broadcasts change nothing here.
        /// </summary>
        public override void UIUpdate()
        {
        }
    }
}
