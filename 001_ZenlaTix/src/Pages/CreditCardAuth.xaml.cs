/*
 * Shows a credit card authorization page whose view model is built from the order data passed in.
 * A hardware back press queues an async pop on the main thread and is reported as handled, while
 * CleanupPage detaches the view model's card event handlers and runs its back command.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class CreditCardAuth : ContentPage, ILifetimePage
    {
        public CreditCardAuth(FSSROs OrderData)
        {
            InitializeComponent();

            BindingContext = new CreditCardAuthViewModel(OrderData);
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // If Navigation or its stack is null, the comparison is false, so nothing is
                // popped but true is still returned.
                if (Navigation?.NavigationStack?.Count > 0)
                {
                    // rip out the Nav page so it dumps the memory
                    await Navigation.PopAsync();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged with the page's type name and turned into false instead of
                // being thrown.
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", this.GetType()?.ToString()), ex.Message,
                    true, null, null);

                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the default back handling; the pop runs later and its result is
            // discarded.
            Device.BeginInvokeOnMainThread(async () => { await OnBackButtonPressedAsync(); });

            return true;
        }

        public void CleanupPage()
        {
            if (BindingContext == null)
            {
                return;
            }

            // The casts assume a CreditCardAuthViewModel, so any other binding context would
            // throw.
            if (((CreditCardAuthViewModel)this.BindingContext).CurrentAuth != null)
            {
                ((CreditCardAuthViewModel)this.BindingContext).CurrentAuth.CardSystemIdChanged -= ((CreditCardAuthViewModel)this.BindingContext).CurrentAuth_CardSystemIdChanged;
                ((CreditCardAuthViewModel)this.BindingContext).CurrentAuth.CardNumChanged -= ((CreditCardAuthViewModel)this.BindingContext).CurrentAuth_CardNumChanged;
            }

            ((CreditCardAuthViewModel)this.BindingContext).BackCommand.Execute(null);

        }

        public Task<bool> GoToHome()
        {
            return Task.FromResult(true);
        }
    }
}
