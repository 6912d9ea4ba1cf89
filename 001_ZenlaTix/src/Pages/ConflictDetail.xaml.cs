/*
 * Shows the conflicts of the LocalConflictViewModel passed to the constructor, which becomes both
 * binding context and list source. While the page is visible, each CollectionChanged from the view
 * model triggers a refresh. The handler is attached in OnAppearing and removed in OnDisappearing.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using Xamarin.Forms.Xaml;
using System.Net.Http.Headers;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConflictDetail : ContentPage, ILifetimePage
    {
        public ConflictDetail(LocalConflictViewModel confView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            // Clearing the selection at once stops rows staying highlighted, so a row can be
            // tapped again.
            ConfList.ItemSelected += (sender, e) => {
                ((ListView)sender).SelectedItem = null; //de-select the row
            };
            BindingContext = confView;
            ConfList.ItemsSource = ((LocalConflictViewModel)BindingContext).Conflicts;
        }

        async void ListRefresh(Object sender, EventArgs e)
        {
            await DoRefresh();
        }

        async Task<Boolean> DoRefresh()
        {
            // A refresh already running makes later calls return true at once, so refreshes never
            // overlap.
            if (IsBusy)
            {
                return true;
            }

            IsBusy = true;
            await ((LocalConflictViewModel)BindingContext).refresh(true);
            IsBusy = false;
            // Stops the pull-to-refresh spinner once the view model has refreshed.
            ConfList.IsRefreshing = false;
            return true;
        }

        protected override bool OnBackButtonPressed()
        {
            // On the root page the press is consumed, so back does nothing there.
            if (Navigation.NavigationStack.Count > 1)
            {
                return base.OnBackButtonPressed();
            }

            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((LocalConflictViewModel)BindingContext).CollectionChanged += ListRefresh;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((LocalConflictViewModel)BindingContext).CollectionChanged -= ListRefresh;
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((LocalConflictViewModel)BindingContext).Cleanup();
            }
        }

        public Task<Boolean> GoToHome()
        {
            // Nothing to do here; completes at once with true.
            return Task.FromResult(true);
        }
    }
}
