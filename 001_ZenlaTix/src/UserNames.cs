/*
 * SQLite row mapping a user id to its description and login name, ordered by Username.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("UserNames")]
    public class UserNames : BaseData, IComparable<UserNames>
    {
        public string UserId { get; set; }
        public string UserDesc { get; set; }
        [Collation("NOCASE")]
        public string Username { get; set; }
        public UserNames()
        {
        }

        public int CompareTo(UserNames other)
        {
            // Culture-sensitive comparison, unlike the column's NOCASE collation; a null name
            // sorts first, and other must not be null.
            if (System.String.Compare(this.Username, other.Username) < 0)
            {
                return -1;
            }
            if (System.String.Compare(this.Username, other.Username) == 0)
            {
                return 0;
            }
            return 1;
        }
    }
}
