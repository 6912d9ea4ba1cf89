using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;
using ZenlaTix.Pages;

namespace ZenlaTix
{
    /// <summary>
    /// Picker over lookup rows: it shows column ColumnForDisplay of each ItemsSource row, and its
    /// SelectedItem is the value in column ColumnForValue of the picked row, not the row itself.
    /// </summary>
    public class BindablePicker : Picker
    {
        /// <summary>
        /// Set while the picker itself moves the selection, so that move does not write
        /// SelectedItem back.
        /// </summary>
        private bool bUpdating;

        public BindablePicker()
        {
            // Attached here, before any handler the page adds, so those handlers already read the
            // new SelectedItem.
            SelectedIndexChanged += BindablePicker_SelectedIndexChanged;
        }

        public static new readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(ObservableCollection<LookupViewModel>), typeof(BindablePicker), null, BindingMode.OneWay, propertyChanged: OnItemsSourceChanged);
        public new ObservableCollection<LookupViewModel> ItemsSource
        {
            get { return (ObservableCollection<LookupViewModel>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static new readonly BindableProperty SelectedItemProperty = BindableProperty.Create("SelectedItem", typeof(object), typeof(BindablePicker), null, BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);
        public new object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly BindableProperty ColumnForDisplayProperty = BindableProperty.Create("ColumnForDisplay", typeof(int), typeof(BindablePicker), 1, BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) => ((BindablePicker)bindable).FillItems());
        public int ColumnForDisplay
        {
            get { return (int)GetValue(ColumnForDisplayProperty); }
            set { SetValue(ColumnForDisplayProperty, value); }
        }

        public static readonly BindableProperty ColumnForValueProperty = BindableProperty.Create("ColumnForValue", typeof(int), typeof(BindablePicker), 1, BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) => ((BindablePicker)bindable).SelectValue());
        public int ColumnForValue
        {
            get { return (int)GetValue(ColumnForValueProperty); }
            set { SetValue(ColumnForValueProperty, value); }
        }

        public static readonly BindableProperty AllowAdvancedProperty = BindableProperty.Create("AllowAdvanced", typeof(bool), typeof(BindablePicker), false, BindingMode.OneWay);
        public bool AllowAdvanced
        {
            get { return (bool)GetValue(AllowAdvancedProperty); }
            set { SetValue(AllowAdvancedProperty, value); }
        }

        public static readonly BindableProperty AllowClearProperty = BindableProperty.Create("AllowClear", typeof(bool), typeof(BindablePicker), false, BindingMode.OneWay);
        public bool AllowClear
        {
            get { return (bool)GetValue(AllowClearProperty); }
            set { SetValue(AllowClearProperty, value); }
        }

        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create("Placeholder", typeof(string), typeof(BindablePicker), null, BindingMode.OneWay);
        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        public static readonly BindableProperty CustomFontSizeProperty = BindableProperty.Create("CustomFontSize", typeof(double), typeof(BindablePicker), 0d, BindingMode.OneWay);
        public double CustomFontSize
        {
            get { return (double)GetValue(CustomFontSizeProperty); }
            set { SetValue(CustomFontSizeProperty, value); }
        }

        /// <summary>
        /// True while the lookup or clear menu changes the value, so SelectedIndexChanged handlers
        /// treat it as the user's change even though the picker has no focus.
        /// </summary>
        public bool IsCustomFocused { get; private set; }

        /// <summary>
        /// Column 1 to 5 of a row; any other number gives null.
        /// </summary>
        public static string GetColumn(LookupViewModel row, int column)
        {
            switch (column)
            {
                case 1:
                    return row.field1;
                case 2:
                    return row.field2;
                case 3:
                    return row.field3;
                case 4:
                    return row.field4;
                case 5:
                    return row.field5;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens the LookUp page on the rows; the row picked there becomes the value.
        /// </summary>
        public async void AdvancedLookup(object sender, EventArgs e)
        {
            LookUp lookup = new LookUp(ItemsSource, ColumnForDisplay);
            lookup.LookupItemSelected += Lookup_ItemSelected;
            await Navigation.PushModalAsync(lookup);
        }

        private async void Lookup_ItemSelected(object sender, EventArgs e)
        {
            SetByUser(GetColumn((LookupViewModel)sender, ColumnForValue));
            await Navigation.PopModalAsync();
        }

        public void ClearEntry(object sender, EventArgs e)
        {
            SetByUser(null);
        }

        private void SetByUser(object value)
        {
            IsCustomFocused = true;
            SelectedItem = value;
            IsCustomFocused = false;
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            BindablePicker picker = (BindablePicker)bindable;
            if (oldValue != null)
            {
                ((ObservableCollection<LookupViewModel>)oldValue).CollectionChanged -= picker.ItemsSource_CollectionChanged;
            }
            if (newValue != null)
            {
                ((ObservableCollection<LookupViewModel>)newValue).CollectionChanged += picker.ItemsSource_CollectionChanged;
            }
            picker.FillItems();
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BindablePicker)bindable).SelectValue();
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            FillItems();
        }

        /// <summary>
        /// Rebuilds the shown texts; emptying them drops the selection, which is then restored
        /// from SelectedItem.
        /// </summary>
        private void FillItems()
        {
            bUpdating = true;
            Items.Clear();
            if (ItemsSource != null)
            {
                foreach (LookupViewModel row in ItemsSource)
                {
                    Items.Add(GetColumn(row, ColumnForDisplay));
                }
            }
            bUpdating = false;
            SelectValue();
        }

        /// <summary>
        /// Selects the first row whose value column equals SelectedItem as text; with no such row
        /// nothing is selected and SelectedItem keeps its value.
        /// </summary>
        private void SelectValue()
        {
            int index = -1;
            if (ItemsSource != null && SelectedItem != null)
            {
                for (int i = 0; i < ItemsSource.Count; i++)
                {
                    if (GetColumn(ItemsSource[i], ColumnForValue) == SelectedItem.ToString())
                    {
                        index = i;
                        break;
                    }
                }
            }
            bUpdating = true;
            SelectedIndex = index;
            bUpdating = false;
        }

        private void BindablePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bUpdating)
            {
                return;
            }
            SelectedItem = SelectedIndex < 0 ? null : GetColumn(ItemsSource[SelectedIndex], ColumnForValue);
        }
    }
}
