/*
 * Lets a child record type report its parent record and row pointer.
 */
namespace ZenlaTix.Interfaces
{
    public interface IChildTable
    {
        IParentRecord GetParent(object child);
    }
}
