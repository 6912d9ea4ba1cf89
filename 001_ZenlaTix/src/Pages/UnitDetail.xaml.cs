using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using ZenlaTix.Interfaces;
#if __UWP__
using Windows.Storage;
using Windows.UI.Core;
using Windows.Phone.UI.Input;
#endif
namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnitDetail : ContentPage, ILifetimePage
    {
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        string visibleProps = "SerNum|Item|Description|ShipToName|UnitStatCode|InstallDate|LastPmDate|NextPmDate|" +
            "LastCalibDate|NextCalibDate|LastInsDate|NextInsDate|LastMeterAmt|LastMeterDate";

        public UnitDetail(IUnitViewModel unitView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            bool visible = false;
            foreach (SLMobileDeviceFields field in unitView.CustomFields)
            {
                if (!string.IsNullOrEmpty(field.Caption))
                        CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                if (field.LocalProperty != null)
                {
                    visible = false;
                    if (field.BaseOverride == true && visibleProps.Split('|').Contains(field.Property))
                        visible = true;
                    CustomStack.Children.Add(Shared.AddCustomField(field, "CurrentUnit", visible, 20));
                }
            }
            BindingContext = unitView;
            btnCustomer.HeightRequest = Shared.GetWidth(5, 5, 7);
            btnCustomer.ImageSource = ImageSourceCustom.FromFile("more.png");
            if (Device.RuntimePlatform == "UWP")
            {
                this.ToolbarItems.Add(new ToolbarItem(AppResources.sConfiguration, null, () => { ((UnitViewModel)BindingContext).ConfigCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                this.ToolbarItems.Add(new ToolbarItem(AppResources.fIncidents, null, () => { ((UnitViewModel)BindingContext).IncidentHistoryCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                this.ToolbarItems.Add(new ToolbarItem(AppResources.fServiceOrders, null, () => { ((UnitViewModel)BindingContext).ServiceHistoryCommand.Execute(null); }, ToolbarItemOrder.Secondary));
                if (((UnitViewModel)BindingContext).ChildCollections?.Count > 0)
                    foreach (SLMobileDeviceChildIDOs custom in ((UnitViewModel)BindingContext).ChildCollections)
                        this.ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () => { ((UnitViewModel)this.BindingContext).ChildCommand.Execute(custom.ListCaption); }, ToolbarItemOrder.Secondary));
            }
            else
            {
                this.ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => { MoreOptions_Clicked(this, new EventArgs()); }, ToolbarItemOrder.Default, 0)
                { IconImageSource = ImageSource.FromFile("morevertical.png") });
            }
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            List<string> OptionItems = new List<string>()
            {AppResources.sConfiguration, AppResources.fIncidents, AppResources.fServiceOrders};
            if (BindingContext != null && ((UnitViewModel)BindingContext).ChildCollections.Count > 0)
                foreach (SLMobileDeviceChildIDOs custom in ((UnitViewModel)BindingContext).ChildCollections)
                    OptionItems.Add(custom.ListCaption);

            string action = await DisplayActionSheet(null, AppResources.sCancel, null, OptionItems.ToArray());
            if (action == AppResources.sConfiguration) { ((UnitViewModel)BindingContext).ConfigCommand.Execute(null); return; }
            if (action == AppResources.fIncidents) { ((UnitViewModel)BindingContext).IncidentHistoryCommand.Execute(null); return; }
            if (action == AppResources.fServiceOrders) { ((UnitViewModel)BindingContext).ServiceHistoryCommand.Execute(null); return; }
            if (action == AppResources.sCancel) { return; }
            ((UnitViewModel)BindingContext).ChildCommand.Execute(action);
        }


        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                if (await semaphore.WaitAsync(1))
                {
                    if (await ((UnitViewModel)BindingContext).Save())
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
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", GetType().ToString()), ex.Message, true);
                if (semaphore != null)
                    semaphore.Release();
                return false;
            }

        }

        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () => { await OnBackButtonPressedAsync(); });
            return true;
        }
        public void CleanupPage()
        {
            if ((UnitViewModel)BindingContext != null)
                ((UnitViewModel)BindingContext).BackCommand.Execute(null);
        }

        public async Task<bool>GoToHome()
        {
            try { return await ((UnitViewModel)BindingContext).Save(); }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "UnitDetail.GoToHome", ex.Message, true);
                return false;
            }
        }
        private void MeterAmtEdit_Completed(object sender, EventArgs e)
        {
            if (decimal.TryParse(((Entry)sender).Text, out decimal amount))
                MeterAmtEdit.Text = amount.ToString("N");
        }
    }
}
