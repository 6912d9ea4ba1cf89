/*
 * Shows and edits one service order material transaction held by a ServiceOrderMatlViewModel. The
 * constructor builds the custom fields into CustomStack and then sets the view model as
 * BindingContext, which every other member casts back to that type. On first appearance the page
 * adds toolbar options for child collections and subscribes the view model's handlers to seven
 * CurrentTran change events. CleanupPage removes those same subscriptions and runs BackCommand.
 * Back navigation and GoToHome both go through the view model's Save, and back navigation pops the
 * page only when that save succeeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderMatl : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Guards OnAppearing so toolbar items and event subscriptions are added once; without it
        /// every return to this page would add duplicate toolbar items and subscribe each handler
        /// again.
        /// </summary>
        bool bSetup = false;
        /// <summary>
        /// One slot serializes back-button saves, so a second press while a save is running is
        /// refused instead of starting a second save.
        /// </summary>
        readonly System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Pipe-separated names of base fields; a custom field with BaseOverride is shown visible
        /// only if its Property is in this list, e.g. "Whse" is visible while a name not listed
        /// stays hidden.
        /// </summary>
        string visibleProps = "SroNum|SroLine|SroOper|Type|TransDate|PartnerId|TransType|ReasonCode|Item|Description|MatlQtyConv|UM|Whse|Loc|Lot";

        public ServiceOrderMatl(ServiceOrderMatlViewModel matlView)
        {
            InitializeComponent();

            bool bVisible = false;
            foreach (SLMobileDeviceFields custom in matlView.CustomFields)
            {
                if (!string.IsNullOrEmpty(custom.Caption))    //add a field caption
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(custom, 12));    
                }

                if (custom.LocalProperty != null)
                {
                    // Reset for each field so a visible result from an earlier field does not
                    // carry over.
                    bVisible = false;
                    if (custom.BaseOverride &&                          //if this field overrides a base field on the current screen, make it visible based on the option in SLMobileDevice
                        visibleProps.Split('|').Contains(custom.Property))
                    {
                        bVisible = true;
                    }
                    // Each field is built against the CurrentTran path and given the
                    // CurrentTran.Posted path together with the page's vtbci converter resource.
                    CustomStack.Children.Add(Shared.AddCustomField(custom, "CurrentTran", bVisible, 20, "CurrentTran.Posted", (IValueConverter)Resources["vtbci"]));     //add a field
                }
            }
            
            // Set after the custom fields are built; all later code casts BindingContext to
            // ServiceOrderMatlViewModel.
            BindingContext = matlView;
            matlView.PreDisplay = false;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // Waits only 1 ms, so if a save already holds the slot this returns false at once.
                if (await semaphore.WaitAsync(1))
                {
                    var bRtn = await ((ServiceOrderMatlViewModel)BindingContext).Save();
                    if (bRtn)
                    {
                        // The pop happens before the release, so the slot stays held until
                        // navigation finishes, and a failed save leaves the page open.
                        if (Navigation?.NavigationStack?.Count > 0)
                        {
                            await Navigation.PopAsync();
                        }
                        semaphore.Release();
                        return true;
                    }
                    else
                    {
                        semaphore.Release();
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any error in the save or pop is logged, the slot is released and the page
                // reports that it did not go back.
                Shared.WriteToLog(false, $"{this.GetType()?.ToString()}-OnBackButtonPressed", ex.Message, true);
                semaphore?.Release();
                return false;
            }
        }

        async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            // The ChildList entries become the action sheet buttons, and the chosen caption is
            // passed unchanged to ChildCommand.
            var action = await DisplayActionSheet(null, AppResources.sCancel, null, ((ServiceOrderMatlViewModel)BindingContext).ChildList.ToArray());
            // When the sheet is dismissed without a choice, action can be null, and like sCancel it
            // runs no command.
            if (action != null && action != AppResources.sCancel)
            {
                ((ServiceOrderMatlViewModel)BindingContext).ChildCommand.Execute(action);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true cancels the default back navigation; the save and conditional pop
            // then run on the main thread and their result is ignored.
            Device.BeginInvokeOnMainThread(async () => { await OnBackButtonPressedAsync(); });
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (!bSetup)
            {
                // bSetup is set even when there is no CurrentTran, so a later appearance will not
                // retry adding the options or subscriptions.
                if (BindingContext != null && ((ServiceOrderMatlViewModel)BindingContext).CurrentTran != null)
                {
                    if (((ServiceOrderMatlViewModel)BindingContext).ChildCollections.Count > 0)    //add any add'l child options
                    {
                        // UWP gets one secondary toolbar item per child collection that runs
                        // ChildCommand with its caption; other platforms get a single options
                        // button that opens the action sheet.
                        if (Device.RuntimePlatform == "UWP")
                        {
                            foreach (var custom in ((ServiceOrderMatlViewModel)BindingContext).ChildCollections)
                            {
                                ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () =>
                                {
                                    ((ServiceOrderMatlViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption);
                                }, ToolbarItemOrder.Secondary, 0));
                            }
                        }
                        else
                        {
                            ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () =>
                            {
                                MoreOptions_Clicked(this, new EventArgs());
                            }, ToolbarItemOrder.Default, 0) { IconImageSource = ImageSource.FromFile("morevertical.png") });
                        }
                    }

                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.PartnerChanged += ((ServiceOrderMatlViewModel)BindingContext).PartnerChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.ItemChanged += ((ServiceOrderMatlViewModel)BindingContext).ItemChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.WhseChanged += ((ServiceOrderMatlViewModel)BindingContext).WhseChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.LocChanged += ((ServiceOrderMatlViewModel)BindingContext).LocChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.TransTypeChanged += ((ServiceOrderMatlViewModel)BindingContext).TransTypeChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.SroLineChanged += ((ServiceOrderMatlViewModel)BindingContext).SroLineChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.SroOperChanged += ((ServiceOrderMatlViewModel)BindingContext).SroOperChanged;
                }
                bSetup = true;
            }
        }

        public void CleanupPage()
        {
            // Removes the same seven handlers that OnAppearing added, so the transaction no longer
            // calls into the view model, then runs BackCommand with null.
            if (BindingContext != null)
            {
                if (((ServiceOrderMatlViewModel)BindingContext).CurrentTran != null)
                {
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.PartnerChanged -= ((ServiceOrderMatlViewModel)BindingContext).PartnerChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.ItemChanged -= ((ServiceOrderMatlViewModel)BindingContext).ItemChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.WhseChanged -= ((ServiceOrderMatlViewModel)BindingContext).WhseChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.LocChanged -= ((ServiceOrderMatlViewModel)BindingContext).LocChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.TransTypeChanged -= ((ServiceOrderMatlViewModel)BindingContext).TransTypeChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.SroLineChanged -= ((ServiceOrderMatlViewModel)BindingContext).SroLineChanged;
                    ((ServiceOrderMatlViewModel)BindingContext).CurrentTran.SroOperChanged -= ((ServiceOrderMatlViewModel)BindingContext).SroOperChanged;
                }
                ((ServiceOrderMatlViewModel)BindingContext).BackCommand.Execute(null);
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // Returns the result of the save; an exception is logged and counts as a failed
                // save.
                return await ((ServiceOrderMatlViewModel)BindingContext).Save();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderMatl.GoToHome", ex.Message, true);
                return false;
            }
        }
    }
}
