/*
 * Applies arrays of downloaded records to the local database, with one public method per record
 * type, and each method runs the same two-phase pass. Every record goes through
 * DatabaseIntegration<T>.SyncPreProcessAsync with shared insert, update and pending-delete lists,
 * and then one SyncPostProcessAsync call receives those lists together with the time the pass
 * began. A few methods add work around that pass: removed units first lose their configuration
 * rows through direct SQL, and the incident, appointment and SRO methods report whether any open
 * record assigned to the local partner was touched. Several methods also hand customer, unit, item
 * and inspection keys to the injected IDependentDataDownload, and ProcessCachedRecordsAsync later
 * asks that same object for unit, item, customer and inspection lists and feeds them back through
 * the matching methods. Some methods broadcast a Xamarin.Forms MessagingCenter progress message
 * when they finish, whether or not they received data.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.REST
{
    /// <summary>
    /// Holds no state beyond the injected IDependentDataDownload. Every method builds its own lists
    /// and its own DatabaseIntegration, so calls for different record types share no collections.
    /// They do share the static Shared class: several read Shared.LocalSettings, all of them write
    /// to its log, and ProcessSLSites clears Shared.Site and Shared.SiteTimeZone.
    /// </summary>
    public class ProcessDownloadedRecords: IProcessDownloadedRecords
    {
        /// <summary>
        /// Receives keys through CacheValue from the incident, appointment, SRO, SRO line, SRO
        /// material and SRO inspection loops, and ProcessCachedRecordsAsync asks it for record
        /// lists. It is set once in the constructor and never replaced.
        /// </summary>
        private readonly IDependentDataDownload DependentDataDownload;

        /// <summary>
        /// Rejects a null dependency at construction time, so the CacheValue calls inside the
        /// record loops never run against a null field. The exception is raised before anything is
        /// assigned.
        /// </summary>
        public ProcessDownloadedRecords(IDependentDataDownload dependentDataDownLoad)
        {
            DependentDataDownload = dependentDataDownLoad ?? throw new ArgumentNullException(nameof(DependentDataDownload));
        }
        /// <summary>
        /// Treats a null array as "nothing downloaded for this type": it writes no log entry, does
        /// no database work, and leaves Shared.Site and Shared.SiteTimeZone unchanged. An empty
        /// array still logs a zero count, opens a DatabaseIntegration and calls
        /// SyncPostProcessAsync with three empty lists. Every other per-type method below repeats
        /// this null and empty handling.
        /// </summary>
        public async Task ProcessSLSites(SLSites[] SLSite, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLSite != null)
            {
                // The three lists start empty and are given to every SyncPreProcessAsync call.
                // This method never reads or changes them itself; it only forwards them to
                // SyncPostProcessAsync after the loop. The delete list holds LOCAL_PendingDeletes
                // entries rather than SLSites objects, so removals travel in a different shape
                // from inserts and updates.
                List<SLSites> inserts = new List<SLSites>();
                List<SLSites> updates = new List<SLSites>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                // The count is logged before any database work starts, so it appears in the log
                // even if a later step throws.
                Shared.WriteToLog(false, "DataSync", $"Processing {SLSite.Length} Site records.");
                // The cached site and its time zone are cleared only when a non-null site array
                // arrives, and before any site row is synced. If the pass then throws, both stay
                // null; nothing here restores them.
                Shared.Site = null;
                Shared.SiteTimeZone = null;
                // The using block disposes the DatabaseIntegration when the pass ends, including
                // when SyncPreProcessAsync or SyncPostProcessAsync throws. No instance is reused
                // from one method to another.
                using (DatabaseIntegration<SLSites> recs = new DatabaseIntegration<SLSites>())
                {
                    // Taken from the local clock before the first record is handled. The value
                    // passed to SyncPostProcessAsync therefore marks the start of the whole
                    // per-record pass, not the start of post-processing.
                    DateTime start = DateTime.Now;
                    // Records are awaited one at a time in array order, never concurrently. Each
                    // call gets the record itself, its RowPointer, ToInsert, ToRemove and
                    // NativeGetImage values, the three shared lists, the caller's files list and
                    // the sync status.
                    foreach (var rec in SLSite)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    // Runs once, after every record has been pre-processed. Moving it inside the
                    // loop would call it with partly filled lists and a different start time on
                    // each pass.
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Document types use the plain pass. Unlike ProcessSLSites this method leaves Shared
        /// untouched, and like it, it sends no progress message.
        /// </summary>
        public async Task ProcessDocumentTypes(DocumentTypes[] DocumentType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (DocumentType != null)
            {
                List<DocumentTypes> inserts = new List<DocumentTypes>();
                List<DocumentTypes> updates = new List<DocumentTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                // Only the label in the log line differs from the other plain methods; the count
                // is still the raw array length, including records flagged for removal.
                Shared.WriteToLog(false, "DataSync", $"Processing {DocumentType.Length} Document Type records.");
                using (DatabaseIntegration<DocumentTypes> recs = new DatabaseIntegration<DocumentTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in DocumentType)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Logged as return reason records. Every record passes through the shared pre- and
        /// post-processing with no extra checks, caching or flags.
        /// </summary>
        public async Task ProcessSLReasons(SLReasons[] SLReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLReason != null)
            {
                List<SLReasons> inserts = new List<SLReasons>();
                List<SLReasons> updates = new List<SLReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLReason.Length} Return Reason records.");
                using (DatabaseIntegration<SLReasons> recs = new DatabaseIntegration<SLReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLReason)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Inspection type rows get no caching or change detection here. By contrast,
        /// ProcessFSSROInspects caches the RowPointer of every inspection row that is kept.
        /// </summary>
        public async Task ProcessFSInspectTypes(FSInspectTypes[] FSInspectType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSInspectType != null)
            {
                List<FSInspectTypes> inserts = new List<FSInspectTypes>();
                List<FSInspectTypes> updates = new List<FSInspectTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSInspectType.Length} Inspection Type records.");
                using (DatabaseIntegration<FSInspectTypes> recs = new DatabaseIntegration<FSInspectTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSInspectType)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Inventory parameter rows use the plain pass. A null array leaves the table as it is,
        /// while an empty array still reaches SyncPostProcessAsync with empty lists.
        /// </summary>
        public async Task ProcessSLInvparms(SLInvparms[] SLInvparm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLInvparm != null)
            {
                List<SLInvparms> inserts = new List<SLInvparms>();
                List<SLInvparms> updates = new List<SLInvparms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLInvparm.Length} Inventory parameters records.");
                using (DatabaseIntegration<SLInvparms> recs = new DatabaseIntegration<SLInvparms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLInvparm)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Appointment status codes are synced separately. ProcessFSSchedules does not consult
        /// them; it tests only the Complete flag of each schedule.
        /// </summary>
        public async Task ProcessFSApptStats(FSApptStats[] FSApptStat, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSApptStat != null)
            {
                List<FSApptStats> inserts = new List<FSApptStats>();
                List<FSApptStats> updates = new List<FSApptStats>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSApptStat.Length} Appointment Status Code records.");
                using (DatabaseIntegration<FSApptStats> recs = new DatabaseIntegration<FSApptStats>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSApptStat)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Measurement type responses follow the plain pattern: one awaited SyncPreProcessAsync per
        /// record, then one SyncPostProcessAsync.
        /// </summary>
        public async Task ProcessFSMeasTypeResps(FSMeasTypeResps[] FSMeasTypeResp, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSMeasTypeResp != null)
            {
                List<FSMeasTypeResps> inserts = new List<FSMeasTypeResps>();
                List<FSMeasTypeResps> updates = new List<FSMeasTypeResps>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSMeasTypeResp.Length} Measurement Type Response records.");
                using (DatabaseIntegration<FSMeasTypeResps> recs = new DatabaseIntegration<FSMeasTypeResps>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSMeasTypeResp)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Miscellaneous codes use the plain pass and return no result. A caller cannot tell from
        /// this method whether anything changed.
        /// </summary>
        public async Task ProcessFSMiscCodes(FSMiscCodes[] FSMiscCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSMiscCode != null)
            {
                List<FSMiscCodes> inserts = new List<FSMiscCodes>();
                List<FSMiscCodes> updates = new List<FSMiscCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSMiscCode.Length} Miscellaneous Code records.");
                using (DatabaseIntegration<FSMiscCodes> recs = new DatabaseIntegration<FSMiscCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSMiscCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Operation codes use the plain pass. The SRO operation rows handled by ProcessFSSROOpers
        /// go through a separate DatabaseIntegration&lt;FSSROOpers&gt;.
        /// </summary>
        public async Task ProcessFSOperCodes(FSOperCodes[] FSOperCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSOperCode != null)
            {
                List<FSOperCodes> inserts = new List<FSOperCodes>();
                List<FSOperCodes> updates = new List<FSOperCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSOperCode.Length} Operation Code records.");
                using (DatabaseIntegration<FSOperCodes> recs = new DatabaseIntegration<FSOperCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSOperCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Service parameter rows use the plain pass and send no progress message.
        /// </summary>
        public async Task ProcessFSParms(FSParms[] FSParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSParm != null)
            {
                List<FSParms> inserts = new List<FSParms>();
                List<FSParms> updates = new List<FSParms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSParm.Length} Service Parameter records.");
                using (DatabaseIntegration<FSParms> recs = new DatabaseIntegration<FSParms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSParm)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Partner rows are synced like any other lookup table. The partner tests in the incident,
        /// schedule and SRO methods compare against Shared.LocalSettings.gPartner and never read
        /// these rows.
        /// </summary>
        public async Task ProcessFSPartners(FSPartners[] FSPartner, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPartner != null)
            {
                List<FSPartners> inserts = new List<FSPartners>();
                List<FSPartners> updates = new List<FSPartners>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSPartner.Length} Partner records.");
                using (DatabaseIntegration<FSPartners> recs = new DatabaseIntegration<FSPartners>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSPartner)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Partner area rows use the plain pass and have no ordering dependency expressed in this
        /// method.
        /// </summary>
        public async Task ProcessFSPartnerAreas(FSPartnerAreas[] FSPartnerArea, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPartnerArea != null)
            {
                List<FSPartnerAreas> inserts = new List<FSPartnerAreas>();
                List<FSPartnerAreas> updates = new List<FSPartnerAreas>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSPartnerArea.Length} Partner Area records.");
                using (DatabaseIntegration<FSPartnerAreas> recs = new DatabaseIntegration<FSPartnerAreas>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSPartnerArea)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Payment type rows use the plain pass. Their log text is the only line that differs from
        /// the neighbouring methods.
        /// </summary>
        public async Task ProcessFSPayTypes(FSPayTypes[] FSPayType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPayType != null)
            {
                List<FSPayTypes> inserts = new List<FSPayTypes>();
                List<FSPayTypes> updates = new List<FSPayTypes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSPayType.Length} Payment Types records.");
                using (DatabaseIntegration<FSPayTypes> recs = new DatabaseIntegration<FSPayTypes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSPayType)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Priority codes use the plain pass with a fresh DatabaseIntegration&lt;FSPriorCodes&gt;
        /// per call.
        /// </summary>
        public async Task ProcessFSPriorCodes(FSPriorCodes[] FSPriorCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSPriorCode != null)
            {
                List<FSPriorCodes> inserts = new List<FSPriorCodes>();
                List<FSPriorCodes> updates = new List<FSPriorCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSPriorCode.Length} Priority Code records.");
                using (DatabaseIntegration<FSPriorCodes> recs = new DatabaseIntegration<FSPriorCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSPriorCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Status codes use the plain pass. They are distinct from the unit status codes in
        /// ProcessFSUnitStatCodes, which use their own record type.
        /// </summary>
        public async Task ProcessFSStatCodes(FSStatCodes[] FSStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSStatCode != null)
            {
                List<FSStatCodes> inserts = new List<FSStatCodes>();
                List<FSStatCodes> updates = new List<FSStatCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSStatCode.Length} Status Code records.");
                using (DatabaseIntegration<FSStatCodes> recs = new DatabaseIntegration<FSStatCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSStatCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Units are the one type here whose removal cascades. Before a removed unit enters the
        /// normal pass, its configuration rows in FSConfigs are deleted with direct SQL. This
        /// method runs for the main unit download and again from ProcessCachedRecordsAsync, and it
        /// always ends with a major progress message.
        /// </summary>
        public async Task ProcessFSUnits(FSUnits[] FSUnit, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSUnit != null)
            {
                List<FSUnits> inserts = new List<FSUnits>();
                List<FSUnits> updates = new List<FSUnits>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSUnit.Length} Unit records.");
                using (DatabaseIntegration<FSUnits> recs = new DatabaseIntegration<FSUnits>())
                {
                    DateTime start = DateTime.Now;
                    // Counts the configuration rows deleted across all removed units in this call.
                    // It is never reset inside the loop, so each log line reports the running
                    // total so far. For example, if the first unit loses 3 rows and the second
                    // loses 2, the second log line says 5.
                    int totCnt = 0;
                    foreach (var rec in FSUnit)
                    {
                        // The cleanup runs before SyncPreProcessAsync for the same unit, so the
                        // unit's configuration tree is already gone when its removal is handed on.
                        // Units being inserted or updated skip this block entirely.
                        if (rec.ToRemove)
                        {
                            //Remove any children Unit Config records.
                            object[] p = new object[1] { rec.CompId };
                            // Removes the configurations whose ParentId is the unit's CompId,
                            // which is the first level under the unit. ExecuteSQL runs
                            // synchronously, and its integer result is used as the number of rows
                            // deleted.
                            int cnt = recs.ExecuteSQL("DELETE FROM FSConfigs WHERE ParentId = ? ", p);
                            totCnt += cnt;
                            // Each pass deletes every configuration whose ParentId matches no
                            // remaining CompId, which removes one more level of the tree; the loop
                            // stops on the first pass that deletes nothing. Example: unit 10 with
                            // A(11, parent 10), B(12, parent 11) and C(13, parent 12). The first
                            // DELETE removes A, the passes then remove B, then C, then 0 rows, so
                            // totCnt gains 3. If the first DELETE removed nothing, the sweep never
                            // runs.
                            while (cnt > 0)
                            {
                                // The sweep is not limited to this unit: any row whose ParentId
                                // value matches no CompId in the table is removed as well. The
                                // statement has no placeholders, so null is passed for the
                                // parameters.
                                cnt = recs.ExecuteSQL("DELETE FROM FSConfigs WHERE ParentId NOT IN (SELECT CompId FROM FSConfigs) ", null);
                                totCnt += cnt;
                            }
                            // Runs after the sweep and deletes a configuration whose own CompId
                            // equals the unit's CompId, if such a row exists. Rows naming that id
                            // as their parent were already removed by the first DELETE.
                            cnt = recs.ExecuteSQL("DELETE FROM FSConfigs WHERE CompId = ? ", p);
                            totCnt += cnt;
                            // The log line uses the unit's SerNum, while the SQL uses its CompId.
                            Shared.WriteToLog(false, "DataSync", $"Removing {totCnt} Unit Configuration records for unit: {rec.SerNum}.");
                        }
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    }
                    // Removed units reach post-processing only after their configurations were
                    // deleted above. The configuration deletions are not part of the lists passed
                    // here.
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // Sent after the unit pass and also when FSUnit is null, so listeners get one major
            // progress message for every call. ProcessCachedRecordsAsync skips this method when
            // its unit list is empty, so no message comes from that path in that case.
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Unit status codes use the plain pass. Removing one does not touch FSConfigs; only
        /// ProcessFSUnits does.
        /// </summary>
        public async Task ProcessFSUnitStatCodes(FSUnitStatCodes[] FSUnitStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSUnitStatCode != null)
            {
                List<FSUnitStatCodes> inserts = new List<FSUnitStatCodes>();
                List<FSUnitStatCodes> updates = new List<FSUnitStatCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSUnitStatCode.Length} Unit Status Code records.");
                using (DatabaseIntegration<FSUnitStatCodes> recs = new DatabaseIntegration<FSUnitStatCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSUnitStatCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Work codes use the plain pass and send no progress message.
        /// </summary>
        public async Task ProcessFSWorkCodes(FSWorkCodes[] FSWorkCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSWorkCode != null)
            {
                List<FSWorkCodes> inserts = new List<FSWorkCodes>();
                List<FSWorkCodes> updates = new List<FSWorkCodes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSWorkCode.Length} Work Code records.");
                using (DatabaseIntegration<FSWorkCodes> recs = new DatabaseIntegration<FSWorkCodes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSWorkCode)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Customer rows arrive here from the main download and also from
        /// ProcessCachedRecordsAsync, which forwards the customers returned by
        /// DependentDataDownload. The customer keys that incidents, schedules and SROs cache point
        /// at this table.
        /// </summary>
        public async Task ProcessSLCustomers(SLCustomers[] SLCustomer, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLCustomer != null)
            {
                List<SLCustomers> inserts = new List<SLCustomers>();
                List<SLCustomers> updates = new List<SLCustomers>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLCustomer.Length} Customer records.");
                using (DatabaseIntegration<SLCustomers> recs = new DatabaseIntegration<SLCustomers>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLCustomer)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // Outside the null check, so a major progress message is sent even when no customer
            // array was given. Listeners must subscribe with sender type string and message
            // "ProgressUpdateMajor".
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Item rows come from the main download and from ProcessCachedRecordsAsync. Keys for them
        /// are cached by the incident, SRO line and SRO material loops.
        /// </summary>
        public async Task ProcessSLItems(SLItems[] SLItem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItem != null)
            {
                List<SLItems> inserts = new List<SLItems>();
                List<SLItems> updates = new List<SLItems>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLItem.Length} Item records.");
                using (DatabaseIntegration<SLItems> recs = new DatabaseIntegration<SLItems>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLItem)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // A major progress message is sent whether or not items were processed.
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Item warehouse rows use the plain pass and end with a major progress message. They are
        /// logged with the same label as ProcessSLItemLocs.
        /// </summary>
        public async Task ProcessSLItemWhses(SLItemWhses[] SLItemWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItemWhse != null)
            {
                List<SLItemWhses> inserts = new List<SLItemWhses>();
                List<SLItemWhses> updates = new List<SLItemWhses>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLItemWhse.Length} Item Location records.");
                using (DatabaseIntegration<SLItemWhses> recs = new DatabaseIntegration<SLItemWhses>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLItemWhse)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Item location rows use the plain pass. This method and ProcessSLItemWhses write
        /// identical log text, so only the record count tells them apart in the log.
        /// </summary>
        public async Task ProcessSLItemLocs(SLItemLocs[] SLItemLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLItemLoc != null)
            {
                List<SLItemLocs> inserts = new List<SLItemLocs>();
                List<SLItemLocs> updates = new List<SLItemLocs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLItemLoc.Length} Item Location records.");
                using (DatabaseIntegration<SLItemLocs> recs = new DatabaseIntegration<SLItemLocs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLItemLoc)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // A major progress message is sent even for a null array.
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Lot location rows use the plain pass and end with a major progress message.
        /// </summary>
        public async Task ProcessSLLotLocs(SLLotLocs[] SLLotLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLLotLoc != null)
            {
                List<SLLotLocs> inserts = new List<SLLotLocs>();
                List<SLLotLocs> updates = new List<SLLotLocs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLLotLoc.Length} Lot Location records.");
                using (DatabaseIntegration<SLLotLocs> recs = new DatabaseIntegration<SLLotLocs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLLotLoc)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdateMajor");
        }
        /// <summary>
        /// Unit of measure rows use the plain pass. Unlike the item and inventory methods above,
        /// this one ends with a non-major progress message.
        /// </summary>
        public async Task ProcessSLUMs(SLUMs[] SLUM, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLUM != null)
            {
                List<SLUMs> inserts = new List<SLUMs>();
                List<SLUMs> updates = new List<SLUMs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLUM.Length} UM records.");
                using (DatabaseIntegration<SLUMs> recs = new DatabaseIntegration<SLUMs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLUM)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // Sends "ProgressUpdate" rather than "ProgressUpdateMajor", so a listener counting
            // only major messages does not see it.
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Custom records use the plain pass and send no progress message.
        /// </summary>
        public async Task ProcessLocalCustomRecords(LocalCustomRecords[] LocalCustomRecord, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (LocalCustomRecord != null)
            {
                List<LocalCustomRecords> inserts = new List<LocalCustomRecords>();
                List<LocalCustomRecords> updates = new List<LocalCustomRecords>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {LocalCustomRecord.Length} Custom records.");
                using (DatabaseIntegration<LocalCustomRecords> recs = new DatabaseIntegration<LocalCustomRecords>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in LocalCustomRecord)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// This is the only plain-pattern method that returns a value. It reports whether a
        /// non-null array was handed over and the pass completed.
        /// </summary>
        public async Task<bool> ProcessSLMobileDeviceCollections(SLMobileDeviceIDOs[] SLMobileDeviceCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            // Stays false only when the array is null; an empty array still yields true.
            bool Success = false;
            if (SLMobileDeviceCollection != null)
            {
                List<SLMobileDeviceIDOs> inserts = new List<SLMobileDeviceIDOs>();
                List<SLMobileDeviceIDOs> updates = new List<SLMobileDeviceIDOs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLMobileDeviceCollection.Length} mobile device collections records.");
                using (DatabaseIntegration<SLMobileDeviceIDOs> recs = new DatabaseIntegration<SLMobileDeviceIDOs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLMobileDeviceCollection)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
                // Reached only after SyncPostProcessAsync has returned and the DatabaseIntegration
                // has been disposed. If either sync step throws, the exception propagates and no
                // false is returned.
                Success = true;
            }
            // Sent whether Success is true or false, and before the value is returned.
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdate");
            return Success;
        }
        /// <summary>
        /// Child collection rows use the plain pass and end with a non-major progress message.
        /// </summary>
        public async Task ProcessSLMobileDeviceChildCollections(SLMobileDeviceChildIDOs[] SLMobileDeviceChildCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLMobileDeviceChildCollection != null)
            {
                List<SLMobileDeviceChildIDOs> inserts = new List<SLMobileDeviceChildIDOs>();
                List<SLMobileDeviceChildIDOs> updates = new List<SLMobileDeviceChildIDOs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLMobileDeviceChildCollection.Length} Mobile Child Collection records.");
                using (DatabaseIntegration<SLMobileDeviceChildIDOs> recs = new DatabaseIntegration<SLMobileDeviceChildIDOs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLMobileDeviceChildCollection)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Collection link rows use the plain pass and end with a non-major progress message, even
        /// for a null array.
        /// </summary>
        public async Task ProcessSLMobileDeviceCollectionLinks(SLMobileDeviceIDOLinks[] SLMobileDeviceCollectionLink, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLMobileDeviceCollectionLink != null)
            {
                List<SLMobileDeviceIDOLinks> inserts = new List<SLMobileDeviceIDOLinks>();
                List<SLMobileDeviceIDOLinks> updates = new List<SLMobileDeviceIDOLinks>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLMobileDeviceCollectionLink.Length} Mobile Collection Links.");
                using (DatabaseIntegration<SLMobileDeviceIDOLinks> recs = new DatabaseIntegration<SLMobileDeviceIDOLinks>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLMobileDeviceCollectionLink)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            Xamarin.Forms.MessagingCenter.Send<string>("sync", "ProgressUpdate");
        }
        /// <summary>
        /// Warehouse rows use the plain pass. Unlike the item warehouse method, this one sends no
        /// progress message.
        /// </summary>
        public async Task ProcessSLWhses(SLWhses[] SLWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLWhse != null)
            {
                List<SLWhses> inserts = new List<SLWhses>();
                List<SLWhses> updates = new List<SLWhses>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLWhse.Length} Warehouse records.");
                using (DatabaseIntegration<SLWhses> recs = new DatabaseIntegration<SLWhses>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLWhse)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Document rows use the plain pass. NativeGetImage is forwarded together with the files
        /// list, as it is in every method here.
        /// </summary>
        public async Task ProcessDocumentObjectAndRefViews(DocumentObjectAndRefViews[] DocumentObjectAndRefView, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (DocumentObjectAndRefView != null)
            {
                List<DocumentObjectAndRefViews> inserts = new List<DocumentObjectAndRefViews>();
                List<DocumentObjectAndRefViews> updates = new List<DocumentObjectAndRefViews>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {DocumentObjectAndRefView.Length} Document records.");
                using (DatabaseIntegration<DocumentObjectAndRefViews> recs = new DatabaseIntegration<DocumentObjectAndRefViews>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in DocumentObjectAndRefView)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Note rows use the plain pass and send no progress message.
        /// </summary>
        public async Task ProcessSLObjectNotes(SLObjectNotes[] SLObjectNote, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (SLObjectNote != null)
            {
                List<SLObjectNotes> inserts = new List<SLObjectNotes>();
                List<SLObjectNotes> updates = new List<SLObjectNotes>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {SLObjectNote.Length} Note records.");
                using (DatabaseIntegration<SLObjectNotes> recs = new DatabaseIntegration<SLObjectNotes>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in SLObjectNote)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Configuration rows are synced here with no cascading; only ProcessFSUnits deletes child
        /// configurations through SQL. The blank line before the log call changes nothing.
        /// </summary>
        public async Task ProcessFSConfigs(FSConfigs[] FSConfig, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSConfig != null)
            {
                List<FSConfigs> inserts = new List<FSConfigs>();
                List<FSConfigs> updates = new List<FSConfigs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();

                Shared.WriteToLog(false, "DataSync", $"Processing {FSConfig.Length} Configuration records.");
                using (DatabaseIntegration<FSConfigs> recs = new DatabaseIntegration<FSConfigs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSConfig)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Besides syncing incidents, this method caches customer, unit and item keys for each
        /// incident that is kept. It returns whether at least one incident owned by the local
        /// partner and not closed was inserted, updated or removed in this batch.
        /// </summary>
        public async Task<bool> ProcessFSIncidents(FSIncidents[] FSIncident, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            // Once set to true it never goes back to false, so the result is an "any" over the
            // whole array. A null or empty array returns false.
            bool IncidentChanged = false;
            if (FSIncident != null)
            {
                List<FSIncidents> inserts = new List<FSIncidents>();
                List<FSIncidents> updates = new List<FSIncidents>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSIncident.Length} Incident records.");
                using (DatabaseIntegration<FSIncidents> recs = new DatabaseIntegration<FSIncidents>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSIncident)
                    {
                        // Pre-processing runs first, so the change check below sees the record
                        // after SyncPreProcessAsync has seen it and before SyncPostProcessAsync
                        // runs.
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                        // Keys are cached only for incidents being kept, and only when
                        // gLastSyncSeq is above zero. When the sequence is zero, or the record is
                        // a removal, nothing reaches DependentDataDownload.
                        if (!rec.ToRemove && Shared.LocalSettings.gLastSyncSeq > 0)
                        {
                            // CustSeq may be null. The null-conditional call then passes null
                            // instead of throwing.
                            this.DependentDataDownload.CacheValue("SLCustomers", rec.CustNum, rec.CustSeq?.ToString());
                            // The unit key pairs the serial number with the item. The item is then
                            // cached on its own on the next line, so both tables can be requested.
                            this.DependentDataDownload.CacheValue("FSUnits", rec.SerNum, rec.Item);
                            this.DependentDataDownload.CacheValue("SLItems", rec.Item, null);
                        }
                        //Need to see if the incident has changed in any way
                        if (rec.ToRemove)
                        {
                            // For a removal, the flags come from the row already stored locally,
                            // found by its quoted RowPointer, not from the downloaded record. This
                            // lookup runs for every removal, even after the flag is already true.
                            FSIncidents cat = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            // A missing local row never sets the flag. The flag is set only when
                            // the local copy has IsUpdated false, Owner equal to gPartner and
                            // DerClosed false. IsUpdated is tested only in this removal branch.
                            // Example: incidents [kept, owned by another partner] leave the flag
                            // false; [removed, local copy owned by gPartner, open, IsUpdated
                            // false] then sets it; a later record cannot clear it.
                            if (cat != null && !cat.IsUpdated && !IncidentChanged && cat.Owner == Shared.LocalSettings.gPartner && !cat.DerClosed)
                                IncidentChanged = true;
                        }
                        else
                            if (!IncidentChanged && rec.Owner == Shared.LocalSettings.gPartner && !rec.DerClosed)
                            IncidentChanged = true;
                    }
                    // The incident lists are applied in one call after the whole loop, including
                    // the removals the change check just looked up.
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // Callers get the change flag only; the number of incidents processed appears only in
            // the log.
            return IncidentChanged;
        }
        /// <summary>
        /// Mirrors ProcessFSIncidents for appointments. It caches only the referenced customer, and
        /// it returns true if any schedule assigned to the local partner and not complete was
        /// inserted, updated or removed.
        /// </summary>
        public async Task<bool> ProcessFSSchedules(FSSchedules[] FSSchedule, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            bool AppointmentChanged = false;
            if (FSSchedule != null)
            {
                List<FSSchedules> inserts = new List<FSSchedules>();
                List<FSSchedules> updates = new List<FSSchedules>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSchedule.Length} Appointment records.");
                using (DatabaseIntegration<FSSchedules> recs = new DatabaseIntegration<FSSchedules>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSchedule)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);

                        // Same gate as for incidents: only schedules being kept, and only once
                        // gLastSyncSeq is above zero.
                        if (!rec.ToRemove && Shared.LocalSettings.gLastSyncSeq > 0)
                        {
                            // Uses the DerRefCustNum and DerRefCustSeq fields rather than CustNum
                            // and CustSeq. A null sequence is passed on as null.
                            this.DependentDataDownload.CacheValue("SLCustomers", rec.DerRefCustNum, rec.DerRefCustSeq?.ToString());
                        }



                        //Need to see if the appointment has changed in any way
                        if (rec.ToRemove)
                        {
                            // Removals are judged by the locally stored schedule, looked up by
                            // quoted RowPointer. This runs before SyncPostProcessAsync, which
                            // receives this batch's pending deletes.
                            FSSchedules cat = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            // A removal counts only if the local row exists, has IsUpdated false,
                            // has PartnerId equal to gPartner and has Complete false. For kept
                            // schedules, only PartnerId and Complete are tested, with no IsUpdated
                            // check.
                            if (cat != null && !cat.IsUpdated && !AppointmentChanged && cat.PartnerId == Shared.LocalSettings.gPartner && !cat.Complete)
                                AppointmentChanged = true;
                        }
                        else
                            if (!AppointmentChanged && rec.PartnerId == Shared.LocalSettings.gPartner && !rec.Complete)
                            AppointmentChanged = true;
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // False for a null or empty array, and false when no schedule meets the partner and
            // completion test.
            return AppointmentChanged;
        }
        /// <summary>
        /// Mirrors the incident logic for service orders. It caches the referenced customer and
        /// returns true if any SRO assigned to the local partner with status exactly "O" was
        /// inserted, updated or removed.
        /// </summary>
        public async Task<bool> ProcessFSSROs(FSSROs[] FSSRO, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            bool SroChanged = false;
            if (FSSRO != null)
            {
                List<FSSROs> inserts = new List<FSSROs>();
                List<FSSROs> updates = new List<FSSROs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSRO.Length} SRO records.");
                using (DatabaseIntegration<FSSROs> recs = new DatabaseIntegration<FSSROs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSRO)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);

                        // Only SROs being kept are cached, and only once gLastSyncSeq is above
                        // zero.
                        if (!rec.ToRemove && Shared.LocalSettings.gLastSyncSeq > 0)
                        {
                            // CustSeq is converted with the null-conditional operator, so a
                            // missing sequence reaches CacheValue as null.
                            this.DependentDataDownload.CacheValue("SLCustomers", rec.CustNum, rec.CustSeq?.ToString());
                        }




                        //Need to see if the SRO has changed in any way
                        if (rec.ToRemove)
                        {
                            // A removed SRO is judged by its locally stored row, looked up by
                            // quoted RowPointer.
                            FSSROs cat = await recs.GetRecordAsync(new Dictionary<string, string>() { { "RowPointer", Shared.ValueQuoted(rec.RowPointer) } });
                            // The status test is an exact string comparison with "O", so different
                            // case or surrounding spaces do not match. The removal branch also
                            // requires IsUpdated to be false on the local row.
                            if (cat != null && !cat.IsUpdated && !SroChanged && cat.PartnerId == Shared.LocalSettings.gPartner && cat.SroStat == "O")
                                SroChanged = true;
                        }
                        else
                            if (!SroChanged && rec.PartnerId == Shared.LocalSettings.gPartner && rec.SroStat == "O")
                            SroChanged = true;
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
            // The result covers the whole array; a single qualifying SRO anywhere in it makes the
            // method return true.
            return SroChanged;
        }
        /// <summary>
        /// SRO lines return nothing, but each line being kept caches its unit and item keys, under
        /// the same gLastSyncSeq gate as the parent records.
        /// </summary>
        public async Task ProcessFSSROLines(FSSROLines[] FSSROLine, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROLine != null)
            {
                List<FSSROLines> inserts = new List<FSSROLines>();
                List<FSSROLines> updates = new List<FSSROLines>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROLine.Length} SRO Line records.");
                using (DatabaseIntegration<FSSROLines> recs = new DatabaseIntegration<FSSROLines>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROLine)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);

                        // Removed lines cache nothing, and neither does any line while
                        // gLastSyncSeq is zero.
                        if (!rec.ToRemove && Shared.LocalSettings.gLastSyncSeq > 0)
                        {
                            // The unit key again pairs SerNum with Item. The item is cached on its
                            // own right after, with null as the second value.
                            this.DependentDataDownload.CacheValue("FSUnits", rec.SerNum, rec.Item);
                            this.DependentDataDownload.CacheValue("SLItems", rec.Item, null);
                        }
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO operation rows use the plain pass, with no caching and no change flag.
        /// </summary>
        public async Task ProcessFSSROOpers(FSSROOpers[] FSSROOper, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROOper != null)
            {
                List<FSSROOpers> inserts = new List<FSSROOpers>();
                List<FSSROOpers> updates = new List<FSSROOpers>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROOper.Length} SRO Operation records.");
                using (DatabaseIntegration<FSSROOpers> recs = new DatabaseIntegration<FSSROOpers>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROOper)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);

                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Inspection rows are the only records whose own RowPointer is cached. The call is not
        /// gated on gLastSyncSeq, so it also happens when the sequence is zero.
        /// </summary>
        public async Task ProcessFSSROInspects(FSSROInspects[] FSSROInspect, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROInspect != null)
            {
                List<FSSROInspects> inserts = new List<FSSROInspects>();
                List<FSSROInspects> updates = new List<FSSROInspects>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROInspect.Length} SRO Inspection records.");
                using (DatabaseIntegration<FSSROInspects> recs = new DatabaseIntegration<FSSROInspects>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROInspect)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);

                        // Every inspection being kept is cached. Records that
                        // ProcessCachedRecordsAsync passes back through this method are cached
                        // again by this same line.
                        if (!rec.ToRemove)
                        {
                            // The key is the inspection's RowPointer with null as the second
                            // value, unlike the customer, unit and item keys, which come from
                            // referenced records.
                            this.DependentDataDownload.CacheValue("FSSROInspects", rec.RowPointer, null);
                        }
                    }

                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO material rows cache the item they reference, using the same
        /// kept-and-positive-gLastSyncSeq gate as the incident and SRO line loops.
        /// </summary>
        public async Task ProcessFSSROMatls(FSSROMatls[] FSSROMatl, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROMatl != null)
            {
                List<FSSROMatls> inserts = new List<FSSROMatls>();
                List<FSSROMatls> updates = new List<FSSROMatls>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROMatl.Length} SRO Material records.");
                using (DatabaseIntegration<FSSROMatls> recs = new DatabaseIntegration<FSSROMatls>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROMatl)
                    {
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                        // Removed materials do not cache their item, so removing a material never
                        // adds an item to the cache.
                        if (!rec.ToRemove && Shared.LocalSettings.gLastSyncSeq > 0)
                        {
                            // Only the item is cached; material rows carry no unit or customer key
                            // here.
                            this.DependentDataDownload.CacheValue("SLItems", rec.Item, null);
                        }
                    }
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO labor rows use the plain pass with no caching.
        /// </summary>
        public async Task ProcessFSSROLabors(FSSROLabors[] FSSROLabor, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROLabor != null)
            {
                List<FSSROLabors> inserts = new List<FSSROLabors>();
                List<FSSROLabors> updates = new List<FSSROLabors>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROLabor.Length} SRO Labor records.");
                using (DatabaseIntegration<FSSROLabors> recs = new DatabaseIntegration<FSSROLabors>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROLabor)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO miscellaneous rows use the plain pass with no caching.
        /// </summary>
        public async Task ProcessFSSROMiscs(FSSROMiscs[] FSSROMisc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROMisc != null)
            {
                List<FSSROMiscs> inserts = new List<FSSROMiscs>();
                List<FSSROMiscs> updates = new List<FSSROMiscs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROMisc.Length} SRO Miscellaneous records.");
                using (DatabaseIntegration<FSSROMiscs> recs = new DatabaseIntegration<FSSROMiscs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROMisc)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO serial rows use the plain pass. Serial numbers here are not cached as unit keys,
        /// unlike the serial numbers on SRO lines.
        /// </summary>
        public async Task ProcessFSSROSerials(FSSROSerials[] FSSROSerial, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROSerial != null)
            {
                List<FSSROSerials> inserts = new List<FSSROSerials>();
                List<FSSROSerials> updates = new List<FSSROSerials>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROSerial.Length} SRO Serial records.");
                using (DatabaseIntegration<FSSROSerials> recs = new DatabaseIntegration<FSSROSerials>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROSerial)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Credit card parameter rows use the plain pass and send no progress message.
        /// </summary>
        public async Task ProcessCCIParms(CCIParms[] CCIParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCIParm != null)
            {
                List<CCIParms> inserts = new List<CCIParms>();
                List<CCIParms> updates = new List<CCIParms>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {CCIParm.Length} Credit Card Parameter records.");
                using (DatabaseIntegration<CCIParms> recs = new DatabaseIntegration<CCIParms>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in CCIParm)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Credit card system rows use the plain pass, with a fresh
        /// DatabaseIntegration&lt;CCISystems&gt; per call.
        /// </summary>
        public async Task ProcessCCISystems(CCISystems[] CCISystem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCISystem != null)
            {
                List<CCISystems> inserts = new List<CCISystems>();
                List<CCISystems> updates = new List<CCISystems>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {CCISystem.Length} Credit Card System records.");
                using (DatabaseIntegration<CCISystems> recs = new DatabaseIntegration<CCISystems>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in CCISystem)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Customer card rows use the plain pass. They are not cached against customers the way
        /// incidents and SROs cache customer keys.
        /// </summary>
        public async Task ProcessCCICards(CCICards[] CCICard, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (CCICard != null)
            {
                List<CCICards> inserts = new List<CCICards>();
                List<CCICards> updates = new List<CCICards>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {CCICard.Length} Customer Card records.");
                using (DatabaseIntegration<CCICards> recs = new DatabaseIntegration<CCICards>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in CCICard)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Service reason rows use the plain pass.
        /// </summary>
        public async Task ProcessFSReasons(FSReasons[] FSReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSReason != null)
            {
                List<FSReasons> inserts = new List<FSReasons>();
                List<FSReasons> updates = new List<FSReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSReason.Length} Service Reason records.");
                using (DatabaseIntegration<FSReasons> recs = new DatabaseIntegration<FSReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSReason)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Specific service reason rows use the plain pass, independent of the FSReasons method
        /// above; neither one reads the other's table.
        /// </summary>
        public async Task ProcessFSReasonSpecs(FSReasonSpecs[] FSReasonSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSReasonSpec != null)
            {
                List<FSReasonSpecs> inserts = new List<FSReasonSpecs>();
                List<FSReasonSpecs> updates = new List<FSReasonSpecs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSReasonSpec.Length} Service Specific Reason records.");
                using (DatabaseIntegration<FSReasonSpecs> recs = new DatabaseIntegration<FSReasonSpecs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSReasonSpec)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Service resolution rows use the plain pass.
        /// </summary>
        public async Task ProcessFSResolutions(FSResolutions[] FSResolution, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSResolution != null)
            {
                List<FSResolutions> inserts = new List<FSResolutions>();
                List<FSResolutions> updates = new List<FSResolutions>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSResolution.Length} Service Resolution records.");
                using (DatabaseIntegration<FSResolutions> recs = new DatabaseIntegration<FSResolutions>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSResolution)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Specific service resolution rows use the plain pass and return no result.
        /// </summary>
        public async Task ProcessFSResolutionSpecs(FSResolutionSpecs[] FSResolutionSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSResolutionSpec != null)
            {
                List<FSResolutionSpecs> inserts = new List<FSResolutionSpecs>();
                List<FSResolutionSpecs> updates = new List<FSResolutionSpecs>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSResolutionSpec.Length} Service Specific Resolution records.");
                using (DatabaseIntegration<FSResolutionSpecs> recs = new DatabaseIntegration<FSResolutionSpecs>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSResolutionSpec)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Incident reason rows use the plain pass. They do not influence the change flag that
        /// ProcessFSIncidents returns.
        /// </summary>
        public async Task ProcessFSIncReasons(FSIncReasons[] FSIncReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSIncReason != null)
            {
                List<FSIncReasons> inserts = new List<FSIncReasons>();
                List<FSIncReasons> updates = new List<FSIncReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSIncReason.Length} Incident Reason records.");
                using (DatabaseIntegration<FSIncReasons> recs = new DatabaseIntegration<FSIncReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSIncReason)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// SRO reason rows use the plain pass. They do not influence the change flag that
        /// ProcessFSSROs returns.
        /// </summary>
        public async Task ProcessFSSROReasons(FSSROReasons[] FSSROReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            if (FSSROReason != null)
            {
                List<FSSROReasons> inserts = new List<FSSROReasons>();
                List<FSSROReasons> updates = new List<FSSROReasons>();
                List<LOCAL_PendingDeletes> deletes = new List<LOCAL_PendingDeletes>();
                Shared.WriteToLog(false, "DataSync", $"Processing {FSSROReason.Length} SRO Reason records.");
                using (DatabaseIntegration<FSSROReasons> recs = new DatabaseIntegration<FSSROReasons>())
                {
                    DateTime start = DateTime.Now;
                    foreach (var rec in FSSROReason)
                        await recs.SyncPreProcessAsync(rec, rec.RowPointer, rec.ToInsert, rec.ToRemove, rec.NativeGetImage, inserts, updates, deletes, files, syncStatus);
                    await recs.SyncPostProcessAsync(inserts, updates, deletes, syncStatus, start);
                }
            }
        }
        /// <summary>
        /// Asks DependentDataDownload for the records behind the keys cached during the earlier
        /// passes and runs each non-empty group through its normal method. The four groups are
        /// applied as separate passes, each with its own DatabaseIntegration, in the order units,
        /// items, customers, inspections.
        /// </summary>
        public async Task ProcessCachedRecordsAsync(List<LOCAL_FilesToProcess> files, SyncStatus syncStatus)
        {
            // The tuple is deconstructed by position, so the order of the returned values must
            // stay units, items, customers, inspections. None of the four lists may be null,
            // because Count is read on each one.
            var (Units, Items, Customers, Inspects) = await this.DependentDataDownload.ProcessCachedRecordsAsync();
            // An empty group is skipped entirely, so no database pass runs and, for units, items
            // and customers, no major progress message is sent for that group.
            if (Units.Count > 0)
            {
                // Any unit returned with ToRemove set goes through the FSConfigs cascade in
                // ProcessFSUnits, exactly like a unit from the main download.
                await ProcessFSUnits(Units.ToArray(), files, syncStatus);
            }
            if (Items.Count > 0)
            {
                // Items go through the plain item pass, which sends one major progress message.
                // Item records are not cached again, because ProcessSLItems never calls
                // CacheValue.
                await ProcessSLItems(Items.ToArray(), files, syncStatus);
            }
            if (Customers.Count > 0)
            {
                // Customers come after units and items. This path produces at most three major
                // progress messages: one each for units, items and customers.
                await ProcessSLCustomers(Customers.ToArray(), files, syncStatus);
            }
            if (Inspects.Count > 0)
            {
                // ProcessFSSROInspects caches the RowPointer of every inspection it keeps, so
                // running these records through it puts their keys back into
                // DependentDataDownload.
                await ProcessFSSROInspects(Inspects.ToArray(), files, syncStatus);
            }
        }
    }
}
