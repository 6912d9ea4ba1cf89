/*
 * Gets or creates the sync status row and merges progress updates into it. Create returns the
 * stored status, or saves a new one whose base and last sequences both start at the settings'
 * gLastSyncSeq and whose counters are zero. Merge builds a new, unsaved status for a row pointer
 * by combining the stored values with the incoming ones, so no sequence or counter moves backward.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;

namespace ZenlaTix.Factory
{
    public static class LocalSyncStatusFactory
    {
        public static LOCAL_SyncStatus Create()
        {
            IDatabaseCrud<LOCAL_SyncStatus> statusCrud = LocalCrudFactory<LOCAL_SyncStatus>.Create();
            // Settings are loaded first because a new status takes both of its sequence numbers
            // from gLastSyncSeq.
            LOCAL_Settings localSettings = LocalSettingsFactory.Create();
            
            LOCAL_SyncStatus syncStatus = statusCrud.GetRecord(null);
            if (syncStatus == null)
            {
                // there should NEVER be more than one, but if there is lets assume the first is the right one...we're just doing UI here
                syncStatus = new LOCAL_SyncStatus(
                    Guid.NewGuid().ToString(), 
                    localSettings.gLastSyncSeq, 
                    localSettings.gLastSyncSeq, 
                    null, 
                    0, 
                    0,
                    0,
                    0,
                    0,
                    0);

                // The new status is saved at once, so later calls read it instead of creating
                // another.
                statusCrud.Save(syncStatus);
            }

            return syncStatus;
        }

        /// <summary>
        /// Nothing is saved here. A failed lookup or merge is logged, and the incoming values are
        /// returned as given.
        /// </summary>
        public static LOCAL_SyncStatus Merge(IDatabaseCrud<LOCAL_SyncStatus> statusCrud, string rowPointer, int baseSyncSequence, int lastSyncSequence, string detail, int passCount, int percentage, int insertedRecordCount, int updatedRecordCount, int deletedRecordCount, int uploadedRecordCount)
        {
            try
            {
                LOCAL_SyncStatus syncStatus = statusCrud.GetRecord(new Dictionary<string, string> { { "RowPointer", Shared.ValueQuoted(rowPointer) } });

                int baseSyncSeq;
                int lastSyncSeq;
                string newDetail;
                int newPassCount;
                int newPercent;
                int newInsertedRecordCount;
                int newUpdatedRecordCount;
                int newUploadedRecordCount;
                int newDeletedRecordCount;

                if (syncStatus != null)
                {
                    // Detail follows whichever side has the higher percentage, and the incoming
                    // detail wins a tie. A stored 60 with detail A against an incoming 40 with
                    // detail B keeps A and 60.
                    if (syncStatus.Percentage > percentage)
                        newDetail = syncStatus.Detail;
                    else
                        newDetail = detail;

                    // Each numeric field takes the larger of the stored and incoming values. An
                    // incoming passCount of 2 against a stored 3 stays 3, so Merge alone cannot
                    // lower or reset a counter.
                    baseSyncSeq = Math.Max(baseSyncSequence, syncStatus.BaseSyncSequence);
                    lastSyncSeq = Math.Max(lastSyncSequence, syncStatus.LastSyncSequence);
                    newPassCount = Math.Max(passCount, syncStatus.PassCount);
                    newPercent = Math.Max(percentage, syncStatus.Percentage);
                    newInsertedRecordCount = Math.Max(insertedRecordCount, syncStatus.InsertedRecordCount);
                    newUpdatedRecordCount = Math.Max(updatedRecordCount, syncStatus.UpdatedRecordCount);
                    newUploadedRecordCount = Math.Max(uploadedRecordCount, syncStatus.UploadedRecordCount);
                    newDeletedRecordCount = Math.Max(deletedRecordCount, syncStatus.DeletedRecordCount);
                }
                else
                {
                    // With no stored row, the incoming values are used unchanged.
                    newDetail = detail;
                    baseSyncSeq = baseSyncSequence;
                    lastSyncSeq = lastSyncSequence;
                    newPassCount = passCount;
                    newPercent = percentage;
                    newInsertedRecordCount = insertedRecordCount;
                    newUpdatedRecordCount = updatedRecordCount;
                    newUploadedRecordCount = uploadedRecordCount;
                    newDeletedRecordCount = deletedRecordCount;
                }

                // The constructor takes the deleted count before the uploaded count, unlike the
                // order of Merge's own parameters.
                return new LOCAL_SyncStatus(
                    rowPointer,
                    baseSyncSeq,
                    lastSyncSeq, 
                    newDetail, 
                    newPassCount, 
                    newPercent, 
                    newInsertedRecordCount, 
                    newUpdatedRecordCount, 
                    newDeletedRecordCount,
                    newUploadedRecordCount);
            }
            catch (Exception exc)
            {
                // Errors are logged under the location "merge".
                Shared.WriteToLog(true, "merge", exc.Message);
                return new LOCAL_SyncStatus(
                    rowPointer,
                    baseSyncSequence,
                    lastSyncSequence,
                    detail,
                    passCount,
                    percentage,
                    insertedRecordCount,
                    updatedRecordCount,
                    deletedRecordCount,
                    uploadedRecordCount);
            }
        }

    }
}
