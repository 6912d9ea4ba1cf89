using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Platform-specific connections will implement this interface.
    /// For each platform, a method should be registered in Xamarin.Forms.DependencyService.
    /// </summary>
    public interface IDatabaseConnection
    {
        /// <summary>
        /// Checks for existence of database file
        /// </summary>
        /// <param name="config">Name of database file. It is named in the global string kDatabaseName.</param>
        /// <returns>Yes if file exists on the phone.</returns>
        bool DbExists(string config);

        /// <summary>
        /// Creates a database connection.
        /// </summary>
        /// <param name="config">Name of database file. It is named in the global string kDatabaseName.</param>
        /// <param name="pwd"></param>
        /// <returns>A connection to a database on the local device.</returns>
        SQLiteConnection DbConnection(string config, string pwd);

        /// <summary>
        /// Creates a database connection.
        /// </summary>
        /// <param name="config">Name of database file. It is named in the global string kDatabaseName.</param>
        /// <param name="pwd"></param>
        /// <returns>A connection to a database on the local device.</returns>
        SQLiteAsyncConnection DbConnectionAsync(string config, string pwd);

        /// <summary>
        /// Creates a database connection, first creating database file if it does not exist.
        /// </summary>
        /// <param name="config">Name of database file. It is named in the global string kDatabaseName.</param>
        /// <param name="pwd"></param>
        /// <returns>A connection to a database on the local device.</returns>
        SQLiteConnection DbConnectionWithCreate(string config, string pwd);

        /// <summary>
        /// Deletes the database file.
        /// </summary>
        /// <param name="dbName"></param>
        void DeleteDb(string dbName);
    }
}
