/*
 * Lists a view model's service order operations and opens a detail page for a tapped item after
 * storing it as the view model's current operation. A refresh raised by a ListView downloads data,
 * and IsBusy keeps refreshes from overlapping. Page cleanup is passed on to the view model.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderOperations : ContentPage, ILifetimePage
    {
        public ServiceOrderOperations(ServiceOrderOperViewModel operView)
        {
            // An empty title hides the back button text on pages pushed from this one.
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = operView;
        }

        void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;

            ((ServiceOrderOperViewModel)BindingContext).CurrentOper = (FSSROOpers)e.SelectedItem;
            Navigation.PushAsync(new ServiceOrderOperation((ServiceOrderOperViewModel)BindingContext));

            // Clearing the selection lets the same row be tapped again; the handler runs again
            // with null, which the check above ignores.
            OperList.SelectedItem = null;
        }

        async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;

            // Only a ListView sender triggers a download; any other sender just resets the
            // refreshing state.
            if (sender != null && sender.GetType() == typeof(ListView)) bSync = true;
            await DoRefresh(bSync);
        }

        void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null) return;
            Shared.AddCustomStackToList(sender, ((ServiceOrderOperViewModel)BindingContext).CustomFields);
        }

        async Task<bool> DoRefresh(bool bSync = false)
        {
            // A second refresh returns at once and leaves IsRefreshing as the running one set it.
            if (IsBusy)
            {
                return true;
            }

            IsBusy = true;

            if (bSync) await Shared.DownloadData(false, true);

            IsBusy = false;
            // This is reset only after the download, so the refresh indicator stays up until the
            // data arrives.
            OperList.IsRefreshing = false;

            return true;
        }

        public void CleanupPage() // method must be public
        {
            if (BindingContext != null) ((ServiceOrderOperViewModel)BindingContext).Cleanup();
        }
        public Task<bool> GoToHome() // method must be public
        {
            // Returns a result that is already complete and does not navigate.
            return Task.FromResult(true);
        }
    }
}
