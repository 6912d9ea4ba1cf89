/*
 * Shows alerts and writes log messages; WriteToLogAsync returns void, so it cannot be awaited.
 */
namespace ZenlaTix.Interfaces
{
    public interface ILogger
    {
        void DoAlert(string title, string message);
        void WriteToLogAsync(bool bException, string message);
    }
}
