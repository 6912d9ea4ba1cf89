/*
 * Shows the service order reasons held by one shared view model and opens a detail page, handed
 * that same model, for the chosen reason. Pulling to refresh the list can download data first, and
 * page cleanup is passed on to the view model.
 */
using System;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderReasons : ContentPage, ILifetimePage
    {
        public ServiceOrderReasons(ServiceOrderReasonViewModel reasons)
        {
            // An empty back-button title affects the pages pushed from this one.
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();

            BindingContext = reasons;
        }

        async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null further down fires this handler again, so this return
            // stops a second navigation.
            if (ReasonList.SelectedItem == null) return;

            ((ServiceOrderReasonViewModel)this.BindingContext).CurrentReason = (FSSROReasons)ReasonList.SelectedItem;
            await ((ServiceOrderReasonViewModel)this.BindingContext).SetupAsync();

            await Navigation.PushAsync(new ServiceOrderReason((ServiceOrderReasonViewModel)this.BindingContext));

            ReasonList.SelectedItem = null;
        }

        async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;

            // Only a refresh raised by a ListView downloads data; other senders just finish the
            // refresh.
            if (sender != null && sender.GetType() == typeof(ListView))
                bSync = true;

            await DoRefresh(bSync);
        }

        void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null) return;

            Shared.AddCustomStackToList(sender, (((ServiceOrderReasonViewModel)BindingContext)).CustomFields);
        }

        async System.Threading.Tasks.Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh that is already running makes this call return at once, and it leaves
            // IsRefreshing as it is.
            if (IsBusy) return true;

            IsBusy = true;

            if (bSync)
                await Shared.DownloadData(false, true);

            IsBusy = false;
            ReasonList.IsRefreshing = false;

            return true;
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
                ((ServiceOrderReasonViewModel)BindingContext).Cleanup();
        }

        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            // This page does nothing extra when going home and always reports success.
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
