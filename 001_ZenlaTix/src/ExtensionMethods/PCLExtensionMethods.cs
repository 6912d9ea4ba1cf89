using System;

namespace ExtensionMethods
{
    public static class PCLExtensionMethods
    {
        /// <summary>
        /// Trims milliseconds off of a datetime object
        /// </summary>
        /// <param name="date">The DateTime object to trim milliseconds off of</param>
        /// <returns>The trimmed DateTime object</returns>
        public static DateTime TrimMilliseconds(this DateTime date)
        {
            // Only the millisecond part is subtracted and finer ticks stay, so 10:00:00.1234567
            // becomes 10:00:00.0004567. The Kind is kept.
            return date.AddMilliseconds(-1 * date.Millisecond);
        }

        /// <summary>
        /// Rounds a decimal to the specified number of places
        /// </summary>
        /// <param name="dec">The decimal to round</param>
        /// <param name="places">The number of places to round</param>
        /// <returns>The rounded decimal</returns>
        public static decimal RoundPlaces(this decimal dec, int places)
        {
            // Zero is returned as is, so its scale survives: 0.000M stays 0.000M rather than
            // becoming 0.00M.
            if (dec == 0M)
                return dec;

            // Math.Round defaults to banker's rounding, so 2.345M to 2 places gives 2.34M.
            return Math.Round(dec, places);
        }

        /// <summary>
        /// Rounds a nullable decimal to the specified number of places
        /// </summary>
        /// <param name="dec">The nullable decimal to round</param>
        /// <param name="places">The number of places to round</param>
        /// <returns>The rounded decimal if the decimal has a value, else 0.00</returns>
        public static decimal RoundPlaces(this decimal? dec, int places)
        {
            // Null gives zero rather than throwing.
            if(dec == null)
                return 0M;

            return Math.Round((decimal)dec, places);
        }
    }
}
