/*
 * Shows one service order line and routes the user's actions to the view model's commands. The
 * constructor adds a label and an input control for each custom field, then Setup adds toolbar
 * entries: on UWP one secondary item per command, elsewhere a single options button that opens an
 * action sheet. OnAppearing attaches the view model's handlers to CurrentLine's change events
 * once, and CleanupPage detaches them and runs BackCommand. Leaving by the back button or going
 * home first calls Save(false, false), and a one-slot semaphore makes overlapping back presses
 * return without saving again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using Xamarin.Forms;


namespace ZenlaTix.Pages
{
   
	public partial class ServiceOrderLine : ContentPage, ILifetimePage
	{
        /// <summary>
        /// Single-slot gate for OnBackButtonPressedAsync; a call that cannot take it within 1 ms
        /// returns false without saving.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set after the first OnAppearing, so later OnAppearing calls do not attach the
        /// CurrentLine handlers a second time.
        /// </summary>
        private bool bSetup = false;
        public ServiceOrderLineViewModel SROLineView { get; set; }
        /// <summary>
        /// Pipe-separated property names: a custom field with BaseOverride set and a Property in
        /// this list is built visible, any other is built hidden. For example, Property "Item" with
        /// BaseOverride true is visible, and "Item" with BaseOverride false is hidden.
        /// </summary>
        private string visibleProps = "SroNum|SroLine|Stat|PartnerId|SerNum|Item|Description|QtyConv|UM|InspectType";

        public ServiceOrderLine(ServiceOrderLineViewModel sroLineView)
		{
			NavigationPage.SetBackButtonTitle(this, "");
			InitializeComponent();
            bool visible = false;

            // Controls are added in list order: a label when Caption is non-empty, then an input
            // bound under "CurrentLine" with its enabled state bound to CurrentLine.Enabled when
            // LocalProperty is set.
            foreach (SLMobileDeviceFields custom in sroLineView.CustomFields)
            {
                if (String.IsNullOrEmpty(custom.Caption) == false)
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(custom, 12));
                }

                if (custom.LocalProperty != null)
                {
                    //need to see if this isn't a visible control. 
                    visible = false;
                    if (custom.BaseOverride && visibleProps.Split('|').Contains(custom.Property))
                        visible = true;

                    CustomStack.Children.Add(Shared.AddCustomField(custom, "CurrentLine", visible, 20, "CurrentLine.Enabled", null));
                }
            }

			// BindingContext must be assigned before Setup, because Setup reads ChildCollections
			// from it and skips the child items while it is null.
			SROLineView = sroLineView;
            BindingContext = SROLineView;

			Setup();
		}

		private void Setup()
		{
            // Compares against the UWP platform string; every other platform takes the else branch
            // and gets the single options button.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sMaterial, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).MatlCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));
                ToolbarItems.Add(new ToolbarItem(AppResources.sLabor, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).LaborCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));
                ToolbarItems.Add(new ToolbarItem(AppResources.sMiscellaneous, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).MiscCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));
                ToolbarItems.Add(new ToolbarItem(AppResources.sOperations, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).OperationCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));
                ToolbarItems.Add(new ToolbarItem(AppResources.sInspections, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).InspectionCommand.Execute(null); }), ToolbarItemOrder.Secondary, 0));
                // Estimate passes true to SignOffCommand, as the action sheet path does.
                ToolbarItems.Add(new ToolbarItem(AppResources.sEstimate, null, new Action(() => { ((ServiceOrderLineViewModel)BindingContext).SignOffCommand.Execute(true); }), ToolbarItemOrder.Secondary, 0));

                if (BindingContext != null && ((ServiceOrderLineViewModel)BindingContext).ChildCollections.Count > 0)
                {
                    foreach (SLMobileDeviceChildIDOs custom in ((ServiceOrderLineViewModel)BindingContext).ChildCollections)
                    {
                        // Each iteration captures its own custom variable, so every toolbar item
                        // sends its own ListCaption to ChildCommand.
                        ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, new Action(() => { ((ServiceOrderLineViewModel)this.BindingContext).ChildCommand.Execute(custom.ListCaption); }), ToolbarItemOrder.Secondary, 0));
                    }
                }
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, new Action(() => { MoreOptions_Clicked(this, new EventArgs()); })) { IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png") });
            }

            btnUnit.ImageSource = ImageSourceCustom.FromFile("more.png");
        }

        async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            // The six fixed captions come first, followed by each child collection's ListCaption
            // in order.
            List<string> btns = new List<string>() { AppResources.sMaterial, AppResources.sLabor, AppResources.sMiscellaneous, AppResources.sOperations, AppResources.sInspections, AppResources.sEstimate };

            if (BindingContext != null && ((ServiceOrderLineViewModel)this.BindingContext).ChildCollections.Count > 0)
            {
                foreach (SLMobileDeviceChildIDOs childs in ((ServiceOrderLineViewModel)this.BindingContext).ChildCollections)
                {
                    btns.Add(childs.ListCaption);
                }
            }

            // The choice is matched by its caption text, so if a child caption equals a fixed
            // caption, the fixed command runs. Choosing Cancel or dismissing the sheet (null) runs
            // nothing, and any other string goes to ChildCommand.
            var action = await DisplayActionSheet(null, AppResources.sCancel, null, btns.ToArray());

            if (action == AppResources.sMaterial)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).MatlCommand.Execute(null);
            }
            else if (action == AppResources.sOperations)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).OperationCommand.Execute(null);
            }
            else if (action == AppResources.sLabor)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).LaborCommand.Execute(null);
            }
            else if (action == AppResources.sMiscellaneous)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).MiscCommand.Execute(null);
            }
            else if (action == AppResources.sInspections)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).InspectionCommand.Execute(null);
            }
            else if (action == AppResources.sEstimate)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).SignOffCommand.Execute(true);
            }
            else if (action != null && action != AppResources.sCancel)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).ChildCommand.Execute(action);
            }
        }

        /// <summary>
        /// Returns true when Save reports true and the page has been popped. Returns false when
        /// Save reports false, when another call holds the semaphore, or when an exception is
        /// caught.
        /// </summary>
        public async Task<bool> OnBackButtonPressedAsync() 
        {
            bool canceled = false;

            try
            {
                // With a 1 ms timeout a second press arriving during a save fails immediately
                // instead of queueing.
                if (await semaphore.WaitAsync(1) == true)
                {
                    // The local named canceled holds Save's result; true means the page may be
                    // left.
                    canceled = await ((ServiceOrderLineViewModel)(((BindableObject)this).BindingContext)).Save(false, false);

                    if (canceled == true)
                    {
                        if (this.Navigation?.NavigationStack?.Count > 0)
                        {
                            await this.Navigation.PopAsync();
                        }
                        // The semaphore is released only if pages remain on the stack after the
                        // pop; otherwise it stays held and later calls return false.
                        if (this.Navigation?.NavigationStack?.Count > 0)
                            semaphore?.Release();

                        return true;
                    }

                    // Save returned false, so the page stays and the gate is reopened for another
                    // attempt.
                    semaphore.Release();

                    return canceled;
                }
                else
                {
                    return canceled;
                }
                
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, this.GetType() + "-OnBackButtonPressed", ex.Message, true);
                // Released here too, so an exception does not leave the gate closed; canceled is
                // still false unless the exception came after Save returned true.
                semaphore?.Release();
                return canceled;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // The synchronous override cannot await, so the save-and-pop runs on the main thread
            // after this method returns.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });

            // Always true, which stops the platform's default back navigation;
            // OnBackButtonPressedAsync decides whether to pop.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // If BindingContext is null on the first call, bSetup is still set to true, so the
            // handlers are never attached later.
            if (bSetup == false && BindingContext != null)
            {
                ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.ItemChanged += ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_ItemChanged;
                ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.SerNumChanged += ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_SerNumChanged;
                ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.StatChanged +=  ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_StatChanged;
            }

            bSetup = true;
        }

        /// <summary>
        /// Removes the three handlers attached in OnAppearing, skipping that step when CurrentLine
        /// is null, then runs BackCommand.
        /// </summary>
        public void CleanupPage() //referred to as 'BackCommand'
        {
            if (BindingContext != null)
            {
                if (((ServiceOrderLineViewModel)this.BindingContext).CurrentLine != null)
                {
                    ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.ItemChanged -= ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_ItemChanged;
                    ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.SerNumChanged -= ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_SerNumChanged;
                    ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine.StatChanged -= ((ServiceOrderLineViewModel)this.BindingContext).CurrentLine_StatChanged;
                }

                
                ((ServiceOrderLineViewModel)this.BindingContext).BackCommand.Execute(null);
            }
        }

        /// <summary>
        /// Saves the same way as the back button but without the semaphore or a pop; returns Save's
        /// result, or false after logging an exception.
        /// </summary>
        public async Task<bool> GoToHome()
        {
            try
            {
                bool isSaved = await ((ServiceOrderLineViewModel)(((BindableObject)this).BindingContext)).Save(false, false);
                return isSaved;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderLine.GoToHome", ex.Message, true);
                return false;
            }
        }
    }
}
