/*
 * Shows incident reasons from an IncidentReasonViewModel. Picking one makes it the model's current
 * reason, awaits its setup, then opens an IncidentReason page with the same view model. A
 * pull-to-refresh from the list downloads data, guarded by IsBusy. Cleanup goes to the view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentReasons : ContentPage, ILifetimePage
    {
        public IncidentReasons(IncidentReasonViewModel reasons)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = reasons;
        }

        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below fires this handler again with null, so this return stops
            // a second pass.
            if (ReasonList.SelectedItem == null)
            {
                return;
            }

            ((IncidentReasonViewModel)BindingContext).CurrentReason = (FSIncReasons)ReasonList.SelectedItem;
            await ((IncidentReasonViewModel)BindingContext).SetupAsync();
            await Navigation.PushAsync(new IncidentReason((IncidentReasonViewModel)BindingContext));
            // Clear the selection so the same row can be tapped again.
            ReasonList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            var bSync = false;
            // Only a refresh raised by a ListView downloads data. The type must match exactly, so
            // subclasses don't count.
            if (sender != null && sender.GetType() == typeof(ListView))
            {
                bSync = true;
            }

            await DoRefresh(bSync);
        }

        private async System.Threading.Tasks.Task<Boolean> DoRefresh(Boolean bSync = false)
        {
            // A refresh already running is skipped, and true is still returned.
            if (IsBusy)
            {
                return true;
            }

            IsBusy = true;
            if (bSync)
            {
                await Shared.DownloadData(false, true);
            }

            IsBusy = false;
            // Stops the list's pull-to-refresh indicator.
            ReasonList.IsRefreshing = false;
            return true;
        }

        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null)
            {
                return;
            }

            Shared.AddCustomStackToList(sender, ((IncidentReasonViewModel)BindingContext).CustomFields);
        }

        #region ILifetimePage implementation
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((IncidentReasonViewModel)BindingContext).Cleanup();
            }
        }

        public System.Threading.Tasks.Task<Boolean> GoToHome()
        {
            // Reports success at once.
            return System.Threading.Tasks.Task.FromResult(true);
        }
        #endregion
    }
}
