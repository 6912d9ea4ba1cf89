/*
 * Maps rows of the FSResolutionSpecs table, each a specific code under a general ResCodeGen, and
 * orders them by ResCodeGen and then ResCodeSpec.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;
using System.ComponentModel;

namespace ZenlaTix
{
  [Table("FSResolutionSpecs")]
  public class FSResolutionSpecs : BaseData, IComparable<FSResolutionSpecs>
  {
    public int CompareTo(FSResolutionSpecs other)
    {
      if (String.Compare(this.ResCodeGen, other.ResCodeGen) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.ResCodeGen, other.ResCodeGen) == 0)
      {
        // Only a ResCodeGen tie reaches here; ResCodeSpec then decides, and a tie on both returns
        // 0 even if Description differs.
        if (String.Compare(this.ResCodeSpec, other.ResCodeSpec) < 0)
        {
          return -1;
        }
        else if (String.Compare(this.ResCodeSpec, other.ResCodeSpec) == 0)
        {
          return 0;
        }
        else
        {
          return 1;
        }
      }
      else
      {
        return 1;
      }
    }

    [Collation("NOCASE")]
    public string ResCodeGen { get; set; }
    public string Description { get; set; }
    [Collation("NOCASE")]
    public string ResCodeSpec { get; set; }

    public FSResolutionSpecs()
    {
    }
  }
}
