/*
 * Shows a list of incidents from a view model. The constructor binds the view model and subscribes
 * ListRefresh to its rest.PostProcessAll event. Selecting an item opens a detail page, and
 * pull-to-refresh can download data before it clears the refreshing indicator. CleanupPage removes
 * those handlers, so the subscription stops holding this page.
 */
#pragma warning disable 1591

using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages {
    public partial class Incidents : global::Xamarin.Forms.ContentPage, ILifetimePage {
        
		public Incidents (global::ZenlaTix.Interfaces.IIncidentViewModel Incidents, bool bShowFilter = true, string altTitle = null) 
		{
			IconImageSource = ImageSourceCustom.FromFile("menu.png");
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

			FilterStack.IsVisible = bShowFilter;

			// In service-history mode the page uses altTitle and blanks the New item's icon and
			// text.
			if (Incidents.ServiceHistory)
			{
				Title = altTitle;
				New.IconImageSource = null;
				New.Text = null;
			} 

			// The casts below require the passed object to be an IncidentViewModel.
			BindingContext = Incidents;
			((IncidentViewModel)BindingContext).rest.PostProcessAll += ListRefresh;
		}
		
		async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing SelectedItem below raises this event again with null, and this check ends
			// that second call.
			if (IncidentList.SelectedItem == null)
				return;

			// The list sources are loaded on first use, when CustomerListSource holds at most one
			// entry.
			if (((IncidentViewModel)BindingContext).CustomerListSource.Count <= 1)
			{
				await ((IncidentViewModel)BindingContext).SetupListSources(); 
			}

			((IncidentViewModel)BindingContext).CurrentIncident = (FSIncidents)IncidentList.SelectedItem;
			await Navigation.PushAsync(new IncidentDetail((IncidentViewModel)BindingContext));
			IncidentList.SelectedItem = null;
		}

		async void ListRefresh(object sender, EventArgs e)
		{
			bool bSync = false;
			// Only a ListView sender, from pull-to-refresh, triggers a download. A PostProcessAll
			// call just resets the indicator.
			if (sender != null && sender.GetType() == typeof(ListView))
				bSync = true;

			await DoRefresh(bSync);
		}
    	async Task<bool> DoRefresh(bool bSync = false)
		{
		    // While a refresh runs, a second call returns at once and leaves IsRefreshing as it
		    // is.
		    if (IsBusy) return true;

			IsBusy = true;

			if (bSync)
				await Shared.DownloadData(false);
			
			IsBusy = false;
			IncidentList.IsRefreshing = false;

			return true;
		}
        void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null) return;
			// Each item view gets the view model's custom fields added when its binding context
			// changes.
			Shared.AddCustomStackToList(sender, ((IncidentViewModel)BindingContext).CustomFields);
        }

		public void CleanupPage()
		{ 
            IncidentList.ItemSelected -= ListView_OnItemSelected;

            if (BindingContext != null)
			    ((IncidentViewModel)BindingContext).rest.PostProcessAll -= ListRefresh;
        }
		public Task<bool> GoToHome()
		{
			return Task.FromResult(true);
		}
		async void Switch_Toggled(object sender, ToggledEventArgs e)
		{
			if (BindingContext != null)
				await ((IncidentViewModel)BindingContext).refresh(true);
		}
    }
}
