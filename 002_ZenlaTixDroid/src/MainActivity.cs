/*
 * Hosts the Xamarin.Forms app as the SingleTask launcher activity and ties Android callbacks to
 * shared app state. OnCreate initializes the Forms, Essentials, auth and barcode libraries, loads
 * App, applies the theme and stores the activity in the static gContext. The static SetupProvider
 * later registers gContext as the location listener; OnResume and the provider callbacks re-run
 * it, and OnPause removes the updates. Each accepted location fix is passed to a partner location
 * logger. OnActivityResult routes results from started activities by request code: log sharing,
 * two card payment apps whose replies update the pending transaction or reach ICreditCard, and a
 * file picker. OnNewIntent hands matching links to ICreditCard.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Gms.Common;
using Android.Gms.Security;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using ZenlaTix.Droid.Data;
using ZenlaTix.Extension;
using ZenlaTix.Interfaces;
using ZenlaTix.Maps;
using ZenlaTix.Models;
using ZenlaTix.REST;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Xamarin.Auth;
using Xamarin.Auth.Presenters.XamarinAndroid;
using Xamarin.Essentials;
using Xamarin.Forms;
using Permission = Android.Content.PM.Permission;

namespace ZenlaTix.Droid
{
    [Android.App.Activity(Label = "Dorveren SyteLine Service", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        Categories = new[] { Android.Content.Intent.CategoryDefault },
        DataScheme = App.AppScheme)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity, ILocationListener
    {
        // Static and null until OnCreate sets it, so SetupProvider returns early before that.
        public static LocationManager locMgr;
        // The activity that completed setup. OnCreate sets it last, OnDestroy clears it only when
        // it still points to the same instance, and SetupProvider casts it to MainActivity to use
        // as the location listener.
        public static Context gContext;
        // True from OnResume until OnPause.
        public static bool IsCurrent = false;
        // Holds the Uri chosen in the picker that returns with request code 0x69.
        public static Android.Net.Uri fileResult;
        public NotificationHelper notificationHelper;
        // Path of a log file that the 0x14 and 0x15 results delete once sharing ends.
        public string lastLogFile = "";
        // Deleted on every resume if it still exists.
        public string lastOpenFile = "";

        // Asks Play services to update the security provider. InstallIfNeeded runs synchronously
        // on the calling thread, here the UI thread during OnCreate. Failures are only logged, so
        // startup always continues.
        public void ProviderInstallerCheck(Context context)
        {
            try
            {
                ProviderInstaller.InstallIfNeeded(context);
            }
            catch (GooglePlayServicesRepairableException gpe)
            {
                Shared.WriteToLog(false, "OnCreate", gpe.Message);
                Shared.WriteToLog(true, "OnCreate", "Provider is outdated. Please update your Google Play Service");
            }
            catch (GooglePlayServicesNotAvailableException gpex)
            {
                Shared.WriteToLog(false, "OnCreate", gpex.Message);
                // Indicates that Google Play services is not available and the problem is not easily resolvable.
            }
            catch (System.Exception ex)
            {
                Shared.WriteToLog(true, "OnCreate", ex.Message);
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // A launch whose action is not MAIN, while an earlier instance has already set
            // gContext, skips all setup after base.OnCreate. The first launch always runs setup
            // because gContext starts out null.
            if (Intent?.Action != Android.Content.Intent.ActionMain && gContext != null)
            {
                return;
            }

            SecureStorage.LegacyKeyHashFallback = false;

            ProviderInstallerCheck(this);

            // These layouts are set before LoadApplication so the Forms pages it builds use them.
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;

            // The three Init calls come before any Device or Forms use; Device.Idiom below is read
            // only after Forms.Init has set it.
            Xamarin.Essentials.Platform.Init(this, bundle);
            Xamarin.Forms.Forms.Init(this, bundle);
            AuthenticationConfiguration.Init(this, bundle);

            // Records the device's own idiom, counting anything that is not a phone as a tablet,
            // before the saved display setting may override Device.Idiom below.
            if (Device.Idiom == Xamarin.Forms.TargetIdiom.Phone)
                Shared.DefaultIdiom = Xamarin.Forms.TargetIdiom.Phone;
            else
                Shared.DefaultIdiom = Xamarin.Forms.TargetIdiom.Tablet;

            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            ZXing.Mobile.MobileBarcodeScanner.Initialize(Application);
            notificationHelper = new NotificationHelper(this);

            // Logs the message of unhandled managed exceptions. Handled is left unset, so the
            // runtime goes on with its normal handling.
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;

            locMgr = GetSystemService(Context.LocationService) as LocationManager;
            LoadApplication(new App());

            // With ?., a null LocalSettings makes every comparison false. gDisplayType 1 or 3
            // forces phone layout, 2 forces tablet, and any other value keeps the detected idiom.
            if (Shared.LocalSettings?.gDisplayType == 1 || Shared.LocalSettings?.gDisplayType == 3)
                Device.SetIdiom(TargetIdiom.Phone);
            else if (Shared.LocalSettings?.gDisplayType == 2)
                Device.SetIdiom(TargetIdiom.Tablet);

            // Runs after LoadApplication so Application.Current exists when SetTheme replaces its
            // resources.
            SetAppTheme(Shared.LocalSettings.gThemeDefault);
            gContext = this;

            // The message body is a theme code string parsed with Shared.GetInteger. For example,
            // "2" selects dark, as in SetAppTheme.
            MessagingCenter.Subscribe<string>(this, "ThemeUpdate", (sender) =>
            {
                SetAppTheme(Shared.GetInteger(sender));
            });
        }

        protected override void OnNightModeChanged(int mode)
        {
            base.OnNightModeChanged(mode);
        }

        // Code 0 follows the system night mode, 2 forces dark, and any other value, for example 1,
        // gives light.
        private void SetAppTheme(int themeDefault)
        {
            if (themeDefault == 0)
            {
                // NightYes is tested as bits inside UiMode, which also carries the UI type bits.
                if (Resources.Configuration.UiMode.HasFlag(UiMode.NightYes))
                {
                    SetTheme("dark");
                }
                else
                {
                    SetTheme("light");
                }
            }
            else if (themeDefault == 2)
            {
                SetTheme("dark");
            }
            else
            {
                SetTheme("light");
            }
        }

        // Returns early when App.AppTheme already names the requested theme. Otherwise it swaps
        // the whole application ResourceDictionary for DarkResource or DefaultResource.
        private void SetTheme(string theme)
        {
            if (theme == "dark")
            {
                if (App.AppTheme == "dark")
                {
                    return;
                }
                Xamarin.Forms.Application.Current.Resources = new DarkResource();
            }
            else
            {
                if (App.AppTheme == "light")
                {
                    return;
                }
                Xamarin.Forms.Application.Current.Resources = new DefaultResource();
            }
            // Copies the PrimaryBackground, PrimaryForeground and SecondaryBackground entries of
            // the new dictionary onto the navigation page's colors. Other page types are left as
            // they are.
            if (App.NavPage?.GetType() == typeof(CustomNavigationPage))
            {
                ((CustomNavigationPage)App.NavPage).BarBackgroundColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryBackground"];
                ((CustomNavigationPage)App.NavPage).BarTextColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryForeground"];
                ((CustomNavigationPage)App.NavPage).BackgroundColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"];
            }
        }
        // Writes only the exception message to the log; a null event or exception is ignored.
        void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
            if ((e == null) || (e.Exception == null))
            {
                return;
            }

            Shared.WriteToLog(true, "AndroidEnvironment_UnhandledExceptionRaiser", e.Exception.Message);
        }

        // With SingleTask launch mode, a running instance receives later VIEW intents here instead
        // of in OnCreate. Only links with App.AppScheme and host exactly "ext" are acted on.
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);

            string action = intent?.Action;
            var data = intent?.Data;
            // Uri.TryCreate drops strings that .NET cannot parse as an absolute Uri, so those
            // links are silently ignored.
            if (data != null && data.Scheme == App.AppScheme && data.Host == "ext" && Uri.TryCreate(data.ToString(), UriKind.Absolute, out Uri uri))
            {
                var creditCard = DependencyService.Get<ICreditCard>();
                creditCard.PostProcessExternal(uri);
            }
        }

        // async void: base.OnDestroy runs first, as Android asks before the callback returns,
        // and any failure in the awaited cleanup is ignored. A later instance no longer takes
        // this one for the set-up app.
        protected override async void OnDestroy()
        {
            base.OnDestroy();
            if (gContext == this)
                gContext = null;
            try
            {
                // Stops ThemeUpdate messages from reaching this destroyed instance.
                MessagingCenter.Unsubscribe<string>(this, "ThemeUpdate");
                if (OAuth.IsAuthenticated)
                {
                    await OAuth.Cleanup();
                }
            }
            catch (Exception)
            {
            }
        }

        // OnPause removed location updates, so SetupProvider runs here again to restore or stop
        // them under the current settings. A leftover lastOpenFile is removed each time the
        // activity returns.
        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                MainActivity.SetupProvider();
                MainActivity.IsCurrent = true;
                if (!string.IsNullOrEmpty(lastOpenFile))
                {
                    if (File.Exists(lastOpenFile))
                    {
                        File.Delete(lastOpenFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "OnResume", ex.Message);
            }
        }

        // Location updates stop whenever the activity leaves the foreground, so fixes arrive only
        // while it is resumed.
        protected override void OnPause()
        {
            base.OnPause();
            locMgr.RemoveUpdates(this);
            MainActivity.IsCurrent = false;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        #region Location Manager

        // Location.Time is milliseconds since the Unix epoch in UTC. For example, 60000 becomes
        // one minute past the epoch. Because the method is async void, every exception has to be
        // caught inside it.
        public async void OnLocationChanged(Android.Locations.Location location)
        {
            try
            {
                var unixDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime currentLogDateTime = unixDateTime.AddMilliseconds(location.Time);

                // A fix is logged only when partner logging is on and LaterThan reports it as
                // newer than Shared.LastPartnerGPSLoggingDateTime.
                if (Shared.IsPartnerLocationLoggingEnabled() && currentLogDateTime.LaterThan(Shared.LastPartnerGPSLoggingDateTime))
                {
                    // The site time zone is loaded once, the first time a fix needs it, and reused
                    // after that.
                    if (Shared.SiteTimeZone == null)
                        await Shared.SetSiteAndTimeZoneAsync();

                    var logService = new LocationLoggingService_Android
                    {
                        Latitude = location.Latitude,
                        Longitude = location.Longitude,
                        CurrentLogDateTime = currentLogDateTime,
                        SiteTimeZone = Shared.SiteTimeZone,
                        GpsOnline = (location.Provider == "gps") ? true : false
                    };

                    // Set before the add, so it moves forward even if the add below fails.
                    Shared.LocalSettings.LastLocUpdate = currentLogDateTime;
                    var partnerLocs = new FSPartnerLocationLogger(logService, new FSPartnerLocs() { PartnerId = Shared.LocalSettings.gPartner });
                    // An add failure is logged here and does not reach the outer catch.
                    try
                    {
                        await partnerLocs.AddToFSPartnerLocation();
                    }
                    catch (Exception ex)
                    {
                        Shared.WriteToLog(false, "AddToFSPartnerLocation", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "MainActivity.OnLocationChanged", ex.Message);
                return;
            }
        }

        // All three provider callbacks re-run SetupProvider, so a change in provider state picks a
        // new best provider or stops updates.
        public void OnProviderDisabled(string provider)
        {
            SetupProvider();
        }

        public void OnProviderEnabled(string provider)
        {
            SetupProvider();
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
            SetupProvider();
        }

        // Static, so it can run from OnResume and the callbacks alike; it uses gContext as the
        // listener. It picks the best enabled provider for default Criteria and needs
        // LocalSettings with gPartner and gPartnerDetail, otherwise it does nothing. A zero
        // polling interval or a logged-out user removes the updates.
        public static void SetupProvider()
        {
            try
            {
                if (locMgr == null)
                {
                    return;
                }

                //Start our location check to our app
                Criteria locationCriteria = new Criteria();
                long timeSeconds = 0;

                string locationProvider = locMgr.GetBestProvider(locationCriteria, true);
                if ((locationProvider != null) && (Shared.LocalSettings != null) && (Shared.LocalSettings.gPartner != null) && (Shared.LocalSettings.gPartnerDetail != null))
                {
                    Shared.WriteToLog(false, "MainActivity SetupProvider", string.Format("Setting Provider: {0}", locationProvider));
                    if ((Shared.LocalSettings.gPartnerDetail.GPSPollingInterval != 0) && (Shared.LocalSettings.bIsLoggedIn))
                    {
                        // The interval is multiplied by 60000 before being passed as the minimum
                        // time in milliseconds; for example, 5 gives 300000. A minimum distance of
                        // 0 leaves time as the only limit.
                        timeSeconds = (Shared.LocalSettings.gPartnerDetail.GPSPollingInterval * 60000);
                        Shared.WriteToLog(false, "MainActivity SetupProvider", string.Format("Requesting Updates on Interval: {0}ms", timeSeconds.ToString()));
                        // Requesting again with the same listener replaces the earlier request, so
                        // repeated calls do not stack up updates.
                        locMgr.RequestLocationUpdates(locationProvider, timeSeconds, 0, (MainActivity)gContext);
                    }
                    else
                    {
                        Shared.WriteToLog(false, "MainActivity SetupProvider", "Stopping Updates");
                        locMgr.RemoveUpdates((MainActivity)gContext);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "MainActivity SetupProvider", ex.Message);
            }
        }
        #endregion

        #region "Extension Callback Methods"
        // Routes results by request code, and codes not listed here are ignored. Each branch
        // assumes the state set when its activity was started, such as lastLogFile or a pending
        // transaction, and any exception is logged.
        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Android.Content.Intent data)
        {
            try
            {
                // On Ok, the chosen component is logged and the returned intent is started again
                // under 0x15; otherwise the log file is deleted at once.
                if (requestCode == 0x14) // Our unique request code
                {
                    if (resultCode == Result.Ok)
                    {
                        String which = data.Component.FlattenToShortString();
                        Shared.WriteToLog(false, "MainActivity.OnActivityResult", string.Join(" ", "Shared with", which));

                        Java.IO.File file = new Java.IO.File(((Android.Net.Uri)data.GetParcelableExtra(Intent.ExtraStream)).Path);
                        // Starting it under 0x15 makes its completion reach the cleanup branch
                        // below.
                        StartActivityForResult(data, 0x15);
                    }
                    else
                    {
                        Shared.WriteToLog(false, "MainActivity.OnActivityResult", "Log not shared");
                        if (File.Exists(lastLogFile))
                        {
                            File.Delete(lastLogFile);
                        }
                    }
                }
                else if (requestCode == 0x15)
                {
                    if (!string.IsNullOrEmpty(lastLogFile))
                    {
                        if (File.Exists(lastLogFile))
                        {
                            // Deletion runs on a pool thread after a 1000 ms sleep, so the UI
                            // thread never waits. It reads lastLogFile when it runs, not when it
                            // is queued.
                            Task.Run(() =>
                            {
                                System.Threading.Thread.Sleep(1000);
                                File.Delete(lastLogFile);
                            });
                        }
                    }
                }
                else if (requestCode == 0x66)
                {
                    // BridgePay processing
                    if (resultCode == Result.Ok)
                    {
                        // The reply arrives as an XML string in this extra and is deserialized
                        // into the output object.
                        string Response = data.GetStringExtra("PayGuardianResponse");
                        XmlSerializer ser = new XmlSerializer(typeof(BridgePayOutputObject));

                        // Parsing, lookup and saving run off the UI thread inside this started
                        // task.
                        Task run = new Task(async () =>
                        {
                            using (var stream = new StringReader(Response))
                            using (var xmlReader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                            {
                                BridgePayOutputObject BPNResponse = (BridgePayOutputObject)ser.Deserialize(xmlReader);
                                using (var Trans = new DatabaseIntegration<CCITrans>(false))
                                {
                                    // Looks up the record with IsPending "1". If none is found,
                                    // the task logs and ends without sending CardProcessed.
                                    var tran = await Trans.GetRecordAsync(new Dictionary<string, string>() { { "IsPending", "1" } });
                                    if (tran == null || tran.RowPointer == null)
                                    {
                                        Shared.WriteToLog(false, "OnActivityResult ProcessBridgePay", "Unable to find pending transaction");
                                        return;
                                    }

                                    // ResultCode is parsed with Shared.GetInteger: 0 marks success
                                    // and any other value, including text that does not parse to
                                    // 0, marks failure.
                                    if (Shared.GetInteger(BPNResponse.ResultCode) == 0)
                                    {
                                        tran.Success = true;
                                    }
                                    else
                                    {
                                        tran.Success = false;
                                    }
                                    StringBuilder msg = new StringBuilder();
                                    msg.AppendFormat("Result: {0}", BPNResponse.ResultTxt);
                                    msg.AppendLine();
                                    msg.AppendFormat("Gateway Message: {0}", BPNResponse.GatewayMessage);
                                    msg.AppendLine();
                                    msg.AppendFormat("AVS Message: {0}", BPNResponse.AVSMessage);
                                    msg.AppendLine();
                                    msg.AppendFormat("CVV Message: {0}", BPNResponse.CVMessage);
                                    msg.AppendLine();
                                    msg.AppendFormat("Reference: {0}", BPNResponse.RefNum);
                                    msg.AppendLine();
                                    msg.AppendFormat("Auth Code: {0}", BPNResponse.AuthCode);
                                    msg.AppendLine();
                                    Shared.WriteToLog(false, "OnActivityResult ProcessBridgePay", msg.ToString());

                                    tran.CardType = BPNResponse.CardType;
                                    // Amounts are overwritten only on success, so a failed attempt
                                    // keeps the amounts already stored. Exchange rates are set to
                                    // 1 in both cases.
                                    if (tran.Success)
                                    {
                                        tran.DomAmt = Shared.GetDecimal(BPNResponse.ApprovedAmount);
                                        tran.ForAmt = Shared.GetDecimal(BPNResponse.ApprovedAmount);
                                        tran.TotalAmt = Shared.GetDecimal(BPNResponse.ApprovedAmount);
                                    }
                                    tran.ExchRate = 1;
                                    tran.PaymentExchRate = 1;
                                    tran.GatewayStoredToken = BPNResponse.Token;
                                    tran.TransDate = await DependencyService.Get<IIntent>().GetTime();
                                    tran.AuthCode = BPNResponse.AuthCode;
                                    tran.ExpDate = BPNResponse.ExpirationDate;
                                    tran.GatewayTransNum = Shared.GetInteger(BPNResponse.RefNum);
                                    tran.Response = msg.ToString();
                                    tran.IsPending = false;

                                    // CardProcessed is sent before SaveAsync, so subscribers see
                                    // the updated object before it is stored.
                                    MessagingCenter.Send<CCITrans>(tran, "CardProcessed");
                                    await Trans.SaveAsync(tran, null, false, true, false, false);
                                }
                            }
                        });
                        run.Start();
                    }
                }
                else if (requestCode == 0x67)
                {
                    // CenPOS processing
                    if (resultCode == Result.Ok)
                    {
                        // On Ok, an Error extra is only logged. Otherwise Response is handed to
                        // ICreditCard on the main thread, with Error being null in that call.
                        String Error = data.GetStringExtra("Error");
                        String Response = data.GetStringExtra("Response");
                        try
                        {
                            if (Error != null)
                            {
                                Shared.WriteToLog(true, "CenPOS Response", Error);
                            }
                            else if (Response != null)
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await DependencyService.Get<ICreditCard>().PostProcessCenPOS(Response, Error);
                                });
                            }
                        }
                        catch (Exception Ex)
                        {
                            Shared.WriteToLog(false, "OnActivityResult(CenPOS)", Ex.Message);
                        }
                    }
                    else
                    {
                        Shared.WriteToLog(false, "OnActivityResult(CenPOS)", "CenPOS Transaction Failed");
                        // A failed result passes a non-empty Error to ICreditCard with a null
                        // response. Without data or an error, it is only logged.
                        if (data != null)
                        {
                            String Error = data.GetStringExtra("Error");
                            if (!string.IsNullOrEmpty(Error))
                            {
                                Shared.WriteToLog(false, "OnActivityResult(CenPOS)", Error);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await DependencyService.Get<ICreditCard>().PostProcessCenPOS(null, Error);
                                });
                            }
                        }
                    }
                }
                else if (requestCode == 0x69)
                {
                    // An Ok result with data stores the picked Uri for the code that waits on
                    // fileResult.
                    if (resultCode == Result.Ok && data != null)
                    {
                        MainActivity.fileResult = data.Data;
                    }
                    else
                    {
                        // A picker left without a file ends the wait for it.
                        FileInput.cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "MainActivity.OnActivityResult", ex.Message);
                return;
            }
        }

        // Opens the system page with notification settings for this app's package.
        public void GoToNotificationSettings()
        {
            Android.Content.Intent notificationSettingsIntent = new Android.Content.Intent(Android.Provider.Settings.ActionAppNotificationSettings);
            notificationSettingsIntent.PutExtra(Android.Provider.Settings.ExtraAppPackage, this.PackageName);
            this.StartActivity(notificationSettingsIntent);
        }

        // channel is a notification channel id, and the page opened is that channel's settings for
        // this package.
        public void GoToNotificationSettings(string channel)
        {
            Android.Content.Intent notificationSettingsIntent = new Android.Content.Intent(Android.Provider.Settings.ActionChannelNotificationSettings);
            //8.0 & up
            notificationSettingsIntent.PutExtra(Android.Provider.Settings.ExtraAppPackage, this.PackageName);
            notificationSettingsIntent.PutExtra(Android.Provider.Settings.ExtraChannelId, channel);
            this.StartActivity(notificationSettingsIntent);
        }
        #endregion
    }
}
