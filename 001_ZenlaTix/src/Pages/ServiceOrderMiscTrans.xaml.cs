/*
 * Shows the miscellaneous transactions of a service order, bound to a ServiceOrderMiscViewModel
 * whose Mode "P" switches the page between planned and actual transactions. The constructor builds
 * platform-specific toolbar items that either call view-model commands directly or open an action
 * sheet through MoreOptions_Clicked. Selecting a row stores it as CurrentTran and pushes a
 * ServiceOrderMisc page that shares the same view model. A refresh from the list downloads data
 * through Shared, with IsBusy preventing overlapping refreshes, and each cell's context menu is
 * rebuilt whenever that cell's binding context changes.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceOrderMiscTrans : ContentPage, ILifetimePage
    {
        public ServiceOrderMiscTrans(ServiceOrderMiscViewModel tranView)
        {
            // Pages pushed from here show an empty back-button title.
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = tranView;

            // Only planned mode replaces the title; other modes keep whatever title the XAML sets.
            if (tranView.Mode == "P")
            {
                Title = AppResources.sSSSFSPlannedMisc;
            }

            // UWP gets text entries in the secondary menu, with a mode-dependent second entry;
            // other platforms get two icon buttons, and the second one opens an action sheet
            // offering that same mode-dependent choice.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sNew, null, () => {
                    ((ServiceOrderMiscViewModel)BindingContext).NewCommand.Execute(null);
                }, ToolbarItemOrder.Secondary, 0));

                if (((ServiceOrderMiscViewModel)BindingContext).Mode == "P")
                {
                    ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSCopyAllToActual, null, () => {
                        ((ServiceOrderMiscViewModel)BindingContext).CopyAllToActualCommand.Execute(null);
                    }, ToolbarItemOrder.Secondary, 0));
                }
                else
                {
                    ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSPlannedTransactions, null, () => {
                        ((ServiceOrderMiscViewModel)BindingContext).PlannedCommand.Execute(null);
                    }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sNew, null, () => {
                    ((ServiceOrderMiscViewModel)BindingContext).NewCommand.Execute(null);
                }, ToolbarItemOrder.Primary, 0)
                { IconImageSource = (FileImageSource)ImageSourceCustom.FromFile("add.png") });

                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => {
                    // Reuses the action-sheet handler so both paths offer identical options.
                    MoreOptions_Clicked(this, new EventArgs());
                }, ToolbarItemOrder.Primary, 0)
                { IconImageSource = (FileImageSource)FileImageSource.FromFile("morevertical.png") });
            }
        }

        void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem further down raises this event again with null, which must be
            // ignored.
            if (e.SelectedItem == null)
                return;

            ((ServiceOrderMiscViewModel)BindingContext).CurrentTran = (FSSROMiscs)e.SelectedItem;

            // The push is not awaited, so the selection is cleared at once and tapping the same
            // row again still fires this event.
            Navigation.PushAsync(new ServiceOrderMisc((ServiceOrderMiscViewModel)BindingContext));

            TranList.SelectedItem = null;
        }


        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bNetworkSync = false;

            // Only a refresh raised by a ListView downloads data; any other caller just stops the
            // refresh indicator.
            if (sender != null)
            {
                if (sender.GetType() == typeof(ListView))
                {
                    bNetworkSync = true;
                }
            }

            await DoRefresh(bNetworkSync);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh already running returns early and is left to reset IsRefreshing itself.
            if (IsBusy == true)
            {
                return true;
            }

            IsBusy = true;

            if (bSync == true)
            {
                await Shared.DownloadData(false, true);
            }

            IsBusy = false;

            // Stops the list's refresh spinner once the optional download has finished.
            TranList.IsRefreshing = false;

            return true;

        }

        #region LifetimePage
        public void CleanupPage()
        {
            // Lets the view model release its resources when the page's lifetime ends.
            if (BindingContext != null)
                ((ServiceOrderMiscViewModel)BindingContext).Cleanup();
        }

        public Task<bool> GoToHome()
        {
            // The page has no state to save before going home, so it reports success immediately.
            return Task.FromResult(true);
        }
        #endregion

        async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            try
            {

                if (((ServiceOrderMiscViewModel)BindingContext).Mode == "P")
                {
                    // DisplayActionSheet returns the tapped button's text, so the choice is found
                    // by comparing it with the resource string; cancelling never matches.
                    var action = await DisplayActionSheet(null, AppResources.sCancel, null,
                    AppResources.sSSSFSCopyAllToActual
                    );

                    if (action == AppResources.sSSSFSCopyAllToActual)
                    {
                        ((ServiceOrderMiscViewModel)BindingContext).CopyAllToActualCommand.Execute(null);
                    }

                }
                else
                {
                    var action = await DisplayActionSheet(null, AppResources.sCancel, null,
                    AppResources.sSSSFSPlannedTransactions
                    );

                    if (action == AppResources.sSSSFSPlannedTransactions)
                    {
                        ((ServiceOrderMiscViewModel)BindingContext).PlannedCommand.Execute(null);
                    }
                }

            }
            catch (Exception ex)
            {
                // Being async void, this handler would otherwise let an exception escape
                // unobserved, so failures are logged instead.
                Shared.WriteToLog(true, "Misc Trans Options", ex.Message, true, null, null);
            }
        }


        /// <summary>
        /// Sender is the row's ViewCell, while BindingContext here is the page's view model, not
        /// the row item.
        /// </summary>
        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();

            if ((BindingContext == null) || (sender == null))
            {
                return;
            }
            Shared.AddCustomStackToList(sender, ((ServiceOrderMiscViewModel)BindingContext).CustomFields);

            var cell = (ViewCell)sender;

            var itemRow = (ServiceOrderMiscViewModel)BindingContext;

            // Cells can be rebound to other items, so old menu items are removed to avoid
            // duplicates.
            cell.ContextActions.Clear();

            // The row item is the command parameter so DeleteCommand knows which transaction to
            // remove.
            MenuItem menuItemDelete = new MenuItem()
            {
                Text = AppResources.sDelete,
                Command = itemRow.DeleteCommand,
                IsDestructive = true,
                CommandParameter = ((ViewCell)sender).BindingContext
            };

            // Planned rows additionally offer copy-to-actual, placed before delete.
            if (itemRow.Mode == "P")
            {
                cell.ContextActions.Add(new MenuItem()
                {
                    Text = AppResources.sSSSFSCopyToActual,
                    Command = itemRow.CopyToActualCommand,
                    IsDestructive = false,
                    CommandParameter = ((ViewCell)sender).BindingContext
                });

                cell.ContextActions.Add(menuItemDelete);
            }
            else
            {
                cell.ContextActions.Add(menuItemDelete);
            }



        }
    }
}
