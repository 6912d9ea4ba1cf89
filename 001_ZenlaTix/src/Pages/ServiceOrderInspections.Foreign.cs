// Foreign code kept out of the build (README, "Foreign code kept out of the build"): members of
// another page that shares the name ServiceOrderInspections, moved from
// ServiceOrderInspections.Layout.cs. They belong to another code base (SqliteConnector,
// ServiceOrderInspectionsViewModel, SyncHandler, A2I_CheckListItem, an ILifetimePage with
// GetPageLoadTask and ViewModel), and ListRefresh and ListView_OnItemSelected repeat members of
// ServiceOrderInspections.xaml.cs.
using ZenlaTix.Model;
using ZenlaTix.MvvmHelpers;
using ZenlaTix.ViewModels;
using System;
using Xamarin.Essentials;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderInspections : ContentPage, ILifetimePage
    {
        private bool _isSyncing;

        Func<object> ILifetimePage.GetPageLoadTask(SqliteConnector db) =>
            () => (ViewModel = new ServiceOrderInspectionsViewModel(null, false, db));

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext is ServiceOrderViewModel sovm)
            {
                // The order's SRO code and serial number are copied into the view model whenever
                // the binding context becomes a ServiceOrderViewModel.
                ViewModel.SROCode = sovm.ServiceOrder.SRONo;
                ViewModel.SerialNo = sovm.ServiceOrder.SerialNo;
            }
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            // The same alert shows while a sync is already running, so a second pull returns
            // without syncing again; the pull's spinner ends either way.
            if (_isSyncing || !Connectivity.NetworkAccess.Equals(NetworkAccess.Internet))
            {
                await DisplayAlert("No Network Connection", "You do not have a valid network connection, please contact system administrator if the problem persists.", "Ok");
                List.EndRefresh();
                return;
            }

            // The flag guards against overlapping syncs. A sync that throws is logged, and the
            // flag is cleared and the list reloaded all the same.
            _isSyncing = true;
            try
            {
                await SyncHandler.Iterate_SROIRequest(ViewModel.ServiceOrder);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderInspections ListRefresh", ex.Message);
            }
            finally
            {
                _isSyncing = false;
            }
            // The list is reloaded only after the sync finishes, so it shows the server's changes.
            ViewModel.RefreshList();
            List.EndRefresh();
        }

        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                A2I_CheckListItem sItemSelected = e.SelectedItem as A2I_CheckListItem;
                await Navigation.PushAsync(new ServiceOrderInspectionDetail(ViewModel, sItemSelected, null));
            }
            ((ListView)sender).SelectedItem = null;
        }
         
        /// <summary>
        /// Returning true stops the default back navigation, so leaving the page goes through
        /// OrderReferralCompleteClicked.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.ViewModel.OrderReferralCompleteClicked();
            return true;
        }

        ViewModel ILifetimePage.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as ServiceOrderInspectionsViewModel;
        }

        ServiceOrderInspectionsViewModel ViewModel
        {
            get => BindingContext as ServiceOrderInspectionsViewModel;
            set => BindingContext = value;
        }
    }
}
