/*
 * Compare two DateTime values strictly, so equal times make both LaterThan and EarlierThan return
 * false.
 */
using System;

namespace ZenlaTix.Extension
{
    public static class GenericExtension
    {
        public static bool LaterThan(this DateTime dt, DateTime newDate)
        {
            return dt > newDate;
        }

        public static bool EarlierThan(this DateTime dt, DateTime newDate)
        {
            return dt < newDate;
        }
    }
}
