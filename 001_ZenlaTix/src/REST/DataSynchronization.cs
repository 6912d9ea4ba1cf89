using ZenlaTix;
using ZenlaTix.Constant;
using ZenlaTix.Interfaces;
using ZenlaTix.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.REST
{
    /// <summary>
    /// One instance carries state across every recursive pass of a sync: the token source of the
    /// server call in flight, the one-slot semaphore for background processing, the UpdateMaster
    /// flag and the culture choice in bUseInvariant. Callers should dispose it so its
    /// MessagingCenter subscription is removed.
    /// </summary>
    internal class DataSynchronization : IDisposable, IDataSync
    {
        /// <summary>
        /// Holds a token source only while the MethodAsync call in DownloadDataRecursive is
        /// running; it is set to null as soon as that call returns. CancelSync checks it for null,
        /// so a cancel request that arrives between calls only clears Shared.InSync.
        /// </summary>
        public CancellationTokenSource cancellationToken = null;
        /// <summary>
        /// A single slot, starting free: each background processing task started in
        /// DownloadDataRecursive takes it with a zero timeout and simply skips its work if another
        /// task already holds it. The base-level ProcessPending calls do not take it.
        /// </summary>
        private SemaphoreSlim resultSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Resolved once at construction from the Xamarin.Forms DependencyService;
        /// CheckTimeRemaining reads the platform's remaining background time from it before nearly
        /// every step.
        /// </summary>
        private readonly IBackgroundProcessing BackgroundProcessing = DependencyService.Get<IBackgroundProcessing>();
        /// <summary>
        /// Set to true by ProcessSLMobileDeviceCollections whenever a response carries mobile
        /// device collection rows. Nothing in this class sets it back to false, so once it is set
        /// every later base-level completion on this instance sends the UpdateMaster message.
        /// </summary>
        private bool UpdateMaster = false;
        private readonly IEssentialsWrapper EssentialsWrapper;
        private readonly IVersionSupport versionSupport;
        /// <summary>
        /// Decides whether responses are deserialized with the invariant culture or with the
        /// device's current culture. It is first set in the constructor and is set again in
        /// ProcessPendingInternal whenever a response reports an application version.
        /// </summary>
        private bool bUseInvariant;

        /// <summary>
        /// essentialsWrapper is checked and throws ArgumentNullException when null; versionSupport
        /// has no such check but is called straight away, so it must not be null either.
        /// </summary>
        public DataSynchronization(IEssentialsWrapper essentialsWrapper, IVersionSupport versionSupport)
        {
            EssentialsWrapper = essentialsWrapper ?? throw new ArgumentNullException(nameof(essentialsWrapper));
            this.versionSupport = versionSupport;
            // The fixed bounds passed here are the same ones ProcessPendingInternal uses when it
            // sets this flag again after a response reports its version.
            bUseInvariant = versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9);
#pragma warning disable AvoidAsyncVoid
            // Any "CancelSync" message sent with a string payload calls CancelSync on this
            // instance until Dispose unsubscribes it; the sender value is ignored.
            MessagingCenter.Subscribe<string>(this, "CancelSync", (sender) =>
            {
                CancelSync();
            });
#pragma warning restore AvoidAsyncVoid
        }

        /// <summary>
        /// Marks the sync as no longer running and, if a server call is in flight, requests
        /// cancellation of its token exactly once. Requesting it twice is avoided by the
        /// IsCancellationRequested check.
        /// </summary>
        private void CancelSync()
        {
            // Cleared first so the flag drops even when no server call is running at the moment
            // the message arrives.
            Shared.InSync = false;
            if (cancellationToken != null)
            {
                var token = cancellationToken.Token;
                if (!cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Runs one download pass and then calls itself while the server reports more tables,
        /// returning true only when no error was recorded. baseLevel is true for the outer call,
        /// which first drains older pending responses and at the end does the final processing,
        /// sequence update and UI messages; nested calls pass false, get lvl + 1 and return false
        /// on most errors so the outer call can mark the sync incomplete. OriginalOptions chooses
        /// the older options payload, and syncStatus carries the stored sync-status record between
        /// passes.
        /// </summary>
        public async Task<bool> DownloadDataRecursive(RestService RS, int LastTableSequence, SyncStatus CurrentSyncStatus, DatabaseIntegration<LOCAL_Settings> settings, bool OriginalOptions, bool baseLevel, IDatabaseCrud<LOCAL_SyncStatus> statusCrud, int lvl, LOCAL_SyncStatus syncStatus)
        {
            IDatabaseCrud<LOCAL_PendingResults> pendingCrud;
            try
            {
                MethodResponse results;
                bool HasError = false;
                // Stops before any work when the background time is nearly used up;
                // CheckTimeRemaining has already put the reason into the status.
                if (!CheckTimeRemaining(CurrentSyncStatus))
                {
                    return false;
                }
                // The database name is captured before the awaited server call so the response can
                // be dropped if the active database changes while the call is running.
                string DBSyncing = DataHelper.DbName;
                // When offline the pass reports success without contacting the server, so the
                // caller does not treat an offline device as a failed sync.
                if (!Shared.online)
                {
                    return true;
                }
                string syncOptionsJSON = "";
                string parmValues = "";
                pendingCrud = Factory.LocalCrudFactory<LOCAL_PendingResults>.Create();
                // A fresh sync-status record is created for the first pass; nested passes receive
                // the record merged by their caller.
                if (syncStatus == null)
                {
                    syncStatus = Factory.LocalSyncStatusFactory.Create();
                }
                // Only the outer call drains responses left from earlier runs, including the
                // queued file downloads, before asking the server for new data; if that fails the
                // whole sync stops.
                if (baseLevel)
                {
                    CurrentSyncStatus.Status = "Checking for pending responses to process";
                    if (!await ProcessPending(pendingCrud, CurrentSyncStatus, settings, RS, true, statusCrud))
                    {
                        return false;
                    }

                    CurrentSyncStatus.Status = "Processing Download";
                    CurrentSyncStatus.DownloadStart = DateTime.Now;
                }
                Shared.WriteToLog(false, "DataSync", "Setting Parameters", true);

                // Two option shapes are sent: OrigSyncOptions with only the logo flag, used after
                // a server reply shows it cannot read the newer options, and SyncOptions with
                // image, attachment and app-version settings. The logo is requested only while no
                // company logo is stored locally.
                if (OriginalOptions)
                {
                    OrigSyncOptions syncOptions = new OrigSyncOptions();
                    if (Shared.LocalSettings.gCompanyLogo == null)
                    {
                        syncOptions.IncludeLogo = true;
                    }
                    syncOptionsJSON = JsonConvert.SerializeObject(syncOptions);

                }
                else
                {
                    SyncOptions syncOptions = new SyncOptions();
                    if (Shared.LocalSettings.gCompanyLogo == null)
                    {
                        syncOptions.IncludeLogo = true;
                    }
                    syncOptions.AllowImages = Shared.LocalSettings.gAllowImages;
                    syncOptions.AllowAttachments = Shared.LocalSettings.gAllowAttachments;
                    syncOptions.IncludeImages = Shared.LocalSettings.gIncludeImages;
                    // Any attachment handling mode above zero asks the server to include
                    // attachments; zero turns them off.
                    syncOptions.IncludeAttachments = Shared.LocalSettings.gHandleAttachmentsInt > 0;
                    // The version and build are joined with a dot, for example version "3.1" and
                    // build 25 give "3.1.25".
                    syncOptions.AppVersion = DependencyService.Get<IAppVersion>().GetVersion() + "." + DependencyService.Get<IAppVersion>().GetBuild().ToString();
                    syncOptionsJSON = JsonConvert.SerializeObject(syncOptions);
                    // The server parameters are one comma-separated string, so commas inside the
                    // JSON are replaced with a marker that keeps them from being read as parameter
                    // separators.
                    syncOptionsJSON = syncOptionsJSON.Replace(",", "#COMMA#");

                }
                JsonSerializerSettings x = new JsonSerializerSettings();

                // The device id is read from secure storage first. If it is missing, the platform
                // device id is used, or a new GUID when that is empty too, and the result is
                // stored so later syncs send the same id.
                string DeviceId = await EssentialsWrapper.GetValueAsync(SecureKeys.DeviceID);
                if (string.IsNullOrEmpty(DeviceId))
                {
                    DeviceId = DependencyService.Get<IIntent>().GetDeviceID();
                    if (string.IsNullOrEmpty(DeviceId))
                        DeviceId = Guid.NewGuid().ToString();
                    
                    await EssentialsWrapper.StoreValueAsync(SecureKeys.DeviceID, DeviceId);
                }
                // Builds the positional parameter list for the server method: filters, flags,
                // history days, device and user details, then four slots that the response returns
                // with new values, namely position 9 (sent as 0), the last transactional sync
                // timestamp, the table sequence and the sync sequence, followed by the options
                // JSON and an empty final slot. The code below reads the output values from
                // Parameters[9] through Parameters[14] in that same order.
                parmValues = parmValues + Shared.LocalSettings.gCustomerFilterInt;
                parmValues = parmValues + "," + Shared.LocalSettings.gItemFilterInt;
                parmValues = parmValues + "," + Shared.LocalSettings.gUnitFilterInt;
                // Boolean settings are converted by Shared.ToSQLBool before being joined into the
                // list.
                parmValues = parmValues + "," + Shared.ToSQLBool(Shared.LocalSettings.gIncludeSlowMoving);
                parmValues = parmValues + "," + Shared.ToSQLBool(Shared.LocalSettings.gIncludeObsolete);
                parmValues = parmValues + "," + Shared.LocalSettings.gDaysToSyncHistory;
                parmValues = parmValues + "," + DeviceId;
                parmValues = parmValues + "," + Shared.LocalSettings.gUserName;
                parmValues = parmValues + "," + DependencyService.Get<IIntent>().GetDeviceName();
                parmValues = parmValues + "," + 0;
                parmValues = parmValues + "," + Shared.LocalSettings.gLastTransactionalSync;
                parmValues = parmValues + "," + LastTableSequence;
                parmValues = parmValues + "," + syncStatus.LastSyncSequence;
                // The trailing comma adds an empty last parameter, which the response fills and
                // the code reads as Parameters[14], the info-bar message.
                parmValues = parmValues + "," + syncOptionsJSON + ",";
                Shared.WriteToLog(false, "DownloadData Parms", parmValues, true);

                // PassCount and PassStart feed the sync-status record and the segment duration
                // written after the response is stored.
                CurrentSyncStatus.PassCount++;
                CurrentSyncStatus.PassStart = DateTime.Now;
                // The token source is disposed when the call returns, and the field is nulled
                // right after, so CancelSync can only act on the call that is still running.
                using (cancellationToken = new CancellationTokenSource())
                {
                    results = await RS.MethodAsync("SLMobileDeviceDatas", "MobileServiceGetDataSp", parmValues, cancellationToken);
                }

                cancellationToken = null;

                // If the database was switched while the call was awaited, the response belongs to
                // another database and is dropped without being stored.
                if (DBSyncing != DataHelper.DbName)
                {
                    //Changed in the background so stop processing response
                    Shared.WriteToLog(false, "DownloadData", "Database Changed: Ignoring Download");
                    return false;
                }
                // Stays 0 unless a successful response provides the new sync sequence in
                // Parameters[12].
                int LastSyncSeq = 0;
                //we need to handle these errors but continue to sync other rows
                if (results.MessageCode > 300 || results.Parameters == null)
                {
                    // 602 is handled as the offline case: the status shows the offline text and
                    // the pass fails without touching the session token.
                    if (results.MessageCode == 602)
                    {
                        CurrentSyncStatus.Status = AppResources.sOffLine;
                        return false;
                    }
                    // A reply with neither parameters nor a message is reported as no response and
                    // stops the pass at any level.
                    if ((results.Parameters == null) && (results.Message == null))
                    {
                        CurrentSyncStatus.Status = AppResources.sNoResponse;
                        Shared.WriteToLog(false, "DownloadData", "No Response", true, CurrentSyncStatus.Detail);
                        return false;

                    }
                    // 605 carries the background-time-expired message: a nested pass fails at
                    // once, while the outer call records the error and returns false at its end.
                    if (results.MessageCode == 605)
                    {
                        CurrentSyncStatus.StatusNoDetail = "Background Processing Time expiring unable to complete sync at this time.";
                        Shared.WriteToLog(false, "Background Time Expired", results.Message, true, CurrentSyncStatus.Detail);
                        HasError = true;
                        if (!baseLevel)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // A message that mentions a session, in English or in the localized
                        // session text, clears the stored token and stops the pass at every level,
                        // including the outer one. Messages about invokeparameters are excluded
                        // here because the next check treats them as an options mismatch.
                        if (results.Message != null && !results.Message.ToLower().Contains("invokeparameters"))
                        {
                            if (results.Message.ToLower().Contains("session") || results.Message.ToLower().Contains(AppResources.sSession.ToLower()))
                            {
                                CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sRecovering, results.Message);
                                Shared.WriteToLog(false, "DownloadData Session Error", results.Message, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null;
                                return false;
                            }
                        }
                        // JSON parse failures or invokeparameters messages mean the server could
                        // not read the newer options payload. The same pass is then retried once
                        // with OriginalOptions set to true; if the older options are already in
                        // use, the check falls through to the generic error handling.
                        if (results.Message != null && (results.Message.ToLower().Contains("unexpected character encountered while parsing value")
                            || results.Message.ToLower().Contains("invokeparameters")))
                        {
                            if (!OriginalOptions)
                            {
                                CurrentSyncStatus.Status = "Reverting to old method call to match SyteLine. Please install SyteLine 9.01 Apar 257441 or uplift SyteLine 10 to build 420 or later.";
                                OriginalOptions = true;
                                // The retry is always made as a base-level call, even from a
                                // nested pass, so it also drains pending responses and runs the
                                // final block itself, and its result is returned unchanged.
                                return await DownloadDataRecursive(RS, LastTableSequence, CurrentSyncStatus, settings, OriginalOptions, true, statusCrud, lvl, syncStatus);
                            }
                        }

                        // 601 and every other error code are handled the same way: the status
                        // shows the message, the token is cleared so the session is set up again,
                        // and HasError is set. They differ only in the first argument passed to
                        // Shared.WriteToLog.
                        if (results.MessageCode == 601)
                        {
                            CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sError, results.Message);
                            Shared.WriteToLog(false, "DownloadData Error", results.Message, true, CurrentSyncStatus.Detail);
                            Shared.LocalSettings.gToken = null;
                            HasError = true;
                            if (!baseLevel)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sError, results.Message);
                            Shared.WriteToLog(true, "DownloadData Error", results.Message, true, CurrentSyncStatus.Detail);
                            Shared.LocalSettings.gToken = null;
                            HasError = true;
                            if (!baseLevel)
                            {
                                return false;
                            }
                        }
                    }
                }
                // Only a response without recorded errors is read; Parameters 9 to 14 follow the
                // positional layout built in parmValues.
                if (!HasError)
                {
                    // The returned LastTableSequence replaces the one sent, and a value above zero
                    // later causes another nested pass for the next table.
                    bool ClearOld = Shared.GetBoolean(results.Parameters[9]);
                    string timestamp = results.Parameters[10];
                    LastTableSequence = Shared.GetInteger(results.Parameters[11]);
                    LastSyncSeq = Shared.GetInteger(results.Parameters[12]);
                    string InfoBar = results.Parameters[14];
                    // A non-empty info bar is checked like the message: session text clears the
                    // token and marks an error, a parse or invokeparameters text triggers the
                    // one-time retry with the older options, and any other text is only logged
                    // while the response is still stored.
                    if (!string.IsNullOrEmpty(InfoBar))
                    {
                        var lowerInf = InfoBar.ToLower();
                        if (!lowerInf.Contains("invokeparameters"))
                        {
                            if (lowerInf.Contains("session") || lowerInf.Contains(AppResources.sSession.ToLower()))
                            {

                                CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sRecovering, InfoBar);
                                Shared.WriteToLog(false, "DownloadData Infobar", InfoBar, true, CurrentSyncStatus.Detail);
                                Shared.LocalSettings.gToken = null;
                                HasError = true;
                                if (!baseLevel)
                                {
                                    return false;
                                }
                            }
                        }
                        // Reached only when the info bar did not mark a session error, so a
                        // session problem never triggers the options retry.
                        if (!HasError)
                        {
                            // The info-bar check also treats "error parsing boolean value" as a
                            // sign that the older options payload is needed, which the message
                            // check above does not.
                            if (lowerInf.Contains("unexpected character encountered while parsing value") || lowerInf.Contains("invokeparameters")
                                || lowerInf.Contains("error parsing boolean value"))
                            {
                                if (!OriginalOptions)
                                {
                                    CurrentSyncStatus.Status = "Reverting to old method call to match back office. Please install SyteLine 9.01 Apar 257441 or uplift SyteLine 10 to build 421 or later.";
                                    OriginalOptions = true;
                                    return await DownloadDataRecursive(RS, LastTableSequence, CurrentSyncStatus, settings, OriginalOptions, true, statusCrud, lvl, syncStatus);
                                }
                            }

                            CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sError, InfoBar);
                            Shared.WriteToLog(true, "DownloadData Infobar", InfoBar, true, CurrentSyncStatus.Detail);
                            //don't error just ignore this table
                        }
                    }
                    // Storing the raw response before applying it means that an interrupted sync
                    // leaves it in the pending table, where ProcessPending at the start of the
                    // next base-level call applies it in SyncSequence order.
                    if (!HasError)
                    {
                        // The pending record keeps whether it came from the outer call, its sync
                        // sequence, the response JSON from Parameters[13] and the clear-old flag;
                        // ProcessPendingInternal reads BaseLevel and ClearOld back from it.
                        LOCAL_PendingResults sync = Factory.LocalPendingResultsFactory.Create(baseLevel, LastSyncSeq, results.Parameters[13], ClearOld);
                        await pendingCrud.InsertAsync(sync);
                        // The new timestamp is saved only after the response has been stored, so
                        // the next sync asks for data from this point on only when the current
                        // data is safe in the pending table.
                        Shared.LocalSettings.gLastTransactionalSync = timestamp;
                        await settings.SaveAsync(Shared.LocalSettings);
                        CurrentSyncStatus.PassEnd = DateTime.Now;
                        TimeSpan duration = CurrentSyncStatus.PassEnd - CurrentSyncStatus.PassStart;
                        // The segment duration is written into the detail text only at log detail
                        // level 2.
                        if (Shared.LocalSettings.gLogDetailLevel == 2)
                        {
                            CurrentSyncStatus.Detail = String.Format("Download Segment Duration: {0:00}:{1:00}:{2:00}.{3:000}", duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds);
                        }
                        // When the background time is short the stored response is left in the
                        // pending table and neither processing nor the next pass is started.
                        if (CheckTimeRemaining(CurrentSyncStatus))
                        {
                            // The response is applied on a worker thread while the next pass
                            // downloads. WaitAsync(0) gives up at once if another background task
                            // holds the semaphore, in which case this response stays pending until
                            // the outer call's final ProcessPending.
                            Task PendTask = Task.Run(async () =>
                            {
                                if (await resultSemaphore.WaitAsync(0))
                                {
                                    await ProcessPendingInternal(pendingCrud, sync, CurrentSyncStatus, settings, RS, false, statusCrud);
                                    resultSemaphore.Release();
                                }
                            });
                            // Progress and counters of this pass are merged into the sync-status
                            // record with the new LastSyncSeq and saved before moving on, and the
                            // merged record is what the nested pass receives.
                            syncStatus = Factory.LocalSyncStatusFactory.Merge(statusCrud, syncStatus.RowPointer, syncStatus.BaseSyncSequence, LastSyncSeq, CurrentSyncStatus.Detail, CurrentSyncStatus.PassCount,
                                CurrentSyncStatus.Percentage, CurrentSyncStatus.InsertedRecordCount, CurrentSyncStatus.UpdatedRecordCount, CurrentSyncStatus.DeletedRecordCount, CurrentSyncStatus.UploadedRecordCount);
                            await statusCrud.SaveAsync(syncStatus);

                            if (LastTableSequence > 0)
                            {
                                // A failing nested pass makes a nested caller fail at once; the
                                // outer call records the error and still runs its final block,
                                // which then reports the sync as incomplete.
                                if (!await DownloadDataRecursive(RS, LastTableSequence, CurrentSyncStatus, settings, OriginalOptions, false, statusCrud, lvl + 1, syncStatus))
                                {
                                    HasError = true;
                                    if (!baseLevel)
                                    {
                                        return false;
                                    }
                                }
                            }
                            // The background task of this pass is awaited by blocking only after
                            // the nested passes have finished, so downloading and applying
                            // overlap; an exception from the task is logged and not passed on.
                            try
                            {
                                if (PendTask != null)
                                {
                                    PendTask.Wait();
                                }
                            }
                            catch (Exception ex)
                            {
                                Shared.WriteToLog(false, "DownloadDataRecursive.wait", ex.Message);
                            }
                        }
                    }

                    // Final block, run once by the outer call after all nested passes: it
                    // processes all remaining pending responses and files, deletes the sync-status
                    // record, advances the sync sequence, saves settings and sends the UI
                    // messages.
                    if (baseLevel)
                    {
                        // processFiles is true here, so besides any responses skipped by the
                        // background tasks this also downloads all queued attachments and images.
                        await ProcessPending(pendingCrud, CurrentSyncStatus, settings, RS, true, statusCrud);
                        await statusCrud.DeleteRecordAsync(syncStatus.RowPointer); //We are done do not need this anymore
                        // A sequence of 0 is set to BaseSyncSequence + 2 and any other value to
                        // BaseSyncSequence + 1; for example, with a base of 10 a cleared device
                        // gets 12 and a device with an earlier sync gets 11.
                        // ProcessPendingInternal sets the value to 0 when a response asks to clear
                        // old records.
                        if (Shared.LocalSettings.gLastSyncSeq == 0)
                        {
                            Shared.LocalSettings.gLastSyncSeq = (syncStatus.BaseSyncSequence + 2);
                        }
                        else
                        {
                            Shared.LocalSettings.gLastSyncSeq = (syncStatus.BaseSyncSequence + 1);
                        }
                        await settings.SaveAsync(Shared.LocalSettings);
                        // UpdateMaster is sent before DoRefresh, and Shared.InSync is cleared
                        // before UIUpdate, so listeners to UIUpdate already see the sync as
                        // finished.
                        if (UpdateMaster)
                        {
                            MessagingCenter.Send<string>("sync", "UpdateMaster");
                        }
                        MessagingCenter.Send<string>("sync", "DoRefresh");
                        Shared.InSync = false;
                        MessagingCenter.Send<string>("sync", "UIUpdate");
                        // The four count lines are written to Status one after another, each with
                        // its own label and counter.
                        CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sUploaded, CurrentSyncStatus.UploadedRecordCount);
                        CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sRemoved, CurrentSyncStatus.DeletedRecordCount);
                        CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sInserted, CurrentSyncStatus.InsertedRecordCount);
                        CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sUpdated, CurrentSyncStatus.UpdatedRecordCount);
                        CurrentSyncStatus.DownloadEnd = DateTime.Now;
                        // The total duration adds the upload interval to this download interval;
                        // the upload start and end times come from CurrentSyncStatus and are not
                        // set in this class.
                        TimeSpan totalDuration = (CurrentSyncStatus.UploadEnd - CurrentSyncStatus.UploadStart) + (CurrentSyncStatus.DownloadEnd - CurrentSyncStatus.DownloadStart);
                        // Only a sync without errors sets the percentage to 100; an incomplete one
                        // keeps whatever progress SetPercentage last reached.
                        if (HasError)
                        {
                            CurrentSyncStatus.Status = String.Format("{0} {1}: {2:00}:{3:00}:{4:00}.{5:000}", AppResources.sIncomplete, AppResources.sDuration, totalDuration.Hours, totalDuration.Minutes, totalDuration.Seconds, totalDuration.Milliseconds);

                        }
                        else
                        {
                            CurrentSyncStatus.Status = String.Format("{0} {1}: {2:00}:{3:00}:{4:00}.{5:000}", AppResources.sComplete, AppResources.sDuration, totalDuration.Hours, totalDuration.Minutes, totalDuration.Seconds, totalDuration.Milliseconds);
                            CurrentSyncStatus.Percentage = 100;
                        }
                    }
                }
                // Any error recorded at this level, including one from a nested pass, makes the
                // result false.
                return !HasError;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole pass as failed and also clears the in-sync flag,
                // whichever level threw.
                Shared.InSync = false;
                CurrentSyncStatus.Status = AppResources.sFailure;
                Shared.WriteToLog(true, "DownloadDataRecursive", ex.Message, true, CurrentSyncStatus.Detail);
                return false;
            }
        }

        /// <summary>
        /// Applies one stored response, or only the file queue when results is null, and returns
        /// false if time runs out, the user logs out, a table step fails or an exception occurs.
        /// The response is deserialized, server-pushed settings are taken over, ProcessResults
        /// writes the tables and collects file requests, the pending record is deleted, and the
        /// requests are then added to LOCAL_FilesToProcess without duplicates. When processFiles is
        /// true the whole queue is downloaded.
        /// </summary>
        private async Task<bool> ProcessPendingInternal(IDatabaseCrud<LOCAL_PendingResults> pendingCrud, LOCAL_PendingResults results, SyncStatus CurrentSyncStatus, DatabaseIntegration<LOCAL_Settings> settings, RestService RS, bool processFiles, IDatabaseCrud<LOCAL_SyncStatus> statusCrud)
        {
            // This new record is used only by the finally block, which saves the current counters
            // through it on every exit path.
            LOCAL_SyncStatus syncStatus = Factory.LocalSyncStatusFactory.Create();
            try
            {
                List<LOCAL_FilesToProcess> files;
                int SyncRecordCount = 0;
                DateTime start;
                TimeSpan duration;
                // The loop runs a second time only when the response reports a different
                // application version than the stored one: the culture flag is updated and the
                // same JSON is deserialized again with it. On that second run the stored version
                // already matches, so the loop always ends after at most two rounds.
                while (true)
                {
                    files = new List<LOCAL_FilesToProcess>();
                    SyncRecordCount = 0;
                    start = DateTime.Now;
                    if (!CheckTimeRemaining(CurrentSyncStatus))
                    {
                        return false;
                    }
                    // With no response given the loop ends at once and only the file queue below
                    // is handled.
                    if (results != null)
                    {
                        // The custom converter is created per round from versionSupport and
                        // disposed afterwards, so each deserialization uses the version state
                        // current at that time.
                        using (CustomJsonConvertor CustomConvertor = new CustomJsonConvertor(this.versionSupport))
                        {
                            bool baseLevel = results.BaseLevel;
                            JsonSerializerSettings x = new JsonSerializerSettings();
                            x.Converters.Add(CustomConvertor);
                            // The culture decides how numbers and dates in the JSON are parsed,
                            // invariant for server versions that pass the check and the device
                            // culture otherwise.
                            if (bUseInvariant)
                            {
                                x.Culture = CultureInfo.InvariantCulture;
                            }
                            else
                            {
                                x.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                            }
                            using (TransactionalDataResponse sync = JsonConvert.DeserializeObject<TransactionalDataResponse>(results.Results, x))
                            {
                                // A response that deserializes to null is removed from the pending
                                // table and counted as success, and file processing is skipped for
                                // this call.
                                if (sync == null)
                                {
                                    pendingCrud.DeleteRecord(results.RowPointer);
                                    return true;
                                }
                                CurrentSyncStatus.Status = String.Format("{0}: {1}", AppResources.sProcessing, AppResources.sResponse);
                                // A clear-old response empties the local database before any of
                                // its rows are applied and resets the local sync sequence to 0,
                                // which the outer call's final block then turns into
                                // BaseSyncSequence + 2.
                                if (results.ClearOld)
                                {
                                    CurrentSyncStatus.Status = AppResources.sClearOldRecords;
                                    await settings.ClearLocalDatabaseAsync();
                                    Shared.LocalSettings.gLastSyncSeq = 0;
                                }
                                // The version is compared before it is overwritten: a first or
                                // changed version sets ClearCache, and continue then repeats
                                // deserialization with the recomputed bUseInvariant.
                                if (!string.IsNullOrEmpty(sync.AppVersion))
                                {
                                    bool ClearCache = false;
                                    if (string.IsNullOrEmpty(Shared.LocalSettings.gCSIVersion) || Shared.LocalSettings.gCSIVersion != sync.AppVersion)
                                    {
                                        ClearCache = true;
                                    }
                                    Shared.LocalSettings.gCSIVersion = sync.AppVersion;
                                    bUseInvariant = !string.IsNullOrEmpty(Shared.LocalSettings.gCSIVersion) && this.versionSupport.IsSyteLineMinimumSupported(2024, 7, 0, 0, 9999, 9, 9, 9);
                                    if (ClearCache)
                                    {
                                        continue;
                                    }
                                }
                                if (!string.IsNullOrEmpty(sync.MGVersion))
                                {
                                    Shared.LocalSettings.gMongooseVersion = sync.MGVersion;
                                }

                                if (!string.IsNullOrEmpty(sync.CompanyImage))
                                {
                                    // The logo arrives as Base64 text and is stored as bytes; once
                                    // it is set, later passes stop requesting it in the sync
                                    // options.
                                    Shared.LocalSettings.gCompanyLogo = Convert.FromBase64String(sync.CompanyImage);
                                }
                                // Device settings are taken from the response only when it was
                                // downloaded by a base-level call, as recorded in the pending
                                // record.
                                if (baseLevel)
                                {
                                    Shared.LocalSettings.gAllowDeviceSettings = sync.AllowDeviceSettings;
                                    // When the server marks its settings as changed, the filters,
                                    // inclusion flags and history days it sends replace the local
                                    // ones.
                                    if (sync.SettingsChanged)
                                    {
                                        //Sync from server server can't be overriden by client settings
                                        Shared.LocalSettings.gCustomerFilterInt = sync.CustomerFilter;
                                        Shared.LocalSettings.gUnitFilterInt = sync.UnitFilter;
                                        Shared.LocalSettings.gItemFilterInt = sync.ItemFilter;
                                        // The attachment and image modes are checked against the
                                        // old allow flags before those flags are overwritten
                                        // below; for example, attachments newly allowed while the
                                        // local flag is still false set the handling mode to 2,
                                        // while attachments that are not allowed set it to 0.
                                        if (!sync.AllowAttachments)
                                        {
                                            Shared.LocalSettings.gHandleAttachmentsInt = 0;
                                        }
                                        else if (sync.AllowAttachments && !Shared.LocalSettings.gAllowAttachments)
                                        {
                                            Shared.LocalSettings.gHandleAttachmentsInt = 2; //set only attached records on first transition
                                        }
                                        if (!sync.AllowImages)
                                        {
                                            Shared.LocalSettings.gIncludeImages = false;
                                        }
                                        else if (sync.AllowImages && !Shared.LocalSettings.gAllowImages)
                                        {
                                            Shared.LocalSettings.gIncludeImages = true; //set images on first transition
                                        }
                                        // A device allowed to choose its own settings keeps
                                        // attachments and images allowed even when the server
                                        // turns them off, and the same holds on the next branch
                                        // when settings are unchanged.
                                        Shared.LocalSettings.gAllowAttachments = sync.AllowAttachments || sync.AllowDeviceSettings;
                                        Shared.LocalSettings.gAllowImages = sync.AllowImages || sync.AllowDeviceSettings;
                                        Shared.LocalSettings.gIncludeObsolete = sync.IncludeObsolete;
                                        Shared.LocalSettings.gIncludeSlowMoving = sync.IncludeSlowMoving;
                                        Shared.LocalSettings.gDaysToSyncHistory = sync.PastHistory;
                                    }
                                    else if (sync.AllowDeviceSettings)
                                    { //device can override
                                        Shared.LocalSettings.gAllowAttachments = true;
                                        Shared.LocalSettings.gAllowImages = true;
                                    }
                                }
                                // Settings are saved before the table rows are applied, so a
                                // failure in ProcessResults still keeps the version, logo and
                                // settings taken from the response.
                                await settings.SaveAsync(Shared.LocalSettings);
                                // files is filled by the table processors with the attachments and
                                // images that need downloading; if the processors stop early, the
                                // pending record is kept for a later run.
                                if (!await ProcessResults(sync, files, CurrentSyncStatus))
                                {
                                    Shared.WriteToLog(false, "Process Pending", "Error Processing Response.", true);
                                    return false;
                                }
                                // Progress is divided between records and files: each file weighs
                                // 100 / fileCount and filePercentTotal is fileCount * 40 /
                                // RecordCount, capped at 1. For example, 5 files and 400 records
                                // give a weight of 20 and a fraction of 0.5.
                                double weightPerFile = 0;
                                double filePercentTotal = 0;
                                double fileCount = 0;
                                if (files.Count > 0)
                                {
                                    fileCount = files.Count;
                                    //divide progress up based upon file count vs record count So each file is weighted evenly compared to the entire response.
                                    weightPerFile = 100 / fileCount;
                                    if (sync.RecordCount > 0)
                                    {
                                        filePercentTotal = (fileCount * 40.0F) / sync.RecordCount;
                                        if (filePercentTotal > 1)//just some protection against a coding flaw
                                        {
                                            filePercentTotal = 1;
                                        }
                                    }
                                }
                                // With no files both values stay 0, and the percentage reflects
                                // only the applied record counts against this response's
                                // RecordCount.
                                SetPercentage(CurrentSyncStatus, sync.RecordCount, fileCount, weightPerFile, filePercentTotal);
                                SyncRecordCount = sync.RecordCount;
                                // The record is removed only after all its rows have been applied,
                                // and SyncRecordCount keeps the response size for the file
                                // progress below.
                                pendingCrud.DeleteRecord(results.RowPointer);
                                break;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                if (results != null)
                {
                    Shared.WriteToLog(false, "Process Pending", AppResources.sResponse + " Processed.", true);
                    duration = DateTime.Now - start;
                    if (Shared.LocalSettings.gLogDetailLevel == 2)
                    {
                        CurrentSyncStatus.Detail = string.Format("{0}: {1:00}:{2:00}:{3:00}.{4:000}", "Process Segment Duration", duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds);
                    }
                }

                // The file queue table is opened even without a response, so the standalone call
                // from ProcessPending can download files that earlier responses queued.
                using (DatabaseIntegration<LOCAL_FilesToProcess> recs = new DatabaseIntegration<LOCAL_FilesToProcess>(false, null, null))
                {
                    if (files.Count > 0)
                    {
                        foreach (LOCAL_FilesToProcess file in files.ToArray())
                        {
                            // A request is saved only when no queued row has the same IDO,
                            // property and reference row pointer; each new row gets a fresh GUID
                            // as its RowPointer, so repeated responses do not queue the same file
                            // twice.
                            var dbf = await recs.GetRecordAsync(new Dictionary<string, string> { { "IDO", Shared.ValueQuoted(file.IDO) }, { "Property", Shared.ValueQuoted(file.Property) }, { "RefRowPointer", Shared.ValueQuoted(file.RefRowPointer) } });
                            if (dbf == null)
                            {
                                file.RowPointer = Guid.NewGuid().ToString();
                                await recs.SaveAsync(file, file, true, true, false, true);
                            }
                        }
                    }
                    // When time runs out after the queue update, the queued files stay in the
                    // table and a later run downloads them.
                    if (!CheckTimeRemaining(CurrentSyncStatus))
                    {
                        return false;
                    }
                    if (processFiles)
                    {
                        // The count covers the whole queue table, not just this response's files,
                        // so progress weights include files left from earlier runs.
                        int iFileCount = recs.GetCount("SELECT COUNT(1) FROM LOCAL_FilesToProcess");
                        double weightPerFile = 0;
                        double filePercentTotal = 0;
                        double fileCount = 0;
                        if (iFileCount > 0)
                        {
                            fileCount = iFileCount;
                            //divide progress up based upon file count vs record count So each file is weighted evenly compared to the entire response.
                            weightPerFile = 100 / fileCount;
                            if (SyncRecordCount > 0)
                            {
                                filePercentTotal = (fileCount * 40.0F) / SyncRecordCount;
                                if (filePercentTotal > 1)//just some protection against a coding flaw
                                {
                                    filePercentTotal = 1;
                                }
                            }
                            CurrentSyncStatus.Status = string.Format("Processing {0} Attachments and Images.", iFileCount.ToString());
                            start = DateTime.Now;
                        }
                        List<string> ActiveRecords = new List<string>();
                        // Handling mode 1 downloads every attachment; any other mode first
                        // collects the document row pointers linked to this partner's active work,
                        // and only when something is queued.
                        if (Shared.LocalSettings.gHandleAttachmentsInt != 1 && iFileCount > 0)//Handle All Attachments don't need further processing
                        {
                            ActiveRecords = GetActiveRecordsForPartner(recs);
                        }
                        // deferCount counts skipped attachments, and DocError keeps the last shown
                        // download error so the same message is not shown twice in a row.
                        int deferCount = 0;
                        string DocError = null;
                        // Files are processed one by one, and each is removed from the queue after
                        // its attempt, so the loop can stop at a logout or time check and resume
                        // with the rest later.
                        foreach (LOCAL_FilesToProcess file in await recs.GetRecordsAsync())
                        {
                            if (!Shared.LocalSettings.bIsLoggedIn)
                            {
                                return false;
                            }
                            if (!CheckTimeRemaining(CurrentSyncStatus))
                            {
                                return false;
                            }
                            // An attachment whose document row pointer is not linked to active
                            // partner work is removed from the queue without download and counted
                            // as deferred. It still lowers the remaining count, but no progress
                            // update is made for it.
                            if (file.IDO == "DocumentObjectAndRefViews" && Shared.LocalSettings.gHandleAttachmentsInt != 1 && !ActiveRecords.Contains(file.RefRowPointer))
                            {
                                if (fileCount > 0)
                                {
                                    fileCount = fileCount - 1;
                                }
                                deferCount++;
                                await recs.DeleteRecordAsync(file.RowPointer);
                            }
                            else
                            {
                                // A successful download is written into the matching record
                                // through UpdateImageAsync, keyed by IDO, property and reference
                                // row pointer.
                                var fileStream = await RS.DownloadFileStream(file.IDO, file.Property, file.RefRowPointer, null);
                                if (fileStream.result)
                                {

                                    await recs.UpdateImageAsync(file.IDO, file.Property, file.RefRowPointer, fileStream.file);
                                }
                                else if (fileStream.error != null && fileStream.error != DocError)
                                {
                                    Shared.DoToast(fileStream.error);
                                    DocError = fileStream.error;
                                }
                                // The queue row is removed whether or not the download succeeded,
                                // so a failed file is not tried again by this queue.
                                await recs.DeleteRecordAsync(file.RowPointer);
                                if (fileCount > 0)
                                {
                                    fileCount = fileCount - 1;
                                }
                                // Progress rises as the remaining count falls; with 5 files, 400
                                // records and all records applied, 2 files left give 100 - 2 * 20
                                // * 0.5 = 80 percent.
                                SetPercentage(CurrentSyncStatus, SyncRecordCount, fileCount, weightPerFile, filePercentTotal);
                                CurrentSyncStatus.StatusNoDetail = fileCount + " " + AppResources.sRemaining;
                            }
                        }
                        if (deferCount > 0)
                        {
                            CurrentSyncStatus.Status = deferCount + " " + AppResources.sDeferred;
                        }

                        // The file duration is reported only when files were queued, and only at
                        // log detail level 2.
                        if (iFileCount > 0)
                        {
                            duration = DateTime.Now - start;
                            if (Shared.LocalSettings.gLogDetailLevel == 2)
                            {
                                CurrentSyncStatus.Status = string.Format("{0}: {1:00}:{2:00}:{3:00}.{4:000}", "File Duration", duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a false result; the finally block still
                // saves the sync status.
                Shared.WriteToLog(true, "Process Pending Internal", ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including early returns, and saves the current percentage
                // and record counts through Merge, with a pass count of 0 and the sequences of the
                // record created at the top.
                await statusCrud.SaveAsync(Factory.LocalSyncStatusFactory.Merge(statusCrud, syncStatus.RowPointer, syncStatus.BaseSyncSequence, syncStatus.LastSyncSequence, CurrentSyncStatus.Detail, 0,
                                CurrentSyncStatus.Percentage, CurrentSyncStatus.InsertedRecordCount, CurrentSyncStatus.UpdatedRecordCount, CurrentSyncStatus.DeletedRecordCount, CurrentSyncStatus.UploadedRecordCount));
            }
        }

        /// <summary>
        /// Collects the RowPointer values of document rows linked to work that is active for the
        /// current partner: open incidents they own, incidents and SROs with incomplete
        /// appointments for them, SROs in status 'O' or 'E', units linked to those incidents or SRO
        /// lines, and SRO lines, operations, materials, labor and miscellaneous rows. The list may
        /// contain duplicates; the caller only tests membership. Any exception is logged and the
        /// rows gathered so far are returned.
        /// </summary>
        private List<string> GetActiveRecordsForPartner(DatabaseIntegration<LOCAL_FilesToProcess> recs)
        {
            List<string> rows = new List<string>();
            try
            {
                List<string> refRowPointers = new List<string>();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The partner value is quoted once and put into each query's WHERE clause by text
                // formatting.
                string owner = Shared.ValueQuoted(Shared.LocalSettings.gPartner);
                //Incident Attachments for new/open incidents
                sb.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM  FSIncidents ref ");
                sb.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_incident' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendFormat("WHERE ref.owner = {0} AND ref.DerClosed = 0", owner);
                var general = recs.RunCustomSql(sb.ToString());
                foreach (var attach in general)
                {
                    if (attach[0].Value != null)
                    {
                        rows.Add(attach[0].Value.ToString());
                    }
                    // Incident row pointers from both incident queries are gathered quoted here
                    // and joined into the IN list of the unit image query.
                    refRowPointers.Add(Shared.ValueQuoted(attach[1].Value.ToString()));
                }

                //Incident Attachments For Appointments
                sb.Length = 0;
                // Adds incidents that have an incomplete appointment for the partner, whether or
                // not the partner owns them.
                sb.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSIncidents ref  ");
                sb.AppendLine("INNER JOIN FSSchedules ref2 ON ref2.RefType = 'N' AND ref2.RefNum = ref.IncNum");
                sb.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_incident' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendFormat("WHERE Ref2.PartnerId = {0} AND ref2.Complete = 0", owner);
                general = recs.RunCustomSql(sb.ToString());
                foreach (var attach in general)
                {
                    if (attach[0].Value != null)
                    {
                        rows.Add(attach[0].Value.ToString());
                    }
                    refRowPointers.Add(Shared.ValueQuoted(attach[1].Value.ToString()));
                }

                //Filter to unit Images
                sb.Length = 0;
                // Unit images are matched to incidents by serial number and item and limited to
                // the incidents collected above.
                sb.AppendLine("SELECT DISTINCT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSUnits ref ON doc.TableName = 'fs_unit' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSIncidents ref2 ON ref2.SerNum = ref.SerNum AND ref2.Item = ref.Item");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));//filter by incidents active to this partner
                var iso = recs.RunCustomSql(sb.ToString());
                foreach (var unit in iso)
                {
                    rows.Add(unit[0].Value.ToString());
                }
                // The list is emptied so the SRO queries below fill it with SRO row pointers only.
                refRowPointers.Clear();

                //SRO Attachments For SROs
                sb.Length = 0;
                // Open SROs for the partner are taken from status values 'O' and 'E'; SROs without
                // documents still add their row pointer through the outer join.
                sb.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSSROs ref ");
                sb.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_sro' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendFormat("WHERE ref.PartnerId = {0} AND ref.SroStat IN ('O','E')", owner);
                general = recs.RunCustomSql(sb.ToString());
                foreach (var attach in general)
                {
                    if (attach[0].Value != null)
                    {
                        rows.Add(attach[0].Value.ToString());
                    }
                    refRowPointers.Add(Shared.ValueQuoted(attach[1].Value.ToString()));
                }

                //SRO Attachments For Appointments
                sb.Length = 0;
                // Adds SROs that have an incomplete appointment for the partner, joined on the SRO
                // number.
                sb.AppendLine("SELECT DISTINCT doc.RowPointer,ref.RowPointer FROM FSSROs ref ");
                sb.AppendLine("INNER JOIN FSSchedules ref2 ON ref2.RefType = 'N' AND ref2.RefNum = ref.SroNum");
                sb.AppendLine("LEFT OUTER JOIN DocumentObjectAndRefViews doc ON doc.TableName = 'fs_sro' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendFormat("WHERE Ref2.PartnerId = {0} AND ref2.Complete = 0", owner);
                general = recs.RunCustomSql(sb.ToString());
                foreach (var attach in general)
                {
                    if (attach[0].Value != null)
                    {
                        rows.Add(attach[0].Value.ToString());
                    }
                    refRowPointers.Add(Shared.ValueQuoted(attach[1].Value.ToString()));
                }
                //filter by Sros active to this partner
                //Line Images Images
                sb.Length = 0;
                // Unit images are reached through the SRO lines of the collected SROs by serial
                // number and item.
                sb.AppendLine("SELECT DISTINCT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSUnits ref ON doc.TableName = 'fs_unit' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROLines ref2 ON ref2.SerNum = ref.SerNum AND ref2.Item = ref.Item");
                sb.AppendLine("INNER JOIN FSSROs ref3 ON ref3.SroNum = ref2.SroNum");
                sb.AppendFormat("WHERE Ref3.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var roi = recs.RunCustomSql(sb.ToString());
                foreach (var unit in roi)
                {
                    rows.Add(unit[0].Value.ToString());
                }

                sb.Length = 0;
                // The line, operation, material, labor and miscellaneous queries all follow one
                // shape: documents on the child table, joined to the parent SRO by SroNum and
                // limited to the collected SRO row pointers.
                sb.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSSROLines ref ON doc.TableName = 'fs_sro_line' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var rol = recs.RunCustomSql(sb.ToString());
                foreach (var unit in rol)
                {
                    rows.Add(unit[0].Value.ToString());
                }

                sb.Length = 0;
                sb.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSSROOpers ref ON doc.TableName = 'fs_sro_oper' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var roo = recs.RunCustomSql(sb.ToString());
                foreach (var unit in roo)
                {
                    rows.Add(unit[0].Value.ToString());
                }

                sb.Length = 0;
                sb.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSSROMatls ref ON doc.TableName = 'fs_sro_matl' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var rom = recs.RunCustomSql(sb.ToString());
                foreach (var unit in rom)
                {
                    rows.Add(unit[0].Value.ToString());
                }

                sb.Length = 0;
                sb.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSSROLabors ref ON doc.TableName = 'fs_sro_labor' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var rola = recs.RunCustomSql(sb.ToString());
                foreach (var unit in rola)
                {
                    rows.Add(unit[0].Value.ToString());
                }
                sb.Length = 0;
                sb.AppendLine("SELECT doc.RowPointer FROM DocumentObjectAndRefViews doc ");
                sb.AppendLine("INNER JOIN FSSROMiscs ref ON doc.TableName = 'fs_sro_misc' AND doc.TableRowPointer = ref.RowPointer");
                sb.AppendLine("INNER JOIN FSSROs ref2 ON ref2.SroNum = ref.SroNum");
                sb.AppendFormat("WHERE Ref2.RowPointer IN ({0})", string.Join(",", refRowPointers));
                var romi = recs.RunCustomSql(sb.ToString());
                foreach (var unit in romi)
                {
                    rows.Add(unit[0].Value.ToString());
                }
                // Returned as a plain list; the caller only tests membership with Contains.
                return rows;
            }
            catch(Exception ex)
            {
                // Logged without rethrowing, so a failing query leaves a partial list, and
                // attachments missing from it are deferred by the caller.
                Shared.WriteToLog(false, "GetActiveRecordsForPartner", ex.Message);
                return rows;
            }
        }

        /// <summary>
        /// Applies every stored response in ascending SyncSequence order, one
        /// ProcessPendingInternal call each without file downloads, and then, when processFiles is
        /// true, makes one more call with no response to download the queued files. It stops with
        /// false on logout or the first failed response, leaving the rest pending.
        /// </summary>
        private async Task<bool> ProcessPending(IDatabaseCrud<LOCAL_PendingResults> pendingCrud, SyncStatus CurrentSyncStatus, DatabaseIntegration<LOCAL_Settings> settings, RestService RS, bool processFiles, IDatabaseCrud<LOCAL_SyncStatus> statusCrud)
        {
            try
            {
                // Only row pointers are read up front; each full record is fetched just before it
                // is applied, and a record already deleted by a background task is skipped because
                // the lookup returns null.
                List<KeyValuePair<string, object>[]> pending = pendingCrud.ExecuteCustomQuery("SELECT RowPointer FROM LOCAL_PendingResults Order By SyncSequence ASC");
                if (pending.Count > 0)
                {
                    CurrentSyncStatus.Detail = string.Format("Processing {0} pending responses.", pending.Count);

                    foreach (KeyValuePair<string, object>[] row in pending)
                    {
                        if (!Shared.LocalSettings.bIsLoggedIn)
                        {
                            return false;
                        }
                        var results = await pendingCrud.GetRecordAsync(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(row[0].Value.ToString()) } });
                        if (results != null)
                        {
                            //pending processing does not close the records processed as we can never be sure of closing in sequence of transactionalSync and pendingProcessing
                            //it is possible to have a background thread running and the user start a sync before the background sync thread finishes or vice versa and everyone gets confused
                            if (!await ProcessPendingInternal(pendingCrud, results, CurrentSyncStatus, settings, RS, false, statusCrud))
                            {
                                return false;
                            }
                        }
                    }
                }
                if (processFiles)
                {
                    // The null response makes ProcessPendingInternal skip deserialization and go
                    // straight to the file queue.
                    if (!await ProcessPendingInternal(pendingCrud, null, CurrentSyncStatus, settings, RS, true, statusCrud))  //GET FILES
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Process Pending", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Computes progress as the percentage of applied records, less the share still reserved
        /// for remaining files, and only ever raises CurrentSyncStatus.Percentage. It is capped at
        /// 100 and is 0 when RecordCount is 0.
        /// </summary>
        private void SetPercentage(SyncStatus CurrentSyncStatus, int RecordCount, double fileCount, double weightPerFile, double filePercentTotal)
        {
            double percentage = 0;
            if (RecordCount > 0)
            {
                double dRecordCount = RecordCount;
                // Deleted, updated and inserted counts are summed against the response's record
                // count; for example, 300 changes out of 400 records give 75.
                double recordPercentTotal = (100 * (CurrentSyncStatus.DeletedRecordCount + CurrentSyncStatus.UpdatedRecordCount + CurrentSyncStatus.InsertedRecordCount)) / (dRecordCount);
                // fileCount * weightPerFile equals 100 times the remaining share of files, so with
                // 2 of 5 files left and a fraction of 0.5 this subtracts 20.
                double percentLeftInTotalFiles = fileCount * weightPerFile * filePercentTotal;
                percentage = recordPercentTotal - percentLeftInTotalFiles;
            }
            if (percentage > 100)
            {
                percentage = 100;
            }
            // A lower or negative result leaves the stored percentage alone, so progress never
            // moves backwards during a sync.
            if (CurrentSyncStatus.Percentage < (int)percentage)
            {
                CurrentSyncStatus.Percentage = (int)percentage;
            }
        }

        /// <summary>
        /// Returns false once the platform reports less than 15 of background time remaining,
        /// writing the expiry message into the status and the log; callers stop their work and
        /// return false.
        /// </summary>
        private bool CheckTimeRemaining(SyncStatus CurrentSyncStatus)
        {
            if (BackgroundProcessing.GetBackgroundTimeRemaining() < 15)
            {
                string Message = "Background Processing Time expiring unable to complete sync at this time.";
                CurrentSyncStatus.Status = Message;
                Shared.WriteToLog(false, "CheckTimeRemaining", Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies every table of a response in a fixed order, checking the remaining time after
        /// each table and returning false the moment it runs low; tables already written stay
        /// written. Afterwards, if incidents, appointments or SROs for the current partner changed,
        /// a notification is sent with the size of the partner's open queue.
        /// </summary>
        public async Task<bool> ProcessResults(TransactionalDataResponse sync, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            // Each processor receives the same files list, which collects the attachments and
            // images needed by all tables for ProcessPendingInternal.
            await ProcessCCICards(sync.CCICard, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessCCIParms(sync.CCIParm, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessCCISystems(sync.CCISystem, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessDocumentObjectAndRefViews(sync.DocumentObjectAndRefView, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessDocumentTypes(sync.DocumentType, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSApptStats(sync.FSApptStat, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSConfigs(sync.FSConfig, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            // The incident, appointment and SRO processors return whether a row affecting this
            // partner's open work changed, and those flags decide the notification at the end.
            bool IncidentChanged = await ProcessFSIncidents(sync.FSIncident, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSIncReasons(sync.FSIncReason, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSInspectTypes(sync.FSInspectType, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSMeasTypeResps(sync.FSMeasTypeResp, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSMiscCodes(sync.FSMiscCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSOperCodes(sync.FSOperCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSParms(sync.FSParm, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSPartners(sync.FSPartner, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSPartnerAreas(sync.FSPartnerArea, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSPayTypes(sync.FSPayType, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSPriorCodes(sync.FSPriorCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSReasons(sync.FSReason, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSReasonSpecs(sync.FSReasonSpec, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSResolutions(sync.FSResolution, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSResolutionSpecs(sync.FSResolutionSpec, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            bool AppointmentChanged = await ProcessFSSchedules(sync.FSSchedule, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            bool SroChanged = await ProcessFSSROs(sync.FSSRO, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROInspects(sync.FSSROInspect, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROLabors(sync.FSSROLabor, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROLines(sync.FSSROLine, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROMatls(sync.FSSROMatl, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROMiscs(sync.FSSROMisc, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROOpers(sync.FSSROOper, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROReasons(sync.FSSROReason, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSSROSerials(sync.FSSROSerial, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSStatCodes(sync.FSStatCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSUnits(sync.FSUnit, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            // The references to the response's larger arrays are cleared once their tables are
            // written, so the response no longer holds them while later tables run.
            sync.FSUnit = null;
            await ProcessFSUnitStatCodes(sync.FSUnitStatCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessFSWorkCodes(sync.FSWorkCode, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLCustomers(sync.SLCustomer, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLInvparms(sync.SLInvparm, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLItems(sync.SLItem, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            sync.SLItem = null;
            await ProcessSLItemLocs(sync.SLItemLoc, files, syncStatus);
            sync.SLItemLoc = null;
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLItemWhses(sync.SLItemWhse, files, syncStatus);
            sync.SLItemWhse = null;
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLLotLocs(sync.SLLotLoc, files, syncStatus);
            sync.SLLotLoc = null;
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLObjectNotes(sync.SLObjectNote, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLReasons(sync.SLReason, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLSites(sync.SLSite, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLUMs(sync.SLUM, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLWhses(sync.SLWhse, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessLocalCustomRecords(sync.LocalCustomRecord, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLMobileDeviceCollections(sync.SLMobileDeviceIDO, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLMobileDeviceChildCollections(sync.SLMobileDeviceChildIDO, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }
            await ProcessSLMobileDeviceCollectionLinks(sync.SLMobileDeviceIDOLink, files, syncStatus);
            if (!CheckTimeRemaining(syncStatus))
            {
                return false;
            }

            // The notification is built from the local tables after all rows are written, so the
            // counts include this response.
            if (AppointmentChanged || IncidentChanged || SroChanged)
            {
                System.Text.StringBuilder msg = new System.Text.StringBuilder();
                msg.AppendLine(AppResources.sSSSFSOpenPartnerQueue);

                using (DatabaseIntegration<FSSchedules> recs = new DatabaseIntegration<FSSchedules>())
                {
                    // Appointments are counted for the current partner where Complete is 0.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "Complete", "0" } });
                    msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sAppointment));
                }

                using (DatabaseIntegration<FSIncidents> recs = new DatabaseIntegration<FSIncidents>())
                {
                    // Incidents are counted where the partner is the owner and DerClosed is 0.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "Owner", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "DerClosed", "0" } });
                    msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sIncident));
                }

                using (DatabaseIntegration<FSSROs> recs = new DatabaseIntegration<FSSROs>())
                {
                    // The SroStat filter is passed as a parenthesised list rather than a quoted
                    // value, so both 'O' and 'E' statuses are counted.
                    recs.AllRecords = await recs.GetRecordsAsync(new Dictionary<string, string> { { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) }, { "SroStat", "('O','E')" } });
                    msg.AppendLine(String.Format(AppResources.mICount, recs.AllRecords.Count(), AppResources.sSRO));
                }

                DependencyService.Get<IIntent>().DoNotify(AppResources.sWorkQueueChanged, msg.ToString());
            }
            return true;
        }

        /// <summary>
        /// Applies site rows; it runs near the end of ProcessResults, after the object notes and
        /// return reasons. Only when the response carries site rows are Shared.Site and
        /// Shared.SiteTimeZone reset to null before the table is touched; a response without sites
        /// leaves both values as they were.
        /// </summary>
        private async Task ProcessSLSites(SLSites[] SLSite, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLSite != null)
            {
                List<SLSites> inserts = new List<SLSites>();
                List<SLSites> updates = new List<SLSites>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Site records.", SLSite.Length));
                Shared.Site = null;
                Shared.SiteTimeZone = null;
                using (DatabaseIntegration<SLSites> recs = new DatabaseIntegration<SLSites>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLSites rec in SLSite)
                    {
                        // Each record is passed with its row pointer, its insert and remove flags
                        // and its image flag, and the insert, update and delete lists plus the
                        // shared files list are built up for the single post-process call.
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    // start was captured before the per-record loop and is handed over together
                    // with the collected lists and the status object.
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies document type rows as the fifth table in ProcessResults; a null array means the
        /// response has none and nothing is logged or written.
        /// </summary>
        private async Task ProcessDocumentTypes(DocumentTypes[] DocumentType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (DocumentType != null)
            {
                List<DocumentTypes> inserts = new List<DocumentTypes>();
                List<DocumentTypes> updates = new List<DocumentTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Document Type records.", DocumentType.Length));
                using (DatabaseIntegration<DocumentTypes> recs = new DatabaseIntegration<DocumentTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (DocumentTypes rec in DocumentType)
                    {
                        // Same per-record pre-processing as the other tables; any file requests
                        // for these rows go into the shared files list.
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies return reason rows, run after the object notes and before the sites; a missing
        /// array leaves the table untouched.
        /// </summary>
        private async Task ProcessSLReasons(SLReasons[] SLReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLReason != null)
            {
                List<SLReasons> inserts = new List<SLReasons>();
                List<SLReasons> updates = new List<SLReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Return Reason records.", SLReason.Length));
                using (DatabaseIntegration<SLReasons> recs = new DatabaseIntegration<SLReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLReasons rec in SLReason)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies inspection type rows, run after incident reasons and before measurement type
        /// responses.
        /// </summary>
        private async Task ProcessFSInspectTypes(FSInspectTypes[] FSInspectType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSInspectType != null)
            {
                List<FSInspectTypes> inserts = new List<FSInspectTypes>();
                List<FSInspectTypes> updates = new List<FSInspectTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Inspection Type records.", FSInspectType.Length));
                using (DatabaseIntegration<FSInspectTypes> recs = new DatabaseIntegration<FSInspectTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSInspectTypes rec in FSInspectType)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies inventory parameter rows between customers and items; a null array skips both
        /// the log line and the database work.
        /// </summary>
        private async Task ProcessSLInvparms(SLInvparms[] SLInvparm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLInvparm != null)
            {
                List<SLInvparms> inserts = new List<SLInvparms>();
                List<SLInvparms> updates = new List<SLInvparms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Inventory parameters records.", SLInvparm.Length));
                using (DatabaseIntegration<SLInvparms> recs = new DatabaseIntegration<SLInvparms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLInvparms rec in SLInvparm)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }

        }
        /// <summary>
        /// Applies appointment status code rows, run before configurations and incidents; a null
        /// array is skipped.
        /// </summary>
        private async Task ProcessFSApptStats(FSApptStats[] FSApptStat, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSApptStat != null)
            {
                List<FSApptStats> inserts = new List<FSApptStats>();
                List<FSApptStats> updates = new List<FSApptStats>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Appointment Status Code records.", FSApptStat.Length));
                using (DatabaseIntegration<FSApptStats> recs = new DatabaseIntegration<FSApptStats>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSApptStats rec in FSApptStat)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }

        /// <summary>
        /// Applies measurement type response rows, run after inspection types and before
        /// miscellaneous codes.
        /// </summary>
        private async Task ProcessFSMeasTypeResps(FSMeasTypeResps[] FSMeasTypeResp, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSMeasTypeResp != null)
            {
                List<FSMeasTypeResps> inserts = new List<FSMeasTypeResps>();
                List<FSMeasTypeResps> updates = new List<FSMeasTypeResps>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Measurement Type Response records.", FSMeasTypeResp.Length));
                using (DatabaseIntegration<FSMeasTypeResps> recs = new DatabaseIntegration<FSMeasTypeResps>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSMeasTypeResps rec in FSMeasTypeResp)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies miscellaneous code rows, run before operation codes; nothing is done when the
        /// array is absent.
        /// </summary>
        private async Task ProcessFSMiscCodes(FSMiscCodes[] FSMiscCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSMiscCode != null)
            {
                List<FSMiscCodes> inserts = new List<FSMiscCodes>();
                List<FSMiscCodes> updates = new List<FSMiscCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Miscellaneous Code records.", FSMiscCode.Length));
                using (DatabaseIntegration<FSMiscCodes> recs = new DatabaseIntegration<FSMiscCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSMiscCodes rec in FSMiscCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies operation code rows, run just before the service parameters.
        /// </summary>
        private async Task ProcessFSOperCodes(FSOperCodes[] FSOperCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSOperCode != null)
            {
                List<FSOperCodes> inserts = new List<FSOperCodes>();
                List<FSOperCodes> updates = new List<FSOperCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Operation Code records.", FSOperCode.Length));
                using (DatabaseIntegration<FSOperCodes> recs = new DatabaseIntegration<FSOperCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSOperCodes rec in FSOperCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies service parameter rows, run after operation codes and before partners.
        /// </summary>
        private async Task ProcessFSParms(FSParms[] FSParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSParm != null)
            {
                List<FSParms> inserts = new List<FSParms>();
                List<FSParms> updates = new List<FSParms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Service Parameter records.", FSParm.Length));
                using (DatabaseIntegration<FSParms> recs = new DatabaseIntegration<FSParms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSParms rec in FSParm)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies partner rows; the partner queue checks in the incident, appointment and SRO
        /// processors compare against Shared.LocalSettings.gPartner rather than these rows.
        /// </summary>
        private async Task ProcessFSPartners(FSPartners[] FSPartner, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPartner != null)
            {
                List<FSPartners> inserts = new List<FSPartners>();
                List<FSPartners> updates = new List<FSPartners>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Partner records.", FSPartner.Length));
                using (DatabaseIntegration<FSPartners> recs = new DatabaseIntegration<FSPartners>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSPartners rec in FSPartner)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies partner area rows, run straight after partners.
        /// </summary>
        private async Task ProcessFSPartnerAreas(FSPartnerAreas[] FSPartnerArea, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPartnerArea != null)
            {
                List<FSPartnerAreas> inserts = new List<FSPartnerAreas>();
                List<FSPartnerAreas> updates = new List<FSPartnerAreas>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Partner Area records.", FSPartnerArea.Length));
                using (DatabaseIntegration<FSPartnerAreas> recs = new DatabaseIntegration<FSPartnerAreas>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSPartnerAreas rec in FSPartnerArea)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies payment type rows, run after partner areas and before priority codes.
        /// </summary>
        private async Task ProcessFSPayTypes(FSPayTypes[] FSPayType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPayType != null)
            {
                List<FSPayTypes> inserts = new List<FSPayTypes>();
                List<FSPayTypes> updates = new List<FSPayTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Payment Types records.", FSPayType.Length));
                using (DatabaseIntegration<FSPayTypes> recs = new DatabaseIntegration<FSPayTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSPayTypes rec in FSPayType)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies priority code rows, run before the service reasons; a null array is skipped.
        /// </summary>
        private async Task ProcessFSPriorCodes(FSPriorCodes[] FSPriorCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPriorCode != null)
            {
                List<FSPriorCodes> inserts = new List<FSPriorCodes>();
                List<FSPriorCodes> updates = new List<FSPriorCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Priority Code records.", FSPriorCode.Length));
                using (DatabaseIntegration<FSPriorCodes> recs = new DatabaseIntegration<FSPriorCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSPriorCodes rec in FSPriorCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies status code rows, run after the SRO serials and before units.
        /// </summary>
        private async Task ProcessFSStatCodes(FSStatCodes[] FSStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSStatCode != null)
            {
                List<FSStatCodes> inserts = new List<FSStatCodes>();
                List<FSStatCodes> updates = new List<FSStatCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Status Code records.", FSStatCode.Length));
                using (DatabaseIntegration<FSStatCodes> recs = new DatabaseIntegration<FSStatCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSStatCodes rec in FSStatCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies unit rows and then always sends ProgressUpdateMajor, even when the response had
        /// no units, so listeners get a progress update at this point of every response.
        /// ProcessResults clears the response's unit array right after this call.
        /// </summary>
        private async Task ProcessFSUnits(FSUnits[] FSUnit, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSUnit != null)
            {
                List<FSUnits> inserts = new List<FSUnits>();
                List<FSUnits> updates = new List<FSUnits>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Unit records.", FSUnit.Length));
                using (DatabaseIntegration<FSUnits> recs = new DatabaseIntegration<FSUnits>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSUnits rec in FSUnit)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies unit status code rows, run after units and before work codes.
        /// </summary>
        private async Task ProcessFSUnitStatCodes(FSUnitStatCodes[] FSUnitStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSUnitStatCode != null)
            {
                List<FSUnitStatCodes> inserts = new List<FSUnitStatCodes>();
                List<FSUnitStatCodes> updates = new List<FSUnitStatCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Unit Status Code records.", FSUnitStatCode.Length));
                using (DatabaseIntegration<FSUnitStatCodes> recs = new DatabaseIntegration<FSUnitStatCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSUnitStatCodes rec in FSUnitStatCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies work code rows, the last service table before the customer and inventory tables.
        /// </summary>
        private async Task ProcessFSWorkCodes(FSWorkCodes[] FSWorkCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSWorkCode != null)
            {
                List<FSWorkCodes> inserts = new List<FSWorkCodes>();
                List<FSWorkCodes> updates = new List<FSWorkCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Work Code records.", FSWorkCode.Length));
                using (DatabaseIntegration<FSWorkCodes> recs = new DatabaseIntegration<FSWorkCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSWorkCodes rec in FSWorkCode)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }

        /// <summary>
        /// Applies customer rows and always sends ProgressUpdateMajor afterwards, whether or not
        /// customers were present.
        /// </summary>
        private async Task ProcessSLCustomers(SLCustomers[] SLCustomer, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLCustomer != null)
            {
                List<SLCustomers> inserts = new List<SLCustomers>();
                List<SLCustomers> updates = new List<SLCustomers>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Customer records.", SLCustomer.Length));
                using (DatabaseIntegration<SLCustomers> recs = new DatabaseIntegration<SLCustomers>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLCustomers rec in SLCustomer)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies item rows and always sends ProgressUpdateMajor afterwards; ProcessResults then
        /// clears the item array on the response.
        /// </summary>
        private async Task ProcessSLItems(SLItems[] SLItem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItem != null)
            {
                List<SLItems> inserts = new List<SLItems>();
                List<SLItems> updates = new List<SLItems>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Item records.", SLItem.Length));
                using (DatabaseIntegration<SLItems> recs = new DatabaseIntegration<SLItems>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLItems rec in SLItem)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies item warehouse rows and always sends ProgressUpdateMajor afterwards;
        /// ProcessResults clears this array right after the call returns.
        /// </summary>
        private async Task ProcessSLItemWhses(SLItemWhses[] SLItemWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItemWhse != null)
            {
                List<SLItemWhses> inserts = new List<SLItemWhses>();
                List<SLItemWhses> updates = new List<SLItemWhses>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Item Location records.", SLItemWhse.Length));
                using (DatabaseIntegration<SLItemWhses> recs = new DatabaseIntegration<SLItemWhses>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLItemWhses rec in SLItemWhse)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies item location rows, run after items and before item warehouses, and always sends
        /// ProgressUpdateMajor afterwards.
        /// </summary>
        private async Task ProcessSLItemLocs(SLItemLocs[] SLItemLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItemLoc != null)
            {
                List<SLItemLocs> inserts = new List<SLItemLocs>();
                List<SLItemLocs> updates = new List<SLItemLocs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Item Location records.", SLItemLoc.Length));
                using (DatabaseIntegration<SLItemLocs> recs = new DatabaseIntegration<SLItemLocs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLItemLocs rec in SLItemLoc)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies lot location rows and always sends ProgressUpdateMajor afterwards; the array
        /// reference is cleared by ProcessResults.
        /// </summary>
        private async Task ProcessSLLotLocs(SLLotLocs[] SLLotLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLLotLoc != null)
            {
                List<SLLotLocs> inserts = new List<SLLotLocs>();
                List<SLLotLocs> updates = new List<SLLotLocs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Lot Location records.", SLLotLoc.Length));
                using (DatabaseIntegration<SLLotLocs> recs = new DatabaseIntegration<SLLotLocs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLLotLocs rec in SLLotLoc)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Applies unit of measure rows and then always sends the lighter ProgressUpdate message
        /// rather than the major one.
        /// </summary>
        private async Task ProcessSLUMs(SLUMs[] SLUM, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLUM != null)
            {
                List<SLUMs> inserts = new List<SLUMs>();
                List<SLUMs> updates = new List<SLUMs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} UM records.", SLUM.Length));
                using (DatabaseIntegration<SLUMs> recs = new DatabaseIntegration<SLUMs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLUMs rec in SLUM)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Applies custom records, run after warehouses and before the mobile device collection
        /// tables; a null array is skipped.
        /// </summary>
        private async Task ProcessLocalCustomRecords(LocalCustomRecords[] LocalCustomRecord, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (LocalCustomRecord != null)
            {
                List<LocalCustomRecords> inserts = new List<LocalCustomRecords>();
                List<LocalCustomRecords> updates = new List<LocalCustomRecords>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Custom records.", LocalCustomRecord.Length));
                using (DatabaseIntegration<LocalCustomRecords> recs = new DatabaseIntegration<LocalCustomRecords>())
                {
                    DateTime start = DateTime.Now;
                    foreach (LocalCustomRecords rec in LocalCustomRecord)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies mobile device collection rows. Whenever the array is present, even if it is
        /// empty, UpdateMaster is set so the outer call's final block sends the UpdateMaster
        /// message; ProgressUpdate is sent in every case.
        /// </summary>
        private async Task ProcessSLMobileDeviceCollections(SLMobileDeviceIDOs[] SLMobileDeviceCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLMobileDeviceCollection != null)
            {
                List<SLMobileDeviceIDOs> inserts = new List<SLMobileDeviceIDOs>();
                List<SLMobileDeviceIDOs> updates = new List<SLMobileDeviceIDOs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} mobile device collections records.", SLMobileDeviceCollection.Length));
                using (DatabaseIntegration<SLMobileDeviceIDOs> recs = new DatabaseIntegration<SLMobileDeviceIDOs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLMobileDeviceIDOs rec in SLMobileDeviceCollection)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
                UpdateMaster = true;
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Applies mobile device child collection rows, run after the collections, and always sends
        /// ProgressUpdate.
        /// </summary>
        private async Task ProcessSLMobileDeviceChildCollections(SLMobileDeviceChildIDOs[] SLMobileDeviceChildCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLMobileDeviceChildCollection != null)
            {
                List<SLMobileDeviceChildIDOs> inserts = new List<SLMobileDeviceChildIDOs>();
                List<SLMobileDeviceChildIDOs> updates = new List<SLMobileDeviceChildIDOs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Mobile Child Collection records.", SLMobileDeviceChildCollection.Length));
                using (DatabaseIntegration<SLMobileDeviceChildIDOs> recs = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLMobileDeviceChildIDOs rec in SLMobileDeviceChildCollection)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Applies collection link rows, the last table in ProcessResults, and always sends
        /// ProgressUpdate before the partner queue check runs.
        /// </summary>
        private async Task ProcessSLMobileDeviceCollectionLinks(SLMobileDeviceIDOLinks[] SLMobileDeviceCollectionLink, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLMobileDeviceCollectionLink != null)
            {
                List<SLMobileDeviceIDOLinks> inserts = new List<SLMobileDeviceIDOLinks>();
                List<SLMobileDeviceIDOLinks> updates = new List<SLMobileDeviceIDOLinks>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Mobile Collection Links.", SLMobileDeviceCollectionLink.Length));
                using (DatabaseIntegration<SLMobileDeviceIDOLinks> recs = new DatabaseIntegration<SLMobileDeviceIDOLinks>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLMobileDeviceIDOLinks rec in SLMobileDeviceCollectionLink)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Applies warehouse rows, run after units of measure and before the custom records.
        /// </summary>
        private async Task ProcessSLWhses(SLWhses[] SLWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLWhse != null)
            {
                List<SLWhses> inserts = new List<SLWhses>();
                List<SLWhses> updates = new List<SLWhses>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Warehouse records.", SLWhse.Length));
                using (DatabaseIntegration<SLWhses> recs = new DatabaseIntegration<SLWhses>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLWhses rec in SLWhse)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }

        /// <summary>
        /// Applies document rows, the fourth table in ProcessResults. These rows are what
        /// GetActiveRecordsForPartner later joins against when attachments are filtered for the
        /// partner.
        /// </summary>
        private async Task ProcessDocumentObjectAndRefViews(DocumentObjectAndRefViews[] DocumentObjectAndRefView, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (DocumentObjectAndRefView != null)
            {
                List<DocumentObjectAndRefViews> inserts = new List<DocumentObjectAndRefViews>();
                List<DocumentObjectAndRefViews> updates = new List<DocumentObjectAndRefViews>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Document records.", DocumentObjectAndRefView.Length));
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    DateTime start = DateTime.Now;
                    foreach (DocumentObjectAndRefViews rec in DocumentObjectAndRefView)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies note rows, run after lot locations and before return reasons.
        /// </summary>
        private async Task ProcessSLObjectNotes(SLObjectNotes[] SLObjectNote, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLObjectNote != null)
            {
                List<SLObjectNotes> inserts = new List<SLObjectNotes>();
                List<SLObjectNotes> updates = new List<SLObjectNotes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Note records.", SLObjectNote.Length));
                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (SLObjectNotes rec in SLObjectNote)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }

        /// <summary>
        /// Applies configuration rows, run after appointment status codes and before incidents.
        /// </summary>
        private async Task ProcessFSConfigs(FSConfigs[] FSConfig, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSConfig != null)
            {
                List<FSConfigs> inserts = new List<FSConfigs>();
                List<FSConfigs> updates = new List<FSConfigs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Configuration records.", FSConfig.Length));
                using (DatabaseIntegration<FSConfigs> recs = new DatabaseIntegration<FSConfigs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSConfigs rec in FSConfig)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies incident rows and reports whether any affects the partner's open queue: a kept
        /// row owned by the partner and not closed, or a removed row whose local copy is owned by
        /// the partner, not closed and has IsUpdated false. The flag only goes from false to true.
        /// </summary>
        private async Task<bool> ProcessFSIncidents(FSIncidents[] FSIncident, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            bool IncidentChanged = false;
            if (FSIncident != null)
            {
                List<FSIncidents> inserts = new List<FSIncidents>();
                List<FSIncidents> updates = new List<FSIncidents>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Incident records.", FSIncident.Length));
                using (DatabaseIntegration<FSIncidents> recs = new DatabaseIntegration<FSIncidents>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSIncidents rec in FSIncident)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                        if (rec.ToRemove)
                        {
                            // The local copy is read after pre-processing and before the
                            // post-process call, and is looked up for every removed row even after
                            // the flag is already set.
                            var existing = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            if (existing != null && !existing.IsUpdated && !IncidentChanged && existing.Owner == Shared.LocalSettings.gPartner && !existing.DerClosed)
                            {
                                IncidentChanged = true;
                            }
                        }
                        else if (!IncidentChanged && rec.Owner == Shared.LocalSettings.gPartner && !rec.DerClosed)
                        {
                            IncidentChanged = true;
                        }
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            return IncidentChanged;
        }

        /// <summary>
        /// Applies appointment rows and reports a change when a kept row is assigned to the partner
        /// and not complete, or when a removed row's local copy is assigned to the partner, not
        /// complete and has IsUpdated false.
        /// </summary>
        private async Task<bool> ProcessFSSchedules(FSSchedules[] FSSchedule, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            bool AppointmentChanged = false;
            if (FSSchedule != null)
            {
                List<FSSchedules> inserts = new List<FSSchedules>();
                List<FSSchedules> updates = new List<FSSchedules>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Appointment records.", FSSchedule.Length));
                using (DatabaseIntegration<FSSchedules> recs = new DatabaseIntegration<FSSchedules>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSchedules rec in FSSchedule)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                        if (rec.ToRemove)
                        {
                            var existing = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            if (existing != null && !existing.IsUpdated && !AppointmentChanged && existing.PartnerId == Shared.LocalSettings.gPartner && !existing.Complete)
                            {
                                AppointmentChanged = true;
                            }
                        }
                        else if (!AppointmentChanged && rec.PartnerId == Shared.LocalSettings.gPartner && !rec.Complete)
                        {
                            AppointmentChanged = true;
                        }
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            return AppointmentChanged;
        }
        /// <summary>
        /// Applies SRO rows and reports a change only for status 'O', whether for a kept row of the
        /// partner or for a removed local copy with IsUpdated false; the notification count at the
        /// end of ProcessResults includes 'E' as well.
        /// </summary>
        private async Task<bool> ProcessFSSROs(FSSROs[] FSSRO, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            bool SroChanged = false;
            if (FSSRO != null)
            {
                List<FSSROs> inserts = new List<FSSROs>();
                List<FSSROs> updates = new List<FSSROs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO records.", FSSRO.Length));
                using (DatabaseIntegration<FSSROs> recs = new DatabaseIntegration<FSSROs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROs rec in FSSRO)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                        if (rec.ToRemove)
                        {
                            var existing = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            if (existing != null && !existing.IsUpdated && !SroChanged && existing.PartnerId == Shared.LocalSettings.gPartner && existing.SroStat == "O")
                            {
                                SroChanged = true;
                            }
                        }
                        else if (!SroChanged && rec.PartnerId == Shared.LocalSettings.gPartner && rec.SroStat == "O")
                        {
                            SroChanged = true;
                        }
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            return SroChanged;
        }
        /// <summary>
        /// Applies SRO line rows, run after SRO labor and before SRO materials.
        /// </summary>
        private async Task ProcessFSSROLines(FSSROLines[] FSSROLine, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROLine != null)
            {
                List<FSSROLines> inserts = new List<FSSROLines>();
                List<FSSROLines> updates = new List<FSSROLines>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Line records.", FSSROLine.Length));
                using (DatabaseIntegration<FSSROLines> recs = new DatabaseIntegration<FSSROLines>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROLines rec in FSSROLine)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO operation rows, run after SRO miscellaneous rows and before SRO reasons.
        /// </summary>
        private async Task ProcessFSSROOpers(FSSROOpers[] FSSROOper, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROOper != null)
            {
                List<FSSROOpers> inserts = new List<FSSROOpers>();
                List<FSSROOpers> updates = new List<FSSROOpers>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Operation records.", FSSROOper.Length));
                using (DatabaseIntegration<FSSROOpers> recs = new DatabaseIntegration<FSSROOpers>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROOpers rec in FSSROOper)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO inspection rows, the first SRO child table after the SROs themselves.
        /// </summary>
        private async Task ProcessFSSROInspects(FSSROInspects[] FSSROInspect, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROInspect != null)
            {
                List<FSSROInspects> inserts = new List<FSSROInspects>();
                List<FSSROInspects> updates = new List<FSSROInspects>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Inspection records.", FSSROInspect.Length));
                using (DatabaseIntegration<FSSROInspects> recs = new DatabaseIntegration<FSSROInspects>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROInspects rec in FSSROInspect)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO material rows, run after SRO lines.
        /// </summary>
        private async Task ProcessFSSROMatls(FSSROMatls[] FSSROMatl, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROMatl != null)
            {
                List<FSSROMatls> inserts = new List<FSSROMatls>();
                List<FSSROMatls> updates = new List<FSSROMatls>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Material records.", FSSROMatl.Length));
                using (DatabaseIntegration<FSSROMatls> recs = new DatabaseIntegration<FSSROMatls>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROMatls rec in FSSROMatl)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO labor rows, run after inspections and before lines.
        /// </summary>
        private async Task ProcessFSSROLabors(FSSROLabors[] FSSROLabor, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROLabor != null)
            {
                List<FSSROLabors> inserts = new List<FSSROLabors>();
                List<FSSROLabors> updates = new List<FSSROLabors>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Labor records.", FSSROLabor.Length));
                using (DatabaseIntegration<FSSROLabors> recs = new DatabaseIntegration<FSSROLabors>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROLabors rec in FSSROLabor)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO miscellaneous rows, run after materials and before operations.
        /// </summary>
        private async Task ProcessFSSROMiscs(FSSROMiscs[] FSSROMisc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROMisc != null)
            {
                List<FSSROMiscs> inserts = new List<FSSROMiscs>();
                List<FSSROMiscs> updates = new List<FSSROMiscs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Miscellaneous records.", FSSROMisc.Length));
                using (DatabaseIntegration<FSSROMiscs> recs = new DatabaseIntegration<FSSROMiscs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROMiscs rec in FSSROMisc)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO serial rows, the last SRO child table before the status codes.
        /// </summary>
        private async Task ProcessFSSROSerials(FSSROSerials[] FSSROSerial, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROSerial != null)
            {
                List<FSSROSerials> inserts = new List<FSSROSerials>();
                List<FSSROSerials> updates = new List<FSSROSerials>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Serial records.", FSSROSerial.Length));
                using (DatabaseIntegration<FSSROSerials> recs = new DatabaseIntegration<FSSROSerials>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROSerials rec in FSSROSerial)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies credit card parameter rows, the second table in ProcessResults.
        /// </summary>
        private async Task ProcessCCIParms(CCIParms[] CCIParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCIParm != null)
            {
                List<CCIParms> inserts = new List<CCIParms>();
                List<CCIParms> updates = new List<CCIParms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Credit Card Parameter records.", CCIParm.Length));
                using (DatabaseIntegration<CCIParms> recs = new DatabaseIntegration<CCIParms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (CCIParms rec in CCIParm)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies credit card system rows, run after the card parameters and before documents.
        /// </summary>
        private async Task ProcessCCISystems(CCISystems[] CCISystem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCISystem != null)
            {
                List<CCISystems> inserts = new List<CCISystems>();
                List<CCISystems> updates = new List<CCISystems>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Credit Card System records.", CCISystem.Length));
                using (DatabaseIntegration<CCISystems> recs = new DatabaseIntegration<CCISystems>())
                {
                    DateTime start = DateTime.Now;
                    foreach (CCISystems rec in CCISystem)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies customer card rows, the first table in ProcessResults, so these rows are written
        /// before any time check is made.
        /// </summary>
        private async Task ProcessCCICards(CCICards[] CCICard, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCICard != null)
            {
                List<CCICards> inserts = new List<CCICards>();
                List<CCICards> updates = new List<CCICards>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Customer Card records.", CCICard.Length));
                using (DatabaseIntegration<CCICards> recs = new DatabaseIntegration<CCICards>())
                {
                    DateTime start = DateTime.Now;
                    foreach (CCICards rec in CCICard)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies service reason rows, run after priority codes and before the specific reasons.
        /// </summary>
        private async Task ProcessFSReasons(FSReasons[] FSReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSReason != null)
            {
                List<FSReasons> inserts = new List<FSReasons>();
                List<FSReasons> updates = new List<FSReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Service Reason records.", FSReason.Length));
                using (DatabaseIntegration<FSReasons> recs = new DatabaseIntegration<FSReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSReasons rec in FSReason)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies specific reason rows, run after the general service reasons.
        /// </summary>
        private async Task ProcessFSReasonSpecs(FSReasonSpecs[] FSReasonSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSReasonSpec != null)
            {
                List<FSReasonSpecs> inserts = new List<FSReasonSpecs>();
                List<FSReasonSpecs> updates = new List<FSReasonSpecs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Service Specific Reason records.", FSReasonSpec.Length));
                using (DatabaseIntegration<FSReasonSpecs> recs = new DatabaseIntegration<FSReasonSpecs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSReasonSpecs rec in FSReasonSpec)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies service resolution rows, run before the specific resolutions.
        /// </summary>
        private async Task ProcessFSResolutions(FSResolutions[] FSResolution, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSResolution != null)
            {
                List<FSResolutions> inserts = new List<FSResolutions>();
                List<FSResolutions> updates = new List<FSResolutions>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Service Resolution records.", FSResolution.Length));
                using (DatabaseIntegration<FSResolutions> recs = new DatabaseIntegration<FSResolutions>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSResolutions rec in FSResolution)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies specific resolution rows, the last table before appointments.
        /// </summary>
        private async Task ProcessFSResolutionSpecs(FSResolutionSpecs[] FSResolutionSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSResolutionSpec != null)
            {
                List<FSResolutionSpecs> inserts = new List<FSResolutionSpecs>();
                List<FSResolutionSpecs> updates = new List<FSResolutionSpecs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Service Specific Resolution records.", FSResolutionSpec.Length));
                using (DatabaseIntegration<FSResolutionSpecs> recs = new DatabaseIntegration<FSResolutionSpecs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSResolutionSpecs rec in FSResolutionSpec)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies incident reason rows, run straight after incidents.
        /// </summary>
        private async Task ProcessFSIncReasons(FSIncReasons[] FSIncReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSIncReason != null)
            {
                List<FSIncReasons> inserts = new List<FSIncReasons>();
                List<FSIncReasons> updates = new List<FSIncReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} Incident Reason records.", FSIncReason.Length));
                using (DatabaseIntegration<FSIncReasons> recs = new DatabaseIntegration<FSIncReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSIncReasons rec in FSIncReason)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Applies SRO reason rows, run after SRO operations and before SRO serials.
        /// </summary>
        private async Task ProcessFSSROReasons(FSSROReasons[] FSSROReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROReason != null)
            {
                List<FSSROReasons> inserts = new List<FSSROReasons>();
                List<FSSROReasons> updates = new List<FSSROReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", String.Format("Processing {0} SRO Reason records.", FSSROReason.Length));
                using (DatabaseIntegration<FSSROReasons> recs = new DatabaseIntegration<FSSROReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (FSSROReasons rec in FSSROReason)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }

        /// <summary>
        /// Removes the CancelSync subscription so cancel messages stop reaching this instance after
        /// disposal; the semaphore and any token source are not disposed here.
        /// </summary>
        public void Dispose()
        {
            MessagingCenter.Unsubscribe<string>(this, "CancelSync");
        }

    }
}
