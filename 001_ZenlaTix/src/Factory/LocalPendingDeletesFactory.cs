/*
 * Creates a pending-delete record for one row of an IDO, keyed by a new GUID.
 */
using System;

namespace ZenlaTix.Factory
{
    public static class LocalPendingDeletesFactory
    {
        public static LOCAL_PendingDeletes Create(string ido, string refRowPointer)
        {
            return new LOCAL_PendingDeletes(Guid.NewGuid().ToString(), ido, refRowPointer);
        }
    }
}
