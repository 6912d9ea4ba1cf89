/*
 * Compares, formats, reads and writes object properties by type and name through reflection.
 * Change detection can treat values as equal when they differ only in ways the app stores loosely.
 * Strings are compared ignoring case. Byte arrays are compared element by element. Dates arrive as
 * "yyyyMMdd HH:mm:ss.fff" text and are compared after TrimMilliseconds. Decimals are parsed and
 * compared after RoundPlaces(2). GetFormattedValue writes dates in that same pattern and byte
 * arrays as Base64. The property getter and setter swallow every failure, so callers get null or
 * nothing rather than exceptions.
 */
using ZenlaTix.Interfaces;
using ExtensionMethods;
using System;
using System.Globalization;
using System.Linq;

namespace ZenlaTix.DataAccess
{
    public class ReflectionHelper : IReflectionHelper
    {
        #region Fields

        private readonly ILogger Logger;

        #endregion
        #region Constructors

        public ReflectionHelper(ILogger logger) {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion
        #region Public Methods

        public bool IsEqualTo(Type type, object oldValue, object newValue)
        {
            // Null handling comes first: two nulls are equal and exactly one null is unequal, so
            // the typed branches below never see null.
            if (oldValue == null && newValue == null)
            {
                return true;
            }
            else if ((oldValue != null && newValue == null) || (oldValue == null && newValue != null))
            {
                return false;
            }
            else if (type == typeof(string))
            {
                return IsEqual(oldValue.ToString(), newValue.ToString());
            }
            else if (type == typeof(byte[]))
            {
                return IsEqual((byte[])oldValue, (byte[])newValue);
            }
            else if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                //Compare both values without milliseconds
                try
                {
                    // Both values must already be text in this exact pattern, as GetFormattedValue
                    // produces. Any other text throws, is logged as informational, and counts as
                    // unequal.
                    var oldDt = DateTime.ParseExact(oldValue.ToString(), "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    var newDt = DateTime.ParseExact(newValue.ToString(), "yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    return IsEqual(oldDt, newDt);
                }
                catch (Exception e)
                {
                    Logger.WriteToLogAsync(false, e.Message);
                    return false;
                }
            }
            else if (type == typeof(decimal) || type == typeof(decimal?))
            {
                //Round both values to 2 decimals
                decimal.TryParse(oldValue.ToString(), out var oldDec);
                // A failed TryParse leaves 0, so unparsable text compares equal to "0" or to any
                // other unparsable text.
                decimal.TryParse(newValue.ToString(), out var newDec);
                return IsEqual(oldDec, newDec);
            }
            else
            {
                // Falls back to object.Equals, so boxed values of different numeric types, such as
                // an int 5 and a long 5, are not equal.
                return oldValue.Equals(newValue);
            }
        }

        public string GetFormattedValue(Type type, object value)
        {
            if (value == null)
            {
                return null;
            }
            else if (type == typeof(byte[]))
            {
                // A DateTime value is first turned to text with its own ToString and re-parsed
                // with DateTime.Parse, both culture dependent, before being rewritten invariantly.
                return Convert.ToBase64String((byte[])value);
            }
            else if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                //yyyyMMdd HH:mm:ss.fff
                return DateTime.Parse(value.ToString()).ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            else if (type == typeof(decimal) || type == typeof(decimal?))
            {
                // Unparsable decimal text becomes "0", and the result uses current-culture
                // ToString.
                decimal.TryParse(value.ToString(), out var newDec);
                return newDec.ToString();
            }

            return value.ToString();
        }

        public object GetValue(object target, string property)
        {
            try
            {
                // GetProperty(string) finds only public properties, with case-sensitive names. A
                // missing name, a null target or a throwing getter all return null, just as a
                // property holding null does.
                var vType = target.GetType().GetProperty(property);
                if (vType != null)
                {
                    return vType.GetValue(target);
                }

                return null;
            }
            catch (Exception)
            {
                //Ignore
                return null;
            }
        }

        public void SetValue(object target, string property, object value)
        {
            try
            {
                var prop = target.GetType().GetProperty(property);
                // A missing property is skipped. A value of the wrong type or a failing setter
                // throws, and the exception is swallowed, leaving the target unchanged.
                prop?.SetValue(target, value, null);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        #endregion
        #region Helpers

        private bool IsEqual(string oldValue, string newValue)
        {
            // Case is folded with ToLower, so "ABC" and "abc" match.
            return oldValue.ToLower() == newValue.ToLower();
        }

        private bool IsEqual(byte[] oldValue, byte[] newValue)
        {
            return oldValue.SequenceEqual(newValue);
        }

        private bool IsEqual(DateTime oldValue, DateTime newValue)
        {
            var oldDate = oldValue.TrimMilliseconds();
            var newDate = newValue.TrimMilliseconds();
            return oldDate.Equals(newDate);
        }

        private bool IsEqual(decimal oldValue, decimal newValue)
        {
            var or = oldValue.RoundPlaces(2);
            var nr = newValue.RoundPlaces(2);
            return or.Equals(nr);
        }

        #endregion
    }
}
