/*
 * Builds a SQLite logger whose detail level comes from the local settings, read through the same
 * database helper.
 */
using ZenlaTix.Database;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Factory
{
    public static class LoggerFactory
    {
        public static ILogger Create(IDatabaseHelper helper) {

            // The NullLogger stops LocalCrudFactory from building another logger here, which would
            // call back into this method.
            IDatabaseCrud<LOCAL_Log> logCrud = LocalCrudFactory<LOCAL_Log>.Create(helper, new NullLogger());
            LOCAL_Settings localSettings = LocalSettingsFactory.Create(helper);
            return new SqliteLogger(logCrud, localSettings.gLogDetailLevel);
        }
    }
}
