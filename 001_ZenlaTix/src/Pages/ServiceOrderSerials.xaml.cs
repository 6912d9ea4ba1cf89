/*
 * Shows the serials of a service order view model and opens the detail page for a tapped serial,
 * passing it the same view model with CurrentSerial set. Pull-to-refresh downloads data again,
 * guarded by IsBusy, and page cleanup is handed to the view model.
 */
using ZenlaTix.Pages;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderSerials : Xamarin.Forms.ContentPage, ILifetimePage
    {
        public ServiceOrderSerials(ServiceOrderSerialViewModel serials)
        {
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = serials;
        }

        void ListView_OnItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises this handler again with no item, so this guard
            // ends that second call.
            if (SerialList.SelectedItem == null) return;

            ((ServiceOrderSerialViewModel)BindingContext).CurrentSerial = (FSSROSerials)SerialList.SelectedItem;
            Navigation.PushAsync(new ServiceOrderSerial((ServiceOrderSerialViewModel)BindingContext));
            // Clearing the selection lets the same row be tapped again.
            SerialList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, System.EventArgs e)
        {
            await DoRefresh();
        }

        void View_BindingContextChanged(object sender, System.EventArgs e)
        {
            if (sender == null || BindingContext == null) return;
            //Add custom fields
            Shared.AddCustomStackToList(sender, ((ServiceOrderSerialViewModel)BindingContext).CustomFields);
        }

        async System.Threading.Tasks.Task<bool> DoRefresh()
        {
            // While a download is running, a second refresh returns at once without starting
            // another.
            if (IsBusy) return true;

            IsBusy = true;
            await Shared.DownloadData(false, true);
            IsBusy = false;
            SerialList.IsRefreshing = false;

            return true;
        }

        #region Interface

        public void CleanupPage()
        {
            if (BindingContext != null)
                ((ServiceOrderSerialViewModel)BindingContext).Cleanup();
        }

        /// <summary>
        /// Finishes at once with true and does nothing else.
        /// </summary>
        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }

        #endregion
    }
}
