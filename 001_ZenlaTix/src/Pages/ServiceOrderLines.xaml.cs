/*
 * Shows the service order lines of a ServiceOrderLineViewModel and opens a detail page when a row
 * is tapped. In history mode the page takes an alternate title and hides the New toolbar item.
 * Tapping a line then loads that line's service order by number and opens it. Otherwise the tapped
 * line becomes the view model's current line and a line page is pushed. Pull-to-refresh downloads
 * data, guarded by IsBusy.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceOrderLines : ContentPage, ILifetimePage
    {
        public ServiceOrderLines(ServiceOrderLineViewModel lines, string altTitle = null)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

            // Clearing the New item's icon and text hides the way to add a line. Title comes from
            // altTitle, which may be null.
            if (lines.ServiceHistory)
            {
                Title = altTitle;
                New.IconImageSource = null;
                New.Text = null;
            }

            BindingContext = lines;
        }

        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection at the end raises this handler again with null, and returning
            // here stops a second navigation.
            if (LineList.SelectedItem == null) { return; }

            if ((BindingContext as ServiceOrderLineViewModel).ServiceHistory)
            {
                IServiceOrderViewModel ServiceOrders = await (Application.Current.MainPage as MenuDetailPage).serviceOrderViewModelFactory.Create(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted((LineList.SelectedItem as FSSROLines).SroNum) } }, false, true, true);

                // Navigation only happens when exactly one order matches. With zero or several
                // matches the user stays on this list.
                if (ServiceOrders.SROs.Count == 1)
                {
                    ServiceOrders.CurrentSRO = ServiceOrders.SROs[0];
                    await Navigation.PushAsync(new ServiceOrderDetail(ServiceOrders));
                }
            }
            else
            {
                (BindingContext as ServiceOrderLineViewModel).CurrentLine = LineList.SelectedItem as FSSROLines;
                await Navigation.PushAsync(new ServiceOrderLine(BindingContext as ServiceOrderLineViewModel));
            }

            LineList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            if (sender != null)
            {
                // Only an exact ListView sender, as from pull-to-refresh, triggers a download.
                // Other senders just reset the refresh state.
                if (sender.GetType() == typeof(ListView))
                {
                    bSync = true;
                }
            }

            await DoRefresh(bSync);
        }

        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null) { return; }

            Shared.AddCustomStackToList(sender, (BindingContext as ServiceOrderLineViewModel).CustomFields);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh already running returns at once and leaves IsRefreshing as it is.
            if (IsBusy) { return true; }

            IsBusy = true;

            if (bSync) { await Shared.DownloadData(false, true); }

            IsBusy = false;
            // Stops the spinner that the ListView's pull-to-refresh started.
            LineList.IsRefreshing = false;

            return true;
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                (BindingContext as ServiceOrderLineViewModel).Cleanup();
            }
        }

        public Task<bool> GoToHome()
        {
            return Task.FromResult(true);
        }
    }
}
