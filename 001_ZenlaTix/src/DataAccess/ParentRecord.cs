/*
 * Pairs a parent record object with its row pointer string. The constructor throws
 * ArgumentNullException if either value is null, so both are always set.
 */
using ZenlaTix.Interfaces;
using System;

namespace ZenlaTix.DataAccess
{
    public class ParentRecord : IParentRecord
    {
        public object Record { get; }
        public string RowPointer { get; }

        public ParentRecord(object record, string rowPointer)
        {
            Record = record ?? throw new ArgumentNullException(nameof(record));
            RowPointer = rowPointer ?? throw new ArgumentNullException(nameof(rowPointer));
        }
    }
}
