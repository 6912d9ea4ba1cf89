/*
 * Xamarin.Forms page that shows and edits one incident held by the view model passed to the
 * constructor. The constructor builds extra controls from the view model's custom field
 * definitions, then sets the binding context before Setup adds platform-specific toolbar entries
 * and button icons. OnAppearing attaches the view model's handlers to the current incident's
 * change events, and CleanupPage detaches them and clears the incident. Back navigation and
 * GoToHome both call the view model's Save(false) before the page is left, and a one-slot
 * semaphore keeps back presses from overlapping.
 */
using ZenlaTix.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class IncidentDetail : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Only one back-button save can run at a time; OnBackButtonPressedAsync waits just 1 ms,
        /// so a second press during a running save returns false instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pipe-separated property names checked against each custom field's Property in the
        /// constructor.
        /// </summary>
        private string visibleProps = "IncNum|IncDate|Description|Duration|DurationUnits|Owner|StatCode|PriorCode|CloseDate|SerNum|Item|ItemDesc|UM|MatlQtyConv|CustNum|CustSeq|ShpToAddr1|ShpToCity|ShpToState|ShpToZip|Contact|Phone|Email";

        public IncidentDetail(IIncidentViewModel Incidents)
        {
            // Pages pushed from this one show no text beside their back arrow.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            InitializeComponent();

            //Add custom fields
            foreach (SLMobileDeviceFields col in Incidents.CustomFields)
            {
                // The label is optional; a field with an empty caption is still added below if it
                // has a LocalProperty.
                if (!string.IsNullOrEmpty(col.Caption))
                    CustomStack.Children.Add(Shared.AddCustomLabel(col, 12));

                if (col.LocalProperty != null)
                {
                    bool foundItem = false;
                    // foundItem is true only when BaseOverride is set and Property exactly matches
                    // a listed name, case-sensitively; for example, "Owner" matches but "owner"
                    // does not.
                    if (col.BaseOverride && visibleProps.Split('|').Contains(col.Property))
                        foundItem = true;
                    CustomStack.Children.Add(Shared.AddCustomField(col, "CurrentIncident", foundItem, 20, "CurrentIncident.Enabled", null));
                }
            }

            // The binding context is set after the custom controls are added and before Setup,
            // because Setup reads ChildCollections from it.
            BindingContext = Incidents;
            Setup();
        }

        private void Setup()
        {
            // On UWP every option becomes its own secondary toolbar item; other platforms get a
            // single Options item that opens the same choices as an action sheet.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(
                AppResources.sSSSFSReasonResolutions,
                null, () =>
                {
                    ((IncidentViewModel)BindingContext).ReasonCommand.Execute(null);
                }, ToolbarItemOrder.Secondary, 0));

                if (BindingContext != null)
                {
                    if (((IncidentViewModel)BindingContext).ChildCollections?.Count > 0)
                    {
                        foreach (SLMobileDeviceChildIDOs custom in ((IncidentViewModel)BindingContext).ChildCollections)
                        {
                            // Since C# 5 each foreach iteration has its own custom variable, so
                            // every item's lambda passes its own caption.
                            ToolbarItems.Add(new ToolbarItem(
                            custom.ListCaption,
                            null, () =>
                            {
                                ((IncidentViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption);
                            }, ToolbarItemOrder.Secondary, 0));
                        }
                    }
                }
            }
            else
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () =>
                {
                    MoreOptions_Clicked(this, new EventArgs());
                })
                { IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png") });
            btnCustomer.ImageSource = ImageSourceCustom.FromFile("more.png");
            btnAddr.ImageSource = ImageSourceCustom.FromFile("mappin.png");
            btnPhone.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnEmail.ImageSource = ImageSourceCustom.FromFile("mail.png");
            btnUnit.ImageSource = ImageSourceCustom.FromFile("more.png");

            IncNumEdit.WidthRequest = Shared.GetWidth(290, 290, 425);
            DurationEdit.WidthRequest = Shared.GetWidth(100, 100, 150);
            DurationUnitsPicker.WidthRequest = Shared.GetWidth(100, 100, 150);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Handlers are attached on every appearance and detached in CleanupPage; any earlier
            // subscription is removed first so each handler is attached only once.
            if (((IncidentViewModel)BindingContext)?.CurrentIncident != null)
            {
                ((IncidentViewModel)BindingContext).CurrentIncident.CustomerChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_CustomerChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.ItemChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_ItemChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.SerNumChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_SerNumChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.StatCodeChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_StatCodeChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.CustomerChanged += ((IncidentViewModel)BindingContext).CurrentIncident_CustomerChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.ItemChanged += ((IncidentViewModel)BindingContext).CurrentIncident_ItemChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.SerNumChanged += ((IncidentViewModel)BindingContext).CurrentIncident_SerNumChanged;
                ((IncidentViewModel)BindingContext).CurrentIncident.StatCodeChanged += ((IncidentViewModel)BindingContext).CurrentIncident_StatCodeChanged;
            }
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // If the slot is not free within 1 ms the method returns false without releasing,
                // since nothing was acquired.
                if (await semaphore.WaitAsync(1))
                {
                    // A failed save leaves the page open and returns false; only a successful save
                    // pops the page.
                    if (await ((IncidentViewModel)BindingContext).Save(false))
                    {
                        if (Navigation?.NavigationStack?.Count > 0)
                            await Navigation.PopAsync();
                        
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
                // Errors are logged under the page's type name, the slot is released and false is
                // returned.
                Shared.WriteToLog(false, $"{GetType()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true immediately suppresses the default back navigation; the save and pop
            // then run asynchronously on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            return true;
        }

        /// <summary>
        /// Removes the handlers attached in OnAppearing, then nulls CurrentIncident, so a later
        /// OnAppearing finds no incident and attaches nothing.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                if (((IncidentViewModel)BindingContext).CurrentIncident != null)
                {
                    ((IncidentViewModel)BindingContext).CurrentIncident.CustomerChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_CustomerChanged;
                    ((IncidentViewModel)BindingContext).CurrentIncident.ItemChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_ItemChanged;
                    ((IncidentViewModel)BindingContext).CurrentIncident.SerNumChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_SerNumChanged;
                    ((IncidentViewModel)BindingContext).CurrentIncident.StatCodeChanged -= ((IncidentViewModel)BindingContext).CurrentIncident_StatCodeChanged;
                }
                ((IncidentViewModel)BindingContext).CurrentIncident = null;
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // The save result is returned as is; an exception is logged and reported as false.
                return await ((IncidentViewModel)BindingContext).Save(false);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "IncidentDetail.GoToHome", ex.Message);
                return false;
            }
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            // The reasons/resolutions entry always comes first, followed by child collection
            // captions in collection order.
            var buttons = new List<string>()
            {
                AppResources.sSSSFSReasonResolutions
            };
            if (BindingContext != null)
            {
                if (((IncidentViewModel)BindingContext).ChildCollections.Count > 0)
                {
                    foreach (SLMobileDeviceChildIDOs col in ((IncidentViewModel)BindingContext).ChildCollections)
                    {
                        buttons.Add(col.ListCaption);
                    }
                }
            }

            var name = await DisplayActionSheet(null, AppResources.sCancel, null, buttons.ToArray());
            // A null result means the sheet was dismissed and Cancel is ignored; any other text is
            // passed to ChildCommand as a caption. If a child caption equals the reasons text, the
            // reason command wins.
            if (name == AppResources.sSSSFSReasonResolutions)
                ((IncidentViewModel)BindingContext).ReasonCommand.Execute(null);
            else if (name != null && name != AppResources.sCancel)
                ((IncidentViewModel)BindingContext).ChildCommand.Execute(name);
        }
    }
}
