namespace ZenlaTix.Interfaces
{
    /// <summary>
    /// this interface must be present in the context of the PCL and in each platform
    /// using Dependency Injection, you can access the platform specific implementations
    /// the implementations must be registered via the container
    /// </summary>
    public interface IDatabaseSetup
    {
        /// <summary>
        /// DoConversion decides whether existing data is converted during setup.
        /// </summary>
        bool SetupDatabase(bool DoConversion);
        /// <summary>
        /// Creates the tables and reports success.
        /// </summary>
        bool SetupTables();
        /// <summary>
        /// Applies schema patches to an existing database.
        /// </summary>
        bool ApplyPatches();
    }
}
