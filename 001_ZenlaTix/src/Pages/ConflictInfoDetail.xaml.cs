/*
 * Shows the conflicts of a LocalConflictViewModel in a list and reloads them whenever the view
 * model raises CollectionChanged. The handler is attached in OnAppearing and detached in
 * OnDisappearing, so reloads run only while the page is shown. IsBusy keeps reloads from
 * overlapping.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConflictInfoDetail : ContentPage, ILifetimePage
    {
        public ConflictInfoDetail(LocalConflictViewModel confView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

            // Clearing the selection at once keeps a tapped row from staying highlighted.
            this.ConfList.ItemSelected += (s, e) => { ((ListView)s).SelectedItem = null; };
            this.BindingContext = confView;
            this.ConfList.ItemsSource = ((LocalConflictViewModel)this.BindingContext).Conflicts;
        }

        private async void ListRefresh(object sender, EventArgs e) { await DoRefresh(); }
        private async Task<bool> DoRefresh()
        {
            // While a reload is running, a second call returns at once and leaves IsRefreshing as
            // it is.
            if (this.IsBusy) { return true; }
            this.IsBusy = true;
            await ((LocalConflictViewModel)this.BindingContext).refresh(true);
            this.IsBusy = false;
            ConfList.IsRefreshing = false;
            return true;
        }

        protected override bool OnBackButtonPressed()
        {
            // On the root page the back press is reported as handled, so the page is not popped.
            if (Navigation.NavigationStack.Count <= 1) { return true; }
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((LocalConflictViewModel)this.BindingContext).CollectionChanged += ListRefresh;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((LocalConflictViewModel)this.BindingContext).CollectionChanged -= ListRefresh;
        }

        public void CleanupPage()
        {
            if (this.BindingContext != null) { ((LocalConflictViewModel)this.BindingContext).Cleanup(); }
        }
        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
