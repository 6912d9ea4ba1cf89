/*
 * Shows one item's stock per warehouse as a list of framed cards, each built in code by a row
 * template from labelled fields bound to the entries of the view model's ItemWhses collection. The
 * constructor sets the page's binding context to the passed view model and feeds the list from it.
 * Pull-to-refresh goes through ListRefresh and DoRefresh, which may download device data and then
 * stop the spinner. A picker change asks the view model to refresh, and CleanupPage hands teardown
 * to the view model.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class ItemAvailability : ContentPage, ILifetimePage
    {
        /// <summary>
        /// ItemWhse is used twice: as the page's binding context and, captured by the template
        /// lambda, as the source of the custom fields, so every row gets the same set of extra
        /// fields.
        /// </summary>
        public ItemAvailability(ItemWhseViewModel ItemWhse)
        {
            NavigationPage.SetBackButtonTitle(this, "");    //  This removes the text before the back arrow while preserving the default behavior

            InitializeComponent();

            // The factory runs each time the list creates a cell; each run builds fresh views
            // whose bindings resolve against that row's item.
            AvailList.ItemTemplate = new DataTemplate(() =>
            {
                Frame frame = new Frame() { Style = (Style)Application.Current.Resources["CustomFrameStyle"] };
                StackLayout cellData = new StackLayout() { Style = (Style)Application.Current.Resources["VerticalStackStyle"] };
                StackLayout line = new StackLayout() { Orientation = StackOrientation.Horizontal };
                CustomLabel head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomHeaderStyle"], Text = AppResources.sItem + ":", Margin = new Thickness(12, 0, 0 ,0 ) };
                CustomLabel data = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomHeaderStyle"] };
                data.SetBinding(Label.TextProperty, new Binding("Item"));
                line.Children.Add(head);
                line.Children.Add(data);
                cellData.Children.Add(line);

                line = new StackLayout() { Orientation = StackOrientation.Horizontal };
                head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomCaptionStyle"], Text = AppResources.sDescription + ":", Margin = new Thickness(12, 0, 0 ,0 ) };
                data = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomLabelStyle"] };
                data.SetBinding(Label.TextProperty, new Binding("Description"));
                line.Children.Add(head);
                line.Children.Add(data);
                cellData.Children.Add(line);

                line = new StackLayout() { Orientation = StackOrientation.Horizontal };
                head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomCaptionStyle"], Text = AppResources.sWhse + ":", Margin = new Thickness(12, 0, 0 ,0 ) };
                data = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomLabelStyle"] };
                data.SetBinding(Label.TextProperty, new Binding("DerWhseName"));
                line.Children.Add(head);
                line.Children.Add(data);
                cellData.Children.Add(line);

                line = new StackLayout() { Orientation = StackOrientation.Horizontal };
                head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomCaptionStyle"], Text = AppResources.sOnHand + ":", Margin = new Thickness(12, 0, 0, 0) };
                data = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomLabelStyle"] };
                // "{0:N}" formats by the current culture with group separators and two decimals,
                // so 1234.5 shows as "1,234.50" under en-US.
                data.SetBinding(Label.TextProperty, new Binding("QtyOnHand", stringFormat: "{0:N}"));
                line.Children.Add(head);
                line.Children.Add(data);
                cellData.Children.Add(line);

                line = new StackLayout() { Orientation = StackOrientation.Horizontal };
                head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomCaptionStyle"], Text = AppResources.sAvailable + ":", Margin = new Thickness(12, 0, 0 ,0 ) };
                data = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomLabelStyle"] };
                data.SetBinding(Label.TextProperty, new Binding("DerQtyAvail", stringFormat: "{0:N}"));
                line.Children.Add(head);
                line.Children.Add(data);
                cellData.Children.Add(line);

                // A null or empty CustomFields list skips the extra section entirely, leaving five
                // lines per card.
                if (ItemWhse.CustomFields != null && ItemWhse.CustomFields.Count > 0)
                {
                    // This text-less caption label, painted the page background colour and
                    // stretched to full width, sits above the custom fields.
                    head = new CustomLabel() { Style = (Style)Application.Current.Resources["CustomCaptionStyle"], BackgroundColor = (Color)Application.Current.Resources["PageBackground"], HorizontalOptions = LayoutOptions.FillAndExpand };
                    cellData.Children.Add(head);
                    foreach (SLMobileDeviceFields field in ItemWhse.CustomFields)
                    {
                        //  only show fields that are actually marked to show on list and have a field if local property has been defined
                        if (field.ShowOnList && field.LocalProperty != null && field.Sequence > 0)
                        {
                            //  only add a custom label if there is caption defined
                            if (!String.IsNullOrEmpty(field.Caption))
                            {
                                cellData.Children.Add(Shared.AddCustomLabel(field));
                            }
                            cellData.Children.Add(Shared.AddCustomField(field));
                        }
                    }
                }


                frame.Content = cellData;

                return new ViewCell { View = frame };
            });

            // The list's source on the next line is read back from this binding context, so the
            // two statements must stay in this order.
            this.BindingContext = ItemWhse;


            AvailList.ItemsSource = ((ItemWhseViewModel)BindingContext).ItemWhses;
        }

        //**************************************************************************************
        //  Called when a list item is selected either by tap or click.  The selection is
        //  simply cleared.
        //**************************************************************************************
        void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection lets the same row be tapped again, since a row that is still
            // selected raises no new selection event.
            AvailList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            // Only a call from the ListView itself, as on pull-to-refresh, asks for a download;
            // any other sender, including null, just ends the refresh.
            if (sender != null && sender.GetType() == typeof(ListView))
            {
                bSync = true;
            }

            await DoRefresh(bSync);
        }

        private async System.Threading.Tasks.Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh that arrives while one is running returns at once and leaves IsRefreshing
            // alone, so the first call's finish is what stops the spinner.
            if (IsBusy)   // Avoid recursion
                return true;

            IsBusy = true;

            if (bSync)
            {
                //  download the device data
                await Shared.DownloadData(false);
            }

            IsBusy = false;

            // Resetting this stops the pull-to-refresh indicator after the download, or at once
            // when no sync was asked for.
            AvailList.IsRefreshing = false;

            return true;
        }


        //*****************************************************************************************
        public void CleanupPage()
        {
            // The context is cast without a type check, so it must be an ItemWhseViewModel
            // whenever it is not null.
            if (BindingContext != null)
            {
                ((ItemWhseViewModel)BindingContext).Cleanup();
            }

            return;
        }

        public Task<bool> GoToHome()
        {
            // No navigation work is done; the task is already complete and reports true.
            return Task.FromResult(true);
        }


        private async void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (BindingContext == null)
                {
                    return;
                }

                // The picker's new value is handled by the view model's refresh; any exception is
                // written to the log and not rethrown out of this async void handler.
                await ((ItemWhseViewModel)BindingContext).refresh();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ItemAvailability PickerSelectedIndexChanged", ex.Message);
                return;
            }
        }
    }

}
