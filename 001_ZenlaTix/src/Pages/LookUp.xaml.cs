/*
 * Shows a searchable pick list, either filtered in memory from the supplied items or fetched by a
 * database query, and raises LookupItemSelected with the chosen item. The constructor picks the
 * row template from a number from 1 to 5, binds the list to filterLookup and seeds it, and each
 * text change then rebuilds that same collection. The footer is shown whenever the filtered list
 * is empty.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LookUp : ContentPage
    {
        /// <summary>
        /// Full source list; it is never modified here, only copied from into filterLookup.
        /// </summary>
        public ObservableCollection<LookupViewModel> masterLookup;
        /// <summary>
        /// The collection bound to LookupList; it is cleared and refilled on each search, so the
        /// view updates through its change notifications.
        /// </summary>
        private ObservableCollection<LookupViewModel> filterLookup;
        /// <summary>
        /// Query template in which every "?" is replaced by the search text; when null, searches
        /// run over masterLookup in memory instead.
        /// </summary>
        private string SearchString;

        /// <summary>
        /// Raised with the selected LookupViewModel as the sender, not with the page.
        /// </summary>
        public event EventHandler LookupItemSelected;

        public LookUp(ObservableCollection<LookupViewModel> lookup, int primary, string defaultSearch = null, string searchString = null)
        {
            InitializeComponent();

            masterLookup = lookup;

            filterLookup = new ObservableCollection<LookupViewModel>();

            LookupList.ItemsSource = filterLookup;

            SearchString = searchString;

            // Values other than 1 to 5 leave the list's item template unset.
            if (primary == 1)
            {
                LookupList.ItemTemplate = new DataTemplate(typeof(LookupCell1));
            }
            else if (primary == 2)
            {                
                LookupList.ItemTemplate = new DataTemplate(typeof(LookupCell2));
            }
            else if (primary == 3)
            {           
                LookupList.ItemTemplate = new DataTemplate(typeof(LookupCell3));
            }
            else if (primary == 4)
            {
                LookupList.ItemTemplate = new DataTemplate(typeof(LookupCell4));
            }
            else if (primary == 5)
            {
                LookupList.ItemTemplate = new DataTemplate(typeof(LookupCell5));
            }

            // Setting FilterEdit.Text starts a text change, so in that branch the list is left for
            // FilterEdit_TextChanged to fill.
            if (!string.IsNullOrEmpty(defaultSearch))
            {
                FilterEdit.Text = defaultSearch;
            }
            else
            {
                int count = 0;

                foreach (var item1 in masterLookup)
                {
                    // The check runs before the add, so up to 26 items are shown: the item added
                    // while count is 25 makes it 26, and the next pass breaks.
                    if (count > 25) break;

                    filterLookup.Add(item1);

                    count++;
                }
            }

            ListFooter.IsVisible = filterLookup.Count == 0;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();


            FilterEdit.Focus();
        }

        private void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            try
            {
                // The list also reports a change when its selection is cleared, which arrives here
                // as null and is ignored.
                if (e.SelectedItem == null)
                    return;

                LookupItemSelected?.Invoke(e.SelectedItem, new EventArgs());
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Handle_ItemSelected", ex.Message);
            }
        }

        private async void FilterEdit_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            try
            {
                // Cleared before any await, so the old results disappear at once even while a
                // query is still running.
                filterLookup.Clear();

                int count = 0;

                if (!string.IsNullOrEmpty(e.NewTextValue))
                {
                    if (SearchString != null)
                    {
                        // The text is lowercased and each single quote is doubled before
                        // substitution, e.g. "O'Brien" becomes o''brien; query results are not
                        // capped at 26.
                        var tempFilter = (List<LookupViewModel>)await DataHelper.connectionAsync.QueryAsync<LookupViewModel>(SearchString.Replace("?", e.NewTextValue.ToLower().Replace("'", "''")));

                        foreach (var thing in tempFilter)
                        {
                            filterLookup.Add(thing);
                        }

                    }
                    else
                    {

                        foreach (var item1 in masterLookup)
                        {
                            if (count > 25) break;

                            // The lowercase comparison makes the match case-insensitive, and the
                            // else-if chain adds an item once at most, on its first non-null field
                            // that contains the text.
                            if (item1.field1 != null && item1.field1.ToLower().Contains(e.NewTextValue.ToLower()))
                            {
                                filterLookup.Add(item1);
                                count++;
                            }
                            else if (item1.field2 != null && item1.field2.ToLower().Contains(e.NewTextValue.ToLower()))
                            {
                                filterLookup.Add(item1);
                                count++;
                            }
                            else if (item1.field3 != null && item1.field3.ToLower().Contains(e.NewTextValue.ToLower()))
                            {
                                filterLookup.Add(item1);
                                count++;
                            }
                            else if (item1.field4 != null && item1.field4.ToLower().Contains(e.NewTextValue.ToLower()))
                            {
                                filterLookup.Add(item1);
                                count++;
                            }
                            else if (item1.field5 != null && item1.field5.ToLower().Contains(e.NewTextValue.ToLower()))
                            {
                                filterLookup.Add(item1);
                                count++;
                            }
                        }
                    }
                }
                else
                {
                    // With the search box empty, the list goes back to the first 26 items, as in
                    // the constructor.
                    foreach (var item1 in masterLookup)
                    {
                        if (count > 25) break;

                        filterLookup.Add(item1);

                        count++;
                    }
                }

                // Recomputed after every rebuild so the footer shows only when nothing matched.
                ListFooter.IsVisible = filterLookup.Count == 0;

            }
            catch (Exception ex)
            {
                // Errors are logged with their message only, and whatever was already added to the
                // list stays.
                Shared.WriteToLog(true, "FilterTextChanged", ex.Message);
            }
        }

        async void Handle_Cancel_Clicked(object sender, EventArgs e)
        {
            // Closes the modal page without raising LookupItemSelected.
            await Navigation.PopModalAsync();
        }
    }
}
