/*
 * Runs a Xamarin.Forms page for entering a service order labor transaction, bound to a
 * ServiceOrderLaborViewModel. The constructor builds caption labels and custom fields from the
 * view model's CustomFields and then sets the binding context. OnAppearing runs its setup once: it
 * adds toolbar entries for child collections and subscribes the current transaction's change
 * events to view model handlers. Leaving by Back saves through the view model first and pops only
 * when the save succeeds, with a semaphore admitting one attempt at a time. CleanupPage detaches
 * the same handlers and runs the view model's back command.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceOrderLabor : ContentPage, ILifetimePage
    {
        private bool bSetup = false;
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A custom field's BaseOverride only takes effect when its Property is in this
        /// pipe-separated list; for example, Property "HrsWorked" with BaseOverride true gives an
        /// override, while a name not listed gives none.
        /// </summary>
        private string visibleProps = "SroNum|SroLine|SroOper|Type|TransDate|PartnerId|WorkCode|HrsWorked|HrsToBill|Description|MatlQtyConv|UM|Whse|Loc|Lot";
        public ServiceOrderLabor(ServiceOrderLaborViewModel lbrView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            if (lbrView.InClockOff)
            {
                this.Title = AppResources.sSSSFSClockOff;
            }

            bool bOverride = false;
            foreach (SLMobileDeviceFields field in lbrView.CustomFields)
            {
                if (!string.IsNullOrEmpty(field.Caption))
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                }
                if (field.LocalProperty != null)
                {
                    // Reset for each field so one field's override never carries over to the next.
                    bOverride = false;
                    if (field.BaseOverride && visibleProps.Split('|').Contains(field.Property))
                    {
                        bOverride = true;
                    }
                    // The field binds under the CurrentTran path and also gets
                    // "CurrentTran.Posted" with the converter stored in the page resources under
                    // the key "vtbci".
                    CustomStack.Children.Add(Shared.AddCustomField(field, "CurrentTran", bOverride, 20, "CurrentTran.Posted", (IValueConverter)Resources["vtbci"]));
                }
            }

            // The binding context is assigned only after all custom fields are built.
            this.BindingContext = lbrView;
        }
        private void HrsWorked_Completed(object sender, EventArgs e)
        {
            // Text that does not parse as a decimal leaves both entries unchanged.
            if (!decimal.TryParse(((Entry)sender).Text, out decimal origQty))
            {
                return;
            }
            // The "N" format uses the current culture, so "3.5" becomes "3.50" in an en-US
            // culture. The result is then copied into HrsToBill, so finishing an edit of worked
            // hours overwrites any billed hours.
            this.HrsWorked.Text = origQty.ToString("N");
            this.HrsToBill.Text = this.HrsWorked.Text;
        }
        private void HrsToBill_Completed(object sender, EventArgs e)
        {
            if (!decimal.TryParse(((Entry)sender).Text, out decimal origQty))
            {
                return;
            }
            this.HrsToBill.Text = origQty.ToString("N");
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Without this flag, every reappearance, such as returning from a child page, would
            // add duplicate toolbar items and attach the event handlers again.
            if (this.bSetup == false)
            {
                if (this.BindingContext != null && (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran != null)
                {
                    if ((this.BindingContext as ServiceOrderLaborViewModel).ChildCollections.Count > 0)
                    {
                        // UWP gets one secondary toolbar item per child collection, and other
                        // platforms get a single icon that opens an action sheet.
                        if (Device.RuntimePlatform == Device.UWP)
                        {
                            foreach (var custom in (this.BindingContext as ServiceOrderLaborViewModel).ChildCollections)
                            {
                                // The foreach variable is fresh on each iteration, so each item's
                                // lambda executes the command with its own caption.
                                ToolbarItem tbi = new ToolbarItem(custom.ListCaption, null, new Action(() => { (this.BindingContext as ServiceOrderLaborViewModel).ChildCommand.Execute(custom.ListCaption); }), ToolbarItemOrder.Secondary, 0);
                                this.ToolbarItems.Add(tbi);
                            }
                        }
                        else
                        {
                            ToolbarItem tbi = new ToolbarItem(AppResources.sOptions, null, new Action(() => { MoreOptions_Clicked(this, new EventArgs()); }), ToolbarItemOrder.Default, 0);
                            tbi.IconImageSource = ImageSource.FromFile("morevertical.png");
                            this.ToolbarItems.Add(tbi);
                        }
                    }

                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.WorkCodeChanged += (this.BindingContext as ServiceOrderLaborViewModel).WorkCodeChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.PartnerChanged += (this.BindingContext as ServiceOrderLaborViewModel).PartnerChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.SroLineChanged += (this.BindingContext as ServiceOrderLaborViewModel).SroLineChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.SroOperChanged += (this.BindingContext as ServiceOrderLaborViewModel).SroOperChanged;
                }
                this.bSetup = true;
            }
        }
        // Need to call this to misroute a hardware Back click
        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // This waits at most one millisecond, so a Back press that arrives while another
                // is still saving returns false without saving.
                bool gotLock = await semaphore.WaitAsync(1);
                if (gotLock)
                {
                    // When the save fails, the page stays open and the lock is released for a
                    // later attempt.
                    if (await (this.BindingContext as ServiceOrderLaborViewModel).Save() == true)
                    {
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
                // Logs the message and returns false so the page stays open.
                Shared.WriteToLog(false, $"{this.GetType().ToString()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }
        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            var choice = await DisplayActionSheet(null, AppResources.sCancel, null, (this.BindingContext as ServiceOrderLaborViewModel).ChildList.ToArray());
            // A null result from dismissing the sheet, or choosing Cancel, runs no command.
            if (choice != null && choice != AppResources.sCancel)
            {
                (this.BindingContext as ServiceOrderLaborViewModel).ChildCommand.Execute(choice);
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the default navigation at once, while the save and any pop run
            // later on the main thread.
            Device.BeginInvokeOnMainThread(async () => { await OnBackButtonPressedAsync(); });
            return true;
        }

        public void CleanupPage()
        {
            // Handlers are removed only when CurrentTran is non-null, which matches the condition
            // under which OnAppearing attached them.
            if (this.BindingContext != null)
            {
                if ((this.BindingContext as ServiceOrderLaborViewModel).CurrentTran != null)
                {
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.WorkCodeChanged -= (this.BindingContext as ServiceOrderLaborViewModel).WorkCodeChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.PartnerChanged -= (this.BindingContext as ServiceOrderLaborViewModel).PartnerChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.SroLineChanged -= (this.BindingContext as ServiceOrderLaborViewModel).SroLineChanged;
                    (this.BindingContext as ServiceOrderLaborViewModel).CurrentTran.SroOperChanged -= (this.BindingContext as ServiceOrderLaborViewModel).SroOperChanged;
                }

                (this.BindingContext as ServiceOrderLaborViewModel).BackCommand.Execute(null);
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // Reports the save result without navigating. Exceptions are logged and reported
                // as false.
                return await (BindingContext as ServiceOrderLaborViewModel).Save();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, $"{nameof(ServiceOrderLabor)}.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
