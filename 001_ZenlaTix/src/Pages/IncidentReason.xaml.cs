/*
 * Builds an editing page for an incident reason and its resolution, saves it when the user goes
 * back or home, and detaches its event wiring on cleanup. The constructor adds a label for each
 * captioned custom field definition and a bound input for each one with a local property, then
 * sets the view model as binding context. OnAppearing subscribes the view model's handlers to the
 * current reason's change events on first display, and CleanupPage removes those same handlers.
 * The hardware back button and the async back path both route through one semaphore-guarded save
 * followed by a pop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentReason : ContentPage, ILifetimePage
    {
        /// <summary>
        /// A count of one lets only one save-and-pop run at a time, so a second back press during a
        /// save is turned away, not queued.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A custom field whose Property is in this list is shown only when it also sets
        /// BaseOverride. For example, "Duration" with BaseOverride true is visible, while
        /// "Duration" without it stays hidden.
        /// </summary>
        private string visibleProps = "IncNum|Reason|ReasonSpec|ReasonNotes|Duration|DurationUnits|Resolution|ResolutionSpec|ResolutionNotes";
        /// <summary>
        /// OnAppearing runs each time the page is shown again, so this flag keeps the change
        /// handlers from being attached more than once.
        /// </summary>
        private bool initialized = false;

        public IncidentReason(IncidentReasonViewModel Reason)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

            Boolean bVisible = false;
            foreach (SLMobileDeviceFields f in Reason.CustomFields)
            {
                if (!String.IsNullOrEmpty(f.Caption))
                    CustomStack.Children.Add(Shared.AddCustomLabel(f, 12));
                if (f.LocalProperty != null)
                {
                    // The flag is reset for each field so one visible field does not carry over to
                    // the next.
                    bVisible = false;
                    if (f.BaseOverride && this.visibleProps.Split('|').Contains(f.Property)) bVisible = true;
                    // Each input binds under the "CurrentReason" path of the view model set as
                    // binding context below.
                    CustomStack.Children.Add(Shared.AddCustomField(f, "CurrentReason", bVisible, 20, "Enabled"));
                }
            }
            // The options menu is only added when there are child actions to offer.
            if (Reason.ChildList.Count > 0)
            {
                ToolbarItem MoreOptionsButton = new ToolbarItem() { Text = AppResources.sOptions, IconImageSource = ImageSourceCustom.FromFile("morevertical.png") };
                MoreOptionsButton.Clicked += MoreOptions_Clicked;
                ToolbarItems.Add(MoreOptionsButton);
            }

            BindingContext = Reason;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // A one-millisecond wait means an overlapping press returns false at once instead
                // of waiting for the running save.
                if (await semaphore.WaitAsync(1))
                {
                    // A failed save leaves the page open and reports false.
                    if (await ((IncidentReasonViewModel)BindingContext).Save())
                    {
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

                return false;
            }
            catch (Exception ex)
            {
                // Any exception is logged with the page's type name and reported as false.
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", this.GetType()?.ToString()), ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!initialized)
            {
                if (this.BindingContext != null && ((IncidentReasonViewModel)this.BindingContext).CurrentReason != null)
                {
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ReasonChanged += ((IncidentReasonViewModel)BindingContext).CurrentReason_ReasonChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ReasonSpecChanged += ((IncidentReasonViewModel)BindingContext).CurrentReason_ReasonSpecChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ResolutionChanged += ((IncidentReasonViewModel)BindingContext).CurrentReason_ResolutionChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ResolutionSpecChanged += ((IncidentReasonViewModel)BindingContext).CurrentReason_ResolutionSpecChanged;
                }
                initialized = true;
            }
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            string actionSheet = await DisplayActionSheet(null, AppResources.sCancel, null, ((IncidentReasonViewModel)BindingContext).ChildList.ToArray());

            // Cancel, and a dismissed sheet that returns the cancel text or null, run no command.
            if (actionSheet != null && actionSheet != AppResources.sCancel)
            {
                ((IncidentReasonViewModel)BindingContext).ChildCommand.Execute(actionSheet);
            }
        }

        /// <summary>
        /// Returning true cancels the default back navigation, because the async path pops the page
        /// itself once the save succeeds.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // This override must return synchronously, so the awaited save is queued on the main
            // thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            return true;
        }

        public void CleanupPage()
        {
            // The handlers are detached before CurrentReason is cleared, because afterwards that
            // object can no longer be reached to unsubscribe it.
            if (this.BindingContext != null)
            {
                if (((IncidentReasonViewModel)this.BindingContext).CurrentReason != null)
                {
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ReasonChanged -= ((IncidentReasonViewModel)BindingContext).CurrentReason_ReasonChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ReasonSpecChanged -= ((IncidentReasonViewModel)BindingContext).CurrentReason_ReasonSpecChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ResolutionChanged -= ((IncidentReasonViewModel)BindingContext).CurrentReason_ResolutionChanged;
                    ((IncidentReasonViewModel)BindingContext).CurrentReason.ResolutionSpecChanged -= ((IncidentReasonViewModel)BindingContext).CurrentReason_ResolutionSpecChanged;
                }
                ((IncidentReasonViewModel)this.BindingContext).BackCommand.Execute(null);
                ((IncidentReasonViewModel)this.BindingContext).CurrentReason = null;
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // The save's result is passed straight back, and an exception is logged and
                // treated as a failed save.
                return (await ((IncidentReasonViewModel)BindingContext).Save());
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "IncidentReason.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
