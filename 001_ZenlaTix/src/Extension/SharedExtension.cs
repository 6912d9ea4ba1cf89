using System;
using System.Reflection;

namespace ZenlaTix
{
    public static class SharedExtension
    {
        /// <summary>
        /// The index of the property with this exact name, or -1.
        /// </summary>
        public static int IndexOf(this PropertyInfo[] properties, string name)
        {
            return Array.FindIndex(properties, p => p.Name == name);
        }

        /// <summary>
        /// The index of the item in the array, or -1.
        /// </summary>
        public static int IndexOf<T>(this T[] items, T item)
        {
            return Array.IndexOf(items, item);
        }

        /// <summary>
        /// The value as an SQL string literal, as Shared.ValueQuoted gives it.
        /// </summary>
        public static string ValueQuoted(this string value)
        {
            return Shared.ValueQuoted(value);
        }
    }
}
