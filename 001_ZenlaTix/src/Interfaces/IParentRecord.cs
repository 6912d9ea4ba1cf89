
/*
 * Exposes a parent record as an untyped object, together with its RowPointer string.
 */
namespace ZenlaTix.Interfaces
{
    public interface IParentRecord
    {
        object Record { get; }
        string RowPointer { get; }
    }
}
