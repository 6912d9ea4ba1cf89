/*
 * Declares date formatting for JSON and SQL text, with nullable overloads, plus single-quote
 * escaping of SQL string literals.
 */
using System;

namespace ZenlaTix.Interfaces
{
    public interface IDataFormatter
    {
        string JSONDate(DateTime? date);
        string JSONDate(DateTime date);
        string SQLDate(DateTime? date, bool skipQuote = false, bool skipTime = false);
        string SQLDate(DateTime date, bool skipQuote = false, bool skipTime = false);
        string ValueQuoted(string value);


    }
}
