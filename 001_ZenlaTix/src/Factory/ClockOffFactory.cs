/*
 * Wires up a ClockOff process whose settings store and logger share one database helper, created
 * anew on each call.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.Process;

namespace ZenlaTix.Factory
{
    public static class ClockOffFactory
    {
        public static IClockOff Create()
        {
            IDatabaseHelper databaseHelper = DatabaseHelperFactory.Create();
            ILogger logger = LoggerFactory.Create(databaseHelper);

            var crud = LocalCrudFactory<LOCAL_Settings>.Create(databaseHelper, logger);

            return new ClockOff(crud, logger);
        }
    }
}
