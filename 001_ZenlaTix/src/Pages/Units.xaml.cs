/*
 * Lists units from a view model, opens a detail page for the picked unit and rebuilds a filter as
 * search text changes. The constructor subscribes ListRefresh to rest.PostProcessAll, and
 * CleanupPage detaches it before cleaning up the view model. DoRefresh downloads data only when
 * the trigger was a ListView, then clears the refreshing indicator.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Units : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Every use casts the view model to UnitViewModel, so any other IUnitViewModel
        /// implementation throws here.
        /// </summary>
        public Units (IUnitViewModel Units, string altTitle = null)
        {
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent ();

            BindingContext = Units;

            if (altTitle != null)
                this.Title = altTitle;

            UnitList.ItemsSource = ((UnitViewModel)BindingContext).Units;
            ((UnitViewModel)BindingContext).rest.PostProcessAll += ListRefresh;
            
        }

        private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (UnitList.SelectedItem == null)
                        return;
                ((UnitViewModel)BindingContext).CurrentUnit = (FSUnits)UnitList.SelectedItem;
                Navigation.PushAsync(new UnitDetail((UnitViewModel)this.BindingContext));
                // Clearing the selection lets the same row be tapped again; the handler fires once
                // more and the null check skips it.
                UnitList.SelectedItem = null;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "selected", ex.Message, true);
            }
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool synced = false;
            if (sender != null)
            {
                // The exact type is compared, so only a ListView sender triggers a download; other
                // senders, ListView subclasses included, just end the indicator.
                if (sender.GetType() == typeof(ListView))
                    synced = true;
            }
            await DoRefresh(synced);
        }

        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null)
                return;
            Shared.AddCustomStackToList(sender, ((UnitViewModel)BindingContext).CustomFields);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // While a refresh runs, a second call returns at once and leaves IsBusy and the
            // indicator to the running call.
            if (IsBusy)
                return true;
            IsBusy = true;
            if (bSync)
                await Shared.DownloadData(false,true);
            IsBusy = false;
            UnitList.IsRefreshing = false;
            return true;
        }
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((UnitViewModel)BindingContext).rest.PostProcessAll -= ListRefresh;
                ((UnitViewModel)BindingContext).Cleanup();
            }
        }
        public Task<bool> GoToHome()
        {
                return Task.FromResult(true);
        }

        async void Filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (BindingContext == null)
                    return;
                if (((UnitViewModel)BindingContext).Filter == null)
                    ((UnitViewModel)BindingContext).Filter = new Dictionary<string, string>();
                else
                    ((UnitViewModel)BindingContext).Filter.Clear();
                // With Unit "A1" the SerNum entry is the quoted "%A1%", matching serials
                // containing A1; empty fields add nothing.
                if (!string.IsNullOrEmpty(((UnitViewModel)BindingContext).Unit))
                    ((UnitViewModel)BindingContext).Filter.Add("SerNum", Shared.ValueQuoted("%" + ((UnitViewModel)BindingContext).Unit + "%"));
                if (!string.IsNullOrEmpty(((UnitViewModel)BindingContext).Item))
                    ((UnitViewModel)BindingContext).Filter.Add("Item", Shared.ValueQuoted("%" + ((UnitViewModel)BindingContext).Item + "%"));
                // Awaiting inside the try logs refresh failures instead of letting them escape
                // this async void handler.
                await ((UnitViewModel)BindingContext).refresh(true);

            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Filter_TextChanged", ex.Message, true);
            }
        }
    }
}
