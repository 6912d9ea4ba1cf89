/*
 * Turns loosely typed values into ints, decimals, longs, doubles, dates and booleans by parsing
 * their text. On null or unparsable input each method catches the exception and returns the type's
 * default instead: 0, false or DateTime.MinValue. Because of that, callers cannot tell a real zero
 * or false from bad input. The numeric and date parses use the current culture.
 */
using ZenlaTix.Interfaces;
using System;

namespace ZenlaTix.DataAccess
{
    public class DataConverter : IConversion
    {
        public int GetInteger(string value)
        {
            try
            {
                // A null string throws inside int.Parse and lands in the catch, so null gives 0
                // just as text like "abc" does.
                return int.Parse(value);
            }
            catch
            {
                return 0;
            }
        }

        public decimal GetDecimal(object value)
        {
            try
            {
                return decimal.Parse(value?.ToString());
            }
            catch
            {
                return 0;
            }
        }

        public long GetLong(object value)
        {
            try
            {
                return long.Parse(value?.ToString());
            }
            catch
            {
                return 0;
            }
        }

        public double GetDouble(object value)
        {
            try
            {
                // A null value throws at ToString here and is caught, so null gives 0.0, as the
                // null-conditional versions above also do.
                return double.Parse(value.ToString());
            }
            catch
            {
                return 0;
            }
        }

        public DateTime GetDate(object value)
        {
            try
            {
                return DateTime.Parse(value.ToString());
            }
            catch
            {
                return new DateTime();
            }
        }

        public bool GetBoolean(object value)
        {
            try
            {
                // bool.Parse accepts only "True" or "False" (any case, with surrounding
                // whitespace), so stored "1" or "yes" gives false.
                return bool.Parse(value.ToString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renders a boolean as the text 1 or 0 for use in SQL statements.
        /// </summary>
        public string ToSQLBool(Boolean Value){ return (Value) ? "1" : "0"; }

    }
}
