/*
 * Maps rows of the FSReasonSpecs table as plain auto-properties, each a specific reason under a
 * general ReasonGen with a duration and its units; CompareTo sorts by ReasonGen, then ReasonSpec.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;
using System.ComponentModel;

namespace ZenlaTix
{
  [Table("FSReasonSpecs")]
  public class FSReasonSpecs : BaseData, IComparable<FSReasonSpecs>
  {
    public int CompareTo(FSReasonSpecs other)
    {
      if (String.Compare(this.ReasonGen, other.ReasonGen) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.ReasonGen, other.ReasonGen) == 0)
      {
        // Only a ReasonGen tie reaches here, so specs "X"/"B" and "X"/"A" order the "A" row first;
        // both keys use case-sensitive String.Compare.
        if (String.Compare(this.ReasonSpec, other.ReasonSpec) < 0)
        {
          return -1;
        }
        else if (String.Compare(this.ReasonSpec, other.ReasonSpec) == 0)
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
    public string ReasonGen { get; set; }
    public string Description { get; set; }
    [Collation("NOCASE")]
    public string ReasonSpec { get; set; }
    public decimal Duration { get; set; }
    public string DurationUnits { get; set; }
    public string ReasonActivities { get; set; }

    public FSReasonSpecs()
    {
    }
  }
}
