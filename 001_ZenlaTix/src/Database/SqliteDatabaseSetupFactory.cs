/*
 * Builds an IDatabaseSetup backed by SqliteDatabaseSetup for the given stored schema level.
 */
using ZenlaTix.Interfaces;

namespace ZenlaTix.Database
{
    public class SqliteDatabaseSetupFactory
    {
        public static IDatabaseSetup Create(int schemaLevel)
        {
            return new SqliteDatabaseSetup(schemaLevel);
        }
    }
}
