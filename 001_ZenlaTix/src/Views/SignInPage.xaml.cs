/*
 * Code-behind for the sign-in page. It binds to a LocalSettingsViewModel, either built by the
 * factory or passed in, and forwards entry and picker events to that view model's login and
 * site-change members. It also follows network changes so that ION OAuth sign-in is cancelled when
 * the connection drops and started when it comes back. Every handler casts BindingContext to
 * LocalSettingsViewModel, so the binding context must be that type.
 */
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using System;
using System.Threading.Tasks;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignInPage : ContentPage, ILifetimePage
    {
        public SignInPage(IEssentialsWrapper essentialsWrapper, IAppFeature appFeature)
        {
            // The empty title means pages pushed from here show a back button with no label text.
            NavigationPage.SetBackButtonTitle(this, "");
            // The navigation bar is hidden on every platform except UWP, which keeps it.
            if (Device.RuntimePlatform != "UWP")
            {
                NavigationPage.SetHasNavigationBar(this, false);
            }
            // This must run before ConfigsBtn is touched, because the XAML creates that control.
            InitializeComponent();
            BindingContext = LocalSettingsVMFactory.Create(essentialsWrapper, appFeature);
            ConfigsBtn.ImageSource = ImageSourceCustom.FromFile("more.png");
            ((LocalSettingsViewModel) BindingContext).Setting.ConfigurationChanged += ((LocalSettingsViewModel) BindingContext).Setting_ConfigChanged;
            // This handler stays attached to the static event until OnDisappearing removes it.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        public SignInPage(LocalSettingsViewModel settings)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            if (Device.RuntimePlatform != "UWP")
            {
                NavigationPage.SetHasNavigationBar(this, false);
            }
            InitializeComponent();
            BindingContext = settings;
            ConfigsBtn.ImageSource = ImageSourceCustom.FromFile("more.png");
            ((LocalSettingsViewModel)BindingContext).Setting.ConfigurationChanged += ((LocalSettingsViewModel)BindingContext).Setting_ConfigChanged;
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        public void CleanupPage()
        {
            // With no binding context, nothing is cleaned up.
            if(BindingContext!=null) ((LocalSettingsViewModel)BindingContext).Cleanup();
        }

        public void SetImage()
        {
            try
            {
                if (Shared.LocalSettings != null && Shared.LocalSettings.gCompanyLogo != null)
                {
                    // The lambda opens a fresh MemoryStream over the logo bytes each time the
                    // image source asks for a stream.
                    AppImage.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(Shared.LocalSettings.gCompanyLogo));
                }
                else
                {
                    // Without a stored logo, UWP loads the default image as a file and other
                    // platforms load it as an embedded resource.
                    if (Device.RuntimePlatform == "UWP")
                        AppImage.Source = ImageSourceCustom.FromFile("DorverenSquare.png");
                    else
                        AppImage.Source = ImageSource.FromResource("ZenlaTix.Images.DorverenSquare.png");
                }
            }

            catch (Exception ex)
            {
                // The error is logged and not rethrown, so a failed load leaves the image's
                // previous source in place.
                Shared.WriteToLog(true, "SetImage", ex.Message);
            }
        }

        public Task<bool> GoToHome()
        {
            // This completes at once with true and does no navigation.
            return Task.FromResult(true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // SetImage assigns a UI source, so it is queued onto the main thread.
            Device.BeginInvokeOnMainThread(() =>
                {
                    SetImage();
                });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The connectivity handler is removed only when bIsLoggedIn is true at this point.
            if ((bool)Shared.LocalSettings.bIsLoggedIn)
                Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        public void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Only NetworkAccess.Internet counts as connected, so local-only or constrained access
            // is treated as lost.
            var hasConnection = e.NetworkAccess == NetworkAccess.Internet;
            if (!hasConnection)
            {
                if (Shared.LocalSettings.gUseION && OAuth.Authenticator != null && OAuth.IsAuthenticating)
                {
                    OAuth.Authenticator.OnCancelled();
                    Shared.DoToast(AppResources.mSSSMSMENoNetworkConnectionAvailable);
                }
            }

            // Once the connection is back, OAuth is set up from the view model's server and URL
            // settings, with its completion and error callbacks. This happens only when no login
            // has finished and none is running.
            if (hasConnection && Shared.LocalSettings.gUseION && !OAuth.IsAuthenticated && !OAuth.IsAuthenticating && (LocalSettingsViewModel)BindingContext!= null && ((LocalSettingsViewModel)BindingContext).Setting != null)
                OAuth.Initialize(((LocalSettingsViewModel)BindingContext).Setting.gServer, ((LocalSettingsViewModel)BindingContext).Setting.gAuthUrl, ((LocalSettingsViewModel)BindingContext).Setting.gRedirectUrl, ((LocalSettingsViewModel)BindingContext).Setting.gTokenUrl, ((LocalSettingsViewModel)BindingContext).Auth_Completed, ((LocalSettingsViewModel)BindingContext).Authenticator_Error);
        }

        void CustomEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This fires only when text goes from empty to two or more characters in one change,
            // such as a paste. Typing "ab" key by key does not fire it: "a" has length 1, and when
            // "b" arrives the old text is no longer empty.
            if (string.IsNullOrEmpty(e.OldTextValue) && e.NewTextValue != null && e.NewTextValue.Length > 1 && BindingContext!=null)
            {
                ((LocalSettingsViewModel)BindingContext).LoginCommand.Execute(null);
            }
        }

        void BindablePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (BindingContext != null)
            {
                ((LocalSettingsViewModel)BindingContext).ChangeSite();
            }
        }

        void CustomEntry_Completed(object sender, EventArgs e)
        {
            if (BindingContext != null)
            {
                // Pressing Completed logs in only when the Configs picker has a selected item with
                // non-empty text.
                if (!string.IsNullOrEmpty(Configs.SelectedItem?.ToString()))
                {
                    ((LocalSettingsViewModel)BindingContext).LoginCommand.Execute(null);
                }
            }
        }
    }
}
