/*
 * Maps rows of the FSSignatures table, each a signature stored as bytes with its date, sequence
 * and name, tied to a reference by RefType, RefNum, RefLineSuf and RefRelease. CompareTo orders
 * rows by those four reference keys only.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;

namespace ZenlaTix
{
  [Table("FSSignatures")]
  public class FSSignatures : BaseData, IComparable<FSSignatures>
  {
    [Collation("NOCASE")]
    public string RefType { get; set; }
    [Collation("NOCASE")]
    public string RefNum { get; set; }
    /// <summary>
    /// These are plain ints here, unlike the nullable RefLineSuf and RefRelease on schedules, so an
    /// unset value reads 0.
    /// </summary>
    public int RefLineSuf { get; set; }
    public int RefRelease { get; set; }
    public DateTime SignatureDate { get; set; }
    public byte[] Signature { get; set; }
    public int Seq { get; set; }
    [MinimumVersion(2022, 4, 0, 0, 9, 999, 999, 999)]
    public string Name { get; set; }

    /// <summary>
    /// Seq, SignatureDate and Name are never compared, so two signatures on the same reference,
    /// such as Seq 1 and Seq 2, return 0. String keys use case-sensitive String.Compare, and other
    /// must not be null.
    /// </summary>
    public int CompareTo(FSSignatures other)
    {
      if (String.Compare(this.RefType, other.RefType) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.RefType, other.RefType) == 0)
      {
        if (String.Compare(this.RefNum, other.RefNum) < 0)
        {
          return -1;
        }
        else if (String.Compare(this.RefNum, other.RefNum) == 0)
        {
          if (this.RefLineSuf < other.RefLineSuf)
          {
            return -1;
          }
          else if (this.RefLineSuf == other.RefLineSuf)
          {
            if (this.RefRelease < other.RefRelease)
            {
              return -1;
            }
            else if (this.RefRelease == other.RefRelease)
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
    public FSSignatures()
    {
    }
  }
}
