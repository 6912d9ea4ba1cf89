/*
 * Declares SQL helpers: a WHERE clause built from key pairs, value quoting, and a database
 * existence check.
 */
using System.Collections.Generic;

namespace ZenlaTix.Interfaces
{
    public interface IDatabaseHelper
    {
        string BuildWhere(Dictionary<string, string> keys);
        bool DbExists(string config);
        string SQLQuoted(string value);
    }
}
