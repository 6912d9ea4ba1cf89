using ZenlaTix.REST;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    /// <summary>
    /// Collects ids of related records seen during download so they can be fetched in one batch
    /// afterwards.
    /// </summary>
    public interface IDependentDataDownload
    {
        /// <summary>
        /// Table name and list of ids to download. 
        /// This object will be cleared after ProcessCachedRecordsAsync runs.
        /// </summary>
        IDictionary<string, IList<string>> DependentData { get; }
        /// <summary>
        /// Dictionary value caching
        /// </summary>
        void CacheValue(string Table, string value1, string value2);

        /// <summary>
        /// Processes the DependentData object.
        /// </summary>
        Task<(List<FSUnits> units, List<SLItems> items, List<SLCustomers> customers, List<FSSROInspects> inspections)> ProcessCachedRecordsAsync();
    }
}
