/*
 * Builds an unsaved LOCAL_Log row with the given time, location and message, keyed by a new GUID
 * row pointer.
 */
using System;
namespace ZenlaTix.Factory
{
    public static class LocalLogFactory
    {
        public static LOCAL_Log Create(DateTime timeStamp, string location, string message)
        {
            LOCAL_Log record = new LOCAL_Log();
            record.TimeStamp = timeStamp;
            record.Location = location;
            record.RowPointer = System.Guid.NewGuid().ToString();
            record.Message = message;
            return record;
        }
    }
}
