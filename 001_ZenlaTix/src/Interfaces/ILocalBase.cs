/*
 * Marks local records that expose a read-only RowPointer string.
 */
namespace ZenlaTix.Interfaces
{
    public interface ILocalBase
    {
        string RowPointer { get; }      
    }
}
