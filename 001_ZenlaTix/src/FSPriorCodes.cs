/*
 * Maps rows of the FSPriorCodes table, each a code with its description; each setter stores its
 * value and then calls OnPropertyChanged, and CompareTo orders rows by PriorCode.
 */
using ZenlaTix.DataAccess;
using SQLite;
using System;
using System.ComponentModel;

namespace ZenlaTix
{
  [Table("FSPriorCodes")]
  public class FSPriorCodes : BaseData, IComparable<FSPriorCodes>
  {
    public int CompareTo(FSPriorCodes other)
    {
      // String.Compare is case-sensitive and culture-aware, unlike the NOCASE column, so in-memory
      // order can differ from database order; a null PriorCode sorts first, and other must not be
      // null.
      if (String.Compare(this.PriorCode, other.PriorCode) < 0)
      {
        return -1;
      }
      else if (String.Compare(this.PriorCode, other.PriorCode) == 0)
      {
        return 0;
      }
      else
      {
        return 1;
      }
    }

    string _priorCode;
    [Collation("NOCASE")]
    public string PriorCode
    {
      get
      {
        return _priorCode;
      }
      set
      {
        _priorCode = value;
        OnPropertyChanged("PriorCode");
      }
    }

    string _description;
    public string Description
    {
      get
      {
        return _description;
      }
      set
      {
        _description = value;
        OnPropertyChanged("Description");
      }
    }

    private void PostProcess(object sender, EventArgs e)
    {
      if (sender == null)
      {
        return;
      }
      FSPriorCodes oItem = (FSPriorCodes)sender;
    }

    public FSPriorCodes()
    {
    }
  }
}
