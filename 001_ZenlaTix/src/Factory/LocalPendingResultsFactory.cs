/*
 * Wraps a batch of sync results in a new record keyed by a GUID and stamped with the current local
 * time.
 */
using System;

namespace ZenlaTix.Factory
{
    public static class LocalPendingResultsFactory
    {
        public static LOCAL_PendingResults Create(bool baseLevel, int syncSequence, string results, bool clearOld)
        {
            return new LOCAL_PendingResults(Guid.NewGuid().ToString(), syncSequence, DateTime.Now, results, baseLevel, clearOld);
        }
    }
}
