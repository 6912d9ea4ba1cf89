/*
 * Creates LocalCrud stores for local table types, using the type's class name as the table name.
 * The overloads differ only in where the database helper and logger come from. The helper-only
 * overload builds its logger on that same helper.
 */
using ZenlaTix.Database;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Factory
{
    public static class LocalCrudFactory<T> where T : ILocalBase, new()
    {
        public static IDatabaseCrud<T> Create()
        {
            IDatabaseHelper dbHelper = DatabaseHelperFactory.Create();
            return new LocalCrud<T>(typeof(T).Name, dbHelper, LoggerFactory.Create(dbHelper));
        }

        public static IDatabaseCrud<T> Create(IDatabaseHelper helper)
        {
            return new LocalCrud<T>(typeof(T).Name, helper, LoggerFactory.Create(helper));
        }

        public static IDatabaseCrud<T> Create(IDatabaseHelper helper, ILogger logger)
        {
            return new LocalCrud<T>(typeof(T).Name, helper, logger);
        }
    }
}
