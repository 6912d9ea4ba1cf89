/*
 * Maps rows of the FSReasons table and orders them by ReasonGen alone with case-sensitive
 * String.Compare, so rows that share a ReasonGen compare as 0 whatever their other fields.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;
using System.ComponentModel;

namespace ZenlaTix
{
  [Table("FSReasons")]
  public class FSReasons : BaseData, IComparable<FSReasons>
  {
    public int CompareTo(FSReasons other)
    {
      if (String.Compare(this.ReasonGen, other.ReasonGen) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.ReasonGen, other.ReasonGen) == 0)
      {
        return 0;
      }
      else
      {
        return 1;
      }
    }

    [Collation("NOCASE")]
    public string ReasonGen { get; set; }
    public string Description { get; set; }
    public string ReasonActivities { get; set; }

    public FSReasons()
    {
    }
  }
}
