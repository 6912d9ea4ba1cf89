/*
 * Maps rows of the FSResolutions table, a general resolution code and its description, ordered by
 * ResCodeGen alone through case-sensitive String.Compare despite the column's NOCASE collation.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;
using System.ComponentModel;

namespace ZenlaTix
{
  [Table("FSResolutions")]
  public class FSResolutions : BaseData, IComparable<FSResolutions>
  {
    public int CompareTo(FSResolutions other)
    {
      if (String.Compare(this.ResCodeGen, other.ResCodeGen) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.ResCodeGen, other.ResCodeGen) == 0)
      {
        return 0;
      }
      else
      {
        return 1;
      }
    }

    [Collation("NOCASE")]
    public string ResCodeGen { get; set; }
    public string Description { get; set; }

    public FSResolutions()
    {
    }
  }
}
