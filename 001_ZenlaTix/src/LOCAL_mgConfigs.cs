/*
 * Wraps one configuration name as a row of LOCAL_mgConfigs and orders such rows by that name.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("LOCAL_mgConfigs")]
    public class LOCAL_mgConfigs: BaseData, IComparable<LOCAL_mgConfigs>
    {
        string _config;

        public string Config
        {
            get { return _config; }
            set
            {
                _config = value;
                this.OnPropertyChanged("Config");
            }
        }
        public LOCAL_mgConfigs()
        {
        }

        /// <summary>
        /// Assigns through the Config setter, so constructing an instance already calls
        /// OnPropertyChanged for "Config".
        /// </summary>
        public LOCAL_mgConfigs(string config)
        {
            this.Config = config;
        }

        /// <summary>
        /// Sorts ascending by Config using String.Compare, which is case-sensitive; a null Config
        /// sorts before any non-null one.
        /// </summary>
        public int CompareTo(LOCAL_mgConfigs other)
        {
            if (String.Compare(this.Config, other.Config) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.Config, other.Config) == 0)
            {
                return 0;
            }
            else return 1;
        }
    }
}
