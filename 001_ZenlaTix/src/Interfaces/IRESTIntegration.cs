/*
 * Declares the server-side counterpart to the local store for records of type T. It covers
 * building REST query strings, syncing and downloading records, uploading changes, running server
 * methods, and checking and recording conflicts. Two events report post-processing. SetFilter
 * returns nothing, so the filter is held as state for later calls, while several calls accept a
 * FilterOveride dictionary for a single call.
 */
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IRESTIntegration<T>
    {
        event EventHandler PostProcess;
        event PostProcessEventHandler PostProcessAll;

        void SetFilter(Dictionary<string, string> FilterDict);
        string BuildWhere(Dictionary<string, string> keys);
        /// <summary>
        /// The overload that takes string properties returns one string; the one that takes
        /// PropertyInfo returns a list of strings and accepts an optional bookmark.
        /// </summary>
        string BuildRestString(string ido, List<string> properties, string filter, int rowcap);
        List<string> BuildRestString(string ido, List<PropertyInfo> properties, string filter, int rowcap, string bookmark = null);
        Task<bool> DeleteRecord(string itemID, string rowPointer);
        Task<DataResponse> UploadChanges(List<T> records);
        Task<bool> SyncRecordsAsync(Dictionary<string, string> FilterOveride = null, int rowCap = 0, string IDOOverride = null);
        Task<List<T>> GetRecordsAsync(Dictionary<string, string> FilterOveride = null);
        Task<DataSync> GetRecordsCheckAsync(Dictionary<string, string> FilterOveride = null);
        Task<REST.DownloadFileResult> DownLoadFileStream(string ido, string property, string refRowPointer);
        Task<DataResponse> UploadRecordAsync(T record);
        /// <summary>
        /// Takes a CancellationTokenSource rather than a CancellationToken, and it defaults to
        /// null.
        /// </summary>
        Task<MethodResponse> RunMethodAsync(string ido, string preMethod, string parms, System.Threading.CancellationTokenSource cancellationToken = null);
        Task<MethodResponse> RunPreUploadMethod(RestService _rs, PreUploadMethod preUploadMethod, Dictionary<string, IDOProperties> uploadValues, bool removeComma, bool includeOptional);
        /// <summary>
        /// Tests a string for integer form and returns a bool.
        /// </summary>
        bool IsInteger(string value);
        void ClearModified(IEnumerable<LOCAL_ModifiedFields> mFields);
        void ClearConflicts(IEnumerable<LOCAL_Conflicts> confs);
        /// <summary>
        /// Takes the sync result, the conflict data, the values being uploaded, a message and the
        /// modified fields, and returns a bool.
        /// </summary>
        Task<bool> ConflictCheck(DataSync result, DataUpload conflictData, Dictionary<string, IDOProperties> uploadValues, string message, IEnumerable<LOCAL_ModifiedFields> mFields);
        /// <summary>
        /// CreateInformationalConflict takes the record's rowPointer, while CreateConflict below
        /// takes a headerRowPointer instead.
        /// </summary>
        void CreateInformationalConflict(Dictionary<string, IDOProperties> uploadValues, PropertyInfo propInfo, string hostValue, string message, string itemID, string rowPointer, string AltReference);
        void CreateConflict(Dictionary<string, IDOProperties> uploadValues, PropertyInfo propInfo, string hostValue, string message, string itemID, string AltReference, string headerRowPointer);
        Task<bool> ProcessResults(DataSync result, string rowpointer = null);
        List<T> GetResults(DataSync result);
    }
}
