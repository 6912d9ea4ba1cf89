/*
 * Row shape for reading table names from SQLite's schema table; name starts empty.
 */
using SQLite;

namespace ZenlaTix
{
    class sqlite_master
    {
        public sqlite_master()
        {
            name = "";                        
        }
        public string name { get; set; }
    }
}
