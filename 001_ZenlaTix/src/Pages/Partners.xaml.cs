/*
 * Shows a list of partners held by the injected view model, opens a detail page for a tapped
 * partner, and narrows the list by a name filter. The constructor binds the list to the view model
 * and attaches ListRefresh to its rest.PostProcessAll event, so finished REST processing ends the
 * list's refresh state. Pull-to-refresh also runs ListRefresh, which downloads data first.
 * CleanupPage must run when the page is discarded to detach that handler and clean up the view
 * model.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class Partners : ContentPage, ILifetimePage
    {
        /// <summary>
        /// The argument must be a PartnerViewModel at runtime, since every handler casts
        /// BindingContext to that class.
        /// </summary>
        public Partners(IPartnerViewModel Partners)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = Partners;
            // The event subscription on the next line holds a reference to this page until
            // CleanupPage removes it.
            PartnerList.ItemsSource = ((PartnerViewModel)BindingContext).Partners;
            ((PartnerViewModel)BindingContext).rest.PostProcessAll += this.ListRefresh;
        }

        private void ListView_OnItemSelected(Object sender, SelectedItemChangedEventArgs e)
        {
            if (PartnerList.SelectedItem == null)
            {
                return;
            }
            ((PartnerViewModel)BindingContext).CurrentPartner = (FSPartners)PartnerList.SelectedItem;
            Navigation.PushAsync(new PartnerDetail((PartnerViewModel)BindingContext));
            // Clearing the selection raises this handler again with null, which the early return
            // skips; it also lets the same partner be tapped again.
            PartnerList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            // Only a ListView sender (pull-to-refresh) triggers a download; other senders just
            // reset the refresh indicator.
            if (sender != null && sender.GetType() == typeof(ListView))
            {
                bSync = true;
            }
            await DoRefresh(bSync);
        }

        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null)
            {
                return;
            }
            Shared.AddCustomStackToList(sender, ((PartnerViewModel)BindingContext).CustomFields);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh already in progress makes later calls return at once without downloading.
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
            PartnerList.IsRefreshing = false;
            return true;
        }

        private async void Filter_TextChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (this.BindingContext == null)
                {
                    return;
                }
                // Each change rebuilds the filter, so an empty name leaves it empty and refreshes
                // unfiltered.
                if (((PartnerViewModel)this.BindingContext).Filter == null)
                {
                    ((PartnerViewModel)this.BindingContext).Filter = new Dictionary<string, string>();
                }
                else
                {
                    ((PartnerViewModel)this.BindingContext).Filter.Clear();
                }
                // A name of "ab" becomes the pattern "%ab%" before quoting, matching names
                // containing it.
                if (!string.IsNullOrEmpty(((PartnerViewModel)this.BindingContext).Name))
                {
                    ((PartnerViewModel)this.BindingContext).Filter.Add("Name", Shared.ValueQuoted("%" + ((PartnerViewModel)this.BindingContext).Name + "%"));
                }
                await ((PartnerViewModel)this.BindingContext).refresh(true);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Partners.PickerSelectedIndexChanged", ex.Message, true);
            }
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((PartnerViewModel)BindingContext).rest.PostProcessAll -= this.ListRefresh;
                ((PartnerViewModel)BindingContext).Cleanup();
            }
        }

        /// <summary>
        /// Completes with true at once and does no navigation.
        /// </summary>
        public Task<bool> GoToHome()
        {
            return Task.FromResult(true);
        }
    }
}
