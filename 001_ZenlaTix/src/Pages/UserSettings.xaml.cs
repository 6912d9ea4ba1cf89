/*
 * Lets the user edit local settings through a LocalSettingsViewModel that serves as the page's
 * binding context. The constructor attaches the view model's handlers to five change events on its
 * Setting object, and CleanupPage runs the view model's back command and then detaches those same
 * handlers, so the two lists must stay paired. Leaving the page saves through the view model
 * first, and a one-slot semaphore lets only one back-navigation save run at a time. The picker
 * handlers act only while the picker has focus: one applies the display type and the other
 * broadcasts a theme change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class UserSettings : ContentPage, ILifetimePage
    {
        /// <summary>
        /// One slot; OnBackButtonPressedAsync waits just 1 ms for it, so a back press during a
        /// running save returns false instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1); 

        public UserSettings(LocalSettingsViewModel SettingsView)
        {
            if (Shared.LocalSettings != null && !Shared.LocalSettings.bIsLoggedIn && Device.RuntimePlatform == "iOS")
            {
                NavigationPage.SetHasBackButton(this, false);
            }

            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();

            BindingContext = SettingsView;

            ConfigsBtn.ImageSource = ImageSourceCustom.FromFile("more.png");

            // Handlers are attached only when Setting is non-null; CleanupPage detaches them under
            // the same check, otherwise Setting keeps holding references to the view model's
            // handlers.
            if (BindingContext != null && ((LocalSettingsViewModel)BindingContext).Setting != null)
            {
                ((LocalSettingsViewModel)BindingContext).Setting.CustomerFilterChanged += ((LocalSettingsViewModel)BindingContext).Setting_CustomerFilterChanged;
                ((LocalSettingsViewModel)BindingContext).Setting.ItemFilterChanged += ((LocalSettingsViewModel)BindingContext).Setting_ItemFilterChanged;
                ((LocalSettingsViewModel)BindingContext).Setting.UnitFilterChanged += ((LocalSettingsViewModel)BindingContext).Setting_UnitFilterChanged;
                ((LocalSettingsViewModel)BindingContext).Setting.PersistChanged += ((LocalSettingsViewModel)BindingContext).Setting_PersistChanged;
                ((LocalSettingsViewModel)BindingContext).Setting.ConfigurationChanged += ((LocalSettingsViewModel)BindingContext).Setting_ConfigChanged;
            }
        }

        public void CleanupPage()
        {
            // The back command runs before the handlers are detached, so change events it raises
            // still reach the view model.
            if (BindingContext != null)
            {
                ((LocalSettingsViewModel)BindingContext).BackCommand.Execute(null);

                if (((LocalSettingsViewModel)BindingContext).Setting != null)
                {
                    ((LocalSettingsViewModel)BindingContext).Setting.CustomerFilterChanged -= ((LocalSettingsViewModel)BindingContext).Setting_CustomerFilterChanged;
                    ((LocalSettingsViewModel)BindingContext).Setting.ItemFilterChanged -= ((LocalSettingsViewModel)BindingContext).Setting_ItemFilterChanged;
                    ((LocalSettingsViewModel)BindingContext).Setting.UnitFilterChanged -= ((LocalSettingsViewModel)BindingContext).Setting_UnitFilterChanged;
                    ((LocalSettingsViewModel)BindingContext).Setting.PersistChanged -= ((LocalSettingsViewModel)BindingContext).Setting_PersistChanged;
                    ((LocalSettingsViewModel)BindingContext).Setting.ConfigurationChanged -= ((LocalSettingsViewModel)BindingContext).Setting_ConfigChanged;
                }
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // A false result or an exception (logged, then reported as false) tells the caller
                // the save did not succeed.
                return await ((LocalSettingsViewModel)this.BindingContext).Save(false);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, $"UserSettings.GoToHome", ex.Message, true);
                return false;
            }
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                if (await semaphore.WaitAsync(1))
                {
                    // The page is popped only after a successful save; a failed save releases the
                    // slot and leaves the page open.
                    if (await ((LocalSettingsViewModel)BindingContext).Save(false))
                    {
                        if (Navigation?.NavigationStack?.Count > 0)
                            await Navigation.PopAsync();

                        semaphore.Release();

                        return true;
                    }
                    semaphore.Release();
                }
                return false;
                
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, $"{GetType()}-OnBackButtonPressed", ex.Message, true);
                
                semaphore?.Release();
                
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true at once cancels the default back navigation; the queued async call
            // saves and pops the page itself.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });

            return true;
        }

        private void DaysEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == null)
                return;

            if (String.IsNullOrEmpty(e.NewTextValue))
                return;

            // On a parse failure i stays 0, so the <=0 branch below also runs: "abc" typed over
            // "5" shows both toasts and restores "5".
            if (!int.TryParse(e.NewTextValue, out int i))
            {
                Shared.DoToast("Value must be integer greater than 0.");
            }

            // For example, "0" typed over "3" restores "3", while "0" with no previous text
            // becomes "1".
            if (i <= 0 && e.OldTextValue != null)
            {
                ((Entry)sender).Text = e.OldTextValue;
                Shared.DoToast("Value must be greater than 0.");
            }
            else if (i <= 0)
            {
                ((Entry)sender).Text = "1";
            }
        }

        private void DisplayType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender == null)
                return;

            // Selection changes are acted on only while the picker is focused (IsFocused or
            // IsCustomFocused), so changes made without focus are ignored.
            if (((BindablePicker)sender).IsFocused || ((BindablePicker)sender).IsCustomFocused)
            {
                int iValue = Shared.GetInteger(((BindablePicker)sender).SelectedItem.ToString());

                Shared.LocalSettings.gDisplayType = iValue;

                // The selected text goes through Shared.GetInteger; values 1 and 3 set the phone
                // idiom, 2 sets tablet, and any other value is only stored.
                if (iValue == 1 || iValue == 3) //mobile
                {
                    Device.SetIdiom(TargetIdiom.Phone);

                    Shared.RefreshResources();
                }
                else if (iValue == 2) //tablet
                {
                    Device.SetIdiom(TargetIdiom.Tablet);

                    Shared.RefreshResources();
                }
            }
        }

        private void ThemeDefault_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender == null)
                return;

            if (((BindablePicker)sender).IsFocused || ((BindablePicker)sender).IsCustomFocused)
            {
                // The selected item's text is sent as the message sender under "ThemeUpdate",
                // reaching subscribers registered for string senders with that message.
                MessagingCenter.Send<string>(((BindablePicker)sender).SelectedItem.ToString(), "ThemeUpdate");
            }
        }
    }
}
