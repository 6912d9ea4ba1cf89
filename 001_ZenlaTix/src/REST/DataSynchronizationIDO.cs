/*
 * Downloads server data in segments and applies it to the local database. It then fetches any
 * attachments and images that were queued. DownloadDataRecursive first drains stored responses. It
 * then builds a positional comma-separated parameter string, calls RS.MethodAsync, stores each
 * reply as a pending row and applies that row on a worker task while the next segment is
 * requested. ProcessPending replays pending rows in SyncSequence order through
 * ProcessPendingInternal, which parses the JSON, updates settings, runs ProcessResults over the
 * table lists and finally downloads queued files. The SyncStatus object, Shared.LocalSettings, the
 * UpdateMaster flag and the request's cancellation source are shared across these calls.
 * CheckTimeRemaining is polled between steps so work halts when background time runs low.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;

namespace ZenlaTix.REST
{
    /// <summary>
    /// Implements both IDataSync and IDisposable. Dispose removes the "CancelSync" subscription
    /// made in the constructor, so an instance should be disposed once its sync run is over; until
    /// then any CancelSync message reaches it.
    /// </summary>
    class DataSynchronizationIDO : IDisposable, IDataSync
    {
        /// <summary>
        /// Removes only the MessagingCenter subscription. After this call a CancelSync message no
        /// longer sets the Cancel flag or aborts a request on this instance.
        /// </summary>
        public void Dispose()
        {
            MessagingCenter.Unsubscribe<String>(this, "CancelSync");
        }

        /// <summary>
        /// Holds the source for the request currently in flight. DownloadDataRecursive creates a
        /// new one in a using block around each MethodAsync call and sets the field back to null
        /// right after, so CancelSync has something to cancel only while a request is awaited.
        /// </summary>
        public System.Threading.CancellationTokenSource cancellationToken;
        /// <summary>
        /// Gate with a single slot, so at most one worker task applies a downloaded segment at a
        /// time. A task that cannot take the slot at once does not queue behind it.
        /// </summary>
        System.Threading.SemaphoreSlim resultSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Resolved from the DependencyService in the constructor and used only by
        /// CheckTimeRemaining, which polls it before nearly every step.
        /// </summary>
        readonly IBackgroundProcessing BackgroundProcessing;
        readonly IVersionSupport versionSupport;
        private bool UpdateMaster;
        readonly IProcessDownloadedRecords ProcessDLRecs;
        readonly bool Initializing;
        readonly IEssentialsWrapper EssentialsWrapper;
        /// <summary>
        /// The progress object handed in by the caller. Status text, counters, percentage, pass
        /// timing and the Cancel flag are all written here, and the caller holds the same instance.
        /// </summary>
        readonly SyncStatus CurrentSyncStatus;
        /// <summary>
        /// Chooses the culture used to parse downloaded JSON: the invariant culture when the
        /// version check passes, otherwise the device's current culture. ProcessPendingInternal
        /// recomputes it whenever a response reports a different AppVersion.
        /// </summary>
        bool bUseInvariant;

        /// <summary>
        /// Requires processDLRecs and essentialsWrapper, and throws ArgumentNullException without
        /// them. IBackgroundProcessing comes from the DependencyService, so the platform
        /// implementation must be registered before an instance is built. bUseInvariant is computed
        /// once here from the version check, and the CancelSync subscription starts here too.
        /// </summary>
        public DataSynchronizationIDO(SyncStatus syncStatus, bool initializing, IProcessDownloadedRecords processDLRecs, IEssentialsWrapper essentialsWrapper, IVersionSupport versionSupport)
        {
            this.CurrentSyncStatus = syncStatus;
            BackgroundProcessing = DependencyService.Get<IBackgroundProcessing>();
            this.Initializing = initializing;
            this.EssentialsWrapper = essentialsWrapper ?? throw new ArgumentNullException(nameof(essentialsWrapper));
            this.ProcessDLRecs = processDLRecs ?? throw new ArgumentNullException(nameof(ProcessDLRecs));
            this.versionSupport = versionSupport;
            bUseInvariant = versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9);
            // The handler fires for any "CancelSync" message sent with a String sender. Such a
            // message can arrive between requests, which is why CancelSync checks the token source
            // for null.
            MessagingCenter.Subscribe<String>(this, "CancelSync", (sender) =>
            {
                CancelSync();
            });
        }

        /// <summary>
        /// Clears Shared.InSync and sets Cancel, so the download loop and the file loop stop at
        /// their next check. It then cancels the request in flight, if there is one. A source that
        /// is already cancelled is left alone, so repeated CancelSync messages are harmless.
        /// </summary>
        void CancelSync()
        {
            Shared.InSync = false;
            CurrentSyncStatus.Cancel = true;
            if (cancellationToken != null)
            {
                var x = cancellationToken.Token;
                if (!cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Runs one level of the segmented download. The base level drains old pending rows,
        /// requests segments and, after everything is fetched, runs the final pending and file pass
        /// and writes the summary. Deeper levels (lvl + 1) keep requesting segments until the
        /// server reports none left. The method returns true when offline or when the level ends
        /// without HasError, and false on low time, database change, server or payload errors, or
        /// an exception. syncStatus is the shared progress row that recursive calls pass down.
        /// </summary>
        public async Task<bool> DownloadDataRecursive(RestService RS, int LastTableSequence, DatabaseIntegration<LOCAL_Settings> settings, bool OriginalOptions, bool baseLevel, IDatabaseCrud<LOCAL_SyncStatus> statusCrud, int lvl, LOCAL_SyncStatus syncStatus, bool bIncrementPass)
        {
            try
            {
                bool HasError = false; //have seperate flag since result is used for process pending files so this wont trigger a failure there.
                // Set after a wait-and-retry pass on an empty segment. From then on this call does
                // not read ForceResync again or create a new force key on later passes.
                bool DeferForce = false;
                // GUID written to secure storage when this call claims a forced resync. It is
                // compared at the end, so only the run that claimed the force clears the two force
                // values.
                string tmpForceKey = null;
                // Stops before any work when background time is short. CheckTimeRemaining has
                // already set the status text in that case.
                if (!CheckTimeRemaining(this.CurrentSyncStatus))
                {
                    return false;
                }
                // Captured so that a reply arriving after the active database has changed is
                // dropped, rather than written into a different database than the one the request
                // was made for.
                string DBSyncing = DataHelper.DbName;
                // Being offline is treated as success. Nothing is requested and no error status is
                // written.
                if (!Shared.online)
                {
                    return true;
                }

                IDatabaseCrud<LOCAL_PendingResults> pendingCrud = LocalCrudFactory<LOCAL_PendingResults>.Create();
                // Recursive calls pass the parent's row, so every level updates one shared status
                // row. Only a call with null gets a new row, and the base-level finally deletes
                // the row at the end.
                if (syncStatus == null)
                {
                    syncStatus = LocalSyncStatusFactory.Create();
                }
                // Only the base level replays responses stored by an earlier, interrupted run
                // before asking for new data, with file downloads enabled. Stale segments are
                // therefore applied first and in sequence order. If that replay fails, the
                // download is not started.
                if (baseLevel)
                {
                    this.CurrentSyncStatus.Status = "Checking for pending responses to process";
                    if (!await ProcessPending(pendingCrud, this.CurrentSyncStatus, settings, RS, true, statusCrud))
                    {
                        return false;
                    }
                    this.CurrentSyncStatus.Status = "Processing Download";
                    this.CurrentSyncStatus.DownloadStart = DateTime.Now;
                }
                // Each pass builds a request, calls the server and handles one segment. The loop
                // repeats only through continue: either for a wait-and-retry on an empty segment,
                // or at deeper levels for the next segment. Every other path reaches a return.
                while (true)
                {
                    if (!Shared.online)
                    {
                        return true;
                    }
                    Shared.WriteToLog(false, "DataSync", "Setting Parameters", true, null);
                    string syncOptionsJSON = "";
                    string parmValues = "";
                    // OriginalOptions selects the older, smaller options object. The fallback
                    // branches below switch it on when the server rejects the newer format.
                    if (OriginalOptions)
                    {
                        OrigSyncOptions options = new OrigSyncOptions();
                        // The logo is requested only while none is stored locally.
                        // ProcessPendingInternal stores it once a response carries CompanyImage.
                        if (Shared.LocalSettings.gCompanyLogo == null) { options.IncludeLogo = true; }
                        syncOptionsJSON = JsonConvert.SerializeObject(options);
                    }
                    else
                    {
                        SyncOptions syncOptions = new SyncOptions();
                        if (Shared.LocalSettings.gCompanyLogo == null) { syncOptions.IncludeLogo = true; }

                        syncOptions.AllowImages = Shared.LocalSettings.gAllowImages;
                        syncOptions.AllowAttachments = Shared.LocalSettings.gAllowAttachments;
                        syncOptions.IncludeImages = Shared.LocalSettings.gIncludeImages;
                        syncOptions.IncludeAttachments = Shared.LocalSettings.gHandleAttachmentsInt > 0;
                        // Version and build are joined with a dot, so version "1.2" and build "34"
                        // are sent as "1.2.34".
                        syncOptions.AppVersion = DependencyService.Get<IAppVersion>().GetVersion() + "." + DependencyService.Get<IAppVersion>().GetBuild();

                        syncOptionsJSON = JsonConvert.SerializeObject(syncOptions);
                        // The whole request is a single comma-separated string, so commas inside
                        // the newer options JSON are replaced with the #COMMA# marker to keep the
                        // JSON in one field. The older options JSON is sent unchanged.
                        syncOptionsJSON = syncOptionsJSON.Replace(",", "#COMMA#");
                    }
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings();

                    // The starting sequence comes from the shared status row. A forced resync
                    // below resets it to 0.
                    int SyncSeq = syncStatus.LastSyncSequence;

                    string LastTransSync = Shared.LocalSettings.gLastTransactionalSync;
                    string ForceResync = "false";
                    // A non-empty ForceKey means a forced resync has already been claimed, so this
                    // call does not start another. Only the base level, before any wait-and-retry
                    // pass, can claim one.
                    string ForceKey = await EssentialsWrapper.GetValueAsync(Constant.SecureKeys.ForceKey);
                    if (!DeferForce && baseLevel && String.IsNullOrEmpty(ForceKey))
                    {
                        ForceResync = await EssentialsWrapper.GetValueAsync(Constant.SecureKeys.ForceResync);
                        // Claiming stores a fresh GUID in ForceKey before the request. It then
                        // asks for a full download by sending sync sequence 0 and no
                        // last-transaction timestamp.
                        if (ForceResync == "true")
                        {
                            tmpForceKey = Guid.NewGuid().ToString();
                            await EssentialsWrapper.StoreValueAsync(Constant.SecureKeys.ForceKey, tmpForceKey);
                            SyncSeq = 0;
                            LastTransSync = null;
                        }
                    }
                    // The stored device ID is used if present. Otherwise the platform device ID is
                    // used, and if that is also empty, a random GUID. Whatever is chosen is
                    // stored, so every later request sends the same value.
                    string DeviceId = await EssentialsWrapper.GetValueAsync(Constant.SecureKeys.DeviceID);
                    if (String.IsNullOrEmpty(DeviceId))
                    {
                        DeviceId = DependencyService.Get<IIntent>().GetDeviceID();

                        if (String.IsNullOrEmpty(DeviceId))
                        {
                            DeviceId = Guid.NewGuid().ToString();
                        }
                        await EssentialsWrapper.StoreValueAsync(Constant.SecureKeys.DeviceID, DeviceId);
                    }

                    // Positional list, indices 0 to 13: customer, item and unit filters,
                    // slow-moving and obsolete flags, history days, device ID, user, device name,
                    // detail level, last transactional sync, table sequence, sync sequence and
                    // options JSON. The trailing comma adds an empty slot at index 14. The reply
                    // is read back by these same positions: Parameters 9 to 14 below. Reordering
                    // or inserting a field therefore shifts every value the code reads back.
                    parmValues = parmValues + Shared.LocalSettings.gCustomerFilterInt;
                    parmValues = parmValues + "," + Shared.LocalSettings.gItemFilterInt;
                    parmValues = parmValues + "," + Shared.LocalSettings.gUnitFilterInt;
                    parmValues = parmValues + "," + Shared.ToSQLBool(Shared.LocalSettings.gIncludeSlowMoving);
                    parmValues = parmValues + "," + Shared.ToSQLBool(Shared.LocalSettings.gIncludeObsolete);
                    parmValues = parmValues + "," + Shared.LocalSettings.gDaysToSyncHistory;
                    parmValues = parmValues + "," + DeviceId;
                    parmValues = parmValues + "," + Shared.LocalSettings.gUserName;
                    parmValues = parmValues + "," + DependencyService.Get<IIntent>().GetDeviceName();
                    parmValues = parmValues + "," + 0;//Detail Level hard coded to none for IDO Requests
                    parmValues = parmValues + "," + LastTransSync;
                    parmValues = parmValues + "," + LastTableSequence.ToString();
                    parmValues = parmValues + "," + SyncSeq.ToString();
                    parmValues = parmValues + "," + syncOptionsJSON + ",";

                    Shared.WriteToLog(false, "DownloadData Parms", parmValues, true, null);

                    // The pass count rises only for passes that fetch new data. Wait-and-retry
                    // passes arrive with bIncrementPass set to false, so they are not counted.
                    if (bIncrementPass)
                    {
                        CurrentSyncStatus.PassCount = CurrentSyncStatus.PassCount + 1;
                    }

                    CurrentSyncStatus.PassStart = DateTime.Now;
                    MethodResponse result;
                    // The source exists only for the duration of the call, so CancelSync can abort
                    // this request. It is disposed by the using block and cleared right after.
                    using (cancellationToken = new System.Threading.CancellationTokenSource())
                    {
                        result = await RS.MethodAsync("SLMobileDeviceDatas", "MobileServiceGetDataSp", parmValues, cancellationToken);
                    }
                    cancellationToken = null;
                    // The reply belongs to the database captured at the start of the call. If the
                    // active database has changed since, nothing is stored and the call returns
                    // false.
                    if (DBSyncing != DataHelper.DbName)
                    {
                        Shared.WriteToLog(false, "DownloadData", "Database Changed: Ignoring Download", true, null);
                        return false;
                    }

                    int LastSyncSeq = 0;
                    // A MessageCode above 300, or a missing parameter array, counts as a failure.
                    // The branches below either return at once, restart with the old options
                    // format, or set HasError. With HasError set, the base level skips the whole
                    // success block and returns false through the finally cleanup, while deeper
                    // levels return false immediately.
                    if (result.MessageCode > 300 || result.Parameters == null)
                    {
                        // Code 602 sets the offline status text and ends the call without setting
                        // HasError.
                        if (result.MessageCode == 602)
                        {
                            CurrentSyncStatus.Status = AppResources.sOffLine;
                            return false;
                        }

                        // A reply with neither parameters nor a message gives nothing to classify,
                        // so it ends as "no response".
                        if (result.Parameters == null && result.Message == null)
                        {
                            CurrentSyncStatus.Status = AppResources.sNoResponse;
                            Shared.WriteToLog(false, "DownloadData", "No Response", true, CurrentSyncStatus.Detail);
                            return false;
                        }
                        // Code 605 uses the same status text as CheckTimeRemaining.
                        if (result.MessageCode == 605)
                        {
                            CurrentSyncStatus.StatusNoDetail = "Background Processing Time expiring unable to complete sync at this time.";
                            Shared.WriteToLog(false, "Background Time Expired", result.Message, true, CurrentSyncStatus.Detail);
                            HasError = true;
                            if (!baseLevel)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // A message mentioning a session, in English or as the localized word,
                            // is taken as a session failure and ends the call. The exception is a
                            // message containing both "invoke" and "parameters", which is left for
                            // the signature-mismatch branch below.
                            if (result.Message != null && !(result.Message.ToLower().Contains("invoke") && result.Message.ToLower().Contains("parameters")) && (result.Message.ToLower().Contains("session") || result.Message.ToLower().Contains(AppResources.sSession.ToLower())))
                            {
                                CurrentSyncStatus.Status = AppResources.sRecovering + ": " + result.Message;
                                Shared.WriteToLog(false, "DownloadData Session Error", result.Message, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null; //force the application to execute a new token.
                                return false;
                            }
                            else if (result.Message != null && ((result.Message.ToLower().Contains("unexpected character encountered while parsing value")) || result.Message.ToLower().Contains("invoke") && result.Message.ToLower().Contains("parameters")))
                            {
                                if (!OriginalOptions)
                                {
                                    CurrentSyncStatus.Status = "Reverting to old method call to match SyteLine. Please install SyteLine 9.01 Apar 257441 or uplift SyteLine 10 to build 420 or later.";
                                    OriginalOptions = true;
                                    return await DownloadDataRecursive(RS, LastTableSequence, settings, OriginalOptions, true, statusCrud, lvl, syncStatus, false);
                                }
                            }
                            // Code 601 and all other codes are handled alike, apart from the first
                            // WriteToLog argument.
                            if (result.MessageCode == 601)
                            {
                                CurrentSyncStatus.Status = AppResources.sError + ": " + result.Message;
                                Shared.WriteToLog(false, "DownloadData Error", result.Message, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null; //force the application to execute a new token.
                                HasError = true;
                                if (!baseLevel)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                CurrentSyncStatus.Status = AppResources.sError + ": " + result.Message;
                                Shared.WriteToLog(true, "DownloadData Error", result.Message, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null; //force the application to execute a new token.
                                HasError = true;
                                if (!baseLevel)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    // Reached on success, and also at the base level after an error above. When
                    // HasError is set, control jumps straight to the return.
                    if (HasError == false)
                    {
                        // Output values share positions with the request: 9 is the clear-old flag,
                        // 10 the server timestamp, 11 the next table sequence, 12 the sync
                        // sequence, 13 the segment payload and 14 the error text.
                        bool bClearOld = Shared.GetBoolean(result.Parameters[9]);
                        string timestamp = result.Parameters[10];
                        // LastTableSequence is overwritten with the server's value. A value above
                        // 0 is treated further down as "more segments remain".
                        LastTableSequence = Shared.GetInteger(result.Parameters[11]);
                        LastSyncSeq = Shared.GetInteger(result.Parameters[12]);
                        string errorMessage = result.Parameters[14];
                        // Error text inside a successful reply goes through the same session and
                        // signature checks as the message above. "error parsing boolean value"
                        // also counts as a signature mismatch here.
                        if (!String.IsNullOrEmpty(errorMessage))
                        {
                            string error = errorMessage.ToLower();
                            if (!(error.Contains("invoke") && error.Contains("parameters")) && ((error.Contains("session")) || (error.Contains(AppResources.sSession.ToLower()))))
                            {
                                CurrentSyncStatus.Status = AppResources.sRecovering + ": " + errorMessage;
                                Shared.WriteToLog(false, "DownloadData Infobar", errorMessage, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null; //force the application to execute a new token.
                                HasError = true;
                                if (!baseLevel)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                if (error.Contains("unexpected character encountered while parsing value") || (error.Contains("invoke") && error.Contains("parameters")) || error.Contains("error parsing boolean value"))
                                {
                                    if (!OriginalOptions)
                                    {
                                        CurrentSyncStatus.Status = "Reverting to old method call to match back office. Please install SyteLine 9.01 Apar 257441 or uplift SyteLine 10 to build 421 or later.";
                                        OriginalOptions = true;
                                        return await DownloadDataRecursive(RS, LastTableSequence, settings, OriginalOptions, true, statusCrud, lvl, syncStatus, false);
                                    }
                                }
                                //if the 0 returned is not an error then device ignores the return code and processes the response.
                                if (result.ReturnValue.HasValue && result.ReturnValue.Value == 0)
                                {
                                    // With a return value of 0 the text is only shown as status.
                                    // The segment is still stored and applied.
                                    CurrentSyncStatus.Status = errorMessage;
                                }
                                else
                                {
                                    CurrentSyncStatus.Status = AppResources.sError + ": " + errorMessage;
                                    Shared.WriteToLog(true, "DownloadData Infobar", errorMessage, true, CurrentSyncStatus.Detail);
                                    return false;
                                }
                            }
                        }

                        if (HasError == false)
                        {
                            // Wraps the payload as a pending row carrying its base flag, sequence
                            // and clear-old flag. The row is stored before it is applied, so if
                            // the run is interrupted, the next base-level call replays it from the
                            // table.
                            var pendingResults = LocalPendingResultsFactory.Create(baseLevel, LastSyncSeq, result.Parameters[13], bClearOld);
                            if (!string.IsNullOrEmpty(pendingResults?.Results))
                            {
                                // The row is still stored even when its payload holds an error.
                                // ProcessPendingInternal deletes it on reading the ErrorMessage.
                                // LastTableSequence is reset to 0, so the next request starts the
                                // tables again from the beginning.
                                if (pendingResults.Results.Contains("ErrorMessage"))
                                {
                                    //retry from the start if many error because one or more section of data is corrupt/unreadable.
                                    LastTableSequence = 0;
                                }
                                await pendingCrud.InsertAsync(pendingResults);
                                // The server timestamp is saved after every stored segment. A
                                // later run then resumes after the last stored segment, and the
                                // timestamp is saved again when the base level completes.
                                Shared.LocalSettings.gLastTransactionalSync = timestamp;
                                await settings.SaveAsync(Shared.LocalSettings, null, true, true);
                                CurrentSyncStatus.PassEnd = DateTime.Now;
                                var diff = CurrentSyncStatus.PassEnd - CurrentSyncStatus.PassStart;
                                // Only at log detail level 2. For example, a pass of 1 minute
                                // 5.042 seconds shows as "Download Segment Duration:
                                // 00:01:05.042".
                                if (Shared.LocalSettings.gLogDetailLevel == 2) { CurrentSyncStatus.Detail = String.Format("Download Segment Duration: {0:00}:{1:00}:{2:00}."+ @"{3:000}", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds); }
                            }

                            // A background apply and further requests happen only while time
                            // remains and the sync is not cancelled. Otherwise control drops
                            // straight to the base-level finish, or to 100 percent at deeper
                            // levels.
                            if (CheckTimeRemaining(CurrentSyncStatus))
                            {
                                Task t = null;
                                if (!CurrentSyncStatus.Cancel)
                                {
                                    // The segment just stored is applied on a worker task while
                                    // the next download request runs. The task is awaited further
                                    // down with Wait, before the base level processes the
                                    // remaining pending rows. While another segment is still being
                                    // applied, this one stays in the pending table for that final
                                    // pass, so segments are never applied concurrently.
                                    t = Task.Run(async () =>
                                    {
                                        if (await resultSemaphore.WaitAsync(0))
                                        {
                                            // The row is re-read by RowPointer. If it has already
                                            // been applied and deleted, the lookup returns null
                                            // and the task does nothing.
                                            var pendingResult = await pendingCrud.GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(pendingResults.RowPointer) } });
                                            if (pendingResult != null)
                                            {
                                                // Called with processFiles false, so files found in
                                                // this segment are queued in LOCAL_FilesToProcess
                                                // but not downloaded. Downloading is left to the
                                                // final base-level pass.
                                                await ProcessPendingInternal(pendingCrud, pendingResult, CurrentSyncStatus, settings, RS, false, statusCrud);
                                            }
                                            resultSemaphore.Release();
                                        }
                                    });
                                    // Progress is saved to the shared status row after every
                                    // segment. Its sync sequence and counters then survive an
                                    // interrupted run, and the merged row replaces syncStatus for
                                    // later passes and deeper calls.
                                    syncStatus = LocalSyncStatusFactory.Merge(statusCrud,
                                        syncStatus.RowPointer,
                                        syncStatus.BaseSyncSequence,
                                        LastSyncSeq,
                                        CurrentSyncStatus.Detail,
                                        CurrentSyncStatus.PassCount,
                                        CurrentSyncStatus.Percentage,
                                        CurrentSyncStatus.InsertedRecordCount,
                                        CurrentSyncStatus.UpdatedRecordCount,
                                        CurrentSyncStatus.DeletedRecordCount,
                                        CurrentSyncStatus.UploadedRecordCount);
                                    await statusCrud.SaveAsync(syncStatus);
                                    // A positive LastTableSequence means the server has more. An
                                    // empty payload while more remains is taken as the server
                                    // still preparing: the thread sleeps 15 s at the base level or
                                    // 2 s deeper, then asks again without counting a pass.
                                    // Thread.Sleep blocks the current thread for that whole time.
                                    if (LastTableSequence > 0)
                                    {
                                        if (String.IsNullOrEmpty(pendingResults?.Results))
                                        {
                                            bIncrementPass = false;
                                            CurrentSyncStatus.StatusNoDetail = "Checking Status of Sync Event.";
                                            if (baseLevel)
                                            {
                                                System.Threading.Thread.Sleep(15 * 1000);
                                            }
                                            else
                                            {
                                                System.Threading.Thread.Sleep(2 * 1000);
                                            }
                                            DeferForce = true;
                                            continue;
                                        }
                                        else
                                        {
                                            // A segment with data means deeper levels loop for the
                                            // next one. The base level hands the rest to a
                                            // recursive call at lvl + 1, so its own final pass
                                            // runs only after all segments are fetched.
                                            bIncrementPass = true;
                                            if (!baseLevel)
                                            {
                                                continue;
                                            }
                                        }
                                        // A failed deeper call marks the base level as incomplete.
                                        // The base level still waits for its task and runs the
                                        // final pending pass.
                                        if (!await DownloadDataRecursive(RS, LastTableSequence, settings, OriginalOptions, false, statusCrud, lvl + 1, syncStatus, bIncrementPass))
                                        {
                                            HasError = true;
                                            if (!baseLevel)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                    // Waits for the apply task started in this pass before
                                    // leaving. Exceptions from the task are logged, not rethrown.
                                    // Tasks started in earlier passes that took the continue path
                                    // are not waited on here.
                                    try
                                    {
                                        if (t != null)
                                        {
                                            t.Wait();
                                        }
                                    }
                                    catch(Exception e) { Shared.WriteToLog(false, "DownloadDataRecursive.wait", e.Message, true); }
                                }
                            }
                            // Only the base level runs the final pass. It replays every pending
                            // row still stored, with file downloads enabled, and only when that
                            // succeeds are the timestamp, the sync sequence and the force values
                            // updated.
                            if (baseLevel)
                            {
                                if (!CurrentSyncStatus.Cancel)
                                {
                                    if (await ProcessPending(pendingCrud, this.CurrentSyncStatus, settings, RS, true, statusCrud))
                                    {
                                        Shared.LocalSettings.gLastTransactionalSync = timestamp;
                                        // Stored as the base sequence plus 2. For example, a
                                        // BaseSyncSequence of 40 stores 42.
                                        Shared.LocalSettings.gLastSyncSeq = syncStatus.BaseSyncSequence + 2;
                                        await settings.SaveAsync(Shared.LocalSettings, null, true, true);
                                        // The force values are cleared only when this run set
                                        // ForceResync and ForceKey still holds this run's GUID. A
                                        // key found in storage when this run claimed none is
                                        // cleared as well.
                                        string forceKey = await EssentialsWrapper.GetValueAsync(Constant.SecureKeys.ForceKey);
                                        if (ForceResync == "true" && forceKey == tmpForceKey)
                                        {
                                            await EssentialsWrapper.StoreValueAsync(Constant.SecureKeys.ForceResync, "false");
                                            await EssentialsWrapper.StoreValueAsync(Constant.SecureKeys.ForceKey, "");
                                        }
                                        if (!String.IsNullOrEmpty(forceKey) && String.IsNullOrEmpty(tmpForceKey))
                                        {
                                            await EssentialsWrapper.StoreValueAsync(Constant.SecureKeys.ForceKey, "");
                                        }
                                    }
                                }

                                // Reports the per-IDO counters, then resets them and CountIDOName
                                // so the next run starts from zero.
                                if (CurrentSyncStatus.IDODeletedRecordCount > 0)
                                {
                                    CurrentSyncStatus.Status = AppResources.sRemoved + ": " + CurrentSyncStatus.IDODeletedRecordCount;
                                }
                                if (CurrentSyncStatus.IDOInsertedRecordCount > 0)
                                {
                                    CurrentSyncStatus.Status = AppResources.sInserted + ": " + CurrentSyncStatus.IDOInsertedRecordCount;
                                }
                                if (CurrentSyncStatus.IDOUpdatedRecordCount > 0)
                                {
                                    CurrentSyncStatus.Status = AppResources.sUpdated + ": " + CurrentSyncStatus.IDOUpdatedRecordCount;
                                }
                                CurrentSyncStatus.IDODeletedRecordCount = 0;
                                CurrentSyncStatus.IDOInsertedRecordCount = 0;
                                CurrentSyncStatus.IDOUpdatedRecordCount = 0;
                                CurrentSyncStatus.CountIDOName = null;

                                CurrentSyncStatus.Detail = AppResources.sTotal;
                                CurrentSyncStatus.Status = AppResources.sUploaded + ": " + CurrentSyncStatus.UploadedRecordCount;
                                CurrentSyncStatus.Status = AppResources.sRemoved + ": " + CurrentSyncStatus.DeletedRecordCount;
                                CurrentSyncStatus.Status = AppResources.sInserted + ": " + CurrentSyncStatus.InsertedRecordCount;
                                CurrentSyncStatus.Status = AppResources.sUpdated + ": " + CurrentSyncStatus.UpdatedRecordCount;
                                CurrentSyncStatus.DownloadEnd = DateTime.Now;
                                // The duration adds the upload span and the download span. For
                                // example, 00:00:10 of upload and 00:01:20 of download show as
                                // 00:01:30.000.
                                TimeSpan diff = (CurrentSyncStatus.UploadEnd - CurrentSyncStatus.UploadStart) + (CurrentSyncStatus.DownloadEnd - CurrentSyncStatus.DownloadStart);

                                // Cancel takes priority over HasError. Only a run with neither is
                                // reported as complete.
                                if (CurrentSyncStatus.Cancel)
                                {
                                    CurrentSyncStatus.Status = AppResources.sCanceled+" " + AppResources.sDuration + String.Format(": {0:00}:{1:00}:{2:00}."+ @"{3:000}", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds);
                                }
                                else if (HasError)
                                {
                                    CurrentSyncStatus.Status = AppResources.sIncomplete + " " + AppResources.sDuration + String.Format(": {0:00}:{1:00}:{2:00}."+ @"{3:000}", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds);
                                }
                                else
                                {
                                    CurrentSyncStatus.Status = AppResources.sComplete + " " + AppResources.sDuration + String.Format(": {0:00}:{1:00}:{2:00}."+ @"{3:000}", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds);
                                }
                            }
                            else
                            {
                                // Deeper levels only report 100 percent. The summary and totals
                                // are written by the base level.
                                CurrentSyncStatus.Percentage = 100;
                            }
                        }
                    }
                    return !HasError;
                }
            } catch (Exception e)
            {
                Shared.InSync = false;
                CurrentSyncStatus.Status = AppResources.sFailure;
                Shared.WriteToLog(true, "DownloadDataRecursive", e.Message, true, CurrentSyncStatus.Detail);
                return false;
            }
            finally
            {
                // Cleanup belongs to the base level only, so deeper levels keep sharing the same
                // status row. UpdateMaster is sent if any applied response set it. The status row
                // is then deleted and InSync cleared before the UI update message.
                if (baseLevel)
                {
                    if (UpdateMaster) { MessagingCenter.Send<string>("sync", "UpdateMaster"); }
                    MessagingCenter.Send<string>("sync", "DoRefresh");
                    if (syncStatus != null)
                    {
                        await statusCrud.DeleteRecordAsync(syncStatus.RowPointer);
                    }
                    Shared.InSync = false;
                    MessagingCenter.Send<string>("sync", "UIUpdate");
                }
            }
        }

        /// <summary>
        /// Applies one stored response, then handles the file queue. With results null it skips
        /// parsing and only works on the queue. It returns false on low time, an error payload, a
        /// failed apply, logout or an exception. On an exception or an error payload the pending
        /// row is deleted, so it is not replayed; on a failed apply the row is kept.
        /// </summary>
        private async Task<bool> ProcessPendingInternal(IDatabaseCrud<LOCAL_PendingResults> pendingCrud, LOCAL_PendingResults results, SyncStatus CurrentSyncStatus, DatabaseIntegration<LOCAL_Settings> settings, RestService RS, bool processFiles, IDatabaseCrud<LOCAL_SyncStatus> statusCrud)
        {
            // A fresh status row for the Merge in finally. Its RowPointer and sequences are used,
            // while the counters and percentage come from CurrentSyncStatus.
            LOCAL_SyncStatus syncStatus = LocalSyncStatusFactory.Create();
            try
            {
                List<LOCAL_FilesToProcess> files;
                DateTime start;
                // Runs again only when a response reports an AppVersion different from the stored
                // one. The version is saved, bUseInvariant recomputed, and the same payload parsed
                // again under the culture that now applies. On that second pass the versions
                // match, so the loop proceeds and ends at the break.
                while (true)
                {
                    files = new List<LOCAL_FilesToProcess>();
                    start = DateTime.Now;
                    if (!CheckTimeRemaining(CurrentSyncStatus))
                    {
                        return false;
                    }
                    if (results == null)
                    {
                        break;
                    }
                    using (var CustomConvertor = new CustomJsonConvertor(versionSupport))
                    {
                        bool baseLevel = results.BaseLevel;
                        var jsonSettings = new JsonSerializerSettings();
                        jsonSettings.Converters.Add(CustomConvertor);
                        // The culture set here decides how culture-sensitive values in the payload
                        // are read. That is why a version change re-parses the same text.
                        if (bUseInvariant)
                        {
                            jsonSettings.Culture = System.Globalization.CultureInfo.InvariantCulture;
                        }
                        else
                        {
                            jsonSettings.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                        }
                        using (var sync = JsonConvert.DeserializeObject<TransactionalDataResponse>(results.Results, jsonSettings))
                        {
                            // An error payload is logged and its row deleted. Returning false
                            // stops ProcessPending, so later rows wait for the next run.
                            if (sync != null && !String.IsNullOrEmpty(sync.ErrorMessage))
                            {
                                Shared.WriteToLog(true, "Sync Error", sync.ErrorMessage, true, null);
                                pendingCrud.DeleteRecord(results.RowPointer);
                                return false;
                            }
                            if (sync != null && !String.IsNullOrEmpty(sync.WarningMessage))
                            {
                                Shared.WriteToLog(false, "Sync Warning", sync.WarningMessage, true, null);
                                CurrentSyncStatus.Status = sync.WarningMessage;
                            }
                            // A null result, or exactly the text {"RecordCount":"0"}, is an empty
                            // segment. Its row is deleted and it counts as success. Other
                            // spellings of an empty count go through normal processing.
                            if (sync == null || results.Results == "{\"RecordCount\":\"0\"}")
                            {
                                pendingCrud.DeleteRecord(results.RowPointer);
                                return true;
                            }
                            CurrentSyncStatus.StatusNoDetail = $"{AppResources.sProcessing}: {AppResources.sResponse}";

                            // A clear-old segment wipes the local database and resets gLastSyncSeq
                            // before its own records are applied.
                            if (results.ClearOld)
                            {
                                CurrentSyncStatus.Status = AppResources.sClearOldRecords;
                                await settings.ClearLocalDatabaseAsync();
                                Shared.LocalSettings.gLastSyncSeq = 0;
                            }
                            if (!String.IsNullOrEmpty(sync.AppVersion))
                            {
                                //force a recall if the version changes
                                bool bRerun = false;
                                if (String.IsNullOrEmpty(Shared.LocalSettings.gCSIVersion) || Shared.LocalSettings.gCSIVersion != sync.AppVersion)
                                {
                                    bRerun = true;
                                }
                                Shared.LocalSettings.gCSIVersion = sync.AppVersion;
                                bUseInvariant = (!String.IsNullOrEmpty(Shared.LocalSettings.gCSIVersion) && versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9));
                                if (bRerun) { continue; }
                            }

                            if (!String.IsNullOrEmpty(sync.MGVersion))
                            {
                                Shared.LocalSettings.gMongooseVersion = sync.MGVersion;
                            }
                            if (!String.IsNullOrEmpty(sync.CompanyImage))
                            {
                                // The logo arrives as Base64. Text that is not valid Base64 throws
                                // here, and the outer catch then deletes the pending row.
                                Shared.LocalSettings.gCompanyLogo = Convert.FromBase64String(sync.CompanyImage);
                            }
                            // Device settings are taken only from base-level segments.
                            if (baseLevel)
                            {
                                Shared.LocalSettings.gAllowDeviceSettings = sync.AllowDeviceSettings;
                                // When the server reports changed settings, its filters replace
                                // the local ones. The attachment mode becomes 0 when attachments
                                // are not allowed, or 2 when they become allowed while
                                // gAllowAttachments was false; otherwise it is kept. Images follow
                                // the same rule. These checks read gAllowAttachments and
                                // gAllowImages before they are reassigned just below, so the order
                                // must stay.
                                if (sync.SettingsChanged)
                                {
                                    Shared.LocalSettings.gCustomerFilterInt = sync.CustomerFilter;
                                    Shared.LocalSettings.gUnitFilterInt = sync.UnitFilter;
                                    Shared.LocalSettings.gItemFilterInt = sync.ItemFilter;

                                    //2000.23 assign gHandleAttachmentsInt and settings.gIncludeImages as follows
                                    if (!sync.AllowAttachments)
                                    {
                                        Shared.LocalSettings.gHandleAttachmentsInt = 0;
                                    }
                                    else if (sync.AllowAttachments && !Shared.LocalSettings.gAllowAttachments)
                                    {
                                        Shared.LocalSettings.gHandleAttachmentsInt = 2;
                                    }
                                    if (!sync.AllowImages)
                                    {
                                        Shared.LocalSettings.gIncludeImages = false;
                                    }
                                    else if (sync.AllowImages && !Shared.LocalSettings.gAllowImages)
                                    {
                                        Shared.LocalSettings.gIncludeImages = true;
                                    }

                                    //besides reassigning the older flys to tell sched filter what to do.
                                    Shared.LocalSettings.gAllowAttachments = (sync.AllowAttachments || sync.AllowDeviceSettings);
                                    Shared.LocalSettings.gAllowImages = (sync.AllowImages || sync.AllowDeviceSettings);
                                    Shared.LocalSettings.gIncludeObsolete = sync.IncludeObsolete;
                                    Shared.LocalSettings.gIncludeSlowMoving = sync.IncludeSlowMoving;
                                    Shared.LocalSettings.gDaysToSyncHistory = sync.PastHistory;
                                }
                                else if(sync.AllowDeviceSettings)
                                {
                                    //this was a reset back to fly values non-overridden
                                    Shared.LocalSettings.gAllowAttachments = true;
                                    Shared.LocalSettings.gAllowImages = true;
                                }
                            }
                            // Settings are saved before records are applied, so they persist even
                            // if applying the tables fails.
                            await settings.SaveAsync(Shared.LocalSettings, null, true, true);
                            // Applies every table list and fills files with attachments and images
                            // to fetch. A false result leaves the pending row in place, so the
                            // whole segment is applied again later.
                            if (!await ProcessResults(sync, files, CurrentSyncStatus))
                            {
                                Shared.WriteToLog(false, "Process Pending", "Error Processing Response.", true, null);
                                return false;
                            }
                            // Example: 10 files and a RecordCount of 1000 give weightPerFile 10
                            // and filePercentTotal 10*40/1000 = 0.4. With 50 files the ratio would
                            // be 2.0, capped at 1.0. SetPercentage then subtracts 10*10*0.4 = 40
                            // points until those files are downloaded.
                            double weightPerFile = 0;
                            double filePercentTotal = 0;
                            double dfilesCount = 0;
                            if (files.Count > 0)
                            {
                                dfilesCount = files.Count;
                                weightPerFile = 100.0 / dfilesCount;
                                if (sync.RecordCount > 0)
                                {
                                    double dRecordCount = sync.RecordCount;
                                    filePercentTotal = ((dfilesCount * 40.0) / dRecordCount);
                                    if (filePercentTotal > 1.0)
                                    {
                                        filePercentTotal = 1.0;
                                    }
                                }
                            }
                            // SyncRecordCount keeps the largest RecordCount seen and serves as the
                            // denominator in SetPercentage.
                            if (sync.RecordCount > CurrentSyncStatus.SyncRecordCount)
                            {
                                CurrentSyncStatus.SyncRecordCount = sync.RecordCount;
                            }

                            SetPercentage(CurrentSyncStatus, dfilesCount, weightPerFile, filePercentTotal);
                            // The row is deleted only after a successful apply. The break leaves
                            // the loop.
                            pendingCrud.DeleteRecord(results.RowPointer);
                            break;
                        }
                    }
                }
                // The log line and duration are written only when a response was processed, not
                // for a queue-only call.
                if (results != null)
                {
                    Shared.WriteToLog(false, "Process Pending", AppResources.sResponse + " Processed.", true, null);

                    var diff = DateTime.Now - start;
                    if (Shared.LocalSettings.gLogDetailLevel == 2) { CurrentSyncStatus.Detail = String.Format("{0}: {1:00}:{2:00}:{3:00}." + @"{4:000}", "Process Segment Duration", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds); }
                }
                // Files are queued once per IDO, Property and RefRowPointer, and a new RowPointer
                // is given to each new entry. The queue is a table, so files found by background
                // applies are kept until the final pass downloads them.
                using (var recs = new DatabaseIntegration<LOCAL_FilesToProcess>(false))
                {
                    if (files.Count > 0)
                    {
                        foreach (LOCAL_FilesToProcess file in files.ToArray())
                        {
                            var existsFile = await recs.GetRecordAsync(new Dictionary<string, string>
                                        {
                                            { "IDO", Shared.ValueQuoted(file.IDO)},
                                            { "Property", Shared.ValueQuoted(file.Property)},
                                            { "RefRowPointer", Shared.ValueQuoted(file.RefRowPointer)}
                                        });
                            if (existsFile == null)
                            {
                                file.RowPointer = Guid.NewGuid().ToString();
                                await recs.SaveAsync(file, file, true, true, false, true);
                            }
                        }
                    }
                    // Stops after queuing but before any download when time is short. The queued
                    // rows remain for a later run.
                    if (!CheckTimeRemaining(CurrentSyncStatus))
                    {
                        return false;
                    }
                    // The count comes from the whole queue table, not just this response, so it
                    // includes files left by earlier segments and runs.
                    if (processFiles)
                    {
                        int filesCount = await recs.GetCountAsync("SELECT COUNT(1) FROM LOCAL_FilesToProcess");
                        double weightPerFile = 0;
                        double filePercentTotal = 0;
                        double dfilesCount = 0;
                        if (filesCount > 0)
                        {
                            dfilesCount = filesCount;
                            weightPerFile = 100.0 / dfilesCount;
                            if (CurrentSyncStatus.SyncRecordCount > 0)
                            {
                                double dRecordCount = CurrentSyncStatus.SyncRecordCount;
                                filePercentTotal = ((dfilesCount * 40.0) / dRecordCount);
                                if (filePercentTotal > 1.0)
                                {
                                    filePercentTotal = 1.0;
                                }
                            }
                            CurrentSyncStatus.Status = $"Processing {filesCount} Attachments and Images.";
                            start = DateTime.Now;
                        }

                        List<string> ActiveRecords = new List<string>();
                        // Unless the attachment mode is 1, attachments are limited to the
                        // partner's open work. The list is built only when there is something to
                        // check.
                        if (Shared.LocalSettings.gHandleAttachmentsInt != 1 && filesCount > 0)
                        {
                            ActiveRecords = GetActiveRecordsForPartner(recs);
                        }
                        int deferCount = 0;
                        string DocError = null;
                        // Each queued row is handled once. Logout or low time ends the loop early,
                        // leaving the remaining rows queued.
                        foreach (var file in await recs.GetRecordsAsync(null, "", 0, ""))
                        {
                            if (!Shared.LocalSettings.bIsLoggedIn)
                            {
                                return false;
                            }
                            if (!CheckTimeRemaining(CurrentSyncStatus))
                            {
                                return false;
                            }
                            // An attachment not linked to an active record is removed from the
                            // queue without downloading and counted as deferred.
                            if (file.IDO == "DocumentObjectAndRefViews" && Shared.LocalSettings.gHandleAttachmentsInt != 1 && !ActiveRecords.Contains(file.RefRowPointer))
                            {
                                if (dfilesCount > 0)
                                {
                                    dfilesCount -= 1;
                                }
                                deferCount++;
                                await recs.DeleteRecordAsync(file.RowPointer);
                            }
                            else
                            {
                                // A successful download stores the file data on the matching
                                // record. A failure shows a toast only when its error differs from
                                // the last one shown, so a repeated failure produces one toast
                                // rather than one per file.
                                var result = await RS.DownloadFileStream(file.IDO, file.Property, file.RefRowPointer, null);

                                if (result.result)
                                {
                                    await recs.UpdateImageAsync(file.IDO, file.Property, file.RefRowPointer, result.file);
                                }
                                else if (result.error != null && result.error != DocError)
                                {
                                    Shared.DoToast(result.error);
                                    DocError = result.error;
                                }

                                // The queue row is removed whether or not the download succeeded,
                                // so failed files are not retried from this queue.
                                await recs.DeleteRecordAsync(file.RowPointer);
                                // Remaining files lower the deduction. For example, with 10 files,
                                // weight 10 and filePercentTotal 0.4, after 4 downloads the
                                // deduction falls from 40 to 6*10*0.4 = 24.
                                if (dfilesCount > 0)
                                {
                                    dfilesCount -= 1;
                                }
                                SetPercentage(CurrentSyncStatus, dfilesCount, weightPerFile, filePercentTotal);
                                CurrentSyncStatus.StatusNoDetail = $"{dfilesCount} {AppResources.sRemaining}";
                            }
                        }
                        // The deferred count is reported once, after the loop.
                        if (deferCount > 0)
                        {
                            CurrentSyncStatus.Status = $"{deferCount} {AppResources.sDeferred}";
                        }
                        if (filesCount > 0)
                        {
                            var diff = DateTime.Now - start;
                            // Only at log detail level 2, timed from just before the file loop.
                            if (Shared.LocalSettings.gLogDetailLevel == 2) { CurrentSyncStatus.Status = String.Format("{0}: {1:00}:{2:00}:{3:00}." + @"{4:000}", "File Duration", diff.Hours, diff.Minutes, diff.Seconds, diff.Milliseconds); }
                        }
                    }
                }
                return true;
            } catch (Exception e)
            {
                Shared.WriteToLog(true, "Process Pending Internal", e.Message, true, null);
                // A pending row that causes an exception is deleted, so the same failure does not
                // repeat on every run.
                if (results != null)
                {
                    pendingCrud.DeleteRecord(results.RowPointer);
                }
                return false;
            } finally
            {
                // Runs on every exit, including early returns, and saves progress with a pass
                // count of 0.
                await statusCrud.SaveAsync(LocalSyncStatusFactory.Merge(statusCrud,
                                                                        syncStatus.RowPointer,
                                                                        syncStatus.BaseSyncSequence,
                                                                        syncStatus.LastSyncSequence,
                                                                        CurrentSyncStatus.Detail,
                                                                        0,
                                                                        CurrentSyncStatus.Percentage,
                                                                        CurrentSyncStatus.InsertedRecordCount,
                                                                        CurrentSyncStatus.UpdatedRecordCount,
                                                                        CurrentSyncStatus.DeletedRecordCount,
                                                                        CurrentSyncStatus.UploadedRecordCount));
            }
        }

        /// <summary>
        /// Collects the RowPointers of document rows linked to the partner's open work. That covers
        /// incidents owned and not closed, incidents and SROs with incomplete schedules for the
        /// partner, SROs with status O or E, units matching those incidents or SRO lines by serial
        /// and item, and the SROs' lines, operations, materials, labor and misc entries. The list
        /// can hold duplicates, which does not matter for the Contains checks. On an exception it
        /// returns what was collected so far.
        /// </summary>
        List<string> GetActiveRecordsForPartner(DatabaseIntegration<LOCAL_FilesToProcess> recs)
        {
            List<string> docs = new List<string>();
            try
            {
                List<string> refs = new List<string>();
                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                string partner = Shared.LocalSettings.gPartner;

                // The outer join keeps incidents that have no documents. For those, record[0] is
                // null, but the incident RowPointer is still collected in refs for the unit query.
                sql.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM  FSIncidents ref ");
                sql.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_incident' AND doc.TableRowPointer = ref.RowPointer");
                // The partner value is passed as a parameter for the "?" placeholder.
                sql.Append("WHERE ref.owner = ? AND ref.DerClosed = 0");
                foreach (var record in recs.RunCustomSql(sql.ToString(), partner))
                {
                    if (record[0].Value != null)
                    {
                        docs.Add(record[0].Value.ToString());
                    }
                    refs.Add(Shared.ValueQuoted(record[1].Value.ToString()));
                }
                sql.Length = 0;
                sql.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSIncidents ref  ");
                sql.AppendLine("INNER JOIN FSSchedules ref2 ON ref2.RefType = 'N' AND ref2.RefNum = ref.IncNum");
                sql.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_incident' AND doc.TableRowPointer = ref.RowPointer");
                sql.Append("WHERE Ref2.PartnerId = ? AND ref2.Complete = 0");
                foreach (var record in recs.RunCustomSql(sql.ToString(), partner))
                {
                    if (record[0].Value != null)
                    {
                        docs.Add(record[0].Value.ToString());
                    }
                    refs.Add(Shared.ValueQuoted(record[1].Value.ToString()));
                }
                sql.Length = 0;
                sql.AppendLine("SELECT DISTINCT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSUnits ref ON doc.TableName = 'fs_unit' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSIncidents ref2 ON ref2.SerNum = ref.SerNum AND ref2.Item = ref.Item");
                // refs holds values already quoted by ValueQuoted, so they are joined straight
                // into the IN list.
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                // The SRO queries build a new reference set. The incident references are no longer
                // needed after the unit query above.
                refs.Clear();
                sql.Length = 0;
                sql.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSSROs ref ");
                sql.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_sro' AND doc.TableRowPointer = ref.RowPointer");
                sql.Append("WHERE ref.PartnerId = ? AND ref.SroStat IN ('O','E')");
                foreach (var record in recs.RunCustomSql(sql.ToString(), partner))
                {
                    if (record[0].Value != null)
                    {
                        docs.Add(record[0].Value.ToString());
                    }
                    refs.Add(Shared.ValueQuoted(record[1].Value.ToString()));
                }
                sql.Length = 0;
                sql.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSSROs ref ");
                sql.AppendLine("INNER JOIN FSSchedules ref2 ON ref2.RefType = 'N' AND ref2.RefNum = ref.SroNum");
                sql.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_sro' AND doc.TableRowPointer = ref.RowPointer");
                sql.Append("WHERE Ref2.PartnerId = ? AND ref2.Complete = 0");
                foreach (var record in recs.RunCustomSql(sql.ToString(), partner))
                {
                    if (record[0].Value != null)
                    {
                        docs.Add(record[0].Value.ToString());
                    }
                    refs.Add(Shared.ValueQuoted(record[1].Value.ToString()));
                }

                sql.Length = 0;
                sql.AppendLine("SELECT DISTINCT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSUnits ref ON doc.TableName = 'fs_unit' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROLines ref2 ON ref2.SerNum = ref.SerNum AND ref2.Item = ref.Item");
                sql.AppendLine("INNER JOIN FSSROs ref3 ON ref3.SroNum = ref2.SroNum");
                sql.AppendFormat("WHERE Ref3.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                sql.Length = 0;
                // These queries have no DISTINCT, so a document can appear more than once in docs.
                sql.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSSROLines ref ON doc.TableName = 'fs_sro_line' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                sql.Length = 0;
                sql.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSSROOpers ref ON doc.TableName = 'fs_sro_oper' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                sql.Length = 0;
                sql.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSSROMatls ref ON doc.TableName = 'fs_sro_matl' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                sql.Length = 0;
                sql.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSSROLabors ref ON doc.TableName = 'fs_sro_labor' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                sql.Length = 0;
                sql.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sql.AppendLine("INNER JOIN FSSROMiscs ref ON doc.TableName = 'fs_sro_misc' AND doc.TableRowPointer = ref.RowPointer");
                sql.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sql.AppendFormat("WHERE Ref2.RowPointer IN ({0})", String.Join(",", refs));
                foreach (var record in recs.RunCustomSql(sql.ToString()))
                {
                    docs.Add(record[0].Value.ToString());
                }

                return docs;
            } catch (Exception ex)
            {
                Shared.WriteToLog(false, "GetActiveRecordsForPartner", ex.Message, true);
                return docs;
            }
        }

        /// <summary>
        /// Reads pending RowPointers in ascending SyncSequence and applies each one without file
        /// downloads. It stops at the first failure or logout, so later rows stay for the next run.
        /// Only with processFiles set does it then make a queue-only call to download files.
        /// </summary>
        private async Task<bool> ProcessPending(IDatabaseCrud<LOCAL_PendingResults> pendingCrud, SyncStatus CurrentSyncStatus, DatabaseIntegration<LOCAL_Settings> settings, RestService RS, bool processFiles, IDatabaseCrud<LOCAL_SyncStatus> statusCrud)
        {
            try
            {
                List<KeyValuePair<string, object>[]> recs = pendingCrud.ExecuteCustomQuery("SELECT RowPointer FROM LOCAL_PendingResults Order By SyncSequence ASC");
                if (recs.Count > 0)
                {
                    CurrentSyncStatus.Detail = String.Format("Processing {0} pending responses.", recs.Count);
                    foreach (var rec in recs)
                    {
                        if (!Shared.LocalSettings.bIsLoggedIn)
                        {
                            return false;
                        }
                        // A row deleted since the query, for instance by a worker apply task,
                        // comes back null and is skipped.
                        var pendingResult = await pendingCrud.GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(rec[0].Value.ToString())}});
                        if (pendingResult != null)
                        {
                            if (!await ProcessPendingInternal(pendingCrud, pendingResult, CurrentSyncStatus, settings, RS, false, statusCrud))
                            {
                                return false;
                            }
                        }
                    }
                }
                if (processFiles)
                {
                    if (!await ProcessPendingInternal(pendingCrud, null, CurrentSyncStatus, settings, RS, true, statusCrud))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "Process Pending", e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Example: a SyncRecordCount of 1000 with 600 deleted, updated and inserted gives 60
        /// percent. Ten files at weight 10 and filePercentTotal 0.4 subtract 40, leaving 20. The
        /// result is capped at 100 and only written when larger than the current value, so the
        /// shown percentage never goes down.
        /// </summary>
        private void SetPercentage(SyncStatus CurrentSyncStatus, double fileCount, double weightPerFile, double filePercentTotal)
        {
            double percentage = 0;
            if (CurrentSyncStatus.SyncRecordCount > 0)
            {
                double syncRecordCount = CurrentSyncStatus.SyncRecordCount;
                double TotalActivityPercentage = ((100.0 * (CurrentSyncStatus.DeletedRecordCount + CurrentSyncStatus.UpdatedRecordCount + CurrentSyncStatus.InsertedRecordCount)) / (syncRecordCount));
                double fileWeightTotal = fileCount * weightPerFile * filePercentTotal;
                percentage = TotalActivityPercentage - fileWeightTotal;
            }

            if (percentage > 100) {
                percentage = 100;
            }
            if (CurrentSyncStatus.Percentage < (int)percentage)
            {
                CurrentSyncStatus.Percentage = (int)percentage;
            }
        }

        /// <summary>
        /// Below 15 on the platform's remaining-time value, the status is written and false
        /// returned. Every caller treats false as "stop now".
        /// </summary>
        private bool CheckTimeRemaining(SyncStatus CurrentSyncStatus)
        {
            if (BackgroundProcessing.GetBackgroundTimeRemaining() < 15)
            {
                string msg = "Background Processing Time expiring unable to complete sync at this time.";
                CurrentSyncStatus.Status = msg;
                Shared.WriteToLog(false, "CheckTimeRemaining", msg, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the table lists in the order written, checking the remaining time after almost
        /// every table. A timeout returns false with earlier tables applied and later ones not.
        /// Since the pending row is then kept, the whole segment is applied again on a later run.
        /// Change flags from schedules, incidents and SROs decide whether a notification is sent at
        /// the end.
        /// </summary>
        public async Task<bool> ProcessResults(TransactionalDataResponse sync, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            await ProcessDLRecs.ProcessCCICards(sync.CCICard, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessCCIParms(sync.CCIParm, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessCCISystems(sync.CCISystem, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessDocumentObjectAndRefViews(sync.DocumentObjectAndRefView, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessDocumentTypes(sync.DocumentType, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSApptStats(sync.FSApptStat, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSConfigs(sync.FSConfig, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            bool IncidentChanged = await ProcessDLRecs.ProcessFSIncidents(sync.FSIncident, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSIncReasons(sync.FSIncReason, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSInspectTypes(sync.FSInspectType, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSMeasTypeResps(sync.FSMeasTypeResp, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSMiscCodes(sync.FSMiscCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSOperCodes(sync.FSOperCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSParms(sync.FSParm, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSPartners(sync.FSPartner, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSPartnerAreas(sync.FSPartnerArea, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSPayTypes(sync.FSPayType, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSPriorCodes(sync.FSPriorCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSReasons(sync.FSReason, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSReasonSpecs(sync.FSReasonSpec, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSResolutions(sync.FSResolution, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSResolutionSpecs(sync.FSResolutionSpec, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            bool AppointmentChanged = await ProcessDLRecs.ProcessFSSchedules(sync.FSSchedule, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            bool SroChanged = await ProcessDLRecs.ProcessFSSROs(sync.FSSRO, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROInspects(sync.FSSROInspect, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROLabors(sync.FSSROLabor, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROLines(sync.FSSROLine, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROMatls(sync.FSSROMatl, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROMiscs(sync.FSSROMisc, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROOpers(sync.FSSROOper, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROReasons(sync.FSSROReason, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSSROSerials(sync.FSSROSerial, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSStatCodes(sync.FSStatCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSUnits(sync.FSUnit, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            // Dropping the reference lets a large list be collected before the remaining tables
            // are processed, if nothing else holds it.
            sync.FSUnit = null;
            await ProcessDLRecs.ProcessFSUnitStatCodes(sync.FSUnitStatCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessFSWorkCodes(sync.FSWorkCode, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLCustomers(sync.SLCustomer, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLInvparms(sync.SLInvparm, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLItems(sync.SLItem, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            sync.SLItem = null;
            await ProcessDLRecs.ProcessSLItemLocs(sync.SLItemLoc, files, syncStatus);
            sync.SLItemLoc = null;
            if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLItemWhses(sync.SLItemWhse, files, syncStatus);
            sync.SLItemWhse = null;
            if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLLotLocs(sync.SLLotLoc, files, syncStatus);
            sync.SLLotLoc = null;
            if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLObjectNotes(sync.SLObjectNote, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLReasons(sync.SLReason, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLSites(sync.SLSite, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLUMs(sync.SLUM, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLWhses(sync.SLWhse, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessLocalCustomRecords(sync.LocalCustomRecord, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            // This value is read in the finally block of DownloadDataRecursive to send
            // UpdateMaster. Once set by a response of the run, it stays set.
            UpdateMaster |= await ProcessDLRecs.ProcessSLMobileDeviceCollections(sync.SLMobileDeviceIDO, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLMobileDeviceChildCollections(sync.SLMobileDeviceChildIDO, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            await ProcessDLRecs.ProcessSLMobileDeviceCollectionLinks(sync.SLMobileDeviceIDOLink, files, syncStatus); if (!CheckTimeRemaining(syncStatus)) { return false; }
            // Processes records held back by the earlier table steps. No time check follows this
            // call.
            await ProcessDLRecs.ProcessCachedRecordsAsync(files, syncStatus);

            // When appointments, incidents or SROs changed, a notification lists the partner's
            // open appointments, open incidents and SROs with status O or E. The SRO filter passes
            // a parenthesised list as its value.
            if (AppointmentChanged || IncidentChanged || SroChanged)
            {
                System.Text.StringBuilder Msg = new System.Text.StringBuilder();
                Msg.AppendLine(AppResources.sSSSFSOpenPartnerQueue);
                using (var recs = new DatabaseIntegration<FSSchedules>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "Complete", "0" } }, "", 0, "");
                    Msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sAppointment));
                }
                using (var recs = new DatabaseIntegration<FSIncidents>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "Owner", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "DerClosed", "0" } }, "", 0, "");
                    Msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sIncident));
                }
                using (var recs = new DatabaseIntegration<FSSROs>())
                {
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "SroStat", "('O','E')" } }, "", 0, "");
                    Msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sSRO));
                }
                DependencyService.Get<IIntent>().DoNotify(AppResources.sWorkQueueChanged, Msg.ToString());
            }

            return true;
        }
    }
}
