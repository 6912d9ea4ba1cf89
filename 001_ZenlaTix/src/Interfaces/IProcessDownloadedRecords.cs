/*
 * Handles record arrays downloaded during a sync, with one method per record type. Each method
 * also takes a list of LOCAL_FilesToProcess and a SyncStatus, so a caller can pass one list and
 * one status object through every call and collect files and progress in one place. Four methods
 * return a bool: mobile device collections, incidents, schedules and service orders. The rest
 * return a plain Task, so only those four give the caller a result to test.
 * ProcessCachedRecordsAsync is the only method that receives no downloaded array.
 */
using ZenlaTix.REST;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IProcessDownloadedRecords
    {
        /// <summary>
        /// Each method takes an array of exactly one record type, so a caller dispatches each
        /// downloaded batch to the method that matches its type.
        /// </summary>
        Task ProcessSLSites(SLSites[] SLSite, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessDocumentTypes(DocumentTypes[] DocumentType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLReasons(SLReasons[] SLReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSInspectTypes(FSInspectTypes[] FSInspectType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLInvparms(SLInvparms[] SLInvparm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSApptStats(FSApptStats[] FSApptStat, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSMeasTypeResps(FSMeasTypeResps[] FSMeasTypeResp, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSMiscCodes(FSMiscCodes[] FSMiscCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSOperCodes(FSOperCodes[] FSOperCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSParms(FSParms[] FSParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Partners and partner areas are separate methods, so each array is handled on its own
        /// call.
        /// </summary>
        Task ProcessFSPartners(FSPartners[] FSPartner, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSPartnerAreas(FSPartnerAreas[] FSPartnerArea, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSPayTypes(FSPayTypes[] FSPayType, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSPriorCodes(FSPriorCodes[] FSPriorCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSStatCodes(FSStatCodes[] FSStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSUnits(FSUnits[] FSUnit, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSUnitStatCodes(FSUnitStatCodes[] FSUnitStatCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSWorkCodes(FSWorkCodes[] FSWorkCode, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Customers, items, item warehouses, item locations and lot locations each get their own
        /// call, with the same files list and status.
        /// </summary>
        Task ProcessSLCustomers(SLCustomers[] SLCustomer, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLItems(SLItems[] SLItem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLItemWhses(SLItemWhses[] SLItemWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLItemLocs(SLItemLocs[] SLItemLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLLotLocs(SLLotLocs[] SLLotLoc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLUMs(SLUMs[] SLUM, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessLocalCustomRecords(LocalCustomRecords[] LocalCustomRecord, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// This method returns a bool, but the child collection and link methods that follow return
        /// a plain Task, so only this step gives the caller a result to check.
        /// </summary>
        Task<bool> ProcessSLMobileDeviceCollections(SLMobileDeviceIDOs[] SLMobileDeviceCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLMobileDeviceChildCollections(SLMobileDeviceChildIDOs[] SLMobileDeviceChildCollection, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLMobileDeviceCollectionLinks(SLMobileDeviceIDOLinks[] SLMobileDeviceCollectionLink, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLWhses(SLWhses[] SLWhse, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Document views and object notes follow the same pattern: one array per call, with the
        /// shared files list and status.
        /// </summary>
        Task ProcessDocumentObjectAndRefViews(DocumentObjectAndRefViews[] DocumentObjectAndRefView, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessSLObjectNotes(SLObjectNotes[] SLObjectNote, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSConfigs(FSConfigs[] FSConfig, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Incidents, schedules and service orders return a bool, so a caller can test the outcome
        /// of these header records before handling the service order children below.
        /// </summary>
        Task<bool> ProcessFSIncidents(FSIncidents[] FSIncident, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task<bool> ProcessFSSchedules(FSSchedules[] FSSchedule, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task<bool> ProcessFSSROs(FSSROs[] FSSRO, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Each service order child record type has its own method returning a plain Task: lines,
        /// operations, inspections, materials, labor, misc entries and serials.
        /// </summary>
        Task ProcessFSSROLines(FSSROLines[] FSSROLine, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROOpers(FSSROOpers[] FSSROOper, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROInspects(FSSROInspects[] FSSROInspect, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROMatls(FSSROMatls[] FSSROMatl, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROLabors(FSSROLabors[] FSSROLabor, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROMiscs(FSSROMiscs[] FSSROMisc, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROSerials(FSSROSerials[] FSSROSerial, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// The CCI parameter, system and card arrays each have a separate method with the same
        /// files list and status parameters.
        /// </summary>
        Task ProcessCCIParms(CCIParms[] CCIParm, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessCCISystems(CCISystems[] CCISystem, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessCCICards(CCICards[] CCICard, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Reasons, resolutions and their spec records, plus incident and service order reasons,
        /// each get one method per array type.
        /// </summary>
        Task ProcessFSReasons(FSReasons[] FSReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSReasonSpecs(FSReasonSpecs[] FSReasonSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSResolutions(FSResolutions[] FSResolution, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSResolutionSpecs(FSResolutionSpecs[] FSResolutionSpec, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSIncReasons(FSIncReasons[] FSIncReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        Task ProcessFSSROReasons(FSSROReasons[] FSSROReason, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
        /// <summary>
        /// Takes only the files list and SyncStatus; no downloaded array is passed in, unlike every
        /// other method here.
        /// </summary>
        Task ProcessCachedRecordsAsync(List<LOCAL_FilesToProcess> files, SyncStatus syncStatus);
    }

}
