/*
 * Shows one service order bound to the given view model and adds extra labels and fields from its
 * custom field definitions. It also offers commands for material, labor, miscellaneous, lines,
 * operations, card payment, estimate and each child collection. On UWP these are secondary toolbar
 * items; on other platforms a single toolbar button opens an action sheet with the same choices.
 * OnAppearing hooks the view model's handlers to CurrentSRO's CustomerChanged and StatChanged
 * events, and CleanupPage unhooks them before running BackCommand. Back navigation saves first and
 * pops only if the save succeeds, with a one-slot semaphore keeping overlapping back presses from
 * running together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZenlaTix.Interfaces;
using System.Net.Http;
using System.Threading;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderDetail : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Set to true after the first OnAppearing whether or not the events were hooked, so a
        /// CurrentSRO that is null on the first appearance is never subscribed later.
        /// </summary>
        private bool bSetup = false;
        /// <summary>
        /// Starts with one free slot and allows at most one, so only one back-navigation save runs
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pipe-separated property names; a custom field that has BaseOverride and whose Property
        /// exactly matches one of these gets true for the third argument of AddCustomField.
        /// </summary>
        readonly string visibleProps = "SroNum|Description|SroStat|PartnerId|StatCode|CustNum|CustSeq" +
            "|ShpToAddr1|ShpToCity|ShpToState|ShpToZip|Contact|Phone|Email";
		public ServiceOrderDetail(IServiceOrderViewModel sroView)
		{
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            bool bFound = false;

            // One field can add both a caption label and an input field, in the order of
            // CustomFields.
            foreach(SLMobileDeviceFields s in sroView.CustomFields)
            {
                if(!string.IsNullOrEmpty(s.Caption))
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(s, 12));
                }
                if(s.LocalProperty != null)
                {
                    // Reset for every field so a match from an earlier field does not carry over.
                    bFound = false;
                    // Matches whole entries after the split, so "Phone" matches but "Phone2" or
                    // "phone" does not.
                    if(s.BaseOverride && visibleProps.Split('|').Contains(s.Property))
                    {
                        bFound = true;
                    }
                    // The field is bound under "CurrentSRO" and its enabled state is bound to
                    // "CurrentSRO.Enabled" on the view model.
                    CustomStack.Children.Add(Shared.AddCustomField(s, "CurrentSRO", bFound, 20, "CurrentSRO.Enabled"));
                }
            }
            // Must be set before Setup, which reads ChildCollections through BindingContext; later
            // code casts it to ServiceOrderViewModel, so the view model passed in must be that
            // type.
            BindingContext = sroView;
            Setup();
        }
        private void Setup()
        {
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sMaterial, null, () => {
                    ((ServiceOrderViewModel)BindingContext).MatlCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem(AppResources.sLabor, null, () => {
                    ((ServiceOrderViewModel)BindingContext).LaborCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem(AppResources.sMiscellaneous, null, () => {
                    ((ServiceOrderViewModel)BindingContext).MiscCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem(AppResources.sLines, null, () => {
                    ((ServiceOrderViewModel)BindingContext).LineCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem(AppResources.sOperations, null, () => {
                    ((ServiceOrderViewModel)BindingContext).OperationCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem(AppResources.sSSSCCIPayWithCreditCard, null, () => {
                    ((ServiceOrderViewModel)BindingContext).AuthCommand.Execute(null);
                }) { Order = ToolbarItemOrder.Secondary });
                // Estimate passes true to SignOffCommand, while every other built-in item passes
                // null.
                ToolbarItems.Add(new ToolbarItem(AppResources.sEstimate, null, () => {
                    ((ServiceOrderViewModel)BindingContext).SignOffCommand.Execute(true);
                }) { Order = ToolbarItemOrder.Secondary });
                if (BindingContext != null)
                {
                    // If ChildCollections is null, the lifted comparison is false and no child
                    // items are added.
                    if (((ServiceOrderViewModel)BindingContext).ChildCollections?.Count > 0)
                    {
                        foreach (SLMobileDeviceChildIDOs s in ((ServiceOrderViewModel)BindingContext).ChildCollections)
                        {
                            // Each lambda captures its own loop item, so each toolbar item sends
                            // its own ListCaption to ChildCommand.
                            ToolbarItems.Add(new ToolbarItem(s.ListCaption, null, () => {
                                ((ServiceOrderViewModel)this.BindingContext).ChildCommand.Execute(s.ListCaption);
                            }) { Order = ToolbarItemOrder.Secondary });
                        }
                    }
                }
            }
            else
            {
                // Calls the handler directly to show the same choices as an action sheet.
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => {
                    MoreOptions_Clicked(this, new EventArgs());
                }, ToolbarItemOrder.Default, 0) { IconImageSource = (Xamarin.Forms.FileImageSource)ImageSource.FromFile("morevertical.png")});
            }
            // Button icons are set on every platform, after the toolbar setup.
            btnCustomer.ImageSource = (Xamarin.Forms.FileImageSource)ImageSourceCustom.FromFile("more.png");
            btnAddr.ImageSource = (Xamarin.Forms.FileImageSource)ImageSourceCustom.FromFile("mappin.png");
            btnPhone.ImageSource = (Xamarin.Forms.FileImageSource)ImageSourceCustom.FromFile("phone.png");
            btnEmail.ImageSource = (Xamarin.Forms.FileImageSource)ImageSourceCustom.FromFile("mail.png");


        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!bSetup && BindingContext!=null && 
                ((ServiceOrderViewModel)BindingContext).CurrentSRO != null)
            {
                ((ServiceOrderViewModel)BindingContext).CurrentSRO.CustomerChanged += ((ServiceOrderViewModel)BindingContext).CurrentSRO_CustomerChanged;
                ((ServiceOrderViewModel)BindingContext).CurrentSRO.StatChanged += ((ServiceOrderViewModel)BindingContext).CurrentSRO_StatChanged;
            }
            bSetup = true;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // Waits at most one millisecond, so a second back press while a save is running
                // returns false instead of queuing another save.
                if (await semaphore.WaitAsync(1))
                {
                    // Save(false) decides the outcome: if it fails, the page stays open and false
                    // is returned.
                    if (await ((ServiceOrderViewModel)this.BindingContext).Save(false))
                    {
                        // Pops only when the page has a navigation stack with entries.
                        if (this.Navigation?.NavigationStack?.Count > 0)
                        {
                            await Navigation.PopAsync();
                        }
                        // Released on both the success and the failure path; the catch block
                        // releases on exceptions.
                        semaphore.Release();
                        return true;
                    }
                    semaphore.Release();
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", this.GetType()?.ToString()),
                    ex.Message, true, null, null);
                semaphore?.Release();
                return false;
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Returns true at once so the platform does not navigate back on its own; the save and
            // pop then run on the main thread, and their result is discarded.
            Device.BeginInvokeOnMainThread(async () => await OnBackButtonPressedAsync());
            return true;
        }

        /// <summary>
        /// Unhooks the same handlers OnAppearing added, so the order does not keep this page's
        /// handlers alive, then runs BackCommand.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                if (((ServiceOrderViewModel)BindingContext).CurrentSRO != null)
                {
                    ((ServiceOrderViewModel)BindingContext).CurrentSRO.CustomerChanged -= ((ServiceOrderViewModel)BindingContext).CurrentSRO_CustomerChanged;
                    ((ServiceOrderViewModel)BindingContext).CurrentSRO.StatChanged -= ((ServiceOrderViewModel)BindingContext).CurrentSRO_StatChanged;
                }
                ((ServiceOrderViewModel)BindingContext).BackCommand.Execute(null);
            }
        }
        /// <summary>
        /// Only saves and reports the result; the caller handles navigation, and a thrown exception
        /// is logged and turns into false.
        /// </summary>
        public async Task<bool> GoToHome()
        {
            try
            {
                return await ((ServiceOrderViewModel)this.BindingContext).Save(false);
            }
            catch(Exception ex)
			{
                Shared.WriteToLog(true, "ServiceOrderDetail.GoToHome", ex.Message, true, null, null);
                return false;
			}
        }
		private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            List<string> all = new List<string>() { AppResources.sMaterial, AppResources.sLabor, AppResources.sMiscellaneous,
                AppResources.sLines, AppResources.sOperations, AppResources.sSSSCCIPayWithCreditCard, AppResources.sEstimate };
            // Unlike Setup, this reads ChildCollections.Count without a null check.
            if (BindingContext != null && ((ServiceOrderViewModel)BindingContext).ChildCollections.Count > 0)
            {
                foreach (SLMobileDeviceChildIDOs a in ((ServiceOrderViewModel)BindingContext).ChildCollections)
                {
                    all.Add(a.ListCaption);
                }
            }
            // Returns the chosen text, the cancel text, or null when the sheet is dismissed.
            string s = await DisplayActionSheet(null, AppResources.sCancel, null, all.ToArray());
            // The built-in captions are checked first, so a child caption that equals one of them
            // runs the built-in command; any other non-null, non-cancel choice is sent to
            // ChildCommand as a child caption.
            if (s == AppResources.sMaterial)
            {
                ((ServiceOrderViewModel)BindingContext).MatlCommand.Execute(null);
            }
            else if (s == AppResources.sLines)
            {
                ((ServiceOrderViewModel)BindingContext).LineCommand.Execute(null);
            }
            else if (s == AppResources.sOperations)
            {
                ((ServiceOrderViewModel)BindingContext).OperationCommand.Execute(null);
            }
            else if (s == AppResources.sLabor)
            {
                ((ServiceOrderViewModel)BindingContext).LaborCommand.Execute(null);
            }
            else if (s == AppResources.sMiscellaneous)
            {
                ((ServiceOrderViewModel)BindingContext).MiscCommand.Execute(null);
            }
            else if (s == AppResources.sSSSCCIPayWithCreditCard)
            {
                ((ServiceOrderViewModel)BindingContext).AuthCommand.Execute(null);
            }
            else if (s == AppResources.sEstimate)
            {
                ((ServiceOrderViewModel)BindingContext).SignOffCommand.Execute(true);
            }
            else if (s != null && s != AppResources.sCancel)
            {
                ((ServiceOrderViewModel)BindingContext).ChildCommand.Execute(s);
            }
        }
	}
}
