/*
 * Builds a customer detail page from a view model: it generates custom captions and fields into a
 * stack, makes the view model the binding context, and sets the button icons. Navigation to units,
 * incidents, service orders and each child collection is offered in one of two ways. On UWP these
 * appear as secondary toolbar items; on other platforms a single toolbar button opens an action
 * sheet. Both paths cast the binding context to CustomerViewModel, so the view model passed in
 * must be of that type.
 */
using System.Linq;
using ZenlaTix.Interfaces;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class CustomerDetail : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Pipe-separated property names; a field that overrides a base field and whose Property
        /// appears here starts out visible.
        /// </summary>
        private string visibleProps = "Name|Addr_1|Addr_2|Addr_3|Addr_4|City|State|Zip|Contact_1|Phone_1|ExternalEmailAddr|Contact_2|Phone_2|ShipToEmail|Contact_3|Phone_3|BillToEmail|CustNum|CustSeq";
        public CustomerDetail(ICustomerViewModel custView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            bool defaultVisible = false;
            foreach (SLMobileDeviceFields field in custView.CustomFields)
            {
                // Each field may add a caption label, an input, both or neither, depending on
                // which of Caption and LocalProperty are set.
                if (!string.IsNullOrEmpty(field.Caption))
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                }
                if (field.LocalProperty != null)
                {
                    // Reset for each field so that a previous field's true does not carry over.
                    defaultVisible = false;
                    // For example, BaseOverride true with Property "City" gives visible, while
                    // BaseOverride false leaves the field hidden even when its name is in the
                    // list.
                    if (field.BaseOverride && visibleProps.Split('|').Contains(field.Property))
                    {
                        defaultVisible = true;
                    }
                    CustomStack.Children.Add(Shared.AddCustomField(field, "CurrentCustomer", defaultVisible, 20, null, null));
                }
            }
            // Set after the custom fields are added; the toolbar handlers below read it back
            // through casts.
            BindingContext = custView;
            btnMap.ImageSource = ImageSourceCustom.FromFile("mappin.png");
            btnPhone.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnEmail.ImageSource = ImageSourceCustom.FromFile("mail.png");
            btnPhone2.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnEmail2.ImageSource = ImageSourceCustom.FromFile("mail.png");
            btnPhone3.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnEmail3.ImageSource = ImageSourceCustom.FromFile("mail.png");

            if (Device.RuntimePlatform == "UWP")
            {
                // Each lambda reads BindingContext when the item is tapped, not when the page is
                // constructed.
                ToolbarItems.Add(new ToolbarItem(AppResources.fUnits, null, () => { (BindingContext as CustomerViewModel).UnitCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                ToolbarItems.Add(new ToolbarItem(AppResources.fIncidents, null, () => { (BindingContext as CustomerViewModel).IncidentHistoryCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                ToolbarItems.Add(new ToolbarItem(AppResources.fServiceOrders, null, () => { (BindingContext as CustomerViewModel).ServiceHistoryCommand.Execute(null); }, ToolbarItemOrder.Secondary));

                // When ChildCollections is null, the ?. comparison yields false, so no child items
                // are added.
                if ((BindingContext as CustomerViewModel).ChildCollections?.Count > 0)
                {
                    foreach (var custom in (BindingContext as CustomerViewModel).ChildCollections)
                    {
                        // Each lambda captures its own custom and passes that item's caption to
                        // ChildCommand.
                        ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () => { (BindingContext as CustomerViewModel).ChildCommand.Execute(custom.ListCaption); }, ToolbarItemOrder.Secondary));
                    }
                }
            }
            else
            {
                // This single button opens the action sheet built in MoreOptions_Clicked.
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => { MoreOptions_Clicked(this, new System.EventArgs()); }, priority: 0) { IconImageSource = ImageSource.FromFile("morevertical.png") });
            }
        }
        private async void MoreOptions_Clicked(object sender, System.EventArgs e)
        {
            var config = new System.Collections.Generic.List<string> { AppResources.fUnits, AppResources.fIncidents, AppResources.fServiceOrders };
            if (BindingContext != null && ((CustomerViewModel)BindingContext).ChildCollections.Count > 0)
            {
                foreach (SLMobileDeviceChildIDOs custom in ((CustomerViewModel)BindingContext).ChildCollections)
                {
                    config.Add(custom.ListCaption);
                }
            }
            // The result is the chosen button text. Any text that matches no fixed label goes to
            // ChildCommand, so a child caption equal to a fixed label runs the fixed command
            // instead.
            var result = await DisplayActionSheet(null, AppResources.sCancel, null, config.ToArray());
            if (result == AppResources.fIncidents)
            {
                ((CustomerViewModel)BindingContext).IncidentHistoryCommand.Execute(null);
            }
            else if (result == AppResources.fServiceOrders)
            {
                ((CustomerViewModel)BindingContext).ServiceHistoryCommand.Execute(null);
            }
            else if (result == AppResources.fUnits)
            {
                ((CustomerViewModel)BindingContext).UnitCommand.Execute(null);
            }
            else if (result == AppResources.sCancel)
            {
                return;
            }
            else
            {
                ((CustomerViewModel)BindingContext).ChildCommand.Execute(result);
            }
        }
        /// <summary>
        /// Runs the view model's back command, but only when a binding context is set.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((CustomerViewModel)BindingContext).BackCommand.Execute(null);
            }
        }
        /// <summary>
        /// Completes at once with true and does no work.
        /// </summary>
        public System.Threading.Tasks.Task<bool> GoToHome()
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
