/*
 * Shows labor transaction lines bound to a ServiceOrderLaborViewModel, and Mode "P" switches the
 * title, toolbar, action sheet and row menus to planned labor with copy-to-actual options. Picking
 * a row sets CurrentTran on the view model and pushes a ServiceOrderLabor page that gets the same
 * view model instance, so both pages share that state. Pull-to-refresh can download data under an
 * IsBusy guard. CleanupPage detaches the row selection handler and cleans up the view model.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    /// <summary>
    /// Page to list transaction lines
    /// </summary>
    public partial class ServiceOrderLaborTrans : ContentPage, ILifetimePage
    {
        public ServiceOrderLaborTrans(ServiceOrderLaborViewModel tranView)
        {
            // An empty back-button title means pages pushed from here show no text next to their
            // back arrow.
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = tranView;
            // Only Mode "P" changes the title; any other mode keeps the title set by
            // InitializeComponent.
            if (tranView.Mode == "P")
                Title = AppResources.sSSSFSPlannedLabor;

            // On UWP each action is its own secondary toolbar item; other platforms get an icon
            // for New plus an Options icon that opens the same mode-dependent choice through
            // MoreOptions_Clicked.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sNew, null, () => { ((ServiceOrderLaborViewModel)BindingContext).NewCommand.Execute(null); }, ToolbarItemOrder.Secondary, 0));
                if (((ServiceOrderLaborViewModel)BindingContext).Mode == "P")
                {
                    ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSCopyAllToActual, null, () => { ((ServiceOrderLaborViewModel)BindingContext).CopyAllToActualCommand.Execute(null); }, ToolbarItemOrder.Secondary, 0));
                }
                else
                {
                    ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSPlannedTransactions, null, () => { ((ServiceOrderLaborViewModel)BindingContext).PlannedCommand.Execute(null); }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sNew, null, () => { ((ServiceOrderLaborViewModel)BindingContext).NewCommand.Execute(null); }, ToolbarItemOrder.Default, 0) { IconImageSource = ImageSourceCustom.FromFile("add.png") });
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => { MoreOptions_Clicked(this, new EventArgs()); }, ToolbarItemOrder.Default, 0) { IconImageSource = ImageSource.FromFile("morevertical.png") });

            }
        }

        private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting TranList.SelectedItem to null below raises this handler again with a null
            // item, and this return stops it from pushing a second page.
            if (e.SelectedItem == null)
                return;

            ((ServiceOrderLaborViewModel)BindingContext).CurrentTran = (FSSROLabors)e.SelectedItem;

            // The push is not awaited, so the selection is cleared at once and the same row can be
            // tapped again later.
            App.NavPage.PushAsync(new ServiceOrderLabor((ServiceOrderLaborViewModel)BindingContext));
            TranList.SelectedItem = null;

        }

        private async void ListRefresh(object sender, System.EventArgs e)
        {
            bool syncData = false;
            if (sender != null)
            {
                // Only a ListView sender, as from pull-to-refresh, asks for a sync; any other
                // sender, including null, refreshes without downloading.
                if (sender.GetType() == typeof(ListView))
                {
                    syncData = true;
                }
            }
            await DoRefresh(syncData);
        }

        /// <summary>
        /// Get the data to display
        /// </summary>
        /// <returns></returns>
        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh that is already running makes this call return true at once without doing
            // any work.
            if (IsBusy)
                return true;

            IsBusy = true;

            if (bSync)
                await Shared.DownloadData(false, true);

            IsBusy = false;
            // Turns off the list's pull-to-refresh indicator once the optional download has
            // finished.
            TranList.IsRefreshing = false;
            return true;
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The action sheet shows a single option that depends on the mode; choosing Cancel
                // or dismissing the sheet runs no command.
                if (((ServiceOrderLaborViewModel)BindingContext).Mode == "P")
                {
                    var selected =
                        await DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sSSSFSCopyAllToActual);
                    if (selected == AppResources.sSSSFSCopyAllToActual)
                    {
                        ((ServiceOrderLaborViewModel)BindingContext).CopyAllToActualCommand.Execute(null);
                    }
                    return;
                }
                else
                {
                    var selected = await DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sSSSFSPlannedTransactions);
                    if (selected == AppResources.sSSSFSPlannedTransactions)
                    {
                        ((ServiceOrderLaborViewModel)BindingContext).PlannedCommand.Execute(null);
                    }
                }

            }
            catch (Exception error)
            {
                // This is an async void handler, so exceptions are logged here rather than left to
                // escape to the caller.
                Shared.WriteToLog(true, "Labor Trans Options", error.Message);
            }
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                // Removes the selection handler so later selections no longer reach the view
                // model.
                TranList.ItemSelected -= ListView_OnItemSelected;
                //Cleanup the viewmodel
                ((ServiceOrderLaborViewModel)BindingContext).Cleanup();
            }
        }

        public Task<bool> GoToHome()
        {
            // Completes at once with true and does nothing else.
            return Task.FromResult(true);
        }


        #region page methods

        /// <summary>
        /// When the binding is change, the cell must be show
        /// if the custom field must be show
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();
            if ((BindingContext == null) || (sender == null))
                return;

            // Adds the view model's custom field views to this list cell.
            Shared.AddCustomStackToList(sender, ((ServiceOrderLaborViewModel)BindingContext).CustomFields);

            //add menu items
            var myCell = (ViewCell)sender;
            var vm = (ServiceOrderLaborViewModel)BindingContext;
            // Cells can receive a new binding context more than once, and clearing first keeps
            // menu items from building up on each change.
            myCell.ContextActions.Clear();
            //add options
            var deleteItem = new MenuItem
            {
                Text = AppResources.sDelete,
                Command = vm.DeleteCommand,
                IsDestructive = true,
                CommandParameter = myCell.BindingContext
            };
            // Each menu item gets the row's item as its CommandParameter. Planned rows offer Copy
            // to Actual before Delete, while other rows offer only Delete.
            if (vm.Mode == "P")
            {
                myCell.ContextActions.Add(new MenuItem
                {
                    Text = AppResources.sSSSFSCopyToActual,
                    Command = vm.CopyToActualCommand,
                    IsDestructive = false,
                    CommandParameter = myCell.BindingContext
                });
                myCell.ContextActions.Add(deleteItem);
            }
            else
            {
                myCell.ContextActions.Add(deleteItem);
            }

        }
        #endregion
    }
}
