/*
 * Shows a service order's material transactions as a list page, using the
 * ServiceOrderMatlViewModel passed to the constructor as its BindingContext. The view model's Mode
 * decides the variant: "P" is planned material, with copy-to-actual actions, and any other value
 * offers a jump to planned transactions. Toolbar items, the options action sheet and each row's
 * context menu all forward to commands on that same view model. Tapping a row sets CurrentTran and
 * pushes a detail page that shares the view model. Pull-to-refresh may download data, guarded by
 * IsBusy, and CleanupPage lets the view model release its state.
 */
using System;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderMatlTrans : ContentPage, ILifetimePage
    {
        public ServiceOrderMatlTrans(ServiceOrderMatlViewModel tranView)
        {
            // Sets the back-button text that pages pushed from here show for returning to this
            // page, here empty.
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = tranView;

            if (tranView.Mode == "P")
            {
                Title = AppResources.sSSSFSPlannedMaterial;
            }

            // UWP gets text items in the secondary (overflow) menu. Other platforms get two icon
            // items, the second opening an action sheet with the same mode-specific choice.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = AppResources.sNew,
                    Order = ToolbarItemOrder.Secondary,
                    Command = new Command(() => ((ServiceOrderMatlViewModel)BindingContext).NewCommand.Execute(null))                    
                });
                // Mode "P" offers copying all planned lines to actual, and any other mode offers
                // opening the planned transactions.
                if (((ServiceOrderMatlViewModel)BindingContext).Mode == "P")
                {
                    ToolbarItems.Add(new ToolbarItem
                    {
                        Text = AppResources.sSSSFSCopyAllToActual,
                        Order = ToolbarItemOrder.Secondary,
                        Command = new Command(() => ((ServiceOrderMatlViewModel)BindingContext).CopyAllToActualCommand.Execute(null))
                    });
                }
                else
                {
                    ToolbarItems.Add(new ToolbarItem
                    {
                        Text = AppResources.sSSSFSPlannedTransactions,
                        Order = ToolbarItemOrder.Secondary,
                        Command = new Command(() => ((ServiceOrderMatlViewModel)BindingContext).PlannedCommand.Execute(null))
                    });
                }
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sNew, null, () => ((ServiceOrderMatlViewModel)BindingContext).NewCommand.Execute(null), ToolbarItemOrder.Default)
                {
                    IconImageSource = (FileImageSource)ImageSourceCustom.FromFile("add.png")
                });
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => MoreOptions_Clicked(this, new EventArgs()),
                                                    ToolbarItemOrder.Default)
                {
                    IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png")
                });
            }
        }

        private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with null, and this return stops
            // a second navigation.
            if (e.SelectedItem == null) { return; }
            ((ServiceOrderMatlViewModel)BindingContext).CurrentTran = (FSSROMatls)e.SelectedItem;
            Navigation.PushAsync(new Pages.ServiceOrderMatl((ServiceOrderMatlViewModel)BindingContext));
            // Deselecting lets the same row be tapped again to reopen it.
            TranList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            // A download happens only when the pull comes from the ListView itself. For example, a
            // null sender gives bSync false, so only the refresh state is reset.
            if (sender != null && sender.GetType() == typeof(ListView))
            {
                bSync = true;
            }
            await DoRefresh(bSync);
        }

        private async System.Threading.Tasks.Task<bool> DoRefresh(bool bSync = false)
        {
            // A refresh already in progress makes this call return true at once. IsRefreshing is
            // left for that running call to clear.
            if(IsBusy)
            {
                return true;
            }
            IsBusy = true;
            if (bSync)
            {
                await Shared.DownloadData(false, true);
            }
            IsBusy = false;
            TranList.IsRefreshing = false;
            return true;
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (((ServiceOrderMatlViewModel)BindingContext).Mode == "P")
                {
                    // The action sheet returns the tapped button's text, so comparing it with the
                    // resource string identifies the choice. Cancel or dismissing the sheet gives
                    // another value and does nothing.
                    string sAction = await DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sSSSFSCopyAllToActual);
                    if (sAction == AppResources.sSSSFSCopyAllToActual)
                    {
                        ((ServiceOrderMatlViewModel)BindingContext).CopyAllToActualCommand.Execute(null);
                    }
                }
                else
                {
                    string sAction = await DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sSSSFSPlannedTransactions);
                    if (sAction == AppResources.sSSSFSPlannedTransactions)
                    {
                        ((ServiceOrderMatlViewModel)BindingContext).PlannedCommand.Execute(null);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Errors here, including a failed cast of BindingContext, are logged rather than
                // left to escape the async void handler.
                Shared.WriteToLog(true, "Misc Trans Options", ex.Message);
            }

        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((ServiceOrderMatlViewModel)BindingContext).Cleanup();
            }
        }

        /// <summary>
        /// Completes at once with true and does nothing else.
        /// </summary>
        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }

        /// <summary>
        /// Runs for each row cell whose binding context changes. Context actions are cleared and
        /// rebuilt so they carry the row's current item as CommandParameter.
        /// </summary>
        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            // This raises the page's own OnBindingContextChanged, not the cell's.
            OnBindingContextChanged();
            if (BindingContext == null || sender == null) { return; }

            Shared.AddCustomStackToList(sender, ((ServiceOrderMatlViewModel)BindingContext).CustomFields);

            var sasc = (ViewCell)sender;
            var boundapp = (ServiceOrderMatlViewModel)BindingContext;
            sasc.ContextActions.Clear();

            var itemDelete = new MenuItem
            {
                Text = AppResources.sDelete,
                Command = boundapp.DeleteCommand,
                IsDestructive = true,
                CommandParameter = sasc.BindingContext,
            };

            // Planned rows get "Copy to actual" followed by Delete, and other rows get only
            // Delete.
            if (boundapp.Mode == "P")
            {
                sasc.ContextActions.Add(new MenuItem
                {
                    Text = AppResources.sSSSFSCopyToActual,
                    Command = boundapp.CopyToActualCommand,
                    IsDestructive = false,
                    CommandParameter = sasc.BindingContext
                });

                sasc.ContextActions.Add(itemDelete);
            }
            else
            {
                sasc.ContextActions.Add(itemDelete);
            }

        }


    }
}
