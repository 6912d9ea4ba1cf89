/*
 * Home screen for a Xamarin.Forms app: it shows counts of appointments, incidents and service
 * orders, the connection state, sync progress and sync conflicts, and it starts data
 * synchronization. The constructor stores the view models and subscribes to MessagingCenter
 * messages. It also hooks connectivity changes and starts a 25-minute timer. Several of these
 * paths end in SyncBaseData, which does nothing while Shared.InSync is set. Setup refreshes the
 * view models and then UIUpdateAsync copies their counts to the buttons on the main thread.
 * GenericRemapKeys rewrites related rows in local tables when a record's key changes from an old
 * value to a new one.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using ZenlaTix.REST;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZenlaTix.Pages
{
    public partial class HomePage : ContentPage, ILifetimePage
    {
        IAppointmentViewModel Appts;
        IIncidentViewModel Incidents;
        IServiceOrderViewModel SROs;
        /// <summary>
        /// Unlike the other three view models, the conflict view model is built here, from a
        /// column-to-value filter dictionary, rather than passed in.
        /// </summary>
        LocalConflictViewModel Confs;
        readonly IEssentialsWrapper EssentialsWrapper;
        readonly IAppFeature appFeature;
        /// <summary>
        /// Logo bytes last put into the picture control, so SetPicture can tell whether the logo
        /// changed. byte[] Equals compares references, so a new array with the same bytes still
        /// counts as a change.
        /// </summary>
        byte[] currentPicture;
        ObservableCollection<MasterMenuItem> menuItems = new ObservableCollection<MasterMenuItem>();

        public HomePage(IEssentialsWrapper essentialsWrapper, IAppFeature appFeature, IIncidentViewModel incidents, IServiceOrderViewModel sros, IAppointmentViewModel appts)
        {
            EssentialsWrapper = essentialsWrapper;
            this.appFeature = appFeature;

            IconImageSource = (FileImageSource)ImageSource.FromFile("menu.png");

            NavigationPage.SetHasNavigationBar(this, true);
            // An empty back-button title means pages pushed from here show no text beside their
            // back arrow.
            NavigationPage.SetBackButtonTitle(this, "");
            // Must run before any named control (ApptCntBtn, picture, Site, User) is touched,
            // because those fields are assigned here.
            InitializeComponent();

            SROs = sros;
            Incidents = incidents;
            Appts = appts;
            Confs = new LocalConflictViewModel(new Dictionary<string, string>() { { "ResolutionMethod", "" }, { "Message", "IS NOT NULL" } });

            SetPicture();

            // Counts read zero until the first Setup refresh reaches UIUpdateAsync.
            ApptCntBtn.Text = "0";
            IncCntBtn.Text = "0";
            SroCntBtn.Text = "0";

            SetSite();

            // When there are no settings or no partner detail, the User label keeps its XAML text.
            if (Shared.LocalSettings != null && Shared.LocalSettings.gPartnerDetail != null)
            {
                User.Text = Shared.LocalSettings.gPartnerDetail.Name;
            }

            // The async lambda is taken as an Action, so Start returns at the lambda's first await
            // and the constructor does not wait for the sync. SyncBaseData catches and logs its
            // own errors.
            new Task(async () =>
            {
                await SyncBaseData();
            }).Start();

            // A sync requested by message while one is already running is skipped by the
            // Shared.InSync check in SyncBaseData.
            MessagingCenter.Subscribe<string>(this, "SyncData", async (sender) =>
            {
                await SyncBaseData();
            });

            MessagingCenter.Subscribe<string>(this, "SyncStatus", (sender) =>
            {
                SyncStatusUpdate();
            });

            MessagingCenter.Subscribe<string>(this, "UIUpdate", (sender) =>
            {
                UIUpdateAsync();
            });

            // For Remap the sender string is the table name, such as "FSSROs", and the list
            // carries the changed key columns.
            MessagingCenter.Subscribe<string, List<LOCAL_RemapFields>>(this, "Remap", (sender, fields) =>
            {
                GenericRemapKeys(sender, fields);
            });

            MessagingCenter.Subscribe<string>(this, "LanguageChanged", (sender) =>
            {
                TranslateForm();
            });

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            // Returning false stops the timer for good, so after a logout or with no settings this
            // periodic sync ends and nothing here starts it again. While logged in, it queues a
            // sync every 25 minutes and keeps the timer running.
            Device.StartTimer(TimeSpan.FromMinutes(25), () =>
            {
                if (Shared.LocalSettings == null || !Shared.LocalSettings.bIsLoggedIn)
                {
                    return false;
                }

                new Task(async () =>
                {
                    await SyncBaseData();
                }).Start();

                return true;
            });

            // UWP gets the sync command straight in the secondary menu. Other platforms get an
            // options icon that opens the action sheet in MoreOptions_Clicked.
            if (Device.RuntimePlatform == "UWP")
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sSynchronization, null, new Action(() => 
                {
                    new Task(async () =>
                    {
                        await SyncBaseData();
                    }).Start();
                }), ToolbarItemOrder.Secondary, 0));
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, new Action(() =>
                {
                    MoreOptions_Clicked(this, new EventArgs());
                }), ToolbarItemOrder.Default, 0) { IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png") });
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
        {
            // Only NetworkAccess.Internet counts as online. Constrained, local or unknown access
            // all go down the offline path.
            bool online = (e.NetworkAccess == NetworkAccess.Internet);

            if (!online)
            {
                Shared.online = false;
                // The queued action reads Shared.online again when it runs, so if that flag is set
                // back to true before then, the label shows online.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Shared.online)
                    {
                        ConnectionStat.Text = AppResources.sOnLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["SecondaryForeground"]);
                    }
                    else
                    {
                        ConnectionStat.Text = AppResources.sOffLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["AlertForeground"]);
                    }
                });
            }

            //check if auth window is open
            if (!online && Shared.LocalSettings.gUseION && OAuth.Authenticator != null && OAuth.IsAuthenticating)
            {
                // Cancels the open authentication flow when the connection drops during it with
                // gUseION set.
                OAuth.Authenticator.OnCancelled();
            }
            else if (online)
            {
                // On regaining access Shared.online is not set here. ConnectionStat_Clicked runs a
                // real network check, repaints the label, and syncs if the state went from offline
                // to online.
                ConnectionStat_Clicked(sender, new EventArgs());
            }
        }

        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            //create array of options for menu
            List<string> selections = new List<string> { AppResources.sSynchronization };

            // The sheet has one option. Cancel, or dismissing the sheet, gives an answer that
            // matches nothing, so nothing happens.
            string answer = await DisplayActionSheet(null, AppResources.sCancel, null, selections.ToArray());

            if (answer == AppResources.sSynchronization)
            {
                new Task(async () =>
                {
                    await SyncBaseData();
                }).Start();
            }
        }

        private async void SetSite()
        {
            //get current site id
            using (DatabaseIntegration<SLSites> SiteDb = new DatabaseIntegration<SLSites>(true, null, null))
            {
                // Only the first site record is used. With no records, the Site label,
                // Shared.SiteTimeZone and Shared.Site keep their earlier values.
                SiteDb.AllRecords = await SiteDb.GetRecordsAsync(null);
                if (SiteDb.AllRecords.Count > 0)
                {
                    SLSites site = SiteDb.AllRecords[0];

                    // SetSite can run off the main thread after its await, so the label change is
                    // posted to the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Site.Text = AppResources.sSite + ": " + site.SiteName;
                    });

                    Shared.SiteTimeZone = SiteDb.AllRecords[0].TimeZone;
                    Shared.Site = SiteDb.AllRecords[0].Site;
                }
            }
        }

        private void TranslateForm()
        {
            // The site label is rebuilt too, so its "Site:" prefix follows the new language.
            SetSite();

            Device.BeginInvokeOnMainThread(() =>
            {
                Title = AppResources.AppName;
                ApptBtn.Text = AppResources.sAppointments;
                IncBtn.Text = AppResources.fIncidents;
                SroBtn.Text = AppResources.fServiceOrders;

                if (Shared.online)
                {
                    ConnectionStat.Text = AppResources.sOnLine;
                    ConnectionStat.TextColor = ((Color)Application.Current.Resources["SecondaryForeground"]);
                }
                else
                {
                    ConnectionStat.Text = AppResources.sOffLine;
                    ConnectionStat.TextColor = ((Color)Application.Current.Resources["AlertForeground"]);
                }
            });
        }

        private async Task<bool> Setup(int level = 1, bool bSkipConnection = false)
        {
            try
            {
                // Refreshes run one after another in this order. An exception in any of them skips
                // the rest and the UI update, is logged, and makes Setup return false.
                await SROs.refresh(true);
                await Incidents.refresh(true);
                await Appts.refresh(true);
                await Confs.refresh(true);

                // UIUpdateAsync is async void, so Setup returns true as soon as that method
                // reaches its first await, not when it has finished.
                UIUpdateAsync(bSkipConnection);

                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "HomePage.Setup", ex.Message, true);
                return false;
            }
        }

        private void SyncStatusUpdate()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Visibility changes only when the caption's shown state differs from
                // Shared.InSync, so repeated SyncStatus messages during one sync do not rewrite
                // the text. A gLastSyncSeq of 0 selects the initializing text, any other value the
                // in-progress text.
                if (Shared.InSync && !ProgressCaption.IsVisible)
                {
                    if (Shared.LocalSettings.gLastSyncSeq == 0)
                    {
                        ProgressCaption.Text = AppResources.sInitializingPleaseWait;
                    }
                    else
                    {
                        ProgressCaption.Text = AppResources.sSyncInProgress;
                    }
                    ProgressCaption.IsVisible = true;
                }
                else if (!Shared.InSync && ProgressCaption.IsVisible)
                {
                    ProgressCaption.IsVisible = false;
                }
            });
        }

        private async void UIUpdateAsync(bool bSkipConnection = false)
        {
            if (!bSkipConnection)
            {
                // The label's color serves as a record of the state last shown. For example, if
                // Shared.online is true but the label is still AlertForeground, a network recheck
                // runs. bSkipConnection, passed as true from OnAppearing, skips this step.
                if (((Shared.online && ConnectionStat.TextColor == ((Color)Application.Current.Resources["AlertForeground"]))
                    || (!Shared.online && ConnectionStat.TextColor == ((Color)Application.Current.Resources["SecondaryForeground"]))))
                {
                    ConnectionStat_Clicked(this, new EventArgs());
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Each count is updated only when its view model and collection exist.
                    // Otherwise the button keeps its earlier number.
                    if (Appts != null && Appts.Appointments != null)
                    {
                        ApptCntBtn.Text = Appts.Appointments.Count.ToString();
                    }

                    if (Incidents != null && Incidents.Incidents != null)
                    {
                        IncCntBtn.Text = Incidents.Incidents.Count.ToString();
                    }

                    if (SROs != null && SROs.SROs != null)
                    {
                        SroCntBtn.Text = SROs.SROs.Count.ToString();
                    }

                    if (Confs != null && Confs.Conflicts != null)
                    {
                        // ContainsError picks the conflicts text in the alert color, otherwise the
                        // warnings text in a fixed blue. Either way the label is shown only when
                        // at least one conflict row exists.
                        if (Confs.ContainsError)
                        {
                            ConflictsExist.Text = AppResources.sSyncConflictsExist;
                            ConflictsExist.TextColor = ((Color)Application.Current.Resources["AlertForeground"]);
                        }
                        else
                        {
                            ConflictsExist.Text = AppResources.sSyncWarningsExist;
                            ConflictsExist.TextColor = Color.FromHex("#2F8CC7");
                        }

                        ConflictsExist.IsVisible = Confs.Conflicts.Count > 0;
                    }

                    if (Shared.online)
                    {
                        ConnectionStat.Text = AppResources.sOnLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["SecondaryForeground"]);
                    }
                    else
                    {
                        ConnectionStat.Text = AppResources.sOffLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["AlertForeground"]);
                    }

                    SetPicture();
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "HomePage.UIUpdate", ex.Message, true);
                }
            });

            // These Initialize calls are queued after the main-thread update is posted, not after
            // it has run. They happen only while logged in, and each one is awaited before the
            // next starts.
            if (SROs != null && Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
            {
                await SROs.Initialize(true, false);
            }
            if (Appts != null && Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
            {
                await Appts.Initialize(true);
            }
            if (Incidents != null && Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
            {
                await Incidents.Initialize(true, false);
            }
        }

        public async Task<bool> SyncBaseData()
        {
            try
            {
                // A sync already in progress counts as success. The caller gets true without
                // waiting for that sync.
                if (Shared.InSync)
                {
                    return true;
                }

                var rest = new RestService(Shared.LocalSettings.gUserName, Shared.LocalSettings.gPwd);
                // Shared.online is read only after this check completes. When the check leaves it
                // false, no sync runs and the method still returns true.
                await rest.CheckNetwork(false);

                if (Shared.online)
                {
                    // DoSync comes from the platform's IIntent registration. Afterwards the site
                    // is reloaded, because the sync may have replaced the site table.
                    IIntent tmpIntent = DependencyService.Get<IIntent>();
                    await tmpIntent.DoSync(false);
                    SetSite();
                }

                return true;
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Hides the progress caption on failure so it does not stay shown.
                    ProgressCaption.IsVisible = false;
                });
                Shared.WriteToLog(true, "HomePage SyncBaseData", ex.Message, true);
                return false;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with the subscription in OnAppearing, so DoRefresh is handled only while the
            // page is shown and never by two handlers at once.
            MessagingCenter.Unsubscribe<string>(this, "DoRefresh");
        }

        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                // A DoRefresh message passes bSkipConnection as false, so a refresh can also
                // trigger a connection recheck in UIUpdateAsync.
                MessagingCenter.Subscribe<string>(this, "DoRefresh", async (sender) =>
                {
                    await Setup(1, false);
                });

                // Setup runs on the thread pool and OnAppearing awaits it without blocking.
                // bSkipConnection is true here, so no network check runs from this path.
                await Task.Run(async () => { return await Setup(1, true); });
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "HomePage OnAppearing", ex.Message, true);
            }
        }

        public void CleanupPage()
        {
            // Detaches the connectivity handler and three of the message subscriptions, then
            // releases each view model through its Cleanup.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            MessagingCenter.Unsubscribe<string>(this, "UIUpdate");
            MessagingCenter.Unsubscribe<string, List<LOCAL_RemapFields>>(this, "Remap");
            MessagingCenter.Unsubscribe<string>(this, "LanguageChanged");

            SROs.Cleanup();
            Incidents.Cleanup();
            Appts.Cleanup();
            Confs.Cleanup();

        }

        public Task<bool> GoToHome()
        {
            // This page is already home, so the call completes at once with true.
            return Task.FromResult(true);
        }

        private async void SroBtn_Clicked(object sender, EventArgs e)
        {
            // Each list page gets the same view model instance this page counts from, so both show
            // the same collection.
            await App.NavPage.PushAsync(new ServiceOrders(SROs, true));
        }

        private async void IncBtn_Clicked(object sender, EventArgs e)
        {
            await App.NavPage.PushAsync(new Incidents(Incidents, true));
        }

        private async void ApptBtn_Clicked(object sender, EventArgs e)
        {
            await App.NavPage.PushAsync(new Appointments(Appts));
        }

        private async void ConflictsExist_Clicked(object sender, EventArgs e)
        {
            await App.NavPage.PushAsync(new Conflicts(Confs));
        }

        private async void ConnectionStat_Clicked(object sender, EventArgs e)
        {
            try
            {
                // A check already running makes further taps return at once. The activity
                // indicator shows while the check runs.
                if (IsBusy)
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = true;
                    ActInd.IsRunning = true;
                    ActInd.IsVisible = true;
                });
                var rest = new RestService("", "");
                // The state before the check is kept so that a sync runs only on an
                // offline-to-online change. For example, false then true syncs; true then true
                // does not.
                bool tmpOnline = Shared.online;
                await rest.CheckNetwork(true);

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Shared.online)
                    {
                        ConnectionStat.Text = AppResources.sOnLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["SecondaryForeground"]);
                    }
                    else
                    {
                        ConnectionStat.Text = AppResources.sOffLine;
                        ConnectionStat.TextColor = ((Color)Application.Current.Resources["AlertForeground"]);
                    }
                });

                if (!tmpOnline && Shared.online)
                {
                    await SyncBaseData();
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "HomePage ConnectionStat_Clicked", ex.Message, true);
            }
            finally
            {
                // Runs even after an exception, so the busy flag and the activity indicator are
                // always reset.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                    ActInd.IsRunning = false;
                    ActInd.IsVisible = false;
                });
            }
        }

        private void SetPicture()
        {
            try
            {
                // The logo is reloaded when the control has no source yet, when a logo exists and
                // differs from currentPicture, or when the logo was removed while one was shown.
                // Otherwise the picture is left as it is.
                if (picture.Source == null || (Shared.LocalSettings != null && ((Shared.LocalSettings.gCompanyLogo != null && (currentPicture == null || !Shared.LocalSettings.gCompanyLogo.Equals(currentPicture))) || (Shared.LocalSettings.gCompanyLogo == null && currentPicture != null))))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (Shared.LocalSettings != null && Shared.LocalSettings.gCompanyLogo != null)
                        {
                            currentPicture = Shared.LocalSettings.gCompanyLogo;
                            // The stream factory builds a new MemoryStream from the settings' logo
                            // each time the image loads.
                            picture.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(Shared.LocalSettings.gCompanyLogo));
                        }
                        else
                        {
                            currentPicture = null;
                            // With no logo, a bundled default image is used: loaded from a file on
                            // UWP and from the embedded resource elsewhere.
                            if (Device.RuntimePlatform == "UWP")
                            {
                                picture.Source = ImageSourceCustom.FromFile("DorverenSquare.png");
                            }
                            else
                            {
                                picture.Source = ImageSource.FromResource("ZenlaTix.Images.DorverenSquare.png");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "SetPicture", ex.Message, true);
                // After an error the embedded default image is set directly, without going through
                // the main-thread queue.
                picture.Source = ImageSource.FromResource("ZenlaTix.Images.DorverenSquare.png");
            }
        }

        private async void Site_Clicked(object sender, EventArgs e)
        {
            // This expects the page's grandparent to be a FlyoutPage whose Detail is a
            // NavigationPage. Otherwise the cast throws. The settings page is pushed onto that
            // detail stack.
            var currentCell = (NavigationPage)((FlyoutPage)this.Parent.Parent).Detail;
            LocalSettingsViewModel lvm = await Factory.LocalSettingsVMFactory.CreateAsync(EssentialsWrapper, appFeature);
            await currentCell.PushAsync(new UserSettings(lvm));
        }

        public async void GenericRemapKeys(string sender, List<LOCAL_RemapFields> rfields)
        {
            try
            {
                if (sender == null)
                {
                    return;
                }

                if (rfields == null)
                {
                    return;
                }

                // The SRO view model's database handle is used for every table below, including
                // incident tables, so a missing SRO view model or database stops all remapping.
                if (SROs == null || SROs.db == null)
                {
                    return;
                }

                Dictionary<string, string> filter = new Dictionary<string, string>();
                if (sender.ToString() == "FSSROs")
                {
                    // Each SroNum entry with both values set moves child rows, schedules,
                    // signatures and conflict rows from the old number to the new one. An SroNum
                    // entry missing either value ends the loop, so later entries are ignored.
                    // Entries for other columns are skipped.
                    foreach (LOCAL_RemapFields rfield in rfields)
                    {
                        if (rfield.ColumnName == "SroNum")
                        {
                            if (rfield.OriginalValue != null && rfield.NewValue != null)
                            {
                                filter.Clear();
                                // The old number is quoted by Shared.ValueQuoted before it goes
                                // into the filter. The filter is cleared and refilled before each
                                // group of tables.
                                filter.Add("SroNum", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("FSSROLines", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROOpers", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROMatls", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROLabors", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROMiscs", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROInspects", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROSerials", "SroNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSROReasons", "SroNum", rfield.NewValue, filter);

                                // The clocked-on order setting follows the renamed order, so it
                                // does not point at the old number.
                                if (Shared.LocalSettings != null && Shared.LocalSettings.gClockedOnSRO == rfield.OriginalValue)
                                {
                                    Shared.LocalSettings.gClockedOnSRO = rfield.NewValue;
                                }

                                filter.Clear();
                                // Schedule and signature rows are matched by RefType 'S' and the
                                // old number in RefNum.
                                filter.Add("RefType", "'S'");
                                filter.Add("RefNum", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("FSSchedules", "RefNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSignatures", "RefNum", rfield.NewValue, filter);

                                filter.Clear();
                                // Conflict rows are matched by Reference against the current
                                // localized resource text, in two forms: the bare SRO text and the
                                // SRO-plus-appointment text.
                                filter.Add("Reference", "'" + AppResources.sSRO + "'");
                                filter.Add("ReferenceID", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("LOCAL_Conflicts", "ReferenceID", rfield.NewValue, filter);
                                filter.Clear();
                                filter.Add("Reference", "'" + AppResources.sSRO + " " + AppResources.sAppointment + "'");
                                filter.Add("ReferenceID", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("LOCAL_Conflicts", "ReferenceID", rfield.NewValue, filter);

                                filter.Clear();
                                // This step must follow the SroNum remaps above, because it
                                // filters lines and operations by the new number. It copies the
                                // order's ProductCode onto them when the order is found.
                                filter.Add("SroNum", Shared.ValueQuoted(rfield.NewValue));
                                using (DatabaseIntegration<FSSROs> tmpSROs = new DatabaseIntegration<FSSROs>(true, null, null))
                                {
                                    tmpSROs.AllRecords = await tmpSROs.GetRecordsAsync(filter);
                                    if (tmpSROs.AllRecords.Count > 0)
                                    {
                                        await SROs.db.RemapKeyAsync("FSSROLines", "ProductCode", tmpSROs.AllRecords[0].ProductCode, filter);
                                        await SROs.db.RemapKeyAsync("FSSROOpers", "ProductCode", tmpSROs.AllRecords[0].ProductCode, filter);
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                else if (sender.ToString() == "FSSROMatls")
                {
                    string newTransNum = null;
                    Dictionary<string, string> filter2 = new Dictionary<string, string>();
                    foreach (LOCAL_RemapFields rfield in rfields)
                    {
                        // Only the first non-null pair for each column is kept. SroNum is quoted;
                        // SroLine, SroOper and the original TransNum go into the filter as they
                        // are.
                        if (rfield.OriginalValue != null && rfield.NewValue != null && !filter2.ContainsKey(rfield.ColumnName))
                        {
                            if (rfield.ColumnName == "SroNum")
                            {
                                filter2.Add("SroNum", Shared.ValueQuoted(rfield.NewValue));
                            }
                            else if (rfield.ColumnName == "SroLine")
                            {
                                filter2.Add("SroLine", rfield.NewValue);
                            }
                            else if (rfield.ColumnName == "SroOper")
                            {
                                filter2.Add("SroOper", rfield.NewValue);
                            }
                            else if (rfield.ColumnName == "TransNum")
                            {
                                filter2.Add("TransNum", rfield.OriginalValue);
                                newTransNum = rfield.NewValue;
                            }
                        }
                    }
                    // The serials are remapped only when all four keys were found and a new
                    // TransNum exists. For example, SroNum, SroLine, SroOper and TransNum give
                    // four entries and the remap runs; without SroOper there are three and nothing
                    // changes.
                    if (filter2.Values.Count == 4 && newTransNum != null)
                    {
                        await SROs.db.RemapKeyAsync("FSSROSerials", "TransNum", newTransNum, filter2);
                    }
                }
                else if (sender.ToString() == "FSIncidents")
                {
                    foreach (LOCAL_RemapFields rfield in rfields)
                    {
                        // The incident path mirrors the SRO path. It covers the reason rows,
                        // schedule and signature rows with RefType 'N', and conflict rows under
                        // the bare incident text and the incident-plus-appointment text. An IncNum
                        // entry missing either value ends the loop.
                        if (rfield.ColumnName == "IncNum")
                        {
                            if (rfield.OriginalValue != null && rfield.NewValue != null)
                            {
                                filter.Clear();
                                filter.Add("IncNum", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("FSIncReasons", "IncNum", rfield.NewValue, filter);

                                filter.Clear();
                                filter.Add("RefType", "'N'");
                                filter.Add("RefNum", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("FSSchedules", "RefNum", rfield.NewValue, filter);
                                await SROs.db.RemapKeyAsync("FSSignatures", "RefNum", rfield.NewValue, filter);

                                filter.Clear();
                                filter.Add("Reference", "'" + AppResources.sIncident + "'");
                                filter.Add("ReferenceID", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("LOCAL_Conflicts", "ReferenceID", rfield.NewValue, filter);
                                filter.Clear();
                                filter.Add("Reference", "'" + AppResources.sIncident + " " + AppResources.sAppointment + "'");
                                filter.Add("ReferenceID", Shared.ValueQuoted(rfield.OriginalValue));
                                await SROs.db.RemapKeyAsync("LOCAL_Conflicts", "ReferenceID", rfield.NewValue, filter);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "HomePage.GenericRemapKeys", ex.Message, true);
            }
        }

        /// <summary>
        /// OnBackButtonPressedAsync
        /// </summary>
        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // With the flyout menu closed, back opens it and reports the press as handled.
                // With the menu already open it returns false. A parent that is not a FlyoutPage
                // throws on the cast, and the error is logged as false.
                if (Parent != null && Parent.Parent != null && !((FlyoutPage)Parent.Parent).IsPresented)
                {
                    ((FlyoutPage)Parent.Parent).IsPresented = true;

                    return await Task.FromResult<bool>(true);
                }
                return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, string.Format("{0}-OnBackButtonPressed", GetType()?.ToString()), ex.Message, true);
                return false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // The async handler is posted to the main thread and its result is not used.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });

            // Always true, so the system's default back handling never runs for this page.
            return true;
        }

        private async void SyncInformation_Tapped(object sender, EventArgs e)
        {
            // An empty SyncStatus is created when none exists, so the detail page always gets an
            // object.
            if (Shared.CurrentSyncStatus == null)
            {
                Shared.CurrentSyncStatus = new SyncStatus();
            }
            await ((NavigationPage)((FlyoutPage)this.Parent.Parent).Detail).PushAsync(new SyncStatusDetail(Shared.CurrentSyncStatus));
        }
    }
}
