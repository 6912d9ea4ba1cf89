/*
 * Builds a partner detail page from the view model's CustomFields and saves the partner before the
 * page is left. A toolbar options menu is added only when the view model has child entries. The
 * back-button override hands off to OnBackButtonPressedAsync, which a one-slot semaphore keeps
 * from running twice at once. That method pops the page only after a successful save. GoToHome
 * saves without navigating, and CleanupPage executes the view model's BackCommand.
 */
using System;
using System.Linq;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace ZenlaTix.Pages
{
    public partial class PartnerDetail : ContentPage, ILifetimePage
    {
        /// <summary>
        /// WaitAsync(1) gives up after one millisecond, so a second back press during a save gets
        /// false instead of queuing behind it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// A field gets true for the third AddCustomField argument only when BaseOverride is set
        /// and its Property is one of these names. For example, "Email" with BaseOverride gets
        /// true, and "Email" without it gets false.
        /// </summary>
        readonly string visibleProps = "Name|DerPhone|Email|GpsLastTimestamp|PartnerId|TransType|ReasonCode|Item|Description|MatlQtyConv|UM|Whse|Loc|Lot";

        public PartnerDetail(Interfaces.IPartnerViewModel Partners)
        {
            //removeback button text
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();
            bool thisOne = false;
            btnEmail.ImageSource = ImageSourceCustom.FromFile("mail.png");
            btnPhone.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnLocation.ImageSource = ImageSourceCustom.FromFile("mappin.png");
            
            foreach (SLMobileDeviceFields item in Partners.CustomFields)
            {
                // Caption and LocalProperty are checked separately, so one item can add a label, a
                // field, both or nothing.
                if (!string.IsNullOrEmpty(item.Caption))
                    CustomStack.Children.Add(Shared.AddCustomLabel(item, 12));

                if (item.LocalProperty != null)
                {
                    // Reset for each item so an earlier item's flag does not carry over.
                    thisOne = false;
                    if (item.BaseOverride && visibleProps.Split('|').Contains(item.Property))
                        thisOne = true;
                    CustomStack.Children.Add(Shared.AddCustomField(item, "CurrentPartner", thisOne, 20, null, null));
                }     
            }

            //Add options to the toolbar
            if (((PartnerViewModel)Partners).ChildList.Count > 0)
            {
                // The menu's choices are the ChildList strings themselves.
                var moreOptions = new ToolbarItem
                {
                    Text = AppResources.sOptions,
                    IconImageSource = (FileImageSource)ImageSourceCustom.FromFile("morevertical.png")
                };
                moreOptions.Clicked += MoreOptions_Clicked;
                ToolbarItems.Add(moreOptions);
            }

            BindingContext = Partners;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                if (await semaphore.WaitAsync(1))
                {
                    // If saving fails, the page stays open, the slot is freed and the method
                    // returns false.
                    if (await ((PartnerViewModel)BindingContext).Save())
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
                // Logs only the exception message and reports false.
                Shared.WriteToLog(false, $"{GetType()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true at once suppresses the default back handling; the save and pop then
            // run later on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            
            return true;
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            string action = await DisplayActionSheet(null, AppResources.sCancel, null, ((PartnerViewModel)BindingContext).ChildList.ToArray());
            if (action == AppResources.sCancel)
                return;

            ((PartnerViewModel)BindingContext).ChildCommand.Execute(action);
        }


        public void CleanupPage()
        {
            if (BindingContext != null)
                ((PartnerViewModel)BindingContext).BackCommand.Execute(null);
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // Reports the save result; exceptions are logged and become false.
                return await ((PartnerViewModel)BindingContext).Save();
            }
            catch (Exception e)
            {
                Shared.WriteToLog(true, "PartnerDetail.GoToHome", e.Message);
                return false;
            }
        }
    }
}
