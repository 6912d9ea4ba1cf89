/*
 * Declares tolerant conversions of values to numbers, dates and booleans, plus 1 or 0 text for
 * booleans.
 */
using System;

namespace ZenlaTix.Interfaces
{
    public interface IConversion
    {
        int GetInteger(string value);
        decimal GetDecimal(object value);
        long GetLong(object value);
        double GetDouble(object value);
        DateTime GetDate(object value);
        bool GetBoolean(object value);
        string ToSQLBool(Boolean Value);

    }
}
