/*
 * Shows a view model's conflict list and reloads it whenever the view model raises
 * CollectionChanged, subscribing only while the page is visible, with a busy flag keeping reloads
 * from overlapping.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConflictErrorDetail : ContentPage, ILifetimePage
	{
		
		public ConflictErrorDetail(LocalConflictViewModel confView)
		{
			NavigationPage.SetBackButtonTitle(this, "");
			InitializeComponent();
			// Clearing the selection at once keeps tapped rows from staying highlighted.
			this.ConfList.ItemSelected += (sender, e) => {
				((ListView)sender).SelectedItem = null;
			};
			this.BindingContext = confView;
			this.ConfList.ItemsSource = ((LocalConflictViewModel)this.BindingContext).Conflicts;
			
		}
		
		private async void ListRefresh(object sender, EventArgs e)
		{
			await DoRefresh();
		}
		
		private async System.Threading.Tasks.Task<bool> DoRefresh() {
			// If a reload is already running, this returns true without starting another.
			if(IsBusy) return true;
			IsBusy = true;
			await ((LocalConflictViewModel)this.BindingContext).refresh(true);
			IsBusy = false;
			
			this.ConfList.IsRefreshing = false;
			return true;
		}
		
		protected override bool OnBackButtonPressed()
		{
	        // Returning true consumes the press, so a page at the root of the stack stays open.
	        if(this.Navigation.NavigationStack.Count <= 1) return true;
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
			if(this.BindingContext != null) {
				((LocalConflictViewModel)this.BindingContext).Cleanup();
			}
		}
		
		/// <summary>
		/// Completes at once with true; this page has no work to do before going home.
		/// </summary>
		public System.Threading.Tasks.Task<bool> GoToHome() {
			return System.Threading.Tasks.Task.FromResult<bool>(true);
		}
	}
}
