/*
 * Manages the serial-number records under one service-order material line. The constructor sets up
 * a local store and a REST connection from the caller's filter. A background task then loads the
 * custom-field and child-collection definitions for FSSROSerials and, unless told to skip, fills
 * Serials from the local store. The commands drive the screen: New saves any edited record and
 * seeds a fresh one from the parent material row, Delete removes a record from the server and then
 * locally, and the child command saves before opening a child collection. RemapKeys keeps
 * CurrentSerial and the filter in step when a sync renames parent keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using ZenlaTix.REST;
using System.Windows.Input;
using System.Data.SqlTypes;
using Newtonsoft.Json;

namespace ZenlaTix
{
    public class ServiceOrderSerialViewModel: BaseViewModel
    {
        #region Model

        private FSSROSerials _currentSerial;
        /// <summary>
        /// Independent copy of the bound record, made when CurrentSerial is set; Save hands it to
        /// the store next to the edited record so changes can be compared with the values at bind
        /// time.
        /// </summary>
        private FSSROSerials _origSerial;
        /// <summary>
        /// Column-name to already-quoted-value pairs that refresh queries with; RemapKeys swaps in
        /// a new dictionary instead of editing this one in place.
        /// </summary>
        private Dictionary<string, string> _filter;
        /// <summary>
        /// RowPointer of the parent material row; NewRecord looks it up to copy its keys into a new
        /// serial.
        /// </summary>
        public string _matlRowPointer;

        public ServiceOrderSerialViewModel(Dictionary<string, string> filter, string MatlRowPointer, bool SkipRefresh)
        {
            // Set up base
            Serials = new ObservableCollection<FSSROSerials>();
            db = new DatabaseIntegration<FSSROSerials>();
            rest = new RESTIntegration<FSSROSerials>(filter, new REST.VersionSupport(Shared.LocalSettings));

            _filter = filter;
            _matlRowPointer = MatlRowPointer;

            // Started with new Task(...).Start() so the constructor returns at once; because the
            // lambda is async, nothing waits for these loads, and CustomFields, HasCustom and
            // ChildList are filled some time after construction.
            new Task(async () =>
            {
                using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>())
                {
                    // Filter values are passed with their own quotes, matching the
                    // Shared.ValueQuoted values used elsewhere in this class; fields come back in
                    // Sequence order.
                    List<SLMobileDeviceFields> list = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROSerials'" } }, "", 0, "Sequence ASC");
                    CustomFields = list;
                    if (CustomFields.Count > 0)
                    {
                        // HasCustom is only ever set to true here, never back to false.
                        HasCustom = true;
                    }
                }
                using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
                {
                    List<SLMobileDeviceChildIDOs> list = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROSerials'" } }, "", 0, "");
                    ChildCollections = list;
                    // One caption per child collection, in the order returned; the child command
                    // later receives one of these captions as its selection.
                    ChildList = new List<string>();
                    foreach (SLMobileDeviceChildIDOs child in ChildCollections)
                    {
                        ChildList.Add(child.ListCaption);
                    }

                }
                // With SkipRefresh true, Serials stays empty until something else calls refresh.
                if (!SkipRefresh)
                {
                    await refresh(true);
                }
            }).Start();

            NewCommand = new Xamarin.Forms.Command<FSSROSerials>(async (nothing) =>
            {
                bool bRunForm = false;
                // Captured before NewRecord runs, because NewRecord sets CurrentSerial; the form
                // is pushed only when no record was bound beforehand, so pressing New on the open
                // form replaces the bound record in place.
                if (CurrentSerial == null)
                {
                    bRunForm = true;
                }
                if (await NewRecord(_matlRowPointer) && bRunForm == true)
                {
                    await App.NavPage.PushAsync(new Pages.ServiceOrderSerial(this));
                }
            });

            DeleteCommand = new Xamarin.Forms.Command<FSSROSerials>(async (record) =>
            {
                bool bResults = false;
                // A record without an _ItemId is treated as never sent to the server and only
                // deleted locally; otherwise the server delete must succeed before the local row
                // is removed and the list reloaded.
                if (record._ItemId != null) {
                    bResults = await rest.DeleteRecord(record._ItemId, record.RowPointer);
                } else {
                    bResults = true;
                }
                if (bResults)
                {
                    await db.DeleteRecordAsync(record.RowPointer);
                    await refresh(true);
                }
            });

            BackCommand = new Xamarin.Forms.Command<FSSROSerials>((nothing) =>
            {
                // Going through the setter also resets the snapshot: null serializes to "null",
                // which deserializes back to null.
                CurrentSerial = null;
            });

            ChildCommand = new Xamarin.Forms.Command<string>(async (selection) =>
            {
                // The child screen opens only after a successful save; a failed save leaves the
                // user on this record.
                if (await Save() != true)
                {
                    return;
                }
                if (CurrentSerial != null)
                {
                    // All runtime properties of FSSROSerials are handed to Shared.CallCustomChild
                    // together with the record, the chosen caption and the custom fields.
                    PropertyInfo[] propertyInfo = typeof(FSSROSerials).GetRuntimeProperties().ToArray();
                    Shared.CallCustomChild(ChildCollections, selection, CurrentSerial, propertyInfo, CustomFields, null);
                }
            });

        }

        #endregion

        #region Properties

        // Main record we're bound to
        public FSSROSerials CurrentSerial
        {
            get { return _currentSerial; }
            set
            {
                _currentSerial = value;
                // The JSON round trip yields a separate object, so edits to the bound record leave
                // _origSerial holding the values as they were when bound.
                var serJson = JsonConvert.SerializeObject(value);
                _origSerial = JsonConvert.DeserializeObject<FSSROSerials>(serJson);
                RaisePropertyChanged("CurrentSerial");
            }
        }
        /// <summary>
        /// List overload: it handles only an FSSROs sender and the SroNum column; for each matching
        /// entry it renames CurrentSerial's SroNum and rewrites the filter, but unlike the string
        /// overload it does not touch stored rows.
        /// </summary>
        void RemapKeys(object sender, List<LOCAL_RemapFields> rfields)
        {
            try
            {
                if (sender is null) { return; }
                if (rfields is null) { return; }
                // sender is an object, so the switch matches on its string form.
                var senderValue = (sender ?? "").ToString();
                switch (senderValue)
                {
                    case "FSSROs":
                        foreach (LOCAL_RemapFields rfield in rfields)
                        {
                            if ((rfield.OriginalValue != null) && (rfield.NewValue != null) && (rfield.ColumnName == "SroNum"))
                            {
                                if (CurrentSerial != null && CurrentSerial.SroNum == rfield.OriginalValue) { CurrentSerial.SroNum = rfield.NewValue; }
                                Dictionary<string, string> _newFilter = new Dictionary<string, string>();
                                foreach (var kvp in _filter)
                                {
                                    // Filter values are stored quoted, so the match is against the
                                    // quoted original; e.g. original "S100" and new "S200" turn
                                    // the entry ValueQuoted("S100") into ValueQuoted("S200"), and
                                    // every other entry is copied unchanged.
                                    if (kvp.Key == "SroNum" && kvp.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                    {
                                        _newFilter.Add(kvp.Key, Shared.ValueQuoted(rfield.NewValue));
                                    }
                                    else { _newFilter.Add(kvp.Key, kvp.Value); }
                                }
                                _filter = _newFilter;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex) { Shared.WriteToLog(true, "ServiceOrderSerialViewModel.RemapKeys", ex.Message, true); }
        }
        
        // Data
        public DatabaseIntegration<FSSROSerials> db { get; set; }
        public RESTIntegration<FSSROSerials> rest { get; set; }
        public ObservableCollection<FSSROSerials> Serials { get; set; }
        // Commands
        public ICommand NewCommand { protected set; get; }
        public ICommand DeleteCommand { protected set; get; }
        public ICommand BackCommand { protected set; get; }

        #endregion

        /// <summary>
        /// Call if our original value changed for an item - Cascade the the new value through the listview and model if+
        ///      it matches our value
        /// </summary>
        /// <param Name="originalValue"></param>
        /// <param Name="NewValue"></param>
        /// 
        public async override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            
            // Handles two senders: FSSROs when the parent order's SroNum changes, and FSSROMatls
            // when a material-line key changes. Being async void, callers cannot await it.
            try
            {
                if (sender is null) { return; }
                if (rfield is null) { return; }
                var senderValue = (sender ?? "").ToString();
                switch (senderValue)
                {
                    case "FSSROs":
                        if (rfield.OriginalValue == null || rfield.NewValue == null) { return; }
                        if (rfield.ColumnName == "SroNum")
                        {
                            if (CurrentSerial != null && CurrentSerial.SroNum == rfield.OriginalValue) { CurrentSerial.SroNum = rfield.NewValue; }
                            if (_filter != null) {
                                bool bFoundKey = false;
                                Dictionary<string, string> _newFilter = new Dictionary<string, string>();
                                foreach (var kvp in _filter)
                                {
                                    if (kvp.Key == "SroNum" && kvp.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                    {
                                        _newFilter.Add(kvp.Key, Shared.ValueQuoted(rfield.NewValue));
                                        bFoundKey = true;
                                    }
                                    else { _newFilter.Add(kvp.Key, kvp.Value); }
                                }
                                // Stored rows are updated only when the filter actually named the
                                // old SroNum; UpdateRecordAsync receives the old filter to pick
                                // those rows, so the swap to _newFilter has to come after it.
                                if (bFoundKey)
                                {
                                    db.UpdateRecordAsync("FSSROSerials", "SroNum", rfield.NewValue, _filter);
                                    _filter = _newFilter;
                                }
                            }
                        }
                        break;
                    case "FSSROMatls":
                        // sTransNum is only set in the TransNum branch; _parent collects the
                        // parent material-line key used to find the rows to remap.
                        string sTransNum = null;
                        Dictionary<string, string> _parent = new Dictionary<string, string>();
                        if (rfield.OriginalValue == null || rfield.NewValue == null) { return; }
                        if (rfield.ColumnName == "SroNum")
                        {
                            if (CurrentSerial != null && CurrentSerial.SroNum == rfield.OriginalValue) { CurrentSerial.SroNum = rfield.NewValue; }
                            _parent.Add("SroNum", Shared.ValueQuoted(rfield.NewValue));
                        }
                        else if (rfield.ColumnName == "SroLine")
                        {
                            // The integer key is compared by its string form; e.g. SroLine 2 with
                            // OriginalValue "2" and NewValue "5" becomes 5 through
                            // Shared.GetInteger.
                            if (CurrentSerial != null) { if (CurrentSerial.SroLine.ToString() == rfield.OriginalValue) { CurrentSerial.SroLine = Shared.GetInteger(rfield.NewValue); } }
                            _parent.Add("SroLine", rfield.NewValue);
                        }
                        else if (rfield.ColumnName == "SroOper")
                        {
                            if (CurrentSerial != null) { if (CurrentSerial.SroOper.ToString() == rfield.OriginalValue) { CurrentSerial.SroOper = Shared.GetInteger(rfield.NewValue); } }
                            _parent.Add("SroOper", rfield.NewValue);
                        }
                        else if (rfield.ColumnName == "TransNum")
                        {
                            if (CurrentSerial != null) { if (CurrentSerial.TransNum.ToString() == rfield.OriginalValue) { CurrentSerial.TransNum = Shared.GetInteger(rfield.NewValue); } }
                            // _parent holds the original TransNum because the stored rows still
                            // carry it, while sTransNum holds the new value to write.
                            _parent.Add("TransNum", rfield.OriginalValue);
                            sTransNum = rfield.NewValue;
                            Dictionary<string, string> _newFilter = new Dictionary<string, string>();
                            foreach (var kvp in _filter)
                            {
                                if (kvp.Key == "TransNum" && kvp.Value == Shared.ValueQuoted(rfield.OriginalValue))
                                {
                                    _newFilter.Add(kvp.Key, Shared.ValueQuoted(rfield.NewValue));
                                }
                                else
                                {
                                    _newFilter.Add(kvp.Key, kvp.Value);
                                    // The other key columns in the filter are copied into _parent
                                    // so it can reach the full key of SroNum, SroLine, SroOper and
                                    // TransNum.
                                    if (kvp.Key == "SroNum" || kvp.Key == "SroLine" || kvp.Key == "SroOper") { _parent.Add(kvp.Key, kvp.Value); }
                                }
                            }
                            _filter = _newFilter;


                        }
                        // Runs only when all four keys were gathered, which happens only in the
                        // TransNum branch with a filter holding SroNum, SroLine and SroOper; e.g.
                        // a TransNum change from 7 to 12 rewrites rows keyed by TransNum 7 to 12.
                        if (_parent.Values.Count() == 4 && sTransNum != null ) {
                            await db.RemapKeyAsync("FSSROSerials", "TransNum", sTransNum, _parent);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; steps already done before the failure stay
                // applied.
                Shared.WriteToLog(true, "ServiceOrderSerialViewModel.RemapKeys", ex.Message, true);
            }
        }

        // Not required as this will never be on screen when they do sync operations
        public override void UIUpdate()
        {
        }

        public async override Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // Guards against overlapping loads: a call made while one is running returns false
                // without reloading.
                if (InRefresh == true) { return false; }
                InRefresh = true;
                // Sorted by the full key, then SerNum.
                List<FSSROSerials> list = await db.GetRecordsAsync(_filter, "", 0, "SroNum,SroLine,SroOper,Type,TransNum,SerNum ASC");
                if (HasUI == true)
                {
                    // With a UI, the bound collection is changed on the main thread; the method
                    // can return before that posted action runs, so NoRecords is also set there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Serials.Clear();
                        foreach (FSSROSerials oneWO in list)
                        {
                            Serials.Add(oneWO);
                        }
                        InRefresh = false;
                        NoRecords = Serials.Count == 0;
                    });
                }
                else
                {
                    // Without a UI, the collection is changed on the calling thread.
                    Serials.Clear();
                    foreach (FSSROSerials oneWO in list)
                    {
                        Serials.Add(oneWO);
                    }
                    NoRecords = Serials.Count == 0;
                }
                // Cleared right after posting as well, so the guard covers only the database read,
                // not the main-thread update.
                InRefresh = false;
                return true;

            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, with the guard released so later
                // refreshes can run.
                Shared.WriteToLog(true, "ServiceOrderSerialViewModel Refresh", ex.Message, true);
                InRefresh = false;
                return false;
            }

        }

        #region Saves

        public async Task<bool> Save()
        {
            // No bound record counts as success, so New and the child command go ahead.
            if (CurrentSerial != null)
            {
                FSSROSerials serial = CurrentSerial;
                // serial is the same object as CurrentSerial, so the expanded serial number lands
                // on the bound record before it is saved.
                string serNum = await Shared.ExpandSerial(CurrentSerial.SerNum);
                serial.SerNum = serNum;
                var oResults = await db.SaveAsync(CurrentSerial, _origSerial);
                // Reference comparison: when the store hands back a different object than the
                // bound one, the list is reloaded.
                if (CurrentSerial != oResults.record) { await refresh(true); }
                return oResults.result;
            }
            return true;
        }

        // We need the parent record's keys to do this - for getting the transnum through REST.
        //   This is only called from New command as that is only place the user can create a new serial
        //   can only happen once per session per screen
        private async Task<bool> NewRecord(string matlRowPointer)
        {
            using (DatabaseIntegration<FSSROMatls> tmpMatls = new DatabaseIntegration<FSSROMatls>())
            {
                // Any edits to the current serial are stored before it is replaced.
                if (await Save() != true)
                {
                    return false;
                }
                FSSROMatls parent = await tmpMatls.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(matlRowPointer) } });
                // When the parent row cannot be found, the user is told, false is returned and
                // CurrentSerial is left unchanged.
                if (parent == null || parent.RowPointer == null)
                {
                    Shared.DoToast("Unable to find parent record.");
                    return false;
                }
                // The new serial gets a fresh GUID RowPointer and copies the parent's keys, type
                // and item.
                FSSROSerials tmp = new FSSROSerials()
                {
                    RowPointer = Guid.NewGuid().ToString(),
                    SroNum = parent.SroNum,
                    SroLine = parent.SroLine,
                    SroOper = parent.SroOper,
                    TransNum = parent.TransNum,
                    Type = parent.Type,
                    Item = parent.Item
                };
                // Assigning through the property also takes the snapshot, so a later Save compares
                // the user's edits against these seeded values.
                CurrentSerial = tmp;
            }
            return true;
        }
        #endregion

        public override void Cleanup()
        {
            base.Cleanup();
            // After the base cleanup, the serial store is disposed, so the view model should not
            // be used afterwards.
            db.Dispose(true);
        }

    }
}
