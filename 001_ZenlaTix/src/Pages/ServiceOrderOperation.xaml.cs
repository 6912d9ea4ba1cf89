/*
 * Displays one service order operation bound to a ServiceOrderOperViewModel, adding labels and
 * input fields to CustomStack from the view model's custom field list. On first appearance it adds
 * menu entries that run the view model's commands, and it hooks the view model's handlers to the
 * current operation's code and status change events. On UWP these entries are a flat secondary
 * toolbar; on other platforms a single options button opens an action sheet. CleanupPage removes
 * those hooks and runs BackCommand. The back button goes through a one-slot semaphore, so only one
 * save-and-pop runs at a time, and the page pops only when the view model's Save reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceOrderOperation : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Guards OnAppearing, which runs each time the page comes back into view, so toolbar items
        /// and event subscriptions are added only once instead of piling up on every return.
        /// </summary>
        private bool bSetup = false;
        /// <summary>
        /// Initial and maximum count of 1 lets one back navigation run at a time; a second press
        /// during a save finds it taken and gives up.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pipe-separated property names; a custom field whose Property exactly matches one of them
        /// (case-sensitive) and has BaseOverride set is passed as visible.
        /// </summary>
        private string visibleProps = "SroNum|SroLine|SroOper|Stat|PartnerId|OperCode|Description|BillType|BillCode|StartDate|EndDate|TotalPrice";

        public ServiceOrderOperation(ServiceOrderOperViewModel operView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            bool isVisibleProp = false;

            // Each field can add up to two children in order: a caption label when Caption is
            // non-empty, then an input when LocalProperty is set, so a field with both yields
            // label then input.
            foreach (SLMobileDeviceFields field in operView.CustomFields)
            {
                if (!string.IsNullOrEmpty(field.Caption))
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                }

                if (field.LocalProperty != null)
                {            
                    // Reset for every field so a match on an earlier field does not carry over.
                    isVisibleProp = false;
                    if (field.BaseOverride && visibleProps.Split('|').Contains(field.Property))
                        isVisibleProp = true;
                    // The input binds under the "CurrentOper" path, and its enabled state follows
                    // CurrentOper.Enabled.
                    CustomStack.Children.Add(Shared.AddCustomField(field, "CurrentOper", isVisibleProp, 20, "CurrentOper.Enabled"));
                }
            }

            // Assigned only after the fields are built; every later method casts BindingContext
            // back to ServiceOrderOperViewModel.
            BindingContext = operView;
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            var actionList = new List<string>()
            {
                AppResources.sSSSFSReasonResolutions,
                AppResources.sMaterial,
                AppResources.sLabor,
                AppResources.sMiscellaneous,
                AppResources.sEstimate
            };

            // Child collections are appended after the fixed entries, shown by their ListCaption.
            if (BindingContext != null && ((ServiceOrderOperViewModel) BindingContext).ChildCollections.Count > 0)
            {
                foreach (SLMobileDeviceChildIDOs custom in ((ServiceOrderOperViewModel) BindingContext).ChildCollections)
                {
                    actionList.Add(custom.ListCaption);
                }
            }
    
            // The choice comes back as its display text, so matching is by string and the built-in
            // entries are tested first; a child caption equal to one of them runs the built-in
            // command. Both null and the cancel text mean no action.
            var action = await DisplayActionSheet(null, AppResources.sCancel, null, actionList.ToArray());

            if (action == AppResources.sMaterial)
                ((ServiceOrderOperViewModel)BindingContext).MatlCommand.Execute(null);
            else if (action == AppResources.sLabor)
                ((ServiceOrderOperViewModel)BindingContext).LaborCommand.Execute(null);
            else if (action == AppResources.sMiscellaneous)
                ((ServiceOrderOperViewModel)BindingContext).MiscCommand.Execute(null);
            else if (action == AppResources.sSSSFSReasonResolutions)
                ((ServiceOrderOperViewModel)BindingContext).ReasonCommand.Execute(null);
            else if (action == AppResources.sEstimate)
                ((ServiceOrderOperViewModel)BindingContext).SignOffCommand.Execute(true);
            else if (action != null && action != AppResources.sCancel)
                ((ServiceOrderOperViewModel)BindingContext).ChildCommand.Execute(action);
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // Waits at most 1 ms; if another back press holds the semaphore, this call returns
                // false at once.
                if (await semaphore.WaitAsync(1) == true)
                {
                    // The page is left only when Save returns true; otherwise the user stays and
                    // the slot is freed.
                    if (await ((ServiceOrderOperViewModel)BindingContext).Save(false, false) == true)
                    {
                        // Pops only when there is a navigation stack with entries.
                        if (this.Navigation?.NavigationStack?.Count > 0)
                        {
                            await this.Navigation.PopAsync();
                        }
                        semaphore.Release();
                        return true;
                    }
                    semaphore.Release();
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The exception is logged and the semaphore released so later back presses are not
                // locked out.
                Shared.WriteToLog(false, $"{this.GetType()?.ToString()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // This override must answer synchronously, so it returns true to cancel the default
            // back navigation and queues the async save-and-pop on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            }
            );
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (bSetup == false)
            {               
                
                // UWP lists each action as a secondary toolbar item, in the same order as the
                // action sheet.
                if (Device.RuntimePlatform == "UWP")
                {      
                    ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSReasonResolutions, null, new Action(() => { ((ServiceOrderOperViewModel)BindingContext).ReasonCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));                    
                    ToolbarItems.Add(new ToolbarItem(AppResources.sMaterial, null, new Action(() => { ((ServiceOrderOperViewModel)BindingContext).MatlCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));                   
                    ToolbarItems.Add(new ToolbarItem(AppResources.sLabor, null, new Action(() => { ((ServiceOrderOperViewModel)BindingContext).LaborCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));                   
                    ToolbarItems.Add(new ToolbarItem(AppResources.sMiscellaneous, null, new Action(() => { ((ServiceOrderOperViewModel)BindingContext).MiscCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));                    
                    ToolbarItems.Add(new ToolbarItem(AppResources.sEstimate, null, new Action(() => { ((ServiceOrderOperViewModel)BindingContext).SignOffCommand.Execute(true); }), ToolbarItemOrder.Secondary, 0));
                    if (BindingContext != null && ((ServiceOrderOperViewModel)BindingContext).ChildCollections.Count > 0)
                    {
                        foreach (SLMobileDeviceChildIDOs custom in ((ServiceOrderOperViewModel)BindingContext).ChildCollections)
                        {
                            // foreach gives each iteration its own custom variable, so each item
                            // passes its own caption.
                            ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () => { ((ServiceOrderOperViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption); }, ToolbarItemOrder.Secondary, 0));
                        }
                    }
                }
                else
                {
                    // Other platforms get one primary item that opens the action sheet through
                    // MoreOptions_Clicked.
                    ToolbarItems.Add(new ToolbarItem()
                    {
                        IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png"),
                        Text = AppResources.sOptions,
                        Order = ToolbarItemOrder.Primary,
                        Command = new Command(() => MoreOptions_Clicked(this, new EventArgs()))
                    });
                }

                // Subscribed once under bSetup; CleanupPage removes these same handlers.
                if (BindingContext != null && ((ServiceOrderOperViewModel)BindingContext).CurrentOper != null)
                {
                    ((ServiceOrderOperViewModel)BindingContext).CurrentOper.OperCodeChanged += ((ServiceOrderOperViewModel)BindingContext).CurrentOper_OperCodeChanged;
                    ((ServiceOrderOperViewModel)BindingContext).CurrentOper.StatChanged += ((ServiceOrderOperViewModel)BindingContext).CurrentOper_StatChanged;
                } 
                
                bSetup = true;
            }
        }

        /// <summary>
        /// Detaches the event handlers before running BackCommand.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                if (((ServiceOrderOperViewModel)BindingContext).CurrentOper != null)
                {
                    ((ServiceOrderOperViewModel)BindingContext).CurrentOper.OperCodeChanged -= ((ServiceOrderOperViewModel)BindingContext).CurrentOper_OperCodeChanged;                    
                    ((ServiceOrderOperViewModel)BindingContext).CurrentOper.StatChanged -= ((ServiceOrderOperViewModel)BindingContext).CurrentOper_StatChanged;
                }
                ((ServiceOrderOperViewModel)BindingContext).BackCommand.Execute(null);
            }
        }

        /// <summary>
        /// Saves without navigating and returns Save's result, or false after logging an exception;
        /// it does not take the semaphore.
        /// </summary>
        public async Task<bool> GoToHome()
        {
            try
            {
                return await ((ServiceOrderOperViewModel)BindingContext).Save(false, false);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderOperation.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
