using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using ZenlaTix.Pages;

namespace ZenlaTix
{
    /// <summary>
    /// Entry that can look its text up in the ItemsSource rows: the LookUp page opens filtered by
    /// the current text, and the picked row's ColumnForValue field becomes the text.
    /// </summary>
    public class CustomEntry : Entry
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(ObservableCollection<LookupViewModel>), typeof(CustomEntry), null, BindingMode.OneWay);
        public ObservableCollection<LookupViewModel> ItemsSource
        {
            get { return (ObservableCollection<LookupViewModel>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// SQL that the LookUp page runs for each filter text, with "?" standing for that text;
        /// without it the page filters ItemsSource.
        /// </summary>
        public static readonly BindableProperty SearchStringProperty = BindableProperty.Create("SearchString", typeof(string), typeof(CustomEntry), null, BindingMode.OneWay);
        public string SearchString
        {
            get { return (string)GetValue(SearchStringProperty); }
            set { SetValue(SearchStringProperty, value); }
        }

        public static readonly BindableProperty AllowAdvancedProperty = BindableProperty.Create("AllowAdvanced", typeof(bool), typeof(CustomEntry), false, BindingMode.OneWay);
        public bool AllowAdvanced
        {
            get { return (bool)GetValue(AllowAdvancedProperty); }
            set { SetValue(AllowAdvancedProperty, value); }
        }

        public static readonly BindableProperty ColumnForDisplayProperty = BindableProperty.Create("ColumnForDisplay", typeof(int), typeof(CustomEntry), 1, BindingMode.OneWay);
        public int ColumnForDisplay
        {
            get { return (int)GetValue(ColumnForDisplayProperty); }
            set { SetValue(ColumnForDisplayProperty, value); }
        }

        public static readonly BindableProperty ColumnForValueProperty = BindableProperty.Create("ColumnForValue", typeof(int), typeof(CustomEntry), 1, BindingMode.OneWay);
        public int ColumnForValue
        {
            get { return (int)GetValue(ColumnForValueProperty); }
            set { SetValue(ColumnForValueProperty, value); }
        }

        /// <summary>
        /// A user name is typed as it is, without spell check or word suggestions.
        /// </summary>
        public static readonly BindableProperty IsUsernameProperty = BindableProperty.Create("IsUsername", typeof(bool), typeof(CustomEntry), false, BindingMode.OneWay, propertyChanged: OnIsUsernameChanged);
        public bool IsUsername
        {
            get { return (bool)GetValue(IsUsernameProperty); }
            set { SetValue(IsUsernameProperty, value); }
        }

        private static void OnIsUsernameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            CustomEntry entry = (CustomEntry)bindable;
            entry.IsSpellCheckEnabled = !(bool)newValue;
            entry.IsTextPredictionEnabled = !(bool)newValue;
        }

        /// <summary>
        /// Opens the LookUp page on the rows, with ColumnForDisplay choosing its cell layout.
        /// </summary>
        public async void AdvancedLookup(object sender, EventArgs e)
        {
            LookUp lookup = new LookUp(ItemsSource, ColumnForDisplay, Text, SearchString);
            lookup.LookupItemSelected += Lookup_ItemSelected;
            await Navigation.PushModalAsync(lookup);
        }

        private async void Lookup_ItemSelected(object sender, EventArgs e)
        {
            Text = BindablePicker.GetColumn((LookupViewModel)sender, ColumnForValue);
            await Navigation.PopModalAsync();
        }
    }
}
