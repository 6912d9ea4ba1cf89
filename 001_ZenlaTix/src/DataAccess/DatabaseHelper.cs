/*
 * Helps build SQLite statements: a WHERE clause from a dictionary of column keys and raw SQL value
 * fragments, bracket quoting of identifiers, and a check for whether a database file exists.
 * DbExists asks the platform IDatabaseConnection registered in Xamarin's DependencyService, and
 * any failure there is logged and reported as false.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ZenlaTix.DataAccess
{
    public class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Values are inserted as SQL text, so callers quote them. Each value picks its operator:
        /// empty gives IS NULL; a leading "(" gives IN; a leading "IS NOT" is appended after the
        /// key; a leading "'%" or trailing "%'" gives LIKE; anything else gives "=". Terms are
        /// joined with AND in dictionary order. For example {Cust:"'C1'", Stat:""} yields Cust='C1'
        /// AND Stat IS NULL. A null or empty dictionary yields an empty string.
        /// </summary>
        public string BuildWhere(Dictionary<string, string> keys)
        {
            string result = "";
            if(keys == null)
            {
                return "";
            }
            foreach (KeyValuePair<string, string> entry in keys)
            {
                if (result == "")
                {
                    result = string.IsNullOrEmpty(entry.Value) ? $"{entry.Key} IS NULL" : (entry.Value.StartsWith("(") ? $"{entry.Key} IN {entry.Value}" : (entry.Value.StartsWith("IS NOT") ? $"{entry.Key} {entry.Value}" : (entry.Value.StartsWith("'%") || entry.Value.EndsWith("%'")) ? $"{entry.Key} LIKE {entry.Value}" : $"{entry.Key}={entry.Value}"));
                }
                else
                {
                    result = string.IsNullOrEmpty(entry.Value) ? $"{result} AND {entry.Key} IS NULL" : (entry.Value.StartsWith("(")) ? $"{result} AND {entry.Key} IN {entry.Value}" : (entry.Value.StartsWith("IS NOT") ? $"{result} AND {entry.Key} {entry.Value}" : (entry.Value.StartsWith("'%") || entry.Value.EndsWith("%'")) ? $"{result} AND {entry.Key} LIKE {entry.Value}" : $"{result} AND {entry.Key}={entry.Value}");
                }
            }
            return result;
        }

        public bool DbExists(string config)
        {
            try
            {
                return DependencyService.Get<IDatabaseConnection>().DbExists(config);
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, nameof(DbExists), "Database check for " + config + " " + e.Message);
                return false;
            }
        }

        public string SQLQuoted(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Closing brackets are doubled, then the name is wrapped, so a]b becomes [a]]b].
            value = value.Replace("[", "[[");
            value = value.Replace("]", "]]");
            value = "[" + value + "]";
            return value;
        }
    }
}
