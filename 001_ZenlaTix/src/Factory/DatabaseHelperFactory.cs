/*
 * Each call returns a new DatabaseHelper, typed as the IDatabaseHelper interface.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Factory
{
    public static class DatabaseHelperFactory
    {
        public static IDatabaseHelper Create()
        {
            return new DatabaseHelper();
        }

    }
}
