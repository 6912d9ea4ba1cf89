/*
 * Declares processing of a sync response with files to process, updating a SyncStatus.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTix
{
    public interface IDataSync
    {
        Task<bool> ProcessResults(TransactionalDataResponse sync, List<LOCAL_FilesToProcess> files, SyncStatus syncStatus); 
    }
}
