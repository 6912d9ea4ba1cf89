/*
 * Platform query for how much background execution time remains.
 */
namespace ZenlaTix.Interfaces
{
    public interface IBackgroundProcessing
    {
        double GetBackgroundTimeRemaining();
    }
}
