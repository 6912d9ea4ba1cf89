/*
 * Backs a screen that lists item and warehouse records. The constructor starts a background task
 * that loads the item and warehouse lookup lists and the custom field definitions, then runs
 * refresh once unless told to skip it. refresh builds a filter from the Item and Whse properties,
 * fetches records through db and replaces the contents of ItemWhses. The InRefresh flag lets only
 * one refresh run at a time. Cleanup disposes the db integration created in the constructor.
 */
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix
{
    public class ItemWhseViewModel : BaseViewModel
    {
        #region Constructor

        public ItemWhseViewModel(bool SkipRefresh)
        {
            //Because of async setup, need to set all these here so they aren't garbage collected
            ItemWhses = new ObservableCollection<SLItemWhses>();
            db = new DatabaseIntegration<SLItemWhses>(true);
            TableName = "ItemWhse";
            _listSources = new ListSources();

            #region Data
            // Setup runs on a started task, so the constructor returns before the lookup lists,
            // custom fields and first refresh are in place, and bindings will see them null or
            // empty for a while.
            Task refLUs = new Task(async () =>
            {
              // The steps run in order, and one failure skips the rest: if the item list throws,
              // the warehouse list, custom fields and refresh are never loaded, and only the
              // message is logged.
              try
              {
                //Populate Lists
                ObservableCollection<LookupViewModel> _ils = await _listSources.GetItemListSource();
                ItemListSource = _ils;

                ObservableCollection<LookupViewModel> _wh = await _listSources.GetWhseListSource();
                WhseListSource = _wh;

                using (var dbFields = new DatabaseIntegration<SLMobileDeviceFields>(true))
                {
                    // Custom field definitions are read for the IDO 'SLItemWhses' in Sequence
                    // order. HasCustom is only set true here, when at least one comes back, and is
                    // never cleared.
                    List<SLMobileDeviceFields> fields = await dbFields.GetRecordsAsync(new Dictionary<string, string> { { "IDO", "'SLItemWhses'" } }, "", 0, "Sequence ASC");
                    CustomFields = fields;
                    if (CustomFields.Count > 0)
                    {
                        HasCustom = true;
                    }
                }

                if (!SkipRefresh)
                {
                    await refresh(true); //Refresh so List is populated.
                }
              }
              catch (Exception ex)
              {
                Shared.WriteToLog(true, "ItemWhseViewModel Setup", ex.Message, true); //exceptions only
              }
            });
            //Start task
            refLUs.Start();
            #endregion
        }

        #endregion

        #region Properties
        public string ItemSearchString { get { return _listSources.ItemSearchString; } }
        public DatabaseIntegration<SLItemWhses> db { get; set; }

        public ObservableCollection<SLItemWhses> ItemWhses { get; set; }

        private ObservableCollection<LookupViewModel> _itemListSource;
        private ObservableCollection<LookupViewModel> _whseListSource;

        ListSources _listSources;

        public string Item { get { return _item; } set { _item = value; RaisePropertyChanged("Item"); } }
        private string _item;

        public string Whse { get { return _whse; } set { _whse = value; RaisePropertyChanged("Whse"); } }
        private string _whse;

        public ObservableCollection<LookupViewModel> ItemListSource { get { return _itemListSource; } set { _itemListSource = value; RaisePropertyChanged("ItemListSource"); } }
        public ObservableCollection<LookupViewModel> WhseListSource { get { return _whseListSource; } set { _whseListSource = value; RaisePropertyChanged("WhseListSource"); } }
        #endregion

        #region Methods
        public override void UIUpdate()
        {
        }

        public override async Task<bool> refresh(bool HasUI = true)
        {
            try
            {
                // A call made while another refresh is pending returns false without touching the
                // list. The flag is cleared only after the list update, or in the catch.
                if (InRefresh)
                    return false;
                InRefresh = true;

                var temp_Props = new Dictionary<string, string>();
                // Item is wrapped in % on both sides while Whse is passed as given, so Item "AB"
                // with no Whse gives the single entry Item = quoted "%AB%". Empty values add no
                // entry.
                if (!string.IsNullOrEmpty(Item))
                {
                    temp_Props.Add("Item", Shared.ValueQuoted("%" + Item + "%"));
                }
                if (!string.IsNullOrEmpty(Whse))
                {
                    temp_Props.Add("Whse", Shared.ValueQuoted(Whse));
                }

                var records = await db.GetRecordsAsync(temp_Props, "", 25, "Item, Whse ASC");
                if (HasUI)
                {
                    // With HasUI, the bound collection is changed on the main thread. The method
                    // returns true before that update has run, and InRefresh stays set until it
                    // does.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        //Update UI
                        ItemWhses.Clear();
                        records.ForEach(q => { ItemWhses.Add(q); });
                        NoRecords = (ItemWhses.Count == 0);
                        InRefresh = false; //Reset Flag
                    });
                }
                else
                {
                    //Update UI
                    ItemWhses.Clear();
                    records.ForEach(q => { ItemWhses.Add(q); });
                    NoRecords = (ItemWhses.Count == 0);
                    InRefresh = false; //Reset Flag
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ItemWhseViewModel Refresh", ex.Message, true); //exceptions only
                // Resetting the flag here keeps a failed refresh from blocking every later one.
                InRefresh = false; //Reset Flag
                return false;
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            db.Dispose(true);
        }

        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {
            //nothing to do here.
        }
        #endregion
    }
}
