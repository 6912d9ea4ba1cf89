/*
 * Code-behind for a Xamarin.Forms page that shows a UnitConfigViewModel's configuration record and
 * its child records, passing UI events on to the view model. The constructor assigns the view
 * model before setup builds the toolbar, because setup reads view model flags. On UWP each option
 * is its own secondary toolbar item. Other platforms get one menu item that opens an action sheet
 * offering the same choices. Selecting a child loads the records whose ParentId matches it and
 * rebuilds the list around it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using ZenlaTix.REST;

namespace ZenlaTix.Pages
{
	public partial class UnitConfiguration : ContentPage, ILifetimePage
	{
		public UnitConfiguration(UnitConfigViewModel configView)
		{
			InitializeComponent();
			// Must come before setup, which casts BindingContext and reads IncludeFutureRemoved,
			// IsCSIB56120Enabled and ChildCollections.
			BindingContext = configView;
			setup();
		}

		private async void ChildList_ItemSelected(object sender, SelectionChangedEventArgs e)
		{
			// An empty selection, such as after the selection is cleared, does nothing.
			if(e.CurrentSelection == null || e.CurrentSelection.Count < 1)
			{
				return;
			}

			FSConfigs cfg = (FSConfigs)e.CurrentSelection[0];

			DatabaseIntegration<FSConfigs> db = ((UnitConfigViewModel)BindingContext).db;
			// Fetches records whose ParentId equals the selected record's quoted CompId and stores
			// them in AllRecords before CurrentConfig changes, so BuildChildList builds from the
			// new children.
			List<FSConfigs> recs = await ((UnitConfigViewModel)BindingContext).db.GetRecordsAsync(new Dictionary<string, string>() {{ "ParentId", cfg.CompId.ToString().ValueQuoted()}}, "", 0, "");
			db.AllRecords = recs;

			((UnitConfigViewModel)BindingContext).CurrentConfig = cfg;
			((UnitConfigViewModel)BindingContext).BuildChildList();
		}

		private async void ListRefresh(object sender, EventArgs e)
		{
			bool bSync = false;
			// Only a pull-to-refresh from a ListView downloads data; any other sender just passes
			// through the busy toggle.
			if(sender != null && sender.GetType() == typeof(ListView))
			{
				bSync = true;
			}
			await DoRefresh(bSync);
		}

		private void View_BindingContextChanged(object sender, EventArgs e)
		{
			if(sender == null || BindingContext == null)
			{
				return;
			}

			Shared.AddCustomStackToList(sender, ((UnitConfigViewModel)BindingContext).CustomFields);

		}

		private async Task<bool> DoRefresh(bool bSync = false)
		{
			// A refresh already in progress makes later calls return true at once instead of
			// starting a second download.
			if(IsBusy)
			{
				return true;
			}

			IsBusy = true;
			if(bSync)
			{
				await Shared.DownloadData(false,true);
			}
			IsBusy = false;

			return true;
		}

		private void setup()
		{
			// Cleared first because the toggle actions call setup again, which would otherwise
			// duplicate the items.
			ToolbarItems.Clear();
			if(Device.RuntimePlatform == "UWP")
			{
				if(((UnitConfigViewModel)BindingContext).IncludeFutureRemoved == true)
				{
					ToolbarItems.Add(new ToolbarItem(AppResources.sHideFutureRemoved, null, () =>
					{
						((UnitConfigViewModel)BindingContext).IncludeFutureRemoved = false;
						((UnitConfigViewModel)BindingContext).ShowFutureRemovedCommand.Execute(null);

						// Rebuilding the toolbar swaps this item's caption between show and hide.
						setup();
					}, ToolbarItemOrder.Secondary, 0));
				}
				else
				{
					ToolbarItems.Add(new ToolbarItem(AppResources.sShowFutureRemoved, null, () =>
					{
						((UnitConfigViewModel)BindingContext).IncludeFutureRemoved = true;
						((UnitConfigViewModel)BindingContext).ShowFutureRemovedCommand.Execute(null);

						setup();
					}, ToolbarItemOrder.Secondary, 0));
				}

				if(((UnitConfigViewModel)BindingContext).IsCSIB56120Enabled)
				{
					ToolbarItems.Add(new ToolbarItem(AppResources.sRefresh, null, () =>
					{
						((UnitConfigViewModel)BindingContext)?.GetConfig(true);
					}, ToolbarItemOrder.Secondary, 0));
				}

				if(((UnitConfigViewModel)BindingContext)?.ChildCollections?.Count > 0)
				{
					foreach(var custom in ((UnitConfigViewModel)BindingContext).ChildCollections)
					{
						// Each item's action runs ChildCommand with its own collection's caption.
						ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () =>
						{
							((UnitConfigViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption);
						}, ToolbarItemOrder.Secondary, 0));
					}
				}
			}
			else
			{
				var moreOption = new ToolbarItem(AppResources.sOptions, null, () =>
				{
					MoreOptions_Clicked(this, new EventArgs());
				}, ToolbarItemOrder.Default, 0)
				{
					IconImageSource = ImageSource.FromFile("morevertical.png")
				};
				ToolbarItems.Add(moreOption);
			}
		}

		private async void MoreOptions_Clicked(object sender, EventArgs e)
		{
			if(BindingContext == null)
			{
				return;
			}

			List<string> lOptions = new List<string>();
			if(((UnitConfigViewModel)BindingContext).IncludeFutureRemoved == true)
			{
				lOptions.Add(AppResources.sHideFutureRemoved);
			}
			else
			{
				lOptions.Add(AppResources.sShowFutureRemoved);
			}
			if(((UnitConfigViewModel)BindingContext).IsCSIB56120Enabled)
			{
				lOptions.Add(AppResources.sRefresh);
			}
			if(((UnitConfigViewModel)BindingContext).ChildCollections.Count > 0)
			{
				foreach(var custom in ((UnitConfigViewModel)BindingContext).ChildCollections)
				{
					lOptions.Add(custom.ListCaption);
				}
			}

			// Any reply that matches none of the fixed options and is neither null nor Cancel is
			// treated as a child collection caption. A caption equal to a fixed option string
			// therefore runs that option instead.
			string sReply = await DisplayActionSheet(null, AppResources.sCancel, null, lOptions.ToArray());
			if(sReply == AppResources.sShowFutureRemoved)
			{
				((UnitConfigViewModel)BindingContext).IncludeFutureRemoved = true;
				((UnitConfigViewModel)BindingContext).ShowFutureRemovedCommand.Execute(null);
			}
			else if(sReply == AppResources.sHideFutureRemoved)
			{
				((UnitConfigViewModel)BindingContext).IncludeFutureRemoved = false;
				((UnitConfigViewModel)BindingContext).ShowFutureRemovedCommand.Execute(null);
			}
			else if(sReply == AppResources.sRefresh)
			{
				((UnitConfigViewModel)BindingContext)?.GetConfig(true);
			}
			else if(sReply != null && sReply != AppResources.sCancel)
			{
				((UnitConfigViewModel)BindingContext).ChildCommand.Execute(sReply);
			}
		}

		/// <summary>
		/// Called through ILifetimePage so the view model can release its resources when the page
		/// is discarded.
		/// </summary>
		public void CleanupPage()
		{
			if(BindingContext != null)
			{
				((UnitConfigViewModel)BindingContext).Cleanup();
			}
		}

		/// <summary>
		/// Nothing is pending here, so navigation home always goes ahead.
		/// </summary>
		public Task<bool> GoToHome()
		{
			return Task.FromResult(true);
		}

		private void CustomDateTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(BindingContext == null)
			{
				return;
			}

			((UnitConfigViewModel)BindingContext).BuildChildList();
		}

		/// <summary>
		/// Loads the next page of child records when the list nears its end.
		/// </summary>
		private void ChildList_RemainingItemsThresholdReached(object sender, EventArgs e)
		{
			if(BindingContext == null)
			{
				return;
			}

			((UnitConfigViewModel)BindingContext).LoadMoreAsync();
		}

		protected override void OnAppearing()
		{
			if(BindingContext == null)
			{
				return;
			}

			((UnitConfigViewModel)BindingContext).GetConfig(false);
			base.OnAppearing();
		}

		private void ChildList_Scrolled(object sender, ItemsViewScrolledEventArgs e)
		{
			// Other platforms rely on the RemainingItemsThresholdReached event instead of this
			// manual check.
			if(Device.RuntimePlatform != "UWP")
			{
				return;
			}
			CollectionView collection = sender as CollectionView;
			if(collection != null)
			{
				var count = (collection.ItemsSource).Cast<FSConfigs>().Count();

				// Fires once the last visible item is within the threshold of the end. For
				// example, with 50 items and a threshold of 5, index 44 gives 44+1-50+5=0 and
				// fires, while index 43 gives -1 and does not. Every scroll event in that zone
				// tries again, so CanExecute decides whether a load actually runs.
				if(e.LastVisibleItemIndex + 1 - count + collection.RemainingItemsThreshold >= 0)
				{
					//see https://stackoverflow.com/questions/67070512/collectionview-on-uwp-slow-to-load-and-remaining-item-threshold-reached-called
					//to explain issue with Remaining ItemsThreshold
					//just do manually

					if(collection.RemainingItemsThresholdReachedCommand.CanExecute(null))
					{
						collection.RemainingItemsThresholdReachedCommand.Execute(null);
					}
				}
			}
		}
	}
}
