/*
 * Shows conflict rows from a LocalConflictViewModel, with clear-warnings and clear-all actions
 * offered as secondary toolbar items on UWP and as an action sheet elsewhere. While the page is
 * visible, the view model's CollectionChanged triggers a busy-guarded reload. Tapping a row builds
 * a detail view model from that row's keys, refreshes it, and pushes one of three detail pages.
 */
#pragma warning disable CS8618

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Conflicts : ContentPage, ILifetimePage
	{
		public Conflicts (LocalConflictViewModel confView)
		{
            NavigationPage.SetBackButtonTitle(this, "");
            // ConfList is created by InitializeComponent, so it must run before the selection
            // handler and ItemsSource below touch it.
            InitializeComponent();

            // Unselect row item immediately
            this.ConfList.ItemSelected += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            BindingContext = confView;
            // ItemsSource is assigned once from the Conflicts collection, so later changes show
            // only if that collection itself notifies.
            this.ConfList.ItemsSource = ((LocalConflictViewModel)BindingContext).Conflicts;

            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sClearAllWarnings, null, () => { ((LocalConflictViewModel)BindingContext).ClearWarningsCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                ToolbarItems.Add(new ToolbarItem(AppResources.sClearAll, null, () => { ((LocalConflictViewModel)BindingContext).ClearAllCommand.Execute(null); }, ToolbarItemOrder.Secondary));
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => { MoreOptions_Clicked(this, new EventArgs()); }, ToolbarItemOrder.Default) { IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png") });
            }
        }

        async void MoreOptions_Clicked(object sender, System.EventArgs e)
        {
            List<string> actionList = new List<string>
            {
                AppResources.sClearAllWarnings,
                AppResources.sClearAll
            };

            // Cancel or dismissal returns a value matching neither option, so no command runs.
            var answer = await DisplayActionSheet(null, AppResources.sCancel, null, actionList.ToArray());

            if (answer == AppResources.sClearAllWarnings)
            {
                ((LocalConflictViewModel)BindingContext).ClearWarningsCommand.Execute(null);
            }
            else if (answer == AppResources.sClearAll)
            {
                ((LocalConflictViewModel)BindingContext).ClearAllCommand.Execute(null);
            }
        }

        async void ListRefresh(System.Object sender, System.EventArgs e)
        {
            await DoRefresh();
        }

        // This is a workaround for the Pull To Refresh event handler on ListView not being awaitable
        // Inside here we can await
        async Task<bool> DoRefresh()
        {
            // A refresh raised while one is already running returns at once instead of starting a
            // second reload.
            if (IsBusy)
                return true;

            IsBusy = true;

            await ((LocalConflictViewModel)BindingContext).refresh(true);

            IsBusy = false;
            // Stops the pull-to-refresh spinner, which the ListView leaves running until told
            // otherwise.
            ConfList.IsRefreshing = false;
            return true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Don't allow back if this is the root page
            if (Navigation.NavigationStack.Count <= 1)
            {
                // Returning true consumes the back press, so the root page stays put.
                return true;
            }
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            // Subscribing here and unsubscribing in OnDisappearing keeps exactly one handler
            // attached per visible period, even when the page reappears.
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
        }

        public Task<bool> GoToHome()
        {
            // Completes at once with true, since this page has no state to unwind.
            return Task.FromResult<bool>(true);
        }

        async void ConfList_ItemSelected(System.Object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            // Clearing the selection raises ItemSelected again with null, and this return ignores
            // that second event.
            if (e.SelectedItem == null)
                return;

            // Get the associated row
            LOCAL_Conflicts conf = (LOCAL_Conflicts)e.SelectedItem;

            Dictionary<string, string> navParms = new Dictionary<string, string>
            {
                { "TableName", Shared.ValueQuoted(conf.TableName) },
                { "RefRowPointer", Shared.ValueQuoted(conf.RefRowPointer) },
                { "HeaderRowPointer", Shared.ValueQuoted(conf.HeaderRowPointer) },
                { "ResolutionMethod", "" }
            };

            // The detail view model loads its data before the push, so the detail page opens
            // already filled.
            var detail = new LocalConflictViewModel(navParms);
            await detail.refresh(true);

            // Informational is checked first, so an informational row with children still opens
            // the info page.
            if (conf.IsInformational)
                await Navigation.PushAsync(new ConflictInfoDetail(detail));
            else if (conf.HasChildren)
                await Navigation.PushAsync(new ConflictDetail(detail));
            else
                await Navigation.PushAsync(new ConflictErrorDetail(detail));

            ConfList.SelectedItem = null;
        }
    }
}
