/*
 * Implements ILogger with empty methods, so every alert and log message passed in is discarded.
 */
using ZenlaTix.Interfaces;

namespace ZenlaTix.Database
{
    public class NullLogger : ILogger
    {
        public void DoAlert(string title, string message)
        {
          ;
        }

        public void WriteToLogAsync(bool bException, string message)
        {
            ;
        }
    }
}
