/*
 * Code-behind for a Xamarin.Forms page that lists service orders from a view model and opens a
 * detail page for the tapped one. The constructor hooks ListRefresh to the view model's
 * rest.PostProcessAll event, and CleanupPage unhooks it along with the item-selected handler, so
 * CleanupPage should run when the page is discarded. DoRefresh uses IsBusy as a guard, so
 * overlapping refreshes return at once.
 */
using System;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    // FileDescription     : List Service Orders page code behind
    // Description:        : Display lists of service orders and pass one to the Service order Detail page.

    public partial class ServiceOrders : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Display lists of service orders and pass one to the Service order Detail page.
        /// </summary>
        public ServiceOrders (Interfaces.IServiceOrderViewModel SROs, bool showFilter = true, string altTitle = null)
        {
            try
            {
                NavigationPage.SetBackButtonTitle(this, "");
                InitializeComponent();
                FilterStack.IsVisible = showFilter;
                if (SROs.ServiceHistory == true)
                {
                    Title = altTitle;
                    New.IconImageSource = null;
                    New.Text = null;
                }
                BindingContext = SROs;
                // The cast needs the passed object to be a ServiceOrderViewModel; if it is not,
                // the exception is logged and the event is never hooked.
                var VM = ((ServiceOrderViewModel)BindingContext);
                VM.rest.PostProcessAll += ListRefresh;
            }
            catch (Exception ex) { Shared.WriteToLog(true, "ServiceOrders", ex.Message); }
        }
        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (SROList.SelectedItem == null) return;
                // The list sources are built lazily, when the customer list has at most one entry,
                // before the detail page needs them.
                if (((ServiceOrderViewModel)BindingContext).CustomerListSource.Count <= 1) await ((ServiceOrderViewModel)BindingContext).SetupListSources();
                ((ServiceOrderViewModel)BindingContext).CurrentSRO = (FSSROs)SROList.SelectedItem;
                await App.NavPage.PushAsync(new ServiceOrderDetail((ServiceOrderViewModel)BindingContext));
                // Clearing the selection raises ItemSelected again with null, which the check
                // above ignores, and lets the same row be tapped twice.
                SROList.SelectedItem = null;
            }
            catch (Exception ex) { Shared.WriteToLog(true, "ServiceOrders.OnItemSelected", ex.Message); }
        }
        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            // Only a ListView sender, as in pull-to-refresh, downloads data; any other sender only
            // resets the busy and refreshing flags.
            if (sender != null)
                if (sender.GetType() == typeof(ListView)) bSync = true;
            await DoRefresh(bSync);
        }
        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null) return;
            Shared.AddCustomStackToList(sender, ((ServiceOrderViewModel)BindingContext).CustomFields);
        }
        async System.Threading.Tasks.Task<bool> DoRefresh(bool bSync = false)
        {
            try
            {
                // An early return leaves SROList.IsRefreshing as it is, and the running refresh
                // clears it.
                if (IsBusy) 
                    return true;
                IsBusy = true;
                if (bSync)
                    await Shared.DownloadData(false, true);
                IsBusy = false;
                SROList.IsRefreshing = false;
                return true;
            }
            catch (Exception e) { Shared.WriteToLog(true, "ServiceOrders.DoRefresh", e.Message); IsBusy = false; SROList.IsRefreshing = false; return false; }
        }

        public void CleanupPage()
        {
            SROList.ItemSelected -= ListView_OnItemSelected;
            if (BindingContext != null) ((ServiceOrderViewModel)BindingContext).rest.PostProcessAll -= ListRefresh;
        }
        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            // No navigation is done here; it just reports success.
            return System.Threading.Tasks.Task.FromResult(true);
        }

        private async void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            // Toggling the switch asks the view model to refresh, passing true.
            if (BindingContext != null)
                await ((ServiceOrderViewModel)BindingContext).refresh(true);
        }
    }
}
