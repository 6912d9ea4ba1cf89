/*
 * Holds a table name with its total, modified and new row counts in memory, and sorts tables so
 * the ones with the most pending changes come first.
 */
using System;

namespace ZenlaTix
{
    public class LOCAL_TableCount : IComparable<LOCAL_TableCount>
    {
        public string TableName { get; set; }
        public int TotalCount { get; set; }
        public int ModifiedCount { get; set; }
        public int NewCount { get; set; }

        /// <summary>
        /// Sorts by higher ModifiedCount first, then higher NewCount, then TableName ascending. For
        /// example, (Mod 3, New 0) comes before (Mod 1, New 5), and two tables both at (2, 2) fall
        /// back to name order.
        /// </summary>
        public int CompareTo(LOCAL_TableCount other)
        {

            if (this.ModifiedCount > other.ModifiedCount)
            {
                return -1;
            }
            else if (this.ModifiedCount == other.ModifiedCount)
            {
                if (this.NewCount > other.NewCount)
                {
                    return -1;
                }
                else if (this.NewCount == other.NewCount)
                {
                    if (String.Compare(this.TableName, other.TableName) < 0)
                    {
                        return -1;
                    }
                    else if (String.Compare(this.TableName, other.TableName) == 0)
                    {
                        return 0;
                    }
                    else return 1;
                }
                else return 1;
            }
            else return 1;
        }
    }
}
