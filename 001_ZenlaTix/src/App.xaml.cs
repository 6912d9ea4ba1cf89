/*
 * Builds the app's root UI and routes page cleanup on navigation. On iOS, Android and UWP it first
 * applies the device culture to resources and locale, then creates one set of shared services and
 * hands them to both the sign-in settings view model and the flyout menu. A themed navigation page
 * rooted at the sign-in page becomes the menu's detail. Its Pushed handler attaches a Popped
 * handler that tears down popped pages. Any exception during construction is logged, not rethrown.
 */
using ZenlaTix.Factory;
using ZenlaTix.Interfaces;
using ZenlaTix.Pages;
using ZenlaTix.Process;
using ZenlaTix.Views;
using ZenlaTix.Wrappers;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix
{
    public partial class App : Application
    {
        #region Fields
        public static NavigationPage NavPage;

        /// <summary>
        /// The URI scheme of the links that bring the app back, as the external card payment's
        /// ReturnPath names it (csiservicemobile://ext).
        /// </summary>
        public const string AppScheme = "csiservicemobile";

        /// <summary>
        /// Holds the current theme for the application
        /// </summary>
        public static string AppTheme;
        #endregion // Fields
        #region Constructors
        public App()
        {
            try
            {
                InitializeComponent();

                // On any other platform the resource culture is left as it was.
                if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
                {
                    CultureInfo ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                    AppResources.Culture = ci;
                    DependencyService.Get<ILocalize>().SetLocale(ci);
                }

                IEssentialsWrapper essentialsWrapper = new EssentialsWrapper();

                // The same essentials wrapper and feature instance are passed to both the settings
                // view model and the menu, so they share logging and REST access.
                IAppFeature baseFeature = new AppFeature(LoggerFactory.Create(DatabaseHelperFactory.Create()), essentialsWrapper, new RestService(null, null, true));

                LocalSettingsViewModel localSettingsView = LocalSettingsVMFactory.Create(essentialsWrapper, baseFeature);

                MenuDetailPage menu = new MenuDetailPage(essentialsWrapper, baseFeature);

                // Reading a missing resource key throws here and ends in the catch below, so
                // MainPage is never set.
                NavPage = new CustomNavigationPage(new SignInPage(localSettingsView))
                {
                    BarBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["PrimaryBackground"],
                    BarTextColor = (Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"],
                    BackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"]
                };

                // On UWP the flyout opens as a popover without a title, and the bar takes the
                // secondary background in place of the primary one.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    menu.Flyout.Title = null;
                    menu.FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
                    NavPage.BarBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"];
                }

                NavPage.Pushed += NavPage_Pushed;
                menu.Detail = NavPage;

                MainPage = menu;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "App", ex.Message, true, null, null);
            }
        }
        #endregion // Constructors
        #region Events
        internal void NavPage_Pushed(object sender, NavigationEventArgs e)
        {
            // Each push adds another subscription to Popped, whose delegate runs for every later
            // pop.
            NavPage.Popped += new EventHandler<NavigationEventArgs>(
                delegate (object sender2, NavigationEventArgs e2)
                {
                    // Pages implementing ILifetimePage release their own resources before their
                    // binding context is cleared.
                    if (e2.Page is ILifetimePage page)
                        page.CleanupPage();

                    // Null out the bc of a popping page unless it is the user settings page being popped back to the signin page
                    if (e2.Page.GetType() != typeof(UserSettings) || NavPage.Navigation.NavigationStack[0].GetType() != typeof(SignInPage))
                        e2.Page.BindingContext = null;

                    // Tells subscribers of "UpdateMaster" to refresh once the sign-in page leaves
                    // the stack.
                    if (e2.Page.GetType() == typeof(SignInPage))
                        MessagingCenter.Send<string>("page_popped", "UpdateMaster");
                });
        }
        #endregion // Events
        #region Methods
        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
        #endregion // Methods
    }
}
