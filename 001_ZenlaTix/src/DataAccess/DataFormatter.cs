/*
 * Produces date text in two layouts and escapes SQL string literals. The JSON form is the compact
 * "yyyyMMdd HH:mm:ss.fff" pattern, which ReflectionHelper also parses and writes. The SQL form is
 * ISO-like, uses the invariant culture, and by default is wrapped through ValueQuoted. The
 * nullable overloads map a missing date to an empty string and otherwise defer to the non-null
 * overloads. Formatting errors are reported to the injected logger as exceptions, and the method
 * returns whatever text was built so far.
 */
using System;
using System.Globalization;
using ZenlaTix.Interfaces;

namespace ZenlaTix.DataAccess
{
    public class DataFormatter : IDataFormatter
    {
        #region Fields
        private readonly ILogger Logger;
        #endregion 
        #region Constructor
        
        public DataFormatter(ILogger logger)
        {
            // The logger is required because both formatting methods report failures through it.
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion
        public string JSONDate(DateTime? date)
        {
            if (!date.HasValue)
            {
                return "";
            }
            return JSONDate(date.Value);
        }

        public string JSONDate(DateTime date)
        {
            string result = "";
            try
            {
                // Uses the current culture, unlike SQLDate, so the time separator follows the
                // device settings.
                result = date.ToString("yyyyMMdd HH:mm:ss.fff");
                return result;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return result;
            }
        }

        public string SQLDate(DateTime? date, bool skipQuote = false, bool skipTime = false)
        {
            if (!date.HasValue)
            {
                return "";
            }
            return SQLDate(date.Value, skipQuote, skipTime);
        }

        public string SQLDate(DateTime date, bool skipQuote = false, bool skipTime = false)
        {
            string result = "";
            try
            {
                // skipTime drops the clock part entirely, giving only year-month-day with no T.
                if (skipTime)
                {
                    result = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                else
                {
                    result = date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
                // Quoting is on by default, so the result can be placed straight into a statement,
                // for example '…T14:07:09.123'.
                if (!(skipQuote))
                {
                    result = ValueQuoted(result);
                }
                return result;
            }
            catch (Exception e)
            {
                Logger.WriteToLogAsync(true, e.Message);
                return result;
            }
        }

        public string ValueQuoted(string value)
        {
            //For SQL statements
            //(http://www.sqlite.org/lang_expr.html  see "String Literals")
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            // Single quotes are doubled before wrapping: it's becomes 'it''s'. Null or empty input
            // returns an empty string, not '' .
            value = value.Replace("'", "''");
            value = "'" + value + "'";
            return value;
        }
    }
}
