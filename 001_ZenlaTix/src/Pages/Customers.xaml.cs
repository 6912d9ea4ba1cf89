/*
 * Lists customers from the view model passed to the constructor. Selecting a row either opens a
 * detail page or pushes another Customers page that lists that customer's ship-tos.
 * Pull-to-refresh and the rest client's PostProcessAll event both go through ListRefresh and
 * DoRefresh; only a ListView sender triggers a data download. Filter text changes rebuild the Name
 * filter and reload the view model. CleanupPage detaches the handler added in the constructor and
 * cleans up the view model.
 */
using System;
using ZenlaTix.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Customers : ContentPage, ILifetimePage
	{
		public Customers (ICustomerViewModel Customers, string altTitle = null)
		{
			NavigationPage.SetBackButtonTitle(this, "");
			InitializeComponent();
			BindingContext = Customers;
			// The cast requires the passed ICustomerViewModel to be a CustomerViewModel; any other
			// implementation throws InvalidCastException here.
			CustomerList.ItemsSource = ((CustomerViewModel)BindingContext).Customers;
			if (altTitle != null)
			{
				Title = altTitle;
			}
			((CustomerViewModel)BindingContext).rest.PostProcessAll += ListRefresh;
		}

        /// <summary>
        /// On selecting a customer, display a CustomerDetail page or a ship to list.
        /// </summary>
        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (CustomerList.SelectedItem == null)   // Disregard the event raised when the selection is cleared.
                {
                    return;
                }

                // With ShowShipTos set, the selection becomes CurrentCustomer for the detail page;
                // otherwise a new view model filtered to the selected CustNum is opened in a new
                // Customers page.
                if (((CustomerViewModel)BindingContext).ShowShipTos == true)
                {
                    ((CustomerViewModel)BindingContext).CurrentCustomer = (SLCustomers)CustomerList.SelectedItem;
                    await Navigation.PushAsync(new CustomerDetail(((CustomerViewModel)BindingContext)));
                }
                else
                {
                    // This relies on MainPage being a MenuDetailPage; a failed cast lands in the
                    // catch below and is only logged.
                    var Customers = await ((MenuDetailPage)Application.Current.MainPage).customerViewModelFactory.Create(new Dictionary<string, string>()
                    {
                        {"CustNum", Shared.ValueQuoted(((SLCustomers)CustomerList.SelectedItem).CustNum) }
                    }, false, false, true);
                    await Navigation.PushAsync(new Customers(Customers, string.Format(AppResources.mIFor0, AppResources.fShipTos, ((SLCustomers)CustomerList.SelectedItem).Name)));
                }
               
                // Deselect Item
                CustomerList.SelectedItem = null;
            }
            catch (Exception x)
            {
                Shared.WriteToLog(true, "OnItemSelected(Customer)", x.Message);
            }
        }

		private async void ListRefresh(object sender, EventArgs e)
        {
			bool bSync = false;
			// A null sender or one of any other type skips the download and only resets the
			// refresh state.
			if (sender != null && sender.GetType() == typeof(Xamarin.Forms.ListView))
			{
				bSync = true;
			}
			await DoRefresh(bSync);
		}

		// Hit when pull-to-refresh event is raised.
		private async Task<bool> DoRefresh(bool bSync = false)
		{
			// IsBusy stops overlapping refreshes; a second call while one runs returns true at
			// once.
			if (IsBusy) return true;      // Another refresh in progress.

			IsBusy = true;

			if (bSync) await Shared.DownloadData(false, true);

			IsBusy = false;
			// Stops the pull-to-refresh spinner whether or not a download ran.
			CustomerList.IsRefreshing = false;
			return true;
		}

		private async void Filter_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (BindingContext == null) return;
                // The old Name entry is removed first so Add cannot hit a duplicate key. For
                // example, Name "smi" stores ValueQuoted("%smi%"), a pattern matching any name
                // containing the text; an empty Name leaves no Name filter.
                if (((CustomerViewModel)BindingContext).Filter != null) ((CustomerViewModel)BindingContext).Filter.Remove("Name");
                if (!string.IsNullOrEmpty(((CustomerViewModel)BindingContext).Name)) ((CustomerViewModel)BindingContext).Filter.Add("Name", Shared.ValueQuoted("%" + ((CustomerViewModel)BindingContext).Name + "%"));
                await (((CustomerViewModel)BindingContext)).refresh(true);
            }
            catch (Exception x)
            {
                Shared.WriteToLog(true, "Customers.Filter_TextChanged", x.Message);
            }
        }

        /// <summary>
        /// Raised when a list cell's binding context changes.
        /// </summary>
        private void View_BindingContextChanged(object sender, EventArgs e)
        {
        	if (sender == null || BindingContext == null) return;
			// Fill the custom fields of the list cell.
			Shared.AddCustomStackToList(sender, ((CustomerViewModel)BindingContext).CustomFields);
        }

		public void CleanupPage()
		{
			if (BindingContext != null)
			{
				((CustomerViewModel)BindingContext).rest.PostProcessAll -= ListRefresh;
				((CustomerViewModel)BindingContext).Cleanup();
			}
		}

		public Task<bool> GoToHome()
		{
			// GoToHome does no work and always reports true.
			return Task.FromResult(true);
        }
    }
}
