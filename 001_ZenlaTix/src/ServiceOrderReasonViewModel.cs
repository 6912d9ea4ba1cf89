/*
 * Holds the reason records for one service order line and operation and edits them one at a time.
 * The constructor builds a quoted key filter and gives it to the REST integration. It then starts
 * a background task that sets Enabled from the operation's status, loads custom field and child
 * collection definitions, and refreshes unless told to skip. refresh reads matching local records
 * into Reasons and groups them into GroupedReasons. Edits go through CurrentReason, whose JSON
 * copy in _origReason is passed with it to db.SaveAsync. RemapKeys rewrites the SroNum key in the
 * filter and stored rows when the parent order's number changes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using ZenlaTix.Pages;
using ZenlaTix.REST;

namespace ZenlaTix
{
    public class ServiceOrderReasonViewModel : BaseViewModel
    {
        /// <summary>
        /// Reasons grouped by SroNum, SroLine and SroOper, each key held as a string, rebuilt on
        /// every refresh.
        /// </summary>
        ObservableCollection<Grouping<string, string, string, FSSROReasons>> _groupedReasons;
        ObservableCollection<LookupViewModel> _reasonListSource;
        ObservableCollection<LookupViewModel> _reasonSpecListSource;
        ObservableCollection<LookupViewModel> _resolutionListSource;
        ObservableCollection<LookupViewModel> _resolutionSpecListSource;
        FSSROReasons _currentReason;
        /// <summary>
        /// Copy of CurrentReason made by a JSON round trip each time CurrentReason is set, so later
        /// edits to CurrentReason do not change it; Save passes it to db.SaveAsync alongside the
        /// edited record.
        /// </summary>
        FSSROReasons _origReason;
        /// <summary>
        /// Column name to quoted value, e.g. SroLine 10 is stored as ValueQuoted("10"). It is used
        /// by refresh, handed to the REST integration, and replaced as a whole by RemapKeys.
        /// </summary>
        Dictionary<string, string> _filter;
        ListSources _listSources;

        string _sroNum;
        int _sroLine;
        int _sroOper;
        bool _enabled;

        public ServiceOrderReasonViewModel(string sroNum, int sroLine, int sroOper, bool SkipRefresh = false)
        {
            // Line and operation numbers are turned into strings before quoting, so every filter
            // value goes through ValueQuoted the same way.
            _filter = new Dictionary<string, string>
                {
                    { "SroNum", Shared.ValueQuoted(sroNum) },
                    { "SroLine", Shared.ValueQuoted(sroLine.ToString()) },
                    { "SroOper", Shared.ValueQuoted(sroOper.ToString()) }
                };

            _sroNum = sroNum;
            _sroLine = sroLine;
            _sroOper = sroOper;

            _listSources = new ListSources();

            Reasons = new ObservableCollection<FSSROReasons>();
            db = new DatabaseIntegration<FSSROReasons>(true, null, null);
            rest = new RESTIntegration<FSSROReasons>(_filter, new VersionSupport(Shared.LocalSettings), null);

            // The constructor returns before this work ends, so Enabled, CustomFields, ChildList
            // and the first refresh arrive later. The lambda is async, so the started Task counts
            // as done at its first await, and nothing can wait on the whole load.
            new Task(async () =>
            {
                using (var oper = new DatabaseIntegration<FSSROOpers>(_filter, true, null))
                {
                    oper.AllRecords = await oper.GetRecordsAsync(_filter, "", 0, "");
                    // A null SroNum, or one starting with "TBD", always leaves editing enabled,
                    // whatever the operation lookup returned.
                    if (_sroNum != null && !_sroNum.StartsWith("TBD"))
                    {
                        // Otherwise editing is disabled when no operation record matches the
                        // filter or when the first one has Stat "C".
                        if (oper == null || oper.AllRecords == null || oper.AllRecords.Count() == 0 || oper.AllRecords[0].Stat == "C")
                        {
                            Enabled = false;
                        }
                        else
                        {
                            Enabled = true;
                        }
                    }
                    else
                    {
                        Enabled = true;
                    }
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true, null, null))
                {
                    // Custom field definitions for the FSSROReasons IDO, in Sequence order;
                    // HasCustom becomes true only when at least one exists.
                    var result = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROReasons'" } }, "", 0, "Sequence ASC");
                    CustomFields = result;
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true, null, null))
                {
                    // ChildList holds the captions of the child collections in the same order, so
                    // a selected caption can be matched back in ChildCommand.
                    var result = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROReasons'" } }, "", 0, "");
                    ChildCollections = result;
                    ChildList = new List<string>();
                    foreach (var record in ChildCollections)
                    {
                        ChildList.Add(record.ListCaption);
                    }
                }

                if (!SkipRefresh)
                {
                    await refresh();
                }
            }).Start();

            // These start empty so that SetListSources and the change handlers can call Clear on
            // them before any lookup has been loaded.
            _reasonListSource = new ObservableCollection<LookupViewModel>();
            _reasonSpecListSource = new ObservableCollection<LookupViewModel>();
            _resolutionListSource = new ObservableCollection<LookupViewModel>();
            _resolutionSpecListSource = new ObservableCollection<LookupViewModel>();

            NewCommand = new Command<FSSROReasons>(async nothing =>
            {
                // This is read before NewRecord runs, because NewRecord sets CurrentReason. The
                // form is pushed only when no reason was open; if one was open, it is saved and
                // the page already showing switches to the new record.
                bool bRunForm = (CurrentReason == null);
                if (await NewRecord())
                {
                    if (bRunForm)
                    {
                        await SetupAsync();
                        await App.NavPage.PushAsync(new ServiceOrderReason(this));
                    }
                }
            });

            // A record with an _ItemId is deleted on the server first, and the local row goes only
            // if that succeeds. A record without one has nothing on the server and is deleted
            // locally at once.
            DeleteCommand = new Command<FSSROReasons>(async record =>
            {
                bool result = false;
                if (record._ItemId != null)
                {
                    result = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                }
                else
                {
                    result = true;
                }

                if (result)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh();
                }
            });

            // Drops the local row only and makes no REST call; a null argument does nothing.
            RemoveCommand = new Command<FSSROReasons>(async reas =>
            {
                if (reas == null)
                {
                    return;
                }

                await db.DeleteRecordAsync(reas.RowPointer);
                await refresh();
            });

            BackCommand = new Command<FSSROReasons>(nothing =>
            {
                // Setting null also makes the _origReason snapshot null.
                CurrentReason = null;
            });

            ChildCommand = new Command<string>(async selection =>
            {
                // The record is saved before opening a child collection, and a failed save stops
                // the navigation. Reflection supplies every runtime property so the helper can
                // read the record's values.
                if (!await Save())
                {
                    return;
                }

                if (CurrentReason != null)
                {
                    PropertyInfo[] AllProps = typeof(FSSROReasons).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentReason, AllProps, CustomFields);
                }
            });
        }

        public DatabaseIntegration<FSSROReasons> db { get; set; }
        public RESTIntegration<FSSROReasons> rest { get; set; }

        public ObservableCollection<FSSROReasons> Reasons { get; set; }

        public ObservableCollection<Grouping<string, string, string, FSSROReasons>> GroupedReasons
        {
            get => _groupedReasons;
            set
            {
                _groupedReasons = value;
                RaisePropertyChanged();
            }
        }

        public FSSROReasons CurrentReason
        {
            get => _currentReason;
            set
            {
                _currentReason = value;
                // Serializing and then deserializing gives a separate object, so the snapshot
                // keeps the values the record had when it was assigned.
                var jsonSerialize = JsonConvert.SerializeObject(value);
                _origReason = JsonConvert.DeserializeObject<FSSROReasons>(jsonSerialize);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Returns true without loading lookups when nothing is being edited, because
        /// SetListSources reads CurrentReason's fields.
        /// </summary>
        public async Task<bool> SetupAsync()
        {
            if (CurrentReason == null)
            {
                return true;
            }

            return await SetListSources();
        }

        /// <summary>
        /// The spec lists depend on the chosen Reason and Resolution. When one of them is null, its
        /// spec list is cleared in place rather than replaced, so the bound collection stays the
        /// same object. CurrentReason must not be null here.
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

        public void CurrentReason_ResolutionSpecChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A new Resolution makes the old ResolutionSpec invalid, so it is reset and the spec list
        /// reloaded for the new value. Clearing the Resolution also wipes the spec list and
        /// ResolutionNotes.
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

        public void CurrentReason_ReasonSpecChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Works like the resolution handler: a new Reason resets ReasonSpec and reloads its list,
        /// while an empty Reason clears the list, ReasonNotes and ReasonSpec.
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
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<LookupViewModel> ReasonListSource
        {
            get => _reasonListSource;
            set
            {
                _reasonListSource = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<LookupViewModel> ReasonSpecListSource
        {
            get => _reasonSpecListSource;
            set
            {
                _reasonSpecListSource = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<LookupViewModel> ResolutionSpecListSource
        {
            get => _resolutionSpecListSource;
            set
            {
                _resolutionSpecListSource = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<LookupViewModel> ResolutionListSource
        {
            get => _resolutionListSource;
            set
            {
                _resolutionListSource = value;
                RaisePropertyChanged();
            }
        }

        public ICommand NewCommand { get; protected set; }

        public ICommand BackCommand { get; protected set; }

        public ICommand DeleteCommand { get; protected set; }

        public ICommand RemoveCommand { get; protected set; }

        /// <summary>
        /// Returns true when no record is open. The records are reloaded when SaveAsync hands back
        /// an object other than CurrentReason, compared by reference, so the list shows the stored
        /// version.
        /// </summary>
        public async Task<bool> Save()
        {
            if (CurrentReason != null)
            {
                var result = await db.SaveAsync(CurrentReason, _origReason);
                if (CurrentReason != result.record)
                {
                    await refresh();
                }
                return result.result;
            }
            return true;
        }

        /// <summary>
        /// The open record is saved first; if that fails, no new record is made. The new record
        /// gets a fresh GUID RowPointer and the current keys, which include any SroNum set by
        /// RemapKeys. It is not stored until the next Save.
        /// </summary>
        private async Task<bool> NewRecord()
        {
            if (!await Save())
            {
                return false;
            }

            FSSROReasons newRecord = new FSSROReasons()
            {
                RowPointer = Guid.NewGuid().ToString(),
                SroNum = _sroNum,
                SroLine = _sroLine,
                SroOper = _sroOper,
                Seq = 0
            };

            CurrentReason = newRecord;
            return true;
        }

        /// <summary>
        /// InRefresh stops overlapping reloads: a call made while one is running returns false at
        /// once. With HasUI it is cleared only after the main thread has assigned the results, so
        /// calls in that gap also return false.
        /// </summary>
        public async override Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                if (InRefresh)
                {
                    return false;
                }

                InRefresh = true;
                // The query is ordered by the key columns, then Reason and ReasonSpec, so each
                // group keeps that order.
                List<FSSROReasons> AllReasons = await db.GetRecordsAsync(_filter, "", 0, "SroNum,SroLine,SroOper,Reason,ReasonSpec ASC");

                Reasons.Clear();
                foreach (var reason in AllReasons)
                {
                    Reasons.Add(reason);
                }

                // This LINQ query is deferred and is evaluated only when the ObservableCollection
                // is built from it. With HasUI that happens later on the main thread, reading
                // whatever Reasons holds at that time.
                var Sorted = from reas in Reasons
                             orderby reas.SroNum, reas.SroLine, reas.SroOper
                             group reas by new { reas.SroNum, reas.SroLine, reas.SroOper } into operGroup
                             select new Grouping<string, string, string, FSSROReasons>(operGroup.Key.SroNum, operGroup.Key.SroLine.ToString(), operGroup.Key.SroOper.ToString(), operGroup);


                if (HasUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        GroupedReasons = new ObservableCollection<Grouping<string, string, string, FSSROReasons>>(Sorted);
                        NoRecords = Reasons.Count == 0;
                        InRefresh = false;
                    });
                }
                else
                {
                    GroupedReasons = new ObservableCollection<Grouping<string, string, string, FSSROReasons>>(Sorted);
                    NoRecords = Reasons.Count == 0;
                    InRefresh = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // InRefresh is reset on failure so that later refresh calls are not blocked for
                // good.
                Shared.WriteToLog(true, "Refresh ServiceOrderReasonViewModel", ex.Message);
                InRefresh = false;
                return false;
            }
        }

        /// <summary>
        /// Acts only when an FSSROs SroNum changes from one non-null value to another. For example,
        /// renumbering "TBD1" to "1000" updates CurrentReason if it held "TBD1", and updates the
        /// filter entry if it equals ValueQuoted("TBD1").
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

                    if (rfield.ColumnName == "SroNum")
                    {
                        if (CurrentReason != null)
                        {
                            if (CurrentReason.SroNum == rfield.OriginalValue)
                            {
                                CurrentReason.SroNum = rfield.NewValue;
                            }
                        }

                        if (_filter != null)
                        {
                            bool FilterChanged = false;
                            var NewFilter = new Dictionary<string, string>();
                            // A new dictionary is built instead of changing _filter while it is
                            // being enumerated; SroLine and SroOper are copied unchanged.
                            foreach (KeyValuePair<string, string> entry in _filter)
                            {
                                if (entry.Key == "SroNum" && entry.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                {
                                    NewFilter.Add(entry.Key, Shared.ValueQuoted(rfield.NewValue));
                                    FilterChanged = true;
                                }
                                else
                                {
                                    NewFilter.Add(entry.Key, entry.Value);
                                }
                            }

                            if (FilterChanged)
                            {
                                // The stored rows are found with the old _filter, so this update
                                // must be issued before _filter is replaced. The new filter is
                                // then given to the REST integration so later server calls use the
                                // new number.
                                db.UpdateRecordAsync("FSSROReasons", "SroNum", rfield.NewValue, _filter);
                                _filter = NewFilter;
                                _sroNum = rfield.NewValue;
                                rest.SetFilter(_filter);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderOperViewModel.RemapKeys", ex.Message);
            }
        }
        public override void UIUpdate()
        {
        }
    }
}
