/*
 * Holds one inspection task row for an SRO line: stored measurement, range and result fields, plus
 * MeasureList, IsNumeric, IsList, IsFreeForm, ColorIndicator, EventsAdded and task counts, which
 * are marked Ignore so sqlite-net gives them no column. Every setter stores its value and calls
 * OnPropertyChanged. Setting MeasValue, AdjValue or InspReq also raises a matching event with this
 * row as sender, on every assignment even when the value is unchanged. CompareTo gives a nine-key
 * ordering, and GetParent finds the FSSROLines row with the same SroNum and SroLine, following a
 * TBD remap when the direct lookup misses.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;

namespace ZenlaTix
{
  [Table("FSSROInspects")]
  [ParentTable("FSSROLines", new string[] { "SroNum", "SroLine" })]
  public class FSSROInspects : BaseData, IComparable<FSSROInspects>, IChildTable
  {
    public FSSROInspects()
    {
    }

    // Raised by the MeasValue setter with this row as sender, so a handler can cast sender back to
    // FSSROInspects to read the new value.
    public event EventHandler MeasuredValueChanged;
    public event EventHandler AdjustedValueChanged;
    // InspReqChanged fires from the InspReq setter on every assignment, including false to false.
    public event EventHandler InspReqChanged;

    private string _sroNum;
    // SroNum may hold a locally created number beginning with TBD; GetParent then resolves the
    // parent through LOCAL_RemapFields.
    [Remap()]
    [Collation("NOCASE")]
    public string SroNum
    {
      get
      {
        return _sroNum;
      }

      set
      {
        _sroNum = value;
        OnPropertyChanged("SroNum");
      }
    }
    private int _sroLine;

    public int SroLine
    {
      get
      {
        return _sroLine;
      }
      set
      {
        _sroLine = value;
        OnPropertyChanged("SroLine");
      }
    }
    private int _compId;
    public int CompId
    {
      get
      {
        return _compId;
      }

      set
      {
        _compId = value;
        OnPropertyChanged("CompId");
      }
    }

    private int _parentId;
    public int ParentId
    {
      get
      {
        return _parentId;
      }

      set
      {
        _parentId = value;
        OnPropertyChanged("ParentId");
      }
    }

    private string _description;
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

    private string _partnerId;
    [Collation("NOCASE")]
    public string PartnerId
    {
      get
      {
        return _partnerId;
      }

      set
      {
        _partnerId = value;
        OnPropertyChanged("PartnerId");
      }
    }

    private string _serNum;
    [Collation("NOCASE")]
    public string SerNum
    {
      get
      {
        return _serNum;
      }

      set
      {
        _serNum = value;
        OnPropertyChanged("SerNum");
      }
    }

    private string _item;
    [Collation("NOCASE")]
    public string Item
    {
      get
      {
        return _item;
      }

      set
      {
        _item = value;
        OnPropertyChanged("Item");
      }
    }

    private string _inspectType;
    [Collation("NOCASE")]
    public string InspectType
    {
      get
      {
        return _inspectType;
      }

      set
      {
        _inspectType = value;
        OnPropertyChanged("InspectType");
      }
    }

    private string _inspectTask;
    [Collation("NOCASE")]
    public string InspectTask
    {
      get
      {
        return _inspectTask;
      }

      set
      {
        _inspectTask = value;
        OnPropertyChanged("InspectTask");
      }
    }

    private string _sectionCode;
    [Collation("NOCASE")]
    public string SectionCode
    {
      get
      {
        return _sectionCode;
      }

      set
      {
        _sectionCode = value;
        OnPropertyChanged("SectionCode");
      }
    }

    private string _measType;
    [Collation("NOCASE")]
    public string MeasType
    {
      get
      {
        return _measType;
      }

      set
      {
        _measType = value;
        OnPropertyChanged("MeasType");
      }
    }

    private string _measValue;
    [Collation("NOCASE")]
    public string MeasValue
    {
      get
      {
        return _measValue;
      }

      set
      {
        _measValue = value;
        OnPropertyChanged("MeasValue");
        // The event fires after OnPropertyChanged, so bindings are notified first and handlers
        // already read the new value through MeasValue.
        MeasuredValueChanged?.Invoke(this, new EventArgs());
      }
    }

    private string _adjValue;
    public string AdjValue
    {
      get
      {
        return _adjValue;
      }

      set
      {
        _adjValue = value;
        OnPropertyChanged("AdjValue");
        // AdjustedValueChanged follows the same order as MeasuredValueChanged, so changes to
        // MeasValue and AdjValue arrive on separate events.
        AdjustedValueChanged?.Invoke(this, new EventArgs());
      }
    }

    private string _formatString;
    public string FormatString
    {
      get
      {
        return _formatString;
      }

      set
      {
        _formatString = value;
        OnPropertyChanged("FormatString");
      }
    }
    private string _measTypeMeasRespType;
    [Collation("NOCASE")]
    public string MeasTypeMeasRespType
    {
      get
      {
        return _measTypeMeasRespType;
      }

      set
      {
        _measTypeMeasRespType = value;
        OnPropertyChanged("MeasTypeMeasRespType");
      }
    }

    private string _um;
    [Collation("NOCASE")]
    public string UM
    {
      get
      {
        return _um;
      }

      set
      {
        _um = value;
        OnPropertyChanged("UM");
      }
    }

    private int _secCdSequence;
    public int SecCdSequence
    {
      get
      {
        return _secCdSequence;
      }

      set
      {
        _secCdSequence = value;
        OnPropertyChanged("SecCdSequence");
      }
    }

    private int _sequence;
    public int Sequence
    {
      get
      {
        return _sequence;
      }

      set
      {
        _sequence = value;
        OnPropertyChanged("Sequence");
      }
    }
    private bool _inspReq;
    public bool InspReq
    {
      get
      {
        return _inspReq;
      }

      set
      {
        _inspReq = value;
        OnPropertyChanged("InspReq");
        InspReqChanged?.Invoke(this, new EventArgs());
      }
    }

    // Nullable, so a row can be stored with no inspection date.
    private DateTime? _inspDate;
    public DateTime? InspDate
    {
      get
      {
        return _inspDate;
      }

      set
      {
        _inspDate = value;
        OnPropertyChanged("InspDate");
      }
    }

    private DateTime? _sroInspFinalized;
    public DateTime? SroInspFinalized
    {
      get
      {
        return _sroInspFinalized;
      }

      set
      {
        _sroInspFinalized = value;
        OnPropertyChanged("SroInspFinalized");
      }
    }
    // Nullable, so a row can carry no upper bound; HighValue, LowValue and ExpectedValue have no
    // Ignore attribute and keep local columns.
    private decimal? _highValue;
    [SyncIgnore()]
    public decimal? HighValue
    {
      get
      {
        return _highValue;
      }

      set
      {
        _highValue = value;
        OnPropertyChanged("HighValue");
      }
    }

    private decimal? _lowValue;
    [SyncIgnore()]
    public decimal? LowValue
    {
      get
      {
        return _lowValue;
      }

      set
      {
        _lowValue = value;
        OnPropertyChanged("LowValue");
      }
    }
    // Text rather than decimal like HighValue and LowValue, so it can hold a value that is not a
    // number.
    private string _expectedValue;
    [SyncIgnore()]
    public string ExpectedValue
    {
      get
      {
        return _expectedValue;
      }

      set
      {
        _expectedValue = value;
        OnPropertyChanged("ExpectedValue");
      }
    }

    // Not a column; it stays null until assigned, so bindings must cope with a missing list.
    private ObservableCollection<LookupViewModel> _measureList;
    [Ignore()]
    [SyncIgnore()]
    public ObservableCollection<LookupViewModel> MeasureList
    {
      get
      {
        return _measureList;
      }

      set
      {
        _measureList = value;
        OnPropertyChanged("MeasureList");
      }
    }

    // IsNumeric, IsList and IsFreeForm are independent flags; setting one never clears the others.
    private bool _isNumeric;
    [Ignore()]
    [SyncIgnore()]
    public bool IsNumeric
    {
      get
      {
        return _isNumeric;
      }

      set
      {
        _isNumeric = value;
        OnPropertyChanged("IsNumeric");
      }
    }

    private bool _isList;
    [Ignore()]
    [SyncIgnore()]
    public bool IsList
    {
      get
      {
        return _isList;
      }

      set
      {
        _isList = value;
        OnPropertyChanged("IsList");
      }
    }
    private bool _isFreeForm;
    [Ignore()]
    [SyncIgnore()]
    public bool IsFreeForm
    {
      get
      {
        return _isFreeForm;
      }

      set
      {
        _isFreeForm = value;
        OnPropertyChanged("IsFreeForm");
      }
    }

    // Has no Ignore attribute, so unlike IsNumeric, IsList and IsFreeForm it is kept in the local
    // table.
    private bool _initialFailure;
    [SyncIgnore()]
    public bool InitialFailure
    {
      get
      {
        return _initialFailure;
      }

      set
      {
        _initialFailure = value;
        OnPropertyChanged("InitialFailure");
      }
    }

    private bool _finalFailure;

    [SyncIgnore()]
    public bool FinalFailure
    {
      get
      {
        return _finalFailure;
      }

      set
      {
        _finalFailure = value;
        OnPropertyChanged("FinalFailure");
      }
    }
    private Color _colorIndicator;
    [Ignore()]
    [SyncIgnore()]
    public Color ColorIndicator
    {
      get
      {
        return _colorIndicator;
      }

      set
      {
        _colorIndicator = value;
        OnPropertyChanged("ColorIndicator");
      }
    }
    // Not stored and starts false; this class never reads it, and it never attaches handlers to
    // the three events itself.
    private bool _eventsAdded = false;
    [Ignore()]
    [SyncIgnore()]
    public bool EventsAdded
    {
      get
      {
        return _eventsAdded;
      }

      set
      {
        _eventsAdded = value;
        OnPropertyChanged("EventsAdded");
      }
    }

    // Not stored, so TaskTotal and TaskComplete read 0 until set after each load.
    private int _taskTotal;
    [Ignore()]
    [SyncIgnore()]
    public int TaskTotal
    {
      get
      {
        return _taskTotal;
      }

      set
      {
        _taskTotal = value;
        OnPropertyChanged("TaskTotal");
      }
    }

    private int _taskComplete;
    [Ignore()]
    [SyncIgnore()]
    public int TaskComplete
    {
      get
      {
        return _taskComplete;
      }

      set
      {
        _taskComplete = value;
        OnPropertyChanged("TaskComplete");
      }
    }

    // Orders by SroNum, SroLine, InspectType, SecCdSequence, CompId, Item, SerNum, Sequence, then
    // InspectTask, returning at the first key that differs; for example, two rows on the same SRO
    // line with InspectType "A" and "B" give -1 whatever their later keys. Strings use
    // case-sensitive String.Compare with nulls first. ParentId, PartnerId and the measurement
    // fields never affect the result.
    public int CompareTo(FSSROInspects other)
    {
      {
        if (String.Compare(this.SroNum, other.SroNum) < 0)
        {
          return -1;
        }
        else if (String.Compare(this.SroNum, other.SroNum) == 0)
        {
          if (this.SroLine < other.SroLine)
          {
            return -1;
          }
          else if (this.SroLine == other.SroLine)
          {
            if (String.Compare(this.InspectType, other.InspectType) < 0)
            {
              return -1;
            }
            else if (String.Compare(this.InspectType, other.InspectType) == 0)
            {
              // SecCdSequence outranks CompId, so rows with SecCdSequence/CompId of 2/9 and 3/1
              // order 2/9 first.
              if (this.SecCdSequence < other.SecCdSequence)
              {
                return -1;
              }
              else if (this.SecCdSequence == other.SecCdSequence)
              {
                if (this.CompId < other.CompId)
                {
                  return -1;
                }
                else if (this.CompId == other.CompId)
                {
                  if (String.Compare(this.Item, other.Item) < 0)
                  {
                    return -1;
                  }
                  else if (String.Compare(this.Item, other.Item) == 0)
                  {
                    if (String.Compare(this.SerNum, other.SerNum) < 0)
                    {
                      return -1;
                    }
                    else if (String.Compare(this.SerNum, other.SerNum) == 0)
                    {
                      if (this.Sequence < other.Sequence)
                      {
                        return -1;
                      }
                      else if (this.Sequence == other.Sequence)
                      {
                        if (String.Compare(this.InspectTask, other.InspectTask) < 0)
                        {
                          return -1;
                        }
                        else if (String.Compare(this.InspectTask, other.InspectTask) == 0)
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
        else
        {
          return 1;
        }
      }
    }
    // Returns null unless child is exactly FSSROInspects; an instance of a subclass fails the
    // GetType check.
    public IParentRecord GetParent(object child)
    {
      if (child.GetType() != typeof(FSSROInspects))
      {
        return null;
      }
      //the record we need to load
      var vThisChild = (FSSROInspects)child;
      //Load the parent to linked it to
      var vSROLines = new DatabaseIntegration<FSSROLines>(true);
      // The first lookup uses the child's own SroNum and SroLine; SroLine is converted to text
      // before Shared.ValueQuoted, so both keys go in the same way.
      FSSROLines vParent = vSROLines.GetRecord(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(vThisChild.SroNum) },
                                                                                      { "SroLine", Shared.ValueQuoted(vThisChild.SroLine.ToString()) } });
      if (vParent == null)
      {
        var vRemapVals = new DatabaseIntegration<LOCAL_RemapFields>(true);
        var bContinue = false;
        string vOriginalSroNum = null;
        // Reached only when the direct lookup found nothing, and SroNum must be non-null here or
        // StartsWith throws. Only numbers beginning with TBD are searched in LOCAL_RemapFields, by
        // column name SroNum with the child's value as OriginalValue.
        if (vThisChild.SroNum.StartsWith("TBD"))
        {
          // Check to see if its a TBD# that was remapped for online and search for the dat they will be stored in
          var vChangesCrit = new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(vThisChild.SroNum) } };
          var Remap = vRemapVals.GetRecord(vChangesCrit);
          // A missing remap row or a null NewValue leaves bContinue false, so the method returns
          // null; vOriginalSroNum receives NewValue, the number the retry uses.
          bContinue = Remap?.NewValue != null;
          vOriginalSroNum = Remap?.NewValue;
        }
        if (bContinue)
        {
          vParent = vSROLines.GetRecord(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(vOriginalSroNum) },
                                                                                      { "SroLine", Shared.ValueQuoted(vThisChild.SroLine.ToString()) } });
        }
      }
      if (vParent == null)
      {
        return null;
      }
      else
      {
        // The parent is wrapped together with its RowPointer; null is returned when neither lookup
        // matched.
        return new ParentRecord(vParent, vParent.RowPointer);
      }
    }
  }
}
