/*
 * Finds and opens SQLite database files named after a configuration string in the app's personal
 * folder. The plain database is <config>.db3 and the keyed one is <config>_encrypted.db3. A
 * non-empty password selects the keyed file. DbConnection and DbConnectionAsync open files with
 * ReadWrite but not Create, so they only open a file that already exists, while
 * DbConnectionWithCreate adds Create and may make a new keyed file. Failures are caught and turned
 * into false or null, so callers must check for null instead of expecting an exception.
 */
using System;
using System.IO;
using Android.Content;
using Java.Lang;
using SQLite;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.DatabaseConnection_Android))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Implements IDatabaseConnection; the assembly Dependency attribute above registers it so
    /// Xamarin.Forms DependencyService can create it.
    /// </summary>
    public class DatabaseConnection_Android : IDatabaseConnection
    {
        /// <summary>
        /// Takes the base name without extension. DbExists("sales") checks
        /// &lt;personal&gt;/sales.db3, and the connection methods pass "sales_encrypted" to test
        /// the keyed file. Any exception is logged and reported as absent.
        /// </summary>
        public bool DbExists(string config)
        {
            try
            {
                string path = string.Concat(config, ".db3");
                // Every method here builds its path from this same folder, so the name alone
                // decides which file is used.
                var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                var fullPath = Path.Combine(docsPath, path);
                return File.Exists(fullPath);
            }
            catch (Java.Lang.Exception je)
            {
                Shared.WriteToLog(true, "DbExists_Java", je.Message);
                return false;
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "DbExists", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The password decides the file. With config "sales" and pwd "x", it opens
        /// sales_encrypted.db3 keyed with "x", or returns null if that file is missing. With a null
        /// or empty pwd, it opens sales.db3 without a key; because Create is not set, a missing
        /// plain file fails to open and also comes back as null.
        /// </summary>
        public SQLiteConnection DbConnection(string config, string pwd)
        {
            try
            {
                if (!string.IsNullOrEmpty(pwd))
                {
                    if (DbExists(string.Concat(config, "_encrypted")))
                    {
                        string path = string.Concat(config, "_encrypted.db3");
                        var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                        var fullPath = Path.Combine(docsPath, path);
                        // FullMutex opens SQLite in serialized mode, so the one connection may be
                        // used from several threads.
                        var connection = new SQLite.SQLiteConnection(new SQLite.SQLiteConnectionString(fullPath, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex, true, key: pwd, dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff"));
                        return connection;
                    }
                    else
                        return null;
                }
                else
                {
                    string path = string.Concat(config, ".db3");
                    var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                    var fullPath = Path.Combine(docsPath, path);
                    var connection = new SQLite.SQLiteConnection(new SQLite.SQLiteConnectionString(fullPath, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex, true, dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff"));
                    return connection;
                }
            }
            catch (Java.Lang.Exception je)
            {
                Shared.WriteToLog(true, "DatabaseConnection_Java", je.Message);
                return null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Follows DbConnection branch for branch, with the same file choice, flags and null
        /// results, but returns an SQLiteAsyncConnection for callers that await their queries.
        /// </summary>
        public SQLiteAsyncConnection DbConnectionAsync(string config, string pwd)
        {
            try
            {
                if (!string.IsNullOrEmpty(pwd))
                {
                    if (DbExists(string.Concat(config, "_encrypted")))
                    {
                        string path = string.Concat(config, "_encrypted.db3");
                        var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                        var fullPath = Path.Combine(docsPath, path);
                        var connection = new SQLite.SQLiteAsyncConnection(new SQLite.SQLiteConnectionString(fullPath, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex, true, key: pwd, dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff"));
                        return connection;
                    }
                    else
                        return null;
                }
                else
                {
                    string path = string.Concat(config, ".db3");
                    var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                    var fullPath = Path.Combine(docsPath, path);
                    var connection = new SQLite.SQLiteAsyncConnection(new SQLiteConnectionString(fullPath, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex, true, dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff"));
                    return connection;
                }
            }
            catch (Java.Lang.Exception je)
            {
                Shared.WriteToLog(true, "DatabaseConnectionAsync_Java", je.Message);
                return null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Only the keyed database is opened here. Create makes sales_encrypted.db3 if it is
        /// absent, so this is the path that can bring a new encrypted file into being. A null or
        /// empty pwd returns null, so no plain database is created by this method.
        /// </summary>
        public SQLiteConnection DbConnectionWithCreate(string config, string pwd)
        {
            try
            {
                if (!string.IsNullOrEmpty(pwd))
                {
                    {
                        string path = string.Concat(config, "_encrypted.db3");
                        var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                        var fullPath = Path.Combine(docsPath, path);
                        var connection = new SQLite.SQLiteConnection(new SQLite.SQLiteConnectionString(fullPath, SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex, true, key: pwd, dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff"));
                        return connection;
                    }
                }
                else
                    return null;
            }
            catch (Java.Lang.Exception je)
            {
                Shared.WriteToLog(true, "DbConnectionWithCreate_Java", je.Message);
                return null;
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "DbConnectionWithCreate", ex.Message);
                return null;
            }
        }
        /// <summary>
        /// dbName must include any suffix: DeleteDb("sales_encrypted") removes sales_encrypted.db3.
        /// File.Delete does not throw for a missing file, and other errors are logged and
        /// swallowed.
        /// </summary>
        public void DeleteDb(string dbName)
        {
            try
            {
                string path = string.Concat(dbName, ".db3");
                var docsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                var fullPath = Path.Combine(docsPath, path);
                System.IO.File.Delete(fullPath);
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(false, "DeleteDb", ex.Message);
                return;
            }
        }
    }
}
