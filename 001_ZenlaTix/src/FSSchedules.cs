/*
 * Holds one scheduled appointment row that points, through RefType and RefNum, at either an SRO
 * ("S") or an incident ("N"). Each setter stores its value and calls OnPropertyChanged. RefNum,
 * ApptStat, RefType and Complete also raise their own events, always with a null sender, and
 * setting Complete recolors StatusIndicator from the application resources. DerClockedOn and
 * DerClockedOnTime are computed on each read from the clock-on values in Shared.LocalSettings, and
 * their setters only raise a change notification. CompareTo orders by SchedDate, and GetParent
 * resolves the SRO or incident, following a TBD remap when needed.
 */
using ZenlaTix.DataAccess;
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Xamarin.Forms;

namespace ZenlaTix
{
  [Table("FSSchedules")]
  [ParentTable("FSSROs", new string[] { "SroNum" })]
  public class FSSchedules : BaseData, IComparable<FSSchedules>, IChildTable
  {
    public event EventHandler RefTypeChanged;
    public event EventHandler RefNumChanged;
    public event EventHandler ApptStatChanged;
    public event EventHandler CompleteChanged;

    string _partnerId;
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

    private decimal _hrs;
    public decimal Hrs
    {
      get
      {
        return _hrs;
      }

      set
      {
        // Unlike the other setters, Hrs skips the notification when the value is unchanged.
        // Decimal equality ignores scale, so assigning 1.50 after 1.5 keeps the stored 1.5 and
        // raises nothing.
        if (_hrs != value)
        {
          _hrs = value;
          OnPropertyChanged("Hrs");
        }
      }
    }

    string _refNum;
    [Collation("NOCASE")]
    public string RefNum
    {
      get
      {
        return _refNum;
      }

      set
      {
        _refNum = value;
        OnPropertyChanged("RefNum");
        // The sender is null, so a handler cannot learn from the event which schedule changed; it
        // fires on every assignment, including the same value.
        RefNumChanged?.Invoke(null, new EventArgs());
      }
    }

    private DateTime _schedDate;

    public DateTime SchedDate
    {
      get
      {
        return _schedDate;
      }

      set
      {
        _schedDate = value;
        OnPropertyChanged("SchedDate");
      }
    }

    string _apptStat;
    [UploadInclude("Complete")]

    public string ApptStat
    {
      get
      {
        return _apptStat;
      }

      set
      {
        _apptStat = value;
        OnPropertyChanged("ApptStat");
        ApptStatChanged?.Invoke(null, new EventArgs());
      }
    }

    string _refType;
    [Collation("NOCASE")]
    public string RefType
    {
      get
      {
        return _refType;
      }

      set
      {
        _refType = value;
        OnPropertyChanged("RefType");
        RefTypeChanged?.Invoke(null, new EventArgs());
      }
    }

    private bool _complete;

    public bool Complete
    {
      get
      {
        return _complete;
      }

      set
      {
        _complete = value;
        OnPropertyChanged("Complete");
        // Every assignment reads Application.Current.Resources, so it needs a running application
        // whose resources hold both OpenIndicator and ClosedIndicator as Color values; a missing
        // key throws.
        if (!value)
        {
          StatusIndicator = (Color)Xamarin.Forms.Application.Current.Resources["OpenIndicator"];
        }
        else
        {
          StatusIndicator = (Color)Xamarin.Forms.Application.Current.Resources["ClosedIndicator"];
        }
        // StatusIndicator is updated before CompleteChanged fires, so handlers already see the new
        // color.
        CompleteChanged?.Invoke(null, new EventArgs());
      }
    }

    string _derRefCustNum;

    public string DerRefCustNum
    {
      get
      {
        return _derRefCustNum;
      }

      set
      {
        _derRefCustNum = value;
        OnPropertyChanged("DerRefCustNum");
      }
    }

    private int? _derRefCustSeq;

    public int? DerRefCustSeq
    {
      get
      {
        return _derRefCustSeq;
      }

      set
      {
        _derRefCustSeq = value;
        OnPropertyChanged("DerRefCustSeq");
      }
    }

    string _derRefShpToName;

    public string DerRefShpToName
    {
      get
      {
        return _derRefShpToName;
      }

      set
      {
        _derRefShpToName = value;
        OnPropertyChanged("DerRefShpToName");
      }
    }

    private string _derLocAddr1;

    public string DerLocAddr1
    {
      get
      {
        return _derLocAddr1;
      }

      set
      {
        _derLocAddr1 = value;
        OnPropertyChanged("DerLocAddr1");
      }
    }

    private string _derLocCity;

    public string DerLocCity
    {
      get
      {
        return _derLocCity;
      }

      set
      {
        _derLocCity = value;
        OnPropertyChanged("DerLocCity");
      }
    }

    private string _derLocState;

    public string DerLocState
    {
      get
      {
        return _derLocState;
      }

      set
      {
        _derLocState = value;
        OnPropertyChanged("DerLocState");
      }
    }

    private string _derLocZip;

    public string DerLocZip
    {
      get
      {
        return _derLocZip;
      }

      set
      {
        _derLocZip = value;
        OnPropertyChanged("DerLocZip");
      }
    }

    private string _derPhone;

    public string DerPhone
    {
      get
      {
        return _derPhone;
      }

      set
      {
        _derPhone = value;
        OnPropertyChanged("DerPhone");
      }
    }

    private string _derRefPriorCode;

    public string DerRefPriorCode
    {
      get
      {
        return _derRefPriorCode;
      }

      set
      {
        _derRefPriorCode = value;
        OnPropertyChanged("DerRefPriorCode");
      }
    }

    private string _notesSubject;
    public string NotesSubject
    {
      get
      {
        return _notesSubject;
      }

      set
      {
        _notesSubject = value;
        OnPropertyChanged("NotesSubject");
      }
    }

    private string _notes;
    public string Notes
    {
      get
      {
        return _notes;
      }

      set
      {
        _notes = value;
        OnPropertyChanged("Notes");
      }
    }

    private int? _refLineSuf;

    public int? RefLineSuf
    {
      get
      {
        return _refLineSuf;
      }

      set
      {
        _refLineSuf = value;
        OnPropertyChanged("RefLineSuf");
      }
    }

    private int? _refRelease;

    public int? RefRelease
    {
      get
      {
        return _refRelease;
      }

      set
      {
        _refRelease = value;
        OnPropertyChanged("RefRelease");
      }
    }

    private bool _notMisc;
    [SQLite.Ignore]
    [SyncIgnore]
    public bool DerClockedOn
    {
      get
      {
        if (Shared.LocalSettings.gClockedOn != null && RefNum == Shared.LocalSettings.gClockedOnSRO && (RefLineSuf == null && Shared.LocalSettings.gClockedOnLine == null ||
                                                                                                       RefLineSuf != null && Shared.LocalSettings.gClockedOnLine != null && RefLineSuf == Shared.LocalSettings.gClockedOnLine) &&
                                                                                                      (RefRelease == null && Shared.LocalSettings.gClockedOnOper == null ||
                                                                                                       RefRelease != null && Shared.LocalSettings.gClockedOnOper != null && RefRelease == Shared.LocalSettings.gClockedOnOper))
        {
          return true;
        }
        else
        {
          return false;
        }
      }

      // The assigned value is discarded; any assignment only raises the change notification, so
      // bindings re-read the computed getter after the clock-on settings change.
      set
      {
        OnPropertyChanged("DerClockedOn");
      }
    }

    [SQLite.Ignore]
    [SyncIgnore]
    public bool NotMisc
    {
      get
      {
        return _notMisc;
      }

      set
      {
        _notMisc = value;
        OnPropertyChanged("NotMisc");
      }
    }

    [SQLite.Ignore]
    [SyncIgnore]
    public string DerClockedOnTime
    {
      get
      {
        if (DerClockedOn)
        {
          // DerClockedOn being true means gClockedOn is non-null here; the time is formatted with
          // the current UI culture's date and time format.
          return Shared.LocalSettings.gClockedOn.Value.ToString(CultureInfo.CurrentUICulture.DateTimeFormat);
        }
        else
        {
          return null;
        }
      }

      set
      {
        // As with DerClockedOn, the value is ignored and only the notification is raised.
        OnPropertyChanged("DerClockedOnTime");
      }
    }
    private Color _statusIndicator;
    [SQLite.Ignore]
    [SyncIgnore]
    public Color StatusIndicator
    {
      get
      {
        return _statusIndicator;
      }

      set
      {
        _statusIndicator = value;
        OnPropertyChanged("StatusIndicator");
      }
    }

    // Orders by SchedDate alone, including the time of day. Two schedules at the same instant
    // compare as 0 even with different RefNum, and an unstable sort such as List<T>.Sort may
    // reorder them.
    public int CompareTo(FSSchedules other)
    {
      if (this.SchedDate < other.SchedDate)
      {
        return -1;
      }
      else if (this.SchedDate == other.SchedDate)
      {
        return 0;
      }
      else
      {
        return 1;
      }
    }

    public IParentRecord GetParent(object child)
    {
      if (child.GetType() != typeof(FSSchedules))
      {
        return null;
      }
      var vThisChild = (FSSchedules)child;
      // RefType chooses the table: "S" searches FSSROs by SroNum and "N" searches FSIncidents by
      // IncNum. Any other value, including null or lowercase "s", returns null.
      if (vThisChild.RefType == "S")
      {
        var vSROs = new DatabaseIntegration<FSSROs>(true);
        var vCriteria = new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(vThisChild.RefNum) } };

        FSSROs vParent = vSROs.GetRecord(vCriteria);
        if (vParent == null)
        {
          var vRemapVals = new DatabaseIntegration<LOCAL_RemapFields>(true);
          var bContinue = false;
          string vOriginalSroNum = null;
          // This fallback applies only to a RefNum starting with TBD, and RefNum must be non-null
          // here or StartsWith throws. The remap row is found by column name SroNum with RefNum as
          // OriginalValue.
          if (vThisChild.RefNum.StartsWith("TBD"))
          {
            // Check to see if its a TBD# that was remapped for online and search for the dat they will be stored in
            var vChangesCrit = new Dictionary<string, string>() { { "ColumnName", "'SroNum'" }, { "OriginalValue", Shared.ValueQuoted(vThisChild.RefNum) } };
            var Remap = vRemapVals.GetRecord(vChangesCrit);
            bContinue = Remap?.NewValue != null;
            vOriginalSroNum = Remap?.NewValue;
          }
          if (bContinue)
          {
            // The second lookup uses the remapped NewValue; if it also misses, the null check
            // below returns null.
            vParent = vSROs.GetRecord(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(vOriginalSroNum) } });
          }
        }

        if (vParent == null)
        {
          return null;
        }
        else
        {
          return new ParentRecord(vParent, vParent.RowPointer);
        }
      }
      else if (vThisChild.RefType == "N")
      {
        var vIncidents = new DatabaseIntegration<FSIncidents>(true);
        var vCriteria = new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(vThisChild.RefNum) } };
        FSIncidents vParent = vIncidents.GetRecord(vCriteria);

        if (vParent == null)
        {
          var vRemapVals = new DatabaseIntegration<LOCAL_RemapFields>(true);
          var bContinue = false;
          string vOriginalIncNum = null;
          // This is the same fallback as in the SRO branch but keyed on column name IncNum, so an
          // SroNum remap of the same TBD value is not used here.
          if (vThisChild.RefNum.StartsWith("TBD"))
          {
            // Check to see if its a TBD# that was remapped for online and search for the dat they will be stored in
            var vChangesCrit = new Dictionary<string, string>() { { "ColumnName", "'IncNum'" }, { "OriginalValue", Shared.ValueQuoted(vThisChild.RefNum) } };
            var Remap = vRemapVals.GetRecord(vChangesCrit);
            bContinue = Remap?.NewValue != null;
            vOriginalIncNum = Remap?.NewValue;
          }
          if (bContinue)
          {
            vParent = vIncidents.GetRecord(new Dictionary<string, string>() { { "IncNum", Shared.ValueQuoted(vOriginalIncNum) } });
          }
        }
        if (vParent == null)
        {
          return null;
        }
        else
        {
          // The incident is wrapped with its RowPointer, just as the SRO is.
          return new ParentRecord(vParent, vParent.RowPointer);
        }
      }
      else
      {
        return null;
      }
    }
  }
}
