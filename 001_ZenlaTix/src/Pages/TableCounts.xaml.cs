/*
 * Shows the Counts collection of the LocalTableCountViewModel passed to the constructor, which
 * also becomes the binding context. Refreshes go through DoRefresh, which the page's IsBusy flag
 * guards, and CleanupPage passes cleanup on to that view model.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TableCounts : ContentPage, ILifetimePage
	{
        public TableCounts (LocalTableCountViewModel Counts)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent ();

            this.BindingContext = Counts;
            TableList.ItemsSource = ((LocalTableCountViewModel)this.BindingContext).Counts;

        }

        void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection keeps the tapped row from staying highlighted and lets the
            // same row raise ItemSelected again.
            TableList.SelectedItem = null;
        }

        async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            if ((sender != null) && (sender.GetType() == typeof(ListView)))
            {
                bSync = true;
            }
            await DoRefresh(bSync);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh already in progress makes this call return at once; the running refresh
            // clears the spinner.
            if (IsBusy)
            {
                return true;
            }

            IsBusy = true;

            
            await ((LocalTableCountViewModel)this.BindingContext).refresh(true);

            IsBusy = false;

            // Ends the list's pull-to-refresh indicator once the view model has reloaded.
            TableList.IsRefreshing = false;

            return true;
        }

        public void CleanupPage()
        {
            if (this.BindingContext != null)
            {
                ((LocalTableCountViewModel)this.BindingContext).Cleanup();
            }
        }

        public Task<Boolean> GoToHome()
        {
            return Task.FromResult(true);
        }
    }
}
