/*
 * Builds and runs a Xamarin.Forms page for one service order serial record. The constructor adds a
 * caption label and an input field to CustomStack for each custom field in the view model, then
 * binds the page to that view model. Software back, hardware back and home navigation all call the
 * view model's Save, and the page is popped only when Save returns true. A one-slot semaphore
 * stops overlapping back presses from saving twice.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderSerial : ContentPage, ILifetimePage
    {
        public ServiceOrderSerialViewModel SroSerialView { get; set; }
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private string visibleProps = "SroNum|SroLine|SroOper|Item|SerNum";

        public ServiceOrderSerial(ServiceOrderSerialViewModel sroSerialView)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

            bool visible;

            foreach (SLMobileDeviceFields field in sroSerialView.CustomFields)
            {
                if (!String.IsNullOrEmpty(field.Caption))
                {
                    CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                }

                if (field.LocalProperty != null)
                {
                    visible = false;
                    // A field starts visible only when BaseOverride is set and its Property is one
                    // of the names in visibleProps; every other field is added hidden.
                    if (field.BaseOverride && visibleProps.Split('|').Contains(field.Property))
                    {
                        visible = true;
                    }
                    CustomStack.Children.Add(Shared.AddCustomField(field, "CurrentSerial", visible));
                }
            }

            this.SroSerialView = sroSerialView;
            BindingContext = SroSerialView;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // The 1 ms wait means a second press made while a save is still running returns
                // false at once instead of queuing behind it.
                if (await semaphore.WaitAsync(1))
                {
                    if(await (BindingContext as ServiceOrderSerialViewModel).Save())
                    {
                        if(Navigation?.NavigationStack?.Count > 0)
                        {
                            await Navigation.PopAsync();
                        }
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
                Shared.WriteToLog(false, $"{GetType()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true straight away keeps the platform from navigating on its own, so the
            // save and pop happen later on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            return true;
        }

        public void CleanupPage()
        {
            if(BindingContext != null)
            {
                (BindingContext as ServiceOrderSerialViewModel).BackCommand.Execute(null);
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // The caller gets the Save result, and an exception is logged and reported as
                // false.
                return await (BindingContext as ServiceOrderSerialViewModel).Save();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderSerial.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
