/*
 * Drives the page for one service order miscellaneous transaction. The constructor builds controls
 * for the view model's custom fields, then binds the view model to the page. The first OnAppearing
 * adds toolbar entries for child collections and subscribes view-model handlers to the current
 * transaction's change events, which CleanupPage later unsubscribes. Back navigation goes through
 * OnBackButtonPressedAsync, which saves through the view model and pops the page only when Save
 * returns true, while a one-permit semaphore stops overlapping presses from saving twice. GoToHome
 * runs the same save without navigating.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using ZenlaTix.Models;
using Line = Xamarin.Forms.Shapes.Line;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderMisc : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Set once the first OnAppearing finishes, so toolbar items and event subscriptions are
        /// not added again each time the page reappears.
        /// </summary>
        bool bSetup = false;
        /// <summary>
        /// One permit, so only one back-button save can run at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Pipe-separated property names; a custom field gets bSet true only if it has BaseOverride
        /// and its Property is in this list.
        /// </summary>
        string visibleProps = "SroNum|SroLine|SroOper|Type|TransDate|PartnerId|MiscCode|Qty|Price|MatlCost|Cost|FovhdCost|VovhdCost|OutCost|LbrCost|FsPayType";

        public ServiceOrderMisc(ServiceOrderMiscViewModel miscView)
		{
			InitializeComponent();

            // Each custom field may add a caption label, an input control, both or neither, in
            // list order.
            foreach (SLMobileDeviceFields cf in miscView.CustomFields)
            {
                // if the caption is not empty, add it
                if (!string.IsNullOrEmpty(cf.Caption))
                    CustomStack.Children.Add(Shared.AddCustomLabel(cf, 12));

                // if this field has an associated local property, then add it
                if (cf.LocalProperty != null)
                {
                    bool bSet = false;
                    // The list is split again on every loop pass; for example, Property "Qty" with
                    // BaseOverride gives true, while a name not in the list gives false.
                    if (cf.BaseOverride && visibleProps.Split('|').Contains(cf.Property))
                        bSet = true;
                    // Runs after InitializeComponent, which loads the page resources that the
                    // "vtbci" lookup reads.
                    CustomStack.Children.Add(Shared.AddCustomField(cf, "CurrentTran", bSet, 20, "CurrentTran.Posted", Resources["vtbci"] as IValueConverter));
                }
            }

            // Set after the custom controls are added, so their bindings resolve against miscView
            // once it is attached.
            this.BindingContext = miscView;

            TotalDetailBtn.ImageSource = ImageSourceCustom.FromFile("more.png");
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // Waits at most 1 ms; if another press holds the permit, this returns false
                // without saving.
                if (await semaphore.WaitAsync(1))
                {
                    // Save returns true when the data was saved or needed no save; false keeps the
                    // page open.
                    var savedOrSkipped = await ((ServiceOrderMiscViewModel)BindingContext).Save();
                    if (savedOrSkipped)
                    {
                        // Pops only when the stack has pages, and does so before the permit is
                        // released.
                        if (Navigation?.NavigationStack?.Count > 0) //Stop crashing on Samsung A51 
                            await Navigation.PopAsync(); //Doesn't work in OnBackButtonPressed
                        semaphore.Release();
                        return true; // don't propogate event
                    }
                    else
                    {
                        // The permit is released on both paths so later presses can proceed.
                        semaphore.Release();
                        return false;
                    }
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                // Logs the page type and the exception message, then releases the permit and
                // reports the press as unhandled.
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", this.GetType()?.ToString()), ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (!bSetup)
            {
                // setup child Commands
                if (BindingContext != null && ((ServiceOrderMiscViewModel)BindingContext).CurrentTran != null)
                {
                    // With no child collections, neither the per-collection items nor the options
                    // button are added.
                    if (((ServiceOrderMiscViewModel)BindingContext).ChildCollections.Count > 0)
                    {
                        if (Device.RuntimePlatform == "UWP") //windows toolbar isn't visible on small sizes
                        {
                            foreach (SLMobileDeviceChildIDOs custom in ((ServiceOrderMiscViewModel)BindingContext).ChildCollections)
                            {
                                // On UWP each child collection gets its own secondary toolbar item
                                // that runs ChildCommand with that collection's caption.
                                ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () =>
                                {
                                    ((ServiceOrderMiscViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption);
                                }, ToolbarItemOrder.Secondary, 0));
                            }
                        }
                        else
                        {
                            // On other platforms a single options button opens an action sheet
                            // listing the children.
                            ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () =>
                            {
                                MoreOptions_Clicked(this, new EventArgs());
                            }, ToolbarItemOrder.Default, 0)
                            {
                                IconImageSource = ImageSource.FromFile("morevertical.png")
                            });
                        }
                    }

                    // setup event handlers
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.MiscCodeChanged += ((ServiceOrderMiscViewModel)BindingContext).MiscCodeChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.SroLineChanged += ((ServiceOrderMiscViewModel)BindingContext).SroLineChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.SroOperChanged += ((ServiceOrderMiscViewModel)BindingContext).SroOperChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.CostChanged += ((ServiceOrderMiscViewModel)BindingContext).CostChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.PriceChanged += ((ServiceOrderMiscViewModel)BindingContext).PriceChanged;
                }

                bSetup = true;
            }
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            // The result is null when the sheet is dismissed, and Cancel is also ignored.
            var result = await DisplayActionSheet(null, AppResources.sCancel, null, ((ServiceOrderMiscViewModel)BindingContext).ChildList.ToArray());
            if (result != null && result != AppResources.sCancel)
                ((ServiceOrderMiscViewModel)BindingContext).ChildCommand.Execute(result);
        }

        protected override bool OnBackButtonPressed()
        {
            // The async save and pop run on the main thread and their result is discarded.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            // Always returns true, so the default back navigation never runs and only the async
            // path can close the page.
            return true;
        }
        /// <summary>
        /// Removes the event handlers before BackCommand runs, so the transaction no longer keeps
        /// the view model referenced.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                // make sure we clean this up to prevent a memory leak
                if (((ServiceOrderMiscViewModel)BindingContext).CurrentTran != null)
                {
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.MiscCodeChanged -= ((ServiceOrderMiscViewModel)BindingContext).MiscCodeChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.SroLineChanged -= ((ServiceOrderMiscViewModel)BindingContext).SroLineChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.SroOperChanged -= ((ServiceOrderMiscViewModel)BindingContext).SroOperChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.CostChanged -= ((ServiceOrderMiscViewModel)BindingContext).CostChanged;
                    ((ServiceOrderMiscViewModel)BindingContext).CurrentTran.PriceChanged -= ((ServiceOrderMiscViewModel)BindingContext).PriceChanged;
                }

                ((ServiceOrderMiscViewModel)BindingContext).BackCommand.Execute(null);
            }
        }
        public async Task<bool> GoToHome()
        {
            try
            {
                // Returns Save's result to the caller; any exception is logged and false is
                // returned.
                var savedOrSkipped = await ((ServiceOrderMiscViewModel)BindingContext).Save();
                return savedOrSkipped;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMisc.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
