/*
 * Drives an inspection checklist for one service order line, showing records from the local
 * database at one of three drill-down levels: sections, items within a section, and tasks within
 * an item. refresh builds a filter from the constructor's base filter plus keys taken from the
 * selected record, loads matching FSSROInspects rows, works out each row's display state and
 * refills SROInspects. The value-changed handlers re-check a single row with CheckValue as the
 * user edits it and stamp it with the partner and time. CurrentInspect keeps a snapshot of itself
 * that Save hands to the database layer. InRefresh shuts out both a second refresh and the edit
 * handlers while rows are loading.
 */
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZenlaTix
{
  public class ServiceOrderInspectionViewModel : BaseViewModel
  {
    #region Attributes

    /// <summary>
    /// Row the user has drilled into; null while browsing the section list.
    /// </summary>
    private FSSROInspects _currentInspect;
    /// <summary>
    /// Separate copy of CurrentInspect taken when it was assigned, passed to SaveAsync as the
    /// pre-edit state.
    /// </summary>
    private FSSROInspects _origInspect;
    /// <summary>
    /// Last non-null CurrentInspect. It survives CurrentInspect being cleared, so refresh can still
    /// build item and task filters after Back or Parent.
    /// </summary>
    private FSSROInspects _lastInspect;
    /// <summary>
    /// Base key/value filter shared by every level. Values are already in query form, quoted
    /// strings such as "'FSSROInspects'" or bare numbers.
    /// </summary>
    private readonly Dictionary<string, string> _filter;
    private ListSources _listSources;
    private ObservableCollection<LookupViewModel> _umListSource;
    private ObservableCollection<LookupViewModel> _partnerListSource;

    /// <summary>
    /// The three level flags are set together by the constructor and ParentCommand. refresh tests
    /// them in the order section, item, task, so the section level wins if more than one is true.
    /// </summary>
    private bool _sectionLevel;
    private bool _itemLevel;
    private bool _taskLevel;
    private bool _isChild;

    private string _sroNum;
    private string _item;
    private string _serNum;
    private string _sectionCode;
    private string _inspectType;
    private int _sroLine;

    #endregion Attributes
    #region Properties

    public event EventHandler RefreshCompleted;

    /// <summary>
    /// Assigning a row copies its Item, SerNum and SectionCode into the bound properties and
    /// remembers it in _lastInspect. Assigning null leaves those properties and _lastInspect as
    /// they were. The JSON round trip gives _origInspect a separate object, so later edits to the
    /// current row do not reach the snapshot; for null it yields null.
    /// </summary>
    public FSSROInspects CurrentInspect
    {
      get { return _currentInspect; }
      set
      {
        if (value != null)
        {
          Item = value.Item;
          SerNum = value.SerNum;
          SectionCode = value.SectionCode;
          _lastInspect = value;
        }

        _currentInspect = value;

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(value);
        _origInspect = Newtonsoft.Json.JsonConvert.DeserializeObject<FSSROInspects>(json);

        RaisePropertyChanged(nameof(CurrentInspect));
      }
    }

    public bool SectionLevel
    {
      get { return _sectionLevel; }
      set
      {
        _sectionLevel = value;
        RaisePropertyChanged(nameof(SectionLevel));
      }
    }

    public bool ItemLevel
    {
      get { return _itemLevel; }
      set
      {
        _itemLevel = value;
        RaisePropertyChanged(nameof(ItemLevel));
      }
    }

    public bool TaskLevel
    {
      get { return _taskLevel; }
      set
      {
        _taskLevel = value;
        RaisePropertyChanged(nameof(TaskLevel));
      }
    }

    public bool IsChild
    {
      get { return _isChild; }
      set
      {
        _isChild = value;
        RaisePropertyChanged(nameof(IsChild));
      }
    }

    public string SroNum
    {
      get { return _sroNum; }
      set
      {
        _sroNum = value;
        RaisePropertyChanged(nameof(SroNum));
      }
    }

    public int SroLine
    {
      get { return _sroLine; }
      set
      {
        _sroLine = value;
        RaisePropertyChanged(nameof(SroLine));
      }
    }

    public string InspectType
    {
      get { return _inspectType; }
      set
      {
        _inspectType = value;
        RaisePropertyChanged(nameof(InspectType));
      }
    }

    public string Item
    {
      get { return _item; }
      set
      {
        _item = value;
        RaisePropertyChanged(nameof(Item));
      }
    }

    public string SerNum
    {
      get { return _serNum; }
      set
      {
        _serNum = value;
        RaisePropertyChanged(nameof(SerNum));
      }
    }

    public string SectionCode
    {
      get { return _sectionCode; }
      set
      {
        _sectionCode = value;
        RaisePropertyChanged(nameof(SectionCode));
      }
    }

    /// <summary>
    /// Local store that refresh and Save read from and write to; Cleanup disposes it.
    /// </summary>
    public DatabaseIntegration<FSSROInspects> db { get; set; }

    /// <summary>
    /// REST client built from the same base filter and the device's version support.
    /// </summary>
    public RESTIntegration<FSSROInspects> rest { get; set; }

    /// <summary>
    /// Bound list that refresh clears and refills; it is created once in the constructor and never
    /// replaced.
    /// </summary>
    public ObservableCollection<FSSROInspects> SROInspects { get; set; }

    public ObservableCollection<LookupViewModel> UMListSource
    {
      get => _umListSource;
      set
      {
        _umListSource = value;
        RaisePropertyChanged(nameof(UMListSource));
      }
    }

    public ObservableCollection<LookupViewModel> PartnerListSource
    {
      get => _partnerListSource;
      set
      {
        _partnerListSource = value;
        RaisePropertyChanged(nameof(PartnerListSource));
      }
    }

    #endregion Properties

    #region Commands

    public int Sequence;
    #endregion Commands

    #region Constructor
    public ICommand BackCommand { get; protected set; }
    public ICommand ParentCommand { get; protected set; }

    /// <summary>
    /// Starts at section level. List sources, custom field metadata and child collections load on a
    /// background task, so those properties are filled in after the constructor returns.
    /// SkipRefresh leaves the first load of SROInspects to the caller.
    /// </summary>
    public ServiceOrderInspectionViewModel(Dictionary<string, string> filter, string sroNum, int sroLine, bool SkipRefresh = false)
    {
      _listSources = new ListSources();
      SroNum = sroNum;
      SroLine = sroLine;
      SROInspects = new ObservableCollection<FSSROInspects>();

      db = new DatabaseIntegration<FSSROInspects>(true);

      Interfaces.IVersionSupport vs = new VersionSupport(Shared.LocalSettings);
      rest = new RESTIntegration<FSSROInspects>(filter, vs);

      _filter = filter;

      SectionLevel = true;
      ItemLevel = false;
      TaskLevel = false;

      // Steps run in order: partner and unit lists, then custom fields for the 'FSSROInspects' IDO
      // sorted by Sequence, then child IDO definitions, then refresh. The child captions end up in
      // ChildList, and their order matches ChildCollections.
      var task = new Task(async () =>
      {
        PartnerListSource = await _listSources.GetPartnerListSource();
        UMListSource = await _listSources.GetUMListSource();

        using (DatabaseIntegration<SLMobileDeviceFields> dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
        {
          var dbCustomFields = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "IDO", "'FSSROInspects'" } }, "", 0, "Sequence ASC");
          CustomFields = dbCustomFields;
          if (CustomFields.Count > 0) HasCustom = true;
        }

        using (DatabaseIntegration<SLMobileDeviceChildIDOs> dbFields = new DatabaseIntegration<SLMobileDeviceChildIDOs>(true))
        {
          var dbCollections = await dbFields.GetRecordsAsync(new Dictionary<string, string>() { { "ParentIdoName", "'FSSROInspects'" } }, "", 0, "");
          ChildCollections = dbCollections;
          ChildList = new List<string>();
          foreach (SLMobileDeviceChildIDOs rec in ChildCollections)
            ChildList.Add(rec.ListCaption);
        }

        if (!SkipRefresh)
          await refresh();
      });
      task.Start();

      // Only clears the drilled-in row; the level flags and _lastInspect are kept.
      BackCommand = new Command<FSSROInspects>((nothing) =>
      {
        CurrentInspect = null;
      });

      // Moves up one level. From task to item the current row is kept, so the item filter still
      // has its SectionCode. From item to section the row is cleared. The list is reloaded every
      // time, even when already at section level.
      ParentCommand = new Command<FSSROInspects>(async (nothing) =>
      {
        if (TaskLevel)
        {
          ItemLevel = true;
          TaskLevel = false;
          IsChild = true;
        }
        else if (ItemLevel)
        {
          SectionLevel = true;
          ItemLevel = false;
          CurrentInspect = null;
          IsChild = false;
        }
        await refresh();
      });

      // Saves the current row before opening a child collection and stops if the save reports
      // failure. The caption picked by the user, the row and its runtime properties go to
      // Shared.CallCustomChild, which resolves the child.
      ChildCommand = new Command<string>(async (selection) =>
      {
        if (!await Save()) return;

        if (CurrentInspect != null)
        {
          var props = typeof(FSSROInspects).GetRuntimeProperties().ToArray();
          Shared.CallCustomChild(ChildCollections, selection, CurrentInspect, props, CustomFields);
        }
      });
    }
    #endregion Constructor
    #region Methods
    /// <summary>
    /// No key remapping is needed for this view.
    /// </summary>
    public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
    {
      return;
    }

    /// <summary>
    /// No extra UI update is needed for this view.
    /// </summary>
    public override void UIUpdate()
    {
      return;
    }

    /// <summary>
    /// With HasUI true, the row processing is posted to the main thread and the method returns true
    /// before the list is filled. InRefresh stays set until that posted work ends, so a call made
    /// in the meantime returns false. With HasUI false, the list is filled before the method
    /// returns.
    /// </summary>
    public override async Task<bool> refresh(bool HasUI = true)
    {
      try
      {
        // Before construction has set up the list and store there is nothing to load, and this
        // counts as success.
        if (SROInspects == null || db == null) return true;
        if (InRefresh) return false;
        InRefresh = true;

        string clause = "";
        Dictionary<string, string> subset = new Dictionary<string, string>();
        // Falls back to _lastInspect because Back and Parent clear CurrentInspect. If both are
        // null, the item or task branch throws, and the catch below logs it and returns false.
        FSSROInspects selected = CurrentInspect ?? _lastInspect;
        if (SectionLevel)
        {
          // Column list passed as GetRecordsAsync's second argument for the section and item
          // levels; the task level passes an empty one.
          clause = "SroNum,SroLine,InspectType,SectionCode";
          // At section level the base filter is used as is; the other levels copy it first so that
          // adding keys never changes _filter. Dictionary.Add throws on a key that already exists,
          // so a base filter that already holds SectionCode or Item ends in the catch.
          subset = _filter;
        }
        else if (ItemLevel)
        {
          clause = "SroNum,SroLine,InspectType,SectionCode,SerNum,Item,Description,CompId";
          foreach (KeyValuePair<string, string> kvp in _filter)
            subset.Add(kvp.Key, kvp.Value);
          subset.Add("SectionCode", Shared.ValueQuoted(selected.SectionCode));
        }
        else if (TaskLevel)
        {
          foreach (KeyValuePair<string, string> kvp in _filter)
            subset.Add(kvp.Key, kvp.Value);
          subset.Add("InspectType", Shared.ValueQuoted(selected.InspectType));
          subset.Add("SectionCode", Shared.ValueQuoted(selected.SectionCode));
          subset.Add("SerNum", Shared.ValueQuoted(selected.SerNum));
          subset.Add("Item", Shared.ValueQuoted(selected.Item));
          // CompId is numeric, so it is added without ValueQuoted.
          subset.Add("CompId", selected.CompId.ToString());
        }

        List<FSSROInspects> temp = await db.GetRecordsAsync(subset, clause, 0, "SroNum,SroLine,InspectType,SecCdSequence,CompId,Item,Sequence,InspectTask ASC");
        
        if (HasUI)
        {
          Device.BeginInvokeOnMainThread(async () =>
          {
            try
            {
            SROInspects.Clear();
            foreach (FSSROInspects insp in temp)
            {
              // Section level lists one row per SectionCode. Because of the sort order, the first
              // record for each code is the one kept.
              if (SectionLevel && SROInspects.FirstOrDefault(x => x.SectionCode == insp.SectionCode) != null) continue;
              // InspectType is taken from the first row loaded and not changed by later rows.
              if (InspectType == null) InspectType = insp.InspectType;
              if (TaskLevel)
              {
                // Picks the input kind: "S" gets a pick list of responses for its MeasType, "N" a
                // numeric entry, and anything else free text.
                if (insp.MeasTypeMeasRespType == "S")
                {
                  insp.MeasureList = await _listSources.GetMeasRespListSource(insp.MeasType);
                  insp.IsList = true;
                }
                else if (insp.MeasTypeMeasRespType == "N")
                  insp.IsNumeric = true;
                else
                  insp.IsFreeForm = true;

                // A stored adjusted value implies the first measurement failed. InitialFailure is
                // assumed true here and then re-checked from MeasValue when one exists.
                if (!string.IsNullOrEmpty(insp.AdjValue))
                {
                  insp.InitialFailure = true;
                  insp.FinalFailure = await CheckValue(insp, insp.AdjValue);
                }
                if (!string.IsNullOrEmpty(insp.MeasValue))
                {
                  insp.InitialFailure = await CheckValue(insp, insp.MeasValue);
                }

                // Example with range 10–20, MeasValue "25" and AdjValue "15": InitialFailure is
                // true and FinalFailure false, so the row gets the warning colour. With no
                // AdjValue, "25" gives the failure colour. A row that is neither measured nor
                // marked not required keeps its existing colour.
                if ((insp.FinalFailure || (insp.InitialFailure && string.IsNullOrEmpty(insp.AdjValue))))
                  insp.ColorIndicator = (Color)Application.Current.Resources["FailureForeground"];
                else if (!insp.FinalFailure && insp.InitialFailure)
                  insp.ColorIndicator = (Color)Application.Current.Resources["WarningForeground"];
                else if (!string.IsNullOrEmpty(insp.MeasValue) || (insp.InspReq == false))
                  insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
              }
              else if (ItemLevel)
              {
                // Counts every task under this item. A task counts as complete when it is marked
                // not required, or when it is required and has a MeasValue; a null InspReq never
                // counts as complete. Example: 3 of 4 done gives the accent colour. With no tasks,
                // 0 == 0 gives the success colour.
                Dictionary<string, string> ss = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kvp in _filter)
                  ss.Add(kvp.Key, kvp.Value);
                ss.Add("InspectType", Shared.ValueQuoted(insp.InspectType));
                ss.Add("SectionCode", Shared.ValueQuoted(insp.SectionCode));
                ss.Add("SerNum", Shared.ValueQuoted(insp.SerNum));
                ss.Add("Item", Shared.ValueQuoted(insp.Item));
                foreach (FSSROInspects single in await db.GetRecordsAsync(ss, "", 0, ""))
                {
                  insp.TaskTotal++;
                  if (((single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)) || (single.InspReq == false)))
                    if ((single.InspReq == false) || (single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)))
                      insp.TaskComplete++;
                }
                if (insp.TaskComplete == insp.TaskTotal)
                  insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
                else
                  insp.ColorIndicator = (Color)Application.Current.Resources["AccentForeground"];
              }
              else if (SectionLevel)
              {
                // Same count as at item level, over every task in the section.
                Dictionary<string, string> ss = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kvp in _filter)
                  ss.Add(kvp.Key, kvp.Value);
                ss.Add("SectionCode", Shared.ValueQuoted(insp.SectionCode));
                foreach (FSSROInspects single in await db.GetRecordsAsync(ss, "", 0, ""))
                {
                  insp.TaskTotal++;
                  if (((single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)) || (single.InspReq == false)))
                    if ((single.InspReq == false) || (single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)))
                      insp.TaskComplete++;
                }
                if (insp.TaskComplete == insp.TaskTotal)
                  insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
                else
                  insp.ColorIndicator = (Color)Application.Current.Resources["AccentForeground"];
              }
              SROInspects.Add(insp);
            }
            // Raised after the list is filled, so listeners see the final rows.
            NoRecords = SROInspects.Count == 0;
            RefreshCompleted?.Invoke(this, new EventArgs());
            InRefresh = false;
            }
            catch (Exception ex)
            {
              Shared.WriteToLog(true, "ServiceOrderInspectionViewModel Refresh", ex.Message);
              InRefresh = false;
            }
          });
        }
        else
        {
          // Same per-row processing as the UI path above, run on the calling thread.
          SROInspects.Clear();
          foreach (FSSROInspects insp in temp)
          {
            if (InspectType == null) InspectType = insp.InspectType;
            if (TaskLevel)
            {
              if (insp.MeasTypeMeasRespType == "S")
              {
                insp.MeasureList = await _listSources.GetMeasRespListSource(insp.MeasType);
                insp.IsList = true;
              }
              else if (insp.MeasTypeMeasRespType == "N")
                insp.IsNumeric = true;
              else
                insp.IsFreeForm = true;

              if (!string.IsNullOrEmpty(insp.AdjValue))
              {
                insp.InitialFailure = true;
                insp.FinalFailure = await CheckValue(insp, insp.AdjValue);
              }
              if (!string.IsNullOrEmpty(insp.MeasValue))
              {
                insp.InitialFailure = await CheckValue(insp, insp.MeasValue);
              }

              if ((insp.FinalFailure || (insp.InitialFailure && string.IsNullOrEmpty(insp.AdjValue))))
                insp.ColorIndicator = (Color)Application.Current.Resources["FailureForeground"];
              else if (!insp.FinalFailure && insp.InitialFailure)
                insp.ColorIndicator = (Color)Application.Current.Resources["WarningForeground"];
              else if (!string.IsNullOrEmpty(insp.MeasValue) || (insp.InspReq == false))
                insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
            }
            else if (ItemLevel)
            {
              Dictionary<string, string> ss = new Dictionary<string, string>();
              foreach (KeyValuePair<string, string> kvp in _filter)
                ss.Add(kvp.Key, kvp.Value);
              ss.Add("InspectType", Shared.ValueQuoted(insp.InspectType));
              ss.Add("SectionCode", Shared.ValueQuoted(insp.SectionCode));
              ss.Add("SerNum", Shared.ValueQuoted(insp.SerNum));
              ss.Add("Item", Shared.ValueQuoted(insp.Item));
              // This path also narrows the item's task count by CompId.
              ss.Add("CompId", insp.CompId.ToString());
              foreach (FSSROInspects single in await db.GetRecordsAsync(ss, "", 0, ""))
              {
                insp.TaskTotal++;
                if (((single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)) || (single.InspReq == false)))
                  if ((single.InspReq == false) || (single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)))
                    insp.TaskComplete++;
              }
              if (insp.TaskComplete == insp.TaskTotal)
                insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
              else
                insp.ColorIndicator = (Color)Application.Current.Resources["AccentForeground"];
            }
            else if (SectionLevel)
            {
              Dictionary<string, string> ss = new Dictionary<string, string>();
              foreach (KeyValuePair<string, string> kvp in _filter)
                ss.Add(kvp.Key, kvp.Value);
              ss.Add("SectionCode", Shared.ValueQuoted(insp.SectionCode));
              foreach (FSSROInspects single in await db.GetRecordsAsync(ss, "", 0, ""))
              {
                insp.TaskTotal++;
                if (((single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)) || (single.InspReq == false)))
                  if ((single.InspReq == false) || (single.InspReq == true && !string.IsNullOrEmpty(single.MeasValue)))
                    insp.TaskComplete++;
              }
              if (insp.TaskComplete == insp.TaskTotal)
                insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
              else
                insp.ColorIndicator = (Color)Application.Current.Resources["AccentForeground"];
            }
            SROInspects.Add(insp);
          }
          NoRecords = SROInspects.Count == 0;
          RefreshCompleted?.Invoke(this, new EventArgs());
          InRefresh = false;
        }
        return true;
      }
      catch (Exception ex)
      {
        // Errors in building the filter or querying land here; errors inside the posted UI work
        // are logged by the inner catch instead.
        Shared.WriteToLog(true, "ServiceOrderInspectionViewModel Refresh", ex.Message);
        InRefresh = false;
        return false;
      }
    }

    /// <summary>
    /// Handles an edit to a row's adjusted value; it is ignored while refresh is loading rows so
    /// that loaded values are not stamped. These checks test for null, so an empty string counts as
    /// entered. With both values present, the adjusted value alone decides failure versus warning.
    /// With only a measurement, the colour comes from the existing InitialFailure flag without
    /// re-checking it. With no measurement, the partner and time stamp are cleared.
    /// </summary>
    public async void Insp_AdjustedValueChanged(object sender, EventArgs e)
    {
      if (sender == null) return;
      FSSROInspects insp = (FSSROInspects)sender;
      if (InRefresh) return;
      if (insp.MeasValue != null && insp.AdjValue != null)
      {
        insp.PartnerId = Shared.LocalSettings.gPartner;
        insp.InspDate = await DependencyService.Get<IIntent>().GetTime();
        insp.FinalFailure = await CheckValue(insp, insp.AdjValue);
        if (insp.FinalFailure) insp.ColorIndicator = (Color)Application.Current.Resources["FailureForeground"];
        else insp.ColorIndicator = (Color)Application.Current.Resources["WarningForeground"];
      }
      else if (insp.MeasValue != null)
      {
        if (insp.InitialFailure) insp.ColorIndicator = (Color)Application.Current.Resources["FailureForeground"];
        else insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
      }
      else if (insp.MeasValue == null)
      {
        insp.PartnerId = null;
        insp.InspDate = null;
        insp.ColorIndicator = (Color)Application.Current.Resources["SecondaryForeground"];
      }
    }

    /// <summary>
    /// Handles an edit to a row's measured value. Any entered measurement stamps the current
    /// partner and device time, then is checked. A passing measurement also clears AdjValue, since
    /// an adjustment only goes with a failed first reading. Clearing the measurement removes the
    /// stamp and resets the colour to neutral.
    /// </summary>
    public async void Insp_MeasuredValueChanged(object sender, EventArgs e)
    {
      if (sender == null) return;
      FSSROInspects insp = (FSSROInspects)sender;
      if (InRefresh) return;
      if (insp.MeasValue != null)
      {
        insp.PartnerId = Shared.LocalSettings.gPartner;
        insp.InspDate = await DependencyService.Get<IIntent>().GetTime();
        insp.InitialFailure = await CheckValue(insp, insp.MeasValue);
        if (insp.InitialFailure) insp.ColorIndicator = (Color)Application.Current.Resources["FailureForeground"];
        else
        {
          insp.ColorIndicator = (Color)Application.Current.Resources["SuccessForeground"];
          insp.AdjValue = null;
        }
      }
      else
      {
        insp.PartnerId = null;
        insp.InspDate = null;
        insp.ColorIndicator = (Color)Application.Current.Resources["SecondaryForeground"];
      }
    }

    /// <summary>
    /// Returns true when no row is selected, so ChildCommand can go ahead. If SaveAsync returns a
    /// record other than the current object, the list is reloaded. An exception is logged and
    /// returns false, which stops ChildCommand.
    /// </summary>
    public async Task<bool> Save()
    {
      try
      {
        if (CurrentInspect != null)
        {
          var resp = await db.SaveAsync(CurrentInspect, _origInspect, default(bool), default(bool), default(bool), default(bool));

          if (CurrentInspect != resp.record)
            await refresh();

          return resp.result;
        }
        return true;
      }
      catch (Exception ex)
      {
        Shared.WriteToLog(true, "ServiceOrderInspectionViewModel Save", ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Returns true when the value fails the row's check. For "N" rows, text that decimal.TryParse
    /// (current culture) cannot read fails. Bounds are inclusive and either may be absent: with
    /// range 10–20, "20" passes, "20.5" fails and "abc" fails; with only a low bound of 10, "9"
    /// fails. For "S" rows, the Failure flag of the first response matching MeasType and the value
    /// decides, and an unknown response passes. Other types, and any exception, count as passing.
    /// </summary>
    private async Task<bool> CheckValue(FSSROInspects insp, string value)
    {
      try
      {
        bool result = false;
        if (insp.MeasTypeMeasRespType == "N")
        {
          if (!decimal.TryParse(value, out decimal decVal))
            result = true;
          else
          {
            if (insp.LowValue != null && insp.HighValue != null)
            {
              if ((decVal >= insp.LowValue) && (decVal <= insp.HighValue))
                result = false;
              else
                result = true;
            }
            else if (insp.LowValue != null)
            {
              if (decVal >= insp.LowValue)
                result = false;
              else
                result = true;
            }
            else if (insp.HighValue != null)
            {
              if (decVal <= insp.HighValue)
                result = false;
              else
                result = true;
            }
            else
              result = false;
          }
        }
        else if(insp.MeasTypeMeasRespType == "S")
        {
          using (DatabaseIntegration<FSMeasTypeResps> resp = new DatabaseIntegration<FSMeasTypeResps>(true))
          {
            resp.AllRecords = await resp.GetRecordsAsync(new Dictionary<string, string>() { { "MeasType", Shared.ValueQuoted(insp.MeasType) }, { "Response", Shared.ValueQuoted(value) } }, "", 0, "");
            if (resp.AllRecords.Count > 0)
              result = resp.AllRecords[0].Failure;
            else
              result = false;
          }
        }
        else 
          result = false;

        return result;
      }
      catch(Exception ex)
      {
        Shared.WriteToLog(true, "ServiceOrderInspectionViewModel CheckValue", ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Marking a task not required clears both values and stamps the partner and time, which makes
    /// it count as complete in refresh. Marking it required again removes the stamp but keeps the
    /// cleared values.
    /// </summary>
    public async void Insp_InspReqChanged(object sender, EventArgs e)
    {
      try
      {
        if (sender == null) return;
        FSSROInspects insp = (FSSROInspects)sender;
        if (InRefresh) return;

        if (insp.InspReq == false)
        {
          insp.AdjValue = null;
          insp.MeasValue = null;
          insp.PartnerId = Shared.LocalSettings.gPartner;
          insp.InspDate = await DependencyService.Get<IIntent>().GetTime();
        }
        else
        {
          insp.PartnerId = null;
          insp.InspDate = null;
        }
      }
      catch (Exception ex)
      {
        Shared.WriteToLog(true, "ServiceOrderInspectionViewModel InspReqChanged", ex.Message);
      }
    }

    /// <summary>
    /// Reloads the list with UI updates and logs any exception.
    /// </summary>
    private async void Rest_PostProcessAll(object sender, EventArgs e)
    {
      try
      {
        await refresh();
      }
      catch (Exception ex)
      {
        Shared.WriteToLog(true, "ServiceOrderInspectionViewModel Rest_PostProcessAll", ex.Message);
      }
    }

    /// <summary>
    /// Disposes the local store after base cleanup; the view model should not be refreshed or saved
    /// afterwards.
    /// </summary>
    public override void Cleanup()
    {
      base.Cleanup();
      db.Dispose(true);
    }
    #endregion Methods
  }
}
