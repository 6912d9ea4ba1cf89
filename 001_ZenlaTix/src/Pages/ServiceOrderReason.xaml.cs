/*
 * Presents a service order reason record for editing and builds extra input controls from the view
 * model's CustomFields when the page is constructed. If the view model has child entries, a
 * toolbar item is added that offers them in an action sheet. On first appearance the view model's
 * handlers are attached to the current reason's change events, and CleanupPage detaches them. Back
 * navigation saves through the view model and pops the page only after a successful save, while a
 * one-permit semaphore keeps overlapping back presses from saving twice.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages {
    public partial class ServiceOrderReason : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Set after the first OnAppearing, so the event handlers are attached only once even when
        /// the page appears again.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// One permit, so only one back-navigation save can run at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pipe-separated property names, checked against each custom field's Property when its
        /// control is built.
        /// </summary>
        private string visibleProps = "SroNum|SroLine|SroOper|Reason|ReasonSpec|ReasonNotes|Resolution|ResolutionSpec|ResolutionNotes";

        public ServiceOrderReason(ServiceOrderReasonViewModel Reason)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            bool nullProp;
            // Each field gets a caption label when Caption is non-empty and an input control,
            // bound under "CurrentReason", when LocalProperty is set.
            foreach (SLMobileDeviceFields f in Reason.CustomFields) {
                if (!string.IsNullOrEmpty(f.Caption)) {
                    CustomStack.Children.Add(Shared.AddCustomLabel(f, 12));
                }
                if (f.LocalProperty != null) {
                    nullProp = false;
                    // For example, a field with Property "Reason" and BaseOverride true gets
                    // nullProp true, while the same field with BaseOverride false gets false.
                    if (f.BaseOverride && visibleProps.Split('|').Contains(f.Property)) {
                        nullProp = true;
                    }
                    CustomStack.Children.Add(Shared.AddCustomField(f, "CurrentReason", nullProp, 20, "Enabled"));
                }
            }
            // The options menu is only offered when there are child entries to pick from.
            if (Reason.ChildList.Count > 0) {
                ToolbarItem MoreOpt = new ToolbarItem();
                MoreOpt.Text = AppResources.sOptions;
                MoreOpt.IconImageSource = (ImageSourceCustom.FromFile("morevertical.png"));
                MoreOpt.Clicked += MoreOptions_Clicked;
                ToolbarItems.Add(MoreOpt);
            }
            BindingContext = Reason;
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }
        public async Task<bool> OnBackButtonPressedAsync()
        {
            try {
                // WaitAsync(1) waits at most one millisecond, so a back press made while a save is
                // running returns false without saving.
                if (await semaphore.WaitAsync(1)) {
                    // When the save fails, the page stays open and the permit is released.
                    if (await ((ServiceOrderReasonViewModel)BindingContext).Save()) {
                        if (Navigation?.NavigationStack?.Count > 0) {
                            await Navigation.PopAsync();
                        }
                        semaphore.Release();
                        return true;
                    } else {
                        semaphore.Release();
                        return false;
                    }
                } else {
                    return false;
                }
            } catch (Exception ex) {
                // The exception is logged and false is returned, so the page is not popped.
                Shared.WriteToLog(false, this.GetType()?.ToString() + "-" + "OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!initialized) {
                // Handlers are attached only if CurrentReason exists on first appearance, and
                // because initialized is set anyway, later appearances never retry.
                if (BindingContext != null && ((ServiceOrderReasonViewModel)BindingContext).CurrentReason != null) {
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ReasonChanged += ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ReasonChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ReasonSpecChanged += ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ReasonSpecChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ResolutionChanged += ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ResolutionChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ResolutionSpecChanged += ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ResolutionSpecChanged;
                }
                initialized = true;
            }
        }
        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            var action = await DisplayActionSheet(null, AppResources.sCancel, null, ((ServiceOrderReasonViewModel)BindingContext).ChildList.ToArray());
            // The sheet returns null when dismissed, so both null and Cancel skip ChildCommand;
            // otherwise the chosen item's text is passed to it.
            if (action != null && action != AppResources.sCancel) {
                ((ServiceOrderReasonViewModel)BindingContext).ChildCommand.Execute(action);
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true at once stops the platform's own back navigation, and the posted
            // async save decides whether the page is popped.
            Device.BeginInvokeOnMainThread(async () => {
                await OnBackButtonPressedAsync();
                return;
            });
            return true;
        }
        /// <summary>
        /// The four handlers are detached before CurrentReason is cleared, because after it is set
        /// to null they can no longer be reached.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null) {
                if (((ServiceOrderReasonViewModel)BindingContext).CurrentReason != null) {
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ReasonChanged -= ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ReasonChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ReasonSpecChanged -= ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ReasonSpecChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ResolutionChanged -= ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ResolutionChanged;
                    ((ServiceOrderReasonViewModel)BindingContext).CurrentReason.ResolutionSpecChanged -= ((ServiceOrderReasonViewModel)BindingContext).CurrentReason_ResolutionSpecChanged;
                }
                ((ServiceOrderReasonViewModel)BindingContext).BackCommand.Execute(null);
                ((ServiceOrderReasonViewModel)BindingContext).CurrentReason = null;
            }
        }
        /// <summary>
        /// Saves through the view model and reports the result, logging any exception and returning
        /// false.
        /// </summary>
        public async Task<bool> GoToHome()
        {
            try {
                return await ((ServiceOrderReasonViewModel)BindingContext).Save();
            } catch (Exception ex) {
                Shared.WriteToLog(true, "ServiceOrderReason.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
