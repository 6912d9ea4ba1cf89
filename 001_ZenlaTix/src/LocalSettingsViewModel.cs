/*
 * Drives the local settings screen. It loads the single settings record, or creates one, and
 * publishes it as Shared.LocalSettings. It exposes the code lists behind the pickers and wires
 * commands for fetching configurations, setting up OAuth from a QR code or file, logging in,
 * exporting the log and clearing local data. Login runs LoginCommand, then CheckPartner, then
 * DoLogin; when no local partner record exists, the partner sync events call DoLogin instead.
 * While logged out, Save first runs ChangeSiteTask, which can swap db and Setting to the chosen
 * configuration's own database. Handlers for the Setting filter events raise flags that Save turns
 * into a SyncData message.
 */
using ZenlaTix.Constant;
using ZenlaTix.Database;
using ZenlaTix.Interfaces;
using ZenlaTix.Pages;
using ZenlaTix.Process;
using ZenlaTix.REST;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZenlaTix
{
    /// <summary>
    /// Its refresh override is a no-op returning true, so all loading happens in the constructor
    /// through Refreshsync and the background GetConfigs call.
    /// </summary>
    public class LocalSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Key-value store behind SecureKeys.ForceResync, SecureKeys.ForceKey and
        /// SecureKeys.Config; every ForceKey write here first checks that a value already exists.
        /// </summary>
        private readonly IEssentialsWrapper EssentialsWrapper;
        /// <summary>
        /// Feature flag lookup: Save picks its resync logic by one flag, and Setting_ConfigChanged
        /// resets that same flag after a configuration change.
        /// </summary>
        private readonly IAppFeature AppFeature;

        /// <summary>
        /// Set by the Setting_*Changed handlers. Only Save's branch for a disabled feature flag
        /// reads these flags, but Save clears all four whenever it sends a sync request.
        /// </summary>
        private bool _custChanged;
        private bool _itemChanged;
        private bool _unitChanged;
        private bool _persistChanged;
        /// <summary>
        /// Holds the settings record store. ChangeSiteTask replaces it with an instance bound to
        /// the selected configuration, and Cleanup disposes whichever instance is current at that
        /// time.
        /// </summary>
        public DatabaseIntegration<LOCAL_Settings> db { get; set; }
        private LOCAL_Settings _setting;
        private bool _isBusy;
        private bool _showUser;
        /// <summary>
        /// Value of gIncludeImages when Refreshsync last loaded Setting. In the branch for a
        /// disabled feature flag, Save compares against it to decide whether to zero gLastSyncSeq.
        /// </summary>
        private bool _CurrentIncludeImages;
        /// <summary>
        /// Backing flag only; the ChangeSiteNotPending getter also returns false whenever the user
        /// is logged in.
        /// </summary>
        private bool _changeSiteNotPending;
        /// <summary>
        /// Last configuration list loaded by GetConfigs. ChangeSiteTask enumerates it directly to
        /// copy it into a configuration database, so GetConfigs must have filled it before a site
        /// change.
        /// </summary>
        private List<LOCAL_mgConfigs> tmpConfigs;
        /// <summary>
        /// Throws ArgumentNullException for a missing essentials or feature wrapper. The lookup
        /// lists are built first, and Refreshsync runs before any step that reads Setting.
        /// </summary>
        public LocalSettingsViewModel(DatabaseIntegration<LOCAL_Settings> db, IEssentialsWrapper essentialsWrapper, IAppFeature appFeature)
        {
            EssentialsWrapper = essentialsWrapper ?? throw new ArgumentNullException(nameof(essentialsWrapper));
            AppFeature = appFeature ?? throw new ArgumentNullException(nameof(appFeature));
            this.db = db;
            // Created empty here so that GetConfigs' main-thread update can Clear and Add without
            // replacing the collection.
            MGConfigs = new ObservableCollection<LookupViewModel>();

            // Starts true, but the getter still yields false while
            // Shared.LocalSettings.bIsLoggedIn is set.
            ChangeSiteNotPending = true;

            // Each picker list pairs a code in field1, stored as text, with display text in
            // field2. The defaults in Refreshsync match these codes: gHandleAttachmentsInt 2,
            // gUnitFilterInt 2, and 0 for the customer and item filters.
            HandleBlobDataList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sExclude }, 
                new LookupViewModel { field1 = "1", field2 = AppResources.sInclude }, 
                new LookupViewModel { field1 = "2", field2 = AppResources.sActiveOnly }  
            };

            CustomerFilterList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sAll },
                new LookupViewModel { field1 = "1", field2 = AppResources.sAssignedToWork },
                new LookupViewModel { field1 = "2", field2 = AppResources.sAssignedToPartner },
                new LookupViewModel { field1 = "3", field2 = AppResources.sPartnersArea },
            };

            ItemFilterList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sAll },
                new LookupViewModel { field1 = "1", field2 = AppResources.sPartnersWarehouse },
            };

            UnitFilterList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sAll },
                new LookupViewModel { field1 = "1", field2 = AppResources.sAssignedToWork },
                new LookupViewModel { field1 = "2", field2 = AppResources.sOwnedByCustomer },
                new LookupViewModel { field1 = "3", field2 = AppResources.sAssignedToPartner },
            };

            LogDetailList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sExceptions },
                new LookupViewModel { field1 = "1", field2 = AppResources.sNone },
                new LookupViewModel { field1 = "2", field2 = AppResources.sDebug },
            };

            DisplayTypeList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sDefault },
                new LookupViewModel { field1 = "1", field2 = AppResources.sPhone },
                new LookupViewModel { field1 = "2", field2 = AppResources.sTablet },
                new LookupViewModel { field1 = "3", field2 = AppResources.sMiniTablet },
            };

            ThemeList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "0", field2 = AppResources.sDefault },
                new LookupViewModel { field1 = "1", field2 = AppResources.sLight },
                new LookupViewModel { field1 = "2", field2 = AppResources.sDark },
            };
            // This list uses word codes in field1 instead of digits, and its display text is
            // literal rather than taken from AppResources.
            BridgePayTerminalTypeList = new ObservableCollection<LookupViewModel>
            {
                new LookupViewModel { field1 = "keyed", field2 = "Keyed transactions" },
                new LookupViewModel { field1 = "rbabt", field2 = "Ingenico Bluetooth" },
                new LookupViewModel { field1 = "rbausb", field2 = "Ingenico USB" },
                new LookupViewModel { field1 = "unipayiii", field2 = "IDTech UniPay III"},
                new LookupViewModel { field1 = "chipper2", field2 = "BBPOS Chipper 2 via audio jack" },
                new LookupViewModel { field1 = "wisepad2", field2 = "BBPOS WisePad 2 via Bluetooth" }
            };
            // Must come before the background task, the ShowUser check and the commands below, all
            // of which dereference Setting.
            Refreshsync();

            StringBuilder messagePost = new StringBuilder("");

            // Starts with an empty login message and keeps it hidden.
            LoginMessage = messagePost.ToString();
            ShowMessage = false;

            // Runs fire-and-forget alongside the rest of the constructor. Interactive OAuth starts
            // only when OAuth mode is on, a server is set, nothing is authenticated or logged in,
            // and internet access exists. With useLocal true, GetConfigs skips CheckNetwork and
            // does not rewrite the stored configuration table.
            _ = Task.Run(async () =>
            {
                if (Setting.gUseION && Setting.gServer != null && !OAuth.IsAuthenticated && !Shared.LocalSettings.bIsLoggedIn && Connectivity.NetworkAccess == NetworkAccess.Internet)
                {
                    OAuth.Initialize(Setting.gServer, Setting.gAuthUrl, Setting.gRedirectUrl, Setting.gTokenUrl, Auth_Completed, Authenticator_Error);
                }
                await GetConfigs(useLocal: true);
            });

            // Shows the user name and password fields for non-OAuth mode, or until OAuth
            // completes; Auth_Completed hides them on success.
            if (!Setting.gUseION || !OAuth.IsAuthenticated)
            {
                ShowUser = true;
            }

            // Ignores its argument, as every command here does, and republishes Setting to
            // Shared.LocalSettings without saving it.
            BackCommand = new Command<LOCAL_Settings>((dummy) =>
            {
                Shared.LocalSettings = Setting;
            });

            ConfigsCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                await GetConfigs();
            });

            // Saves silently first, which may switch to another configuration database, and only
            // then opens the user settings page bound to this view model.
            SettingsCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                await Save(true);
                UserSettings UserSettingsPage = new UserSettings(this);
                await App.NavPage.PushAsync(UserSettingsPage);
            });

            // IsBusy guards against re-entry. In OAuth mode, an unauthenticated online device
            // starts the authenticator and returns; Auth_Completed later runs this command again
            // once gConfig is set. Offline and unauthenticated, it falls through to CheckPartner,
            // which can find a partner stored locally.
            LoginCommand = new Command<LOCAL_Settings>((dummy) =>
            {
                try
                {
                    if (IsBusy) return;
                    IsBusy = true;

                    if (Setting.gServer == null || Setting.gConfig == null)
                    {
                        Shared.DoToast("Select Configuration");
                        IsBusy = false;
                        return;
                    }

                    if (Setting.gUseION)
                    {
                        if (!OAuth.IsAuthenticated && Connectivity.NetworkAccess == NetworkAccess.Internet)
                        {
                            OAuth.Initialize(Setting.gServer, Setting.gAuthUrl, Setting.gRedirectUrl, Setting.gTokenUrl, Auth_Completed, Authenticator_Error);
                            IsBusy = false;
                            return;
                        }
                    }
                    // CheckPartner is async void and returns at its first await with IsBusy still
                    // true. CheckPartner, the partner query handlers or DoLogin clear the flag
                    // later.
                    CheckPartner();
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "LocalSettingsViewModel.LoginCommand", ex.Message);
                }
            });

            // Writes a text log that opens with platform, idiom, app version and the two server
            // version fields, then adds one "timestamp location message" line per stored log
            // record.
            LogCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                using (DatabaseIntegration<LOCAL_Log> logs = new DatabaseIntegration<LOCAL_Log>())
                {
                    logs.AllRecords = await logs.GetRecordsAsync();
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("OS: {0}", Device.RuntimePlatform);
                    sb.AppendLine();
                    sb.AppendFormat("Device: {0}", Device.Idiom);
                    sb.AppendLine();
                    sb.AppendFormat("Version: {0}", AppVersion);
                    sb.AppendLine();
                    sb.AppendFormat("SyteLine Version: {0}", Shared.LocalSettings.gCSIVersion);
                    sb.AppendLine();
                    sb.AppendFormat("Toolset Version: {0}", Shared.LocalSettings.gMongooseVersion);
                    sb.AppendLine();

                    foreach (LOCAL_Log item in logs.AllRecords)
                    {
                        sb.AppendFormat("{0} {1} {2}", Shared.SQLDate(item.TimeStamp), item.Location, item.Message);
                        sb.AppendLine();
                    }
                    // The file name embeds the device time from IIntent.GetTime, formatted by
                    // Shared.SQLDate. The viewer opens only when SaveFile returns a non-empty
                    // path.
                    string filepath = await DependencyService.Get<IIntent>().SaveFile(sb.ToString(), $"Logfile_{Shared.SQLDate(await DependencyService.Get<IIntent>().GetTime())}.txt", true);
                    if (filepath != "")
                    {
                        DependencyService.Get<IDocumentViewer>().ShowDocumentFile(filepath, "text/plain");
                    }
                }
            });

            DeleteLogCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                using (DatabaseIntegration<LOCAL_Log> logs = new DatabaseIntegration<LOCAL_Log>())
                {
                    // Records are deleted only when the confirmation returns true; cancelling
                    // leaves the log untouched.
                    if (await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, string.Format(AppResources.mQCmdContinueNoYes, AppResources.sDelete), AppResources.sOK, AppResources.sCancel))
                    {
                        await logs.DeleteAllRecordsAsync();
                    }
                }
            });

            ClearCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                try
                {
                    string _prompt = "";
                    // When logged in, the prompt gains a logout line ahead of the clear-data
                    // question, and confirming also sends the ChangeSite message before the wipe.
                    if (Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
                    {
                        _prompt = string.Format(format: AppResources.mCmdPerform, arg0: AppResources.sLogout);
                        _prompt += System.Environment.NewLine;
                    }
                    _prompt += AppResources.sSSSFSContinueWithClearingLocalData;

                    if (await DependencyService.Get<ICustomAlert>().ShowAlert(false, null, _prompt, AppResources.sYes, AppResources.sNo))
                    {
                        if (Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
                        {
                            MessagingCenter.Send<string>("settings", "ChangeSite");
                        }

                        // Resets gLastSyncSeq and gLastTransactionalSync on the in-memory Setting
                        // only; nothing here saves them to the database.
                        await db.ClearLocalDatabaseAsync();

                        //force a full sync:
                        Setting.gLastSyncSeq = 0;
                        Setting.gLastTransactionalSync = null;
                        await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceResync, "true");
                        //force background service:
                        if (await EssentialsWrapper.GetValueAsync(SecureKeys.ForceKey) != null)
                        {
                            await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceKey, Guid.NewGuid().ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Shared.WriteToLog(true, "ClearCommand", ex.Message);
                }
            });

            TableCountCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                // Loads the counts before pushing the page, so TableCounts opens with its data
                // already in place.
                LocalTableCountViewModel recViewModel = new LocalTableCountViewModel();
                await recViewModel.refresh(true);

                await App.NavPage.PushAsync(new TableCounts(recViewModel));
            });

            RefreshImageCommand = new Command<LOCAL_Settings>((dummy) =>
            {
                // Clears only the in-memory logo on Setting; no save follows.
                Setting.gCompanyLogo = null;
            });

            ValidateUserCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                // A missing name or password shows a blank toast, but execution still continues to
                // the configuration check.
                if (Setting.gUserName == null || Setting.gPwd == null)
                {
                    Shared.DoToast("");
                }

                if (Setting.gServer == null || Setting.gConfig == null)
                {
                    Shared.DoToast("Select Configuration");
                    IsBusy = false;
                    return;
                }

                // Checks the credentials online against the selected server, configuration group
                // and configuration.
                RestService RS = new RestService(Setting.gUserName, Setting.gPwd, true);

                if (await RS.ValidateUser(Setting.gUserName, Setting.gPwd, Setting.gServer, Setting.gConfigGroup, Setting.gConfig))
                {
                    // Stores the account under the service name AppName plus a space plus
                    // Shared.LocalSettings.gConfig, which is the name Validate searches when
                    // checking credentials offline.
                    await SecureStorageAccountStore.SaveAsync(Setting.gUserName, Setting.gPwd, AppResources.AppName + " " + Shared.LocalSettings.gConfig);

                    Shared.DoToast("Valid User");
                }
                else
                {
                    Shared.DoToast("Invalid User");
                }
            });

            QRCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                try
                {
                    // The scanner opens only after the user agrees. The QR text must be JSON for
                    // the setup type, and any failure while parsing or applying it shows the
                    // "Invalid" notification.
                    if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(null, AppResources.mIMobileScanQR, AppResources.sYes, AppResources.sNo))
                    {
                        MobileBarcodeScanner scanner = new MobileBarcodeScanner();

                        var result = await scanner.Scan();
                        if (result != null && result.Text != null)
                        {
                            try
                            {
                                var setup = JsonConvert.DeserializeObject<MingleSetup>(result.Text);

                                Setting.gServer = setup.IU;
                                Setting.gConfigGroup = setup.TI;
                                // The auth, revoke and token URLs join the base PU with the
                                // relative parts OA, OR and OT; for example, PU "base/" with OA
                                // "authorize" gives "base/authorize". The redirect URL RU is used
                                // as given.
                                Setting.gAuthUrl = setup.PU + setup.OA;
                                Setting.gRedirectUrl = setup.RU;
                                Setting.gRevokeUrl = setup.PU + setup.OR;
                                Setting.gTokenUrl = setup.PU + setup.OT;
                                // The setup values are saved silently before the authenticator is
                                // rebuilt, so they are stored even if OAuth setup then throws.
                                // Dropping the old authenticator and clearing IsAuthenticated
                                // means the next login starts a fresh flow with the scanned client
                                // ID and secret.
                                await Save(true);
                                OAuth.Authenticator = null;
                                OAuth.IsAuthenticated = false;
                                OAuth.SetupAuthenticator(setup.CI, setup.CS, Setting.gAuthUrl, Setting.gRedirectUrl, Setting.gTokenUrl, Auth_Completed, Authenticator_Error);
                            }
                            catch
                            {
                                DependencyService.Get<IIntent>().DoNotify(AppResources.sBarcode, "Invalid");
                            }
                        }
                        else
                        {
                            DependencyService.Get<IIntent>().DoNotify(AppResources.sBarcode, AppResources.sNoDataAvailable);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch also logs scanner and alert failures under "ReadQRSetup".
                    Shared.WriteToLog(true, "ReadQRSetup", ex.Message);
                }
            });

            // Applies the same setup mapping as QRCommand, taking it from a picked file limited to
            // the ".ionapi" extension and the octet-stream MIME type.
            IonFileCommand = new Command<LOCAL_Settings>(async (dummy) =>
            {
                try
                {
                    string retVal = await DependencyService.Get<IFileInput>().ReadFileTextAsync(new List<string>()
                    {
                        ".ionapi",
                    }, new List<string>()
                    {
                        "application/octet-stream",
                    });
                    // A null result ends silently. Empty text, or content that fails to parse or
                    // apply, shows the file-open error toast.
                    if (retVal != null)
                    {
                        if (retVal != "")
                        {
                            try
                            {
                                var setup = JsonConvert.DeserializeObject<MingleSetup>(retVal);

                                Setting.gServer = setup.IU;
                                Setting.gConfigGroup = setup.TI;
                                Setting.gAuthUrl = setup.PU + setup.OA;
                                Setting.gRedirectUrl = setup.RU;
                                Setting.gRevokeUrl = setup.PU + setup.OR;
                                Setting.gTokenUrl = setup.PU + setup.OT;
                                await Save(true);

                                OAuth.Authenticator = null;
                                OAuth.IsAuthenticated = false;
                                OAuth.SetupAuthenticator(setup.CI, setup.CS, Setting.gAuthUrl, Setting.gRedirectUrl, Setting.gTokenUrl, Auth_Completed, Authenticator_Error);
                            }
                            catch
                            {
                                Shared.DoToast(AppResources.mFileOpenUnexpectedError);
                            }
                        }
                        else
                        {
                            Shared.DoToast(AppResources.mFileOpenUnexpectedError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs under the same "ReadQRSetup" location as the QR command, so entries
                    // from both sources share one label.
                    Shared.WriteToLog(true, "ReadQRSetup", ex.Message);
                }
            });
        }

        /// <summary>
        /// Only writes to the log, passing false as the first WriteToLog argument. OAuth state,
        /// IsBusy and ShowUser stay unchanged.
        /// </summary>
        public void Authenticator_Error(object sender, AuthenticatorErrorEventArgs e)
        {
            if (e.Message != null)
            {
                Shared.WriteToLog(false, "Authenticator Error", e.Message);
            }
            if (e.Exception != null)
            {
                Shared.WriteToLog(false, "Authenticator Exception", e.Exception.Message);
            }
        }

        /// <summary>
        /// Async void event handler, so every failure must be caught and logged here. On success it
        /// stores the token and fetches the user name, saves, publishes Setting, then either loads
        /// configurations or continues the login. On failure it only sets ShowUser from current
        /// connectivity.
        /// </summary>
        public async void Auth_Completed(object sender, AuthenticatorCompletedEventArgs e)
        {
            try
            {
                OAuth.IsAuthenticating = false;
                OAuth.IsAuthenticated = e.IsAuthenticated;
                if (e.IsAuthenticated)
                {
                    if (e.Account.Properties.ContainsKey("expires_in"))
                    {
                        // Expiry is set 350 seconds short of the reported lifetime: expires_in
                        // "3600" gives TokenExpire = now + 3250 seconds. Without that property,
                        // TokenExpire is left unchanged.
                        OAuth.TokenExpire = DateTime.Now.AddSeconds(Shared.GetDouble(e.Account.Properties["expires_in"]) - 350);
                    }

                    Setting.gUseION = true;

                    // The stored token joins the two properties with a space: token_type "Bearer"
                    // and access_token "xyz" become "Bearer xyz".
                    Setting.gToken = e.Account.Properties["token_type"] + " " + e.Account.Properties["access_token"];
                    ShowUser = false;
                    RestService RS = new RestService(Setting.gUserName, Setting.gPwd, true);
                    // GetMingleUser receives the whole Setting, including the new token, and its
                    // result replaces gUserName even when it is null. Credentials are saved
                    // against gServer only when a name came back.
                    Setting.gUserName = await RS.GetMingleUser(Setting);
                    if (Setting.gUserName != null)
                    {
                        e.Account.Username = Setting.gUserName;
                        OAuth.SaveCredentials(e.Account, Setting.gServer);
                    }
                    await Save(true);
                    Shared.LocalSettings = Setting;
                    // With no configuration chosen, the list is loaded so the user can pick one.
                    // Otherwise the login runs at once through the same command the login button
                    // uses.
                    if(Setting.gConfig == null)
                    {
                        await GetConfigs();
                    }
                    else
                    {
                        LoginCommand.Execute(null);
                    }
                    // Handlers are detached and the authenticator is dropped only on success. A
                    // later SetupAuthenticator then attaches new handlers without duplicating
                    // these.
                    OAuth.Authenticator.Completed -= Auth_Completed;
                    OAuth.Authenticator.Error -= Authenticator_Error;
                    OAuth.Authenticator = null;
                }
                else
                {
                    // After a failed authentication, the user name fields are shown only while
                    // offline.
                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        ShowUser = false;
                    }
                    else
                    {
                        ShowUser = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "Auth_Completed", ex.Message);
            }
        }

        /// <summary>
        /// Raises change notification so bindings follow when ChangeSiteTask or Refreshsync swaps
        /// in a different record instance.
        /// </summary>
        public LOCAL_Settings Setting
        {
            get
            {
                return _setting;
            }
            set
            {
                _setting = value;
                RaisePropertyChanged(nameof(Setting));
            }
        }
        /// <summary>
        /// Joins version and build with a dot: version "3.2" and build 45 give "3.2.45".
        /// </summary>
        public string AppVersion { get { return DependencyService.Get<IAppVersion>().GetVersion() + "." + DependencyService.Get<IAppVersion>().GetBuild().ToString(); } }

        public bool ShowUser
        {
            get
            {
                return _showUser;
            }
            set
            {
                _showUser = value;
                RaisePropertyChanged(nameof(ShowUser));
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
            }
        }
        private bool _showMessage;

        public bool ShowMessage
        {
            get { return _showMessage; }
            set
            {
                _showMessage = value;
                RaisePropertyChanged("ShowMessage");
            }
        }

        private string _loginMessage;

        public string LoginMessage
        {
            get { return _loginMessage; }
            set
            {
                _loginMessage = value;
                RaisePropertyChanged("LoginMessage");
            }
        }
        /// <summary>
        /// Reads the logged-in state on every get, but only the setter raises the notification. A
        /// change in login state alone does not refresh bound views.
        /// </summary>
        public bool ChangeSiteNotPending
        {
            get
            {
                return _changeSiteNotPending && !(Shared.LocalSettings.bIsLoggedIn);
            }
            set
            {
                _changeSiteNotPending = value;
                RaisePropertyChanged(nameof(ChangeSiteNotPending));
            }
        }

        /// <summary>
        /// Derived only from login state; the empty setter discards any value a two-way binding
        /// writes.
        /// </summary>
        public  bool Enabled 
        {
            get
            {
                return !Shared.LocalSettings.bIsLoggedIn;
            }
            set { }
        }

        /// <summary>
        /// Items carry the configuration name in field1 and a caption in label1. GetConfigs changes
        /// the existing collection in place instead of assigning a new one.
        /// </summary>
        public ObservableCollection<LookupViewModel> MGConfigs
        {
            get { return _mgConfigs; }
            set
            {
                _mgConfigs = value;
                RaisePropertyChanged(nameof(MGConfigs));
            }
        }
        ObservableCollection<LookupViewModel> _mgConfigs;
        ObservableCollection<LookupViewModel> _handleBlobDataList;
        public ObservableCollection<LookupViewModel> HandleBlobDataList
        {
            get { return _handleBlobDataList; }
            set
            {
                _handleBlobDataList = value;
                RaisePropertyChanged(nameof(HandleBlobDataList));
            }
        }
        ObservableCollection<LookupViewModel> _customerFilterList;
        public ObservableCollection<LookupViewModel> CustomerFilterList
        {
            get { return _customerFilterList; }
            set
            {
                _customerFilterList = value;
                RaisePropertyChanged(nameof(CustomerFilterList));
            }
        }
        ObservableCollection<LookupViewModel> _itemFilterList;
        public ObservableCollection<LookupViewModel> ItemFilterList
        {
            get { return _itemFilterList; }
            set
            {
                _itemFilterList = value;
                RaisePropertyChanged(nameof(ItemFilterList));
            }
        }
        ObservableCollection<LookupViewModel> _unitFilterList;
        public ObservableCollection<LookupViewModel> UnitFilterList
        {
            get { return _unitFilterList; }
            set
            {
                _unitFilterList = value;
                RaisePropertyChanged(nameof(UnitFilterList));
            }
        }

        ObservableCollection<LookupViewModel> _themeList;
        public ObservableCollection<LookupViewModel> ThemeList
        {
            get { return _themeList; }
            set
            {
                _themeList = value;
                RaisePropertyChanged(nameof(ThemeList));
            }
        }

        ObservableCollection<LookupViewModel> _displayTypeList;
        public ObservableCollection<LookupViewModel> DisplayTypeList
        {
            get { return _displayTypeList; }
            set
            {
                _displayTypeList = value;
                RaisePropertyChanged(nameof(DisplayTypeList));
            }
        }
        ObservableCollection<LookupViewModel> _logDetailList;
        public ObservableCollection<LookupViewModel> LogDetailList
        {
            get { return _logDetailList; }
            set
            {
                _logDetailList = value;
                RaisePropertyChanged(nameof(LogDetailList));
            }
        }

        ObservableCollection<LookupViewModel> _bridgePayTerminalTypeList;
        public ObservableCollection<LookupViewModel> BridgePayTerminalTypeList
        {
            get { return _bridgePayTerminalTypeList; }
            set
            {
                _bridgePayTerminalTypeList = value;
                RaisePropertyChanged(nameof(BridgePayTerminalTypeList));
            }
        }

        /// <summary>
        /// All of these are assigned once in the constructor.
        /// </summary>
        public ICommand BackCommand { get; protected set; }
        public ICommand SettingsCommand { get; protected set; }
        public ICommand LoginCommand { get; protected set; }
        public ICommand LogCommand { get; protected set; }
        public ICommand DeleteLogCommand { get; protected set; }
        public ICommand ConfigsCommand { get; protected set; }
        public ICommand ClearCommand { get; protected set; }
        public ICommand TableCountCommand { get; protected set; }
        public ICommand RefreshImageCommand { get; protected set; }
        public ICommand QRCommand { get; protected set; }
        public ICommand IonFileCommand { get; protected set; }
        public ICommand ValidateUserCommand { get; protected set; }

        /// <summary>
        /// Returns true without writing when Setting or db is null; otherwise it returns the result
        /// flag from db.SaveAsync. skipPrompt is passed through to the save.
        /// </summary>
        public async Task<bool> Save(bool skipPrompt = false)
        {
            // While logged in, the current database is kept even if gConfig was changed.
            // ChangeSiteTask itself does nothing when gConfig is null or already equals
            // DataHelper.DbName.
            if (Shared.LocalSettings != null && !Shared.LocalSettings.bIsLoggedIn)
            {
                // The database switch completes before the save below executes.
                await ChangeSiteTask();
            }

            bool resync = false;
            if (Setting != null && db != null)
            {
                // With the flag on, the stored record is compared with the in-memory Setting on
                // eight sync-related fields. For example, a stored gDaysToSyncHistory of 30
                // against 60 in memory forces a resync. When no record is stored yet, no resync is
                // requested.
                if (await AppFeature.IsFeatureEnabled("CSIB_56120"))
                {
                    var oldSetting = db.GetRecord();
                    if (oldSetting != null && (oldSetting.gDaysToSyncHistory != Setting.gDaysToSyncHistory ||
                        oldSetting.gIncludeImages != Setting.gIncludeImages ||
                        oldSetting.gHandleAttachmentsInt != Setting.gHandleAttachmentsInt ||
                        oldSetting.gCustomerFilterInt != Setting.gCustomerFilterInt ||
                        oldSetting.gItemFilterInt != Setting.gItemFilterInt ||
                        oldSetting.gUnitFilterInt != Setting.gUnitFilterInt ||
                        oldSetting.gIncludeObsolete != (Setting.gIncludeObsolete) ||
                        oldSetting.gIncludeSlowMoving != (Setting.gIncludeSlowMoving)))
                    {
                        await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceResync, "true");
                        //force background service:
                        if (await EssentialsWrapper.GetValueAsync(SecureKeys.ForceKey) != null)
                        {
                            await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceKey, Guid.NewGuid().ToString());
                        }
                        resync = true;
                    }
                }
                else
                {
                    // With the flag off, toggling gIncludeImages zeroes gLastSyncSeq on Setting
                    // only when the published settings already hold a positive sequence. A resync
                    // then depends on the four change flags.
                    if (_CurrentIncludeImages != Setting.gIncludeImages && Shared.LocalSettings.gLastSyncSeq > 0)
                    {
                        Setting.gLastSyncSeq = 0;
                    }

                    if (_custChanged || _itemChanged || _unitChanged || _persistChanged)
                    {
                        resync = true;
                    }
                }

                // When the record handed back differs from Setting, Refreshsync reloads Setting
                // from db and republishes it.
                var retval = await db.SaveAsync(Setting, Setting, bSkipPrompt: skipPrompt);
                if (Setting != retval.record)
                {
                    Refreshsync();
                }
                // The flags are cleared only after the SyncData message is sent, so a save that
                // requests no resync keeps any flags that are pending.
                if (resync)
                {
                    //tell sync service to sync now:
                    MessagingCenter.Send<string>("sync", "SyncData");
                    _custChanged = false;
                    _itemChanged = false;
                    _unitChanged = false;
                    _persistChanged = false;
                }
                return retval.result;
            }
            return true;
        }

        /// <summary>
        /// Returns false when the database setup fails or any step throws; the exception is logged.
        /// Otherwise it leaves Setting loaded or defaulted, published to Shared.LocalSettings, with
        /// the schema set up.
        /// </summary>
        public bool Refreshsync()
        {
            try
            {
                bool found = false;
                if(db != null)
                {
                    // The settings table is looked up first, because GetRecord is only attempted
                    // when the table exists.
                    found = db.TableExists("LOCAL_Settings");
                }
                if (found)
                {
                    Setting = db.GetRecord();
                }
                if(Setting == null)
                {
                    // A fresh record gets a new RowPointer, a 30-day history window, unit filter
                    // 2, attachment handling 2, and images and attachments allowed and included.
                    Setting = new LOCAL_Settings { RowPointer = Guid.NewGuid().ToString(), gPromptOnAdd = true, gPromptOnUpdate = false, gDaysToSyncHistory = 30, gCustomerFilterInt = 0, gUnitFilterInt = 2, gItemFilterInt = 0, gAllowImages = true, gAllowAttachments = true, gIncludeImages = true, gHandleAttachmentsInt = 2 };
                }

                _CurrentIncludeImages = Setting.gIncludeImages;

                Shared.LocalSettings = Setting;

                bool DoConversion = false;

                // A database named DataHelper.DbName that lacks the settings table is set up with
                // conversion, and Setting is read again afterwards because setup ran against that
                // database.
                if (db.DbExists(DataHelper.DbName) && !found)
                {
                    DoConversion = true;
                }

                // The setup implementation is chosen by the published gSchemaVersion, so
                // Shared.LocalSettings must be assigned before this call.
                if (!SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion).SetupDatabase(DoConversion))
                {
                    return false;
                }

                if (DoConversion)
                {
                    Setting = db.GetRecord();
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "LocalSettingsViewModel Refresh", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// No reload happens here; the constructor and Refreshsync own loading.
        /// </summary>
        public override async Task<bool> refresh(bool HasUI = true)
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Async void: callers cannot await it, and every early return clears IsBusy itself. The
        /// OAuth branch logs in without a security token. The other branch requests a token and
        /// runs site and user checks. Both then rebuild the home page for the selected partner.
        /// </summary>
        protected async void DoLogin()
        {
            try
            {
                IVersionSupport versionSupport = new VersionSupport(this.Setting);

                //force new call to CheckNetwork:
                Shared.lastOnlineCheck = DateTime.MinValue;

                RestService RS;
                if (Setting.gUseION)
                {
                    // In OAuth mode, the user name and config are copied to the published settings
                    // and saved before the network check. When offline, the credentials must match
                    // an account stored by a previous successful login.
                    Shared.lastOnlineCheck = DateTime.Now;
                    Shared.LocalSettings.gUserName = Setting.gUserName;
                    Shared.LocalSettings.gConfig = Setting.gConfig;
                    await Save(true).ConfigureAwait(true);
                    RS = new RestService(Setting.gUserName, Setting.gPwd, true);
                    await RS.CheckNetwork(true);
                    if (!Shared.online)
                    {
                        if (!(await Validate(Setting.gUserName, Setting.gPwd)))
                        {
                            Shared.DoToast(AppResources.sLoginInvalid);
                            IsBusy = false;
                            return;
                        }
                    }

                    Shared.LocalSettings.bIsLoggedIn = true;
                }
                else
                {
                    RS = new RestService(Setting.gUserName, Setting.gPwd, true);
                    Shared.LocalSettings.gPwd = Setting.gPwd;
                    Shared.LocalSettings.gUserName = Setting.gUserName;
                    await RS.CheckNetwork();
                    // MessageCode 0 means a token was issued. Code 602 falls back to the offline
                    // credential check, and any other code shows the server message and stops.
                    MGToken mGToken = await RS.GetSecurityTokenAsync(Setting.gConfig, false);

                    if (mGToken.MessageCode != 0)
                    {
                        if (mGToken.MessageCode == 602)
                        {
                            if (!await Validate(Setting.gUserName, Setting.gPwd))
                            {
                                Shared.DoToast(AppResources.sLoginInvalid);
                                IsBusy = false;
                                return;
                            }
                            Shared.LocalSettings.gConfig = Setting.gConfig;
                            Shared.LocalSettings.bIsLoggedIn = true;
                        }
                        else
                        {
                            Shared.DoToast(mGToken.Message);
                            IsBusy = false;
                            return;
                        }
                    }
                    else
                    {
                        Shared.LocalSettings.gToken = mGToken.Token;
                        Shared.LocalSettings.gUserName = Setting.gUserName;
                        Shared.LocalSettings.gPwd = Setting.gPwd;

                        using (DatabaseIntegration<SLSites> sites = new DatabaseIntegration<SLSites>())
                        {
                            sites.AllRecords = await sites.GetRecordsAsync();
                            // Only the first site record is used. When its SystemType is null or
                            // starts with "SL9.", the user must also be found through a user name
                            // query, or login stops with that query's message.
                            if (sites.AllRecords != null && sites.AllRecords.Count != 0)
                            {
                                if (sites.AllRecords[0].SystemType == null || sites.AllRecords[0].SystemType.StartsWith("SL9."))
                                {
                                    var rIntUN = new RESTIntegration<UserNames>(new Dictionary<string, string>()
                                            {
                                                { "Username", Shared.ValueQuoted(Setting.gUserName) }
                                            }, versionSupport);

                                    DataSync userRet = await rIntUN.GetRecordsCheckAsync();
                                    if (userRet.MessageCode != 0)
                                    {
                                        Shared.DoToast(userRet.Message);
                                        IsBusy = false;
                                        return;
                                    }
                                }

                                //must be "Global" for now, when multi-site support comes it will be different per site:
                                Shared.SiteTimeZone = sites.AllRecords[0].TimeZone;
                                Shared.Site = sites.AllRecords[0].Site;
                            }
                        }

                        Shared.lastOnlineCheck = DateTime.Now;
                        
                        // The account is stored under the configuration name already published
                        // before the next line assigns gConfig. Validate searches under the same
                        // name.
                        await SecureStorageAccountStore.SaveAsync(Setting.gUserName, Setting.gPwd, AppResources.AppName + " " + Shared.LocalSettings.gConfig);
                        Shared.LocalSettings.gConfig = Setting.gConfig;
                        Shared.LocalSettings.bIsLoggedIn = true;

                        // User names are compared case-insensitively, so "abc" then "ABC" changes
                        // nothing. A different user deletes all SLMobileDeviceFields rows, clears
                        // the transactional sync time and requests a forced resync.
                        if (!string.IsNullOrEmpty(Setting.gLastUserName))
                        {
                            if (Setting.gLastUserName.ToLower() != Setting.gUserName?.ToLower())
                            {
                                await DataHelper.connectionAsync.ExecuteAsync("DELETE FROM SLMobileDeviceFields");
                                Shared.LocalSettings.gLastTransactionalSync = null;
                                await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceResync, "true");
                                //force background service:
                                if (await EssentialsWrapper.GetValueAsync(SecureKeys.ForceKey) != null)
                                {
                                    await EssentialsWrapper.StoreValueAsync(SecureKeys.ForceKey, Guid.NewGuid().ToString());
                                }
                            }
                        }
                        Shared.LocalSettings.gLastUserName = Setting.gUserName;
                        // Records this user for the next comparison and saves the published
                        // settings, not Setting.
                        _ = await db.SaveAsync(Shared.LocalSettings);
                    }
                }

                IsBusy = false;
                DependencyService.Get<IIntent>().MainPartnerChanged();

                // Runs on the main thread, because it replaces the flyout detail page.
                // Application.Current.MainPage must be both a MenuDetailPage, for its view model
                // factories, and a FlyoutPage.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The incident, service order and appointment view models are filtered to the
                    // logged-in partner and to open records. The first two skip their initial
                    // refresh.
                    IIncidentViewModel incs = await ((MenuDetailPage) Application.Current.MainPage).incidentViewModelFactory.Create(new Dictionary<string, string>
                    {
                        { "Owner", Shared.ValueQuoted(Shared.LocalSettings.gPartner) },
                        { "DerClosed", "0" },
                    }, SkipRefresh: true);

                    IServiceOrderViewModel sros = await ((MenuDetailPage) Application.Current.MainPage).serviceOrderViewModelFactory.Create(new Dictionary<string, string>
                    {
                        { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) },
                        { "SroStat", "('O','E')" },
                    }, SkipRefresh: true);

                    IAppointmentViewModel apps = await ((MenuDetailPage) Application.Current.MainPage).appointmentViewModelFactory.Create(new Dictionary<string, string>
                    {
                        { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) },
                        { "Complete", "0" },
                    });

                    App.NavPage = new CustomNavigationPage(new HomePage(EssentialsWrapper, AppFeature, incs, sros, apps))
                    {
                        BarBackgroundColor = (Color)Application.Current.Resources["PrimaryBackground"],
                        BarTextColor = (Color)Application.Current.Resources["PrimaryForeground"],
                        BackgroundColor = (Color)Application.Current.Resources["SecondaryBackground"],
                    };
                    App.NavPage.Pushed += ((App)Application.Current).NavPage_Pushed;
                    ((FlyoutPage)Application.Current.MainPage).Detail = App.NavPage;
                });
            // Sent right after the main-thread work is queued, so subscribers may run before the
            // home page is in place.
            MessagingCenter.Send<string>("login", "UpdateMaster");
            }
            catch(Exception ex)
            {
                Shared.WriteToLog(true, "LocalSettingsViewModel DoLogin", ex.Message);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Async void, started from LoginCommand. The sync event handlers are attached before the
        /// local lookup, so a remote partner sync reaches Query_PostProcess, which then calls
        /// DoLogin. A partner found locally detaches them and calls DoLogin directly.
        /// </summary>
        public async void CheckPartner()
        {
            Dictionary<string, string> filter = new Dictionary<string, string>
            {
                { "UserName", Shared.ValueQuoted(Setting.gUserName) }
            };

            //force new call to CheckNetwork:
            Shared.lastOnlineCheck = DateTime.MinValue;
            RestService RS = new RestService(Setting.gUserName, Setting.gPwd, true);

            IPartnerViewModel PartnerAccess = await ((MenuDetailPage) Application.Current.MainPage).partnerViewModelFactory.Create(filter);
            PartnerAccess.rest.PostProcessAll += Query_PostProcessAll;
            PartnerAccess.rest.PostProcess += Query_PostProcess;

            //check local db, maybe it's here:
            FSPartners currentPartner = await PartnerAccess.db.GetRecordAsync(filter);
            if (currentPartner != null)
            {
                // Switching to a different user (case-insensitive) with a locally stored partner
                // is refused while offline, because DoLogin then clears that user's device fields
                // and needs a resync.
                if (!string.IsNullOrEmpty(Setting.gLastUserName))
                {
                    if (Setting.gLastUserName.ToLower() != Setting.gUserName?.ToLower())
                    {
                        if (!(await RS.CheckNetwork()))
                        {
                            Shared.DoToast(string.Format(AppResources.mIMustBeToPerform, AppResources.sApplication, AppResources.sOnLine, AppResources.sChangeUsers));
                            IsBusy = false;
                            return;
                        }
                    }
                }
                PartnerAccess.rest.PostProcessAll -= Query_PostProcessAll;
                PartnerAccess.rest.PostProcess -= Query_PostProcess;
                Shared.LocalSettings.gPartner = currentPartner.PartnerId;
                Shared.LocalSettings.gPartnerDetail = currentPartner;
                DoLogin();
                return;
            }
            if (currentPartner == null)
            {
                if (await RS.CheckNetwork())
                {
                    // Clearing gPartner before the sync lets Query_PostProcessAll tell "no partner
                    // returned" apart from an earlier selection. IsBusy is cleared after the sync
                    // is awaited, as well as by the handlers.
                    Shared.LocalSettings.gPartner = null;
                    await PartnerAccess.rest.SyncRecordsAsync();
                }
                else
                {
                    Shared.DoToast(string.Format(AppResources.mIMustBeToPerform, AppResources.sApplication, AppResources.sOnLine, AppResources.sInitialize));
                }
                IsBusy = false;
                return;
            }
        }

        /// <summary>
        /// Shows the no-partner toast only when the query returned no message, zero records and
        /// left gPartner null. Any message is shown and clears gToken. IsBusy is always cleared.
        /// </summary>
        private void Query_PostProcessAll(object sender, PostProcessEventArgs e)
        {
            if ((Shared.LocalSettings != null && Shared.LocalSettings.gPartner == null) && (e.Message == null && e.RecordCount == 0))
            {
                Shared.DoToast(AppResources.sNoPartnerForUser);
            }
            if (e.Message != null)
            {
                Shared.DoToast(e.Message);
                if (Shared.LocalSettings != null)
                {
                    Shared.LocalSettings.gToken = null;
                }
            }
            IsBusy = false;
        }
        /// <summary>
        /// The sender is expected to be the synced partner record. It acts only while logged out,
        /// so a partner sync after login does not start DoLogin again.
        /// </summary>
        private void Query_PostProcess(object sender, EventArgs e)
        {
            FSPartners currentPartnerLocal = (FSPartners)sender;

            if (currentPartnerLocal == null && !Shared.LocalSettings.bIsLoggedIn)
            {
                Shared.DoToast(AppResources.sNoPartnerForUser);
                IsBusy = false;
                return;
            }
            else if(!Shared.LocalSettings.bIsLoggedIn)
            {
                Shared.LocalSettings.gPartner = currentPartnerLocal.PartnerId;
                Shared.LocalSettings.gPartnerDetail = currentPartnerLocal;
                DependencyService.Get<IIntent>().MainPartnerChanged();
                DoLogin();
            }
        }
        /// <summary>
        /// ChangeSite is async void, so the flag reset below runs without waiting for the database
        /// switch to finish.
        /// </summary>
        public void Setting_ConfigChanged(object sender, EventArgs e)
        {
            //Config changed, reset local database with new config
            ChangeSite();
            AppFeature.ResetFeatureEnabled("CSIB_56120");
        }
        /// <summary>
        /// Returns false when busy or on error, with the error logged. With a server set, it loads
        /// the list and, when not using the cache, replaces the stored configuration table with a
        /// non-empty result. Without a server, it reads the stored table only when nothing has been
        /// loaded yet.
        /// </summary>
        private async Task<bool> GetConfigs(bool useLocal = false)
        {
            if (IsBusy)
            {
                return false;
            }

            try
            {
                // Publishes Setting first, because the server check below reads
                // Shared.LocalSettings.
                Shared.LocalSettings = Setting;

                if (Shared.LocalSettings?.gServer != null)
                {
                    IsBusy = true;
                    RestService RS = new RestService("", "", true);

                    //force new call to CheckNetwork:
                    Shared.lastOnlineCheck = DateTime.MinValue;

                    if (!useLocal)
                    {
                        await RS.CheckNetwork(false, true);
                    }

                    tmpConfigs = await RS.GetConfigsAsync(useLocal);

                    // An empty or null result leaves the stored table as it was; only a non-empty
                    // list fetched without useLocal replaces it.
                    if (tmpConfigs?.Count > 0 && !useLocal)
                    {
                        using (DatabaseIntegration<LOCAL_mgConfigs> cfgs = new DatabaseIntegration<LOCAL_mgConfigs>(true))
                        {
                            await cfgs.DeleteAllRecordsAsync();

                            foreach (LOCAL_mgConfigs temp in tmpConfigs)
                            {
                                _ = await cfgs.SaveAsync(temp, temp, bSkipPrompt: true);
                            }
                        }
                    }
                }
                else
                {
                    if(tmpConfigs == null)
                    {
                        using (DatabaseIntegration<LOCAL_mgConfigs> cfgs = new DatabaseIntegration<LOCAL_mgConfigs>(true))
                        {
                            tmpConfigs = await cfgs.GetRecordsAsync();
                        }
                    }

                }

                // Runs on the main thread because MGConfigs is bound to the UI. It reads
                // tmpConfigs when it executes, and IsBusy is cleared without waiting for it.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (MGConfigs != null)
                    {
                        MGConfigs.Clear();
                    }

                    foreach (LOCAL_mgConfigs config in tmpConfigs ?? new List<LOCAL_mgConfigs>())
                    {
                        MGConfigs.Add(new LookupViewModel { field1 = config.Config, label1 = AppResources.sConfiguration });
                    }
                });
                IsBusy = false;
                return true;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                Shared.WriteToLog(true, "LocalSettingsViewModel GetConfigs", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Async void wrapper for event handlers. Save awaits ChangeSiteTask directly, so its own
        /// switch finishes before the record is written.
        /// </summary>
        public async void ChangeSite()
        {
            await ChangeSiteTask();
        }

        /// <summary>
        /// Acts only when a configuration is chosen that differs from the open database. In every
        /// case it then stores gConfig under SecureKeys.Config and sets ChangeSiteNotPending, but
        /// an early return after a failed setup skips both.
        /// </summary>
        private async Task ChangeSiteTask()
        {
            if (db != null && Setting != null && Setting.gConfig != null && Setting.gConfig != DataHelper.DbName)
            {
                Shared.TablesInitialized = false;

                bool ConfigDBEncrypted = db.DbExists(Setting.gConfig + "_encrypted");
                bool ConfigDB = db.DbExists(Setting.gConfig);

                // When neither a plain nor an encrypted database exists for the configuration, a
                // new one is seeded from the current selection.
                if (!ConfigDBEncrypted && !ConfigDB) //config db doesn't exist, carry settings forward:
                {
                    //save old settings:
                    var dbOld = new DatabaseIntegration<LOCAL_Settings>(configOverride: Setting.gConfig);

                    // Only the fields listed below move to the new record, with a new RowPointer
                    // and no transactional sync time. Fields not listed, such as gPwd and
                    // gLastSyncSeq, are not carried over.
                    LOCAL_Settings oldSetting = new LOCAL_Settings
                    {
                        gServer = Setting.gServer,
                        gConfigGroup = Setting.gConfigGroup,
                        gConfig = Setting.gConfig,
                        gDaysToSyncHistory = Setting.gDaysToSyncHistory,
                        gCustomerFilterInt = Setting.gCustomerFilterInt,
                        gIncludeObsolete = Setting.gIncludeObsolete,
                        gIncludeSlowMoving = Setting.gIncludeSlowMoving,
                        gItemFilterInt = Setting.gItemFilterInt,
                        gLastTransactionalSync = null,//must null this out
                        gLogDetailLevel = Setting.gLogDetailLevel,
                        gPromptOnAdd = Setting.gPromptOnAdd,
                        gPromptOnUpdate = Setting.gPromptOnUpdate,
                        gUnitFilterInt = Setting.gUnitFilterInt,
                        gUserName = Setting.gUserName,
                        gLanguageID = Setting.gLanguageID,
                        gDisplayType = Setting.gDisplayType,
                        gUseION = Setting.gUseION,
                        gAuthUrl = Setting.gAuthUrl,
                        gRedirectUrl = Setting.gRedirectUrl,
                        gRevokeUrl = Setting.gRevokeUrl,
                        gTokenUrl = Setting.gTokenUrl,
                        gAllowAttachments = Setting.gAllowAttachments,
                        gAllowImages = Setting.gAllowImages,
                        gAllowDeviceSettings = Setting.gAllowDeviceSettings,
                        gHandleAttachmentsInt = Setting.gHandleAttachmentsInt,
                        gIncludeImages = Setting.gIncludeImages,
                        RowPointer = Guid.NewGuid().ToString()
                    };
                    // db and Setting switch to the new configuration, and Setting is published
                    // before database setup because the factory reads gSchemaVersion from the
                    // published settings.
                    db = dbOld;
                    Setting = oldSetting;

                    Shared.LocalSettings = Setting;

                    if (!SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion).SetupDatabase(false))
                    {
                        return;
                    }

                    //save configs:
                    using (DatabaseIntegration<LOCAL_mgConfigs> cfgs = new DatabaseIntegration<LOCAL_mgConfigs>(configOverride: Setting.gConfig))
                    {
                        foreach (LOCAL_mgConfigs temp in tmpConfigs)
                        {
                            _ = await cfgs.SaveAsync(temp, temp, bSkipPrompt: true);
                        }
                    }
                }
                else
                {
                    // Conversion is needed only when the plain database exists without an
                    // encrypted one. Setup then runs before the records are read, instead of once
                    // at the end.
                    db = new DatabaseIntegration<LOCAL_Settings>(true, configOverride: Setting.gConfig);

                    bool DoConversion = false;

                    if (ConfigDB && !ConfigDBEncrypted)
                    {
                        DoConversion = true;
                    }

                    if (DoConversion && !SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion).SetupDatabase(DoConversion))
                    {
                        return;
                    }

                    db.AllRecords = await db.GetRecordsAsync();

                    // When the configuration database already holds settings, its configuration
                    // list is replaced by the current one, and its stored record becomes Setting.
                    if (db.AllRecords.Count > 0)
                    {
                        //save configs:
                        using (DatabaseIntegration<LOCAL_mgConfigs> cfgs = new DatabaseIntegration<LOCAL_mgConfigs>(configOverride: Setting.gConfig))
                        {
                            await cfgs.DeleteAllRecordsAsync();

                            foreach (LOCAL_mgConfigs temp in tmpConfigs)
                            {
                                _ = await cfgs.SaveAsync(temp, temp, bSkipPrompt: true);
                            }
                        }

                        // Server, configuration and OAuth endpoint values come from the current
                        // selection and are written back over the stored record, so the switch
                        // keeps the connection the user just chose.
                        string server = Setting.gServer;
                        string group  = Setting.gConfigGroup;
                        string config = Setting.gConfig;

                        bool   useION = Setting.gUseION;
                        string authURL = Setting.gAuthUrl;
                        string redirectURL = Setting.gRedirectUrl;
                        string revokeURL = Setting.gRevokeUrl;
                        string tokenURL = Setting.gTokenUrl;
                        

                        Setting = db.AllRecords[0];

                        //set these back:
                        Setting.gServer = server;
                        Setting.gConfigGroup = group;
                        Setting.gConfig = config;

                        Setting.gUseION = useION;
                        Setting.gAuthUrl = authURL;
                        Setting.gRedirectUrl = redirectURL;
                        Setting.gRevokeUrl = revokeURL;
                        Setting.gTokenUrl = tokenURL;

                        // Compared against the settings published before the switch; a different
                        // display type sends DisplayTypeChanged with the new value as text.
                        if (Setting.gDisplayType != Shared.LocalSettings?.gDisplayType)
                        {
                            MessagingCenter.Send(Setting.gDisplayType.ToString(), "DisplayTypeChanged");
                        }

                        Shared.LocalSettings = Setting;
                    }
                    else
                    {
                        //new db, make sure to re-sync:
                        Setting.gLastTransactionalSync = null;
                    }

                    // Runs setup here only when it did not already run for conversion, so each
                    // switch sets up the database at most once.
                    if (!DoConversion && !SqliteDatabaseSetupFactory.Create(Shared.LocalSettings.gSchemaVersion).SetupDatabase(DoConversion))
                    {
                        return;
                    }
                }
            }
            if (Setting != null && Setting.gConfig != null)
            {
                await EssentialsWrapper.StoreValueAsync(SecureKeys.Config, Setting.gConfig);
            }
            ChangeSiteNotPending = true;
        }

        /// <summary>
        /// Each of these four handlers only raises its flag; the resync request happens in Save.
        /// </summary>
        public void Setting_CustomerFilterChanged(object sender, EventArgs e)
        {
            _custChanged = true;
        }
        public void Setting_ItemFilterChanged(object sender, EventArgs e)
        {
            _itemChanged = true;
        }
        public void Setting_UnitFilterChanged(object sender, EventArgs e)
        {
            _unitChanged = true;
        }
        public void Setting_PersistChanged(object sender, EventArgs e)
        {
            _persistChanged = true;
        }
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield)
        {}
        public override void UIUpdate()
        {}
        /// <summary>
        /// Offline credential check against accounts stored for the current configuration. User
        /// names match case-insensitively and passwords match exactly. The first account with a
        /// matching name decides, and a user with no account fails.
        /// </summary>
        private async Task<bool> Validate(string user, string value)
        {
            try
            {
                // A blank or whitespace password is compared as the literal text "null".
                if (value == null || value.Trim() == "")
                {
                    value = "null";
                }

                if (user == null || user.Trim() == "")
                {
                    return false;
                }

                foreach (Account item in await SecureStorageAccountStore.FindAccountsForServiceAsync(AppResources.AppName + " " + Shared.LocalSettings.gConfig))
                {
                    if (item.Username.ToLower() == user.ToLower())
                    {
                        if (item.Properties["Password"] == value)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and treated as a failed check.
                Shared.WriteToLog(true, "LocalSettingsViewModel Decrypt", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Detaches the five Setting event handlers from the record currently held, runs the base
        /// cleanup, then disposes the current db instance.
        /// </summary>
        public override void Cleanup()
        {
            if(Setting != null)
            {
                Setting.CustomerFilterChanged -= Setting_CustomerFilterChanged;
                Setting.ItemFilterChanged -= Setting_ItemFilterChanged;
                Setting.UnitFilterChanged -= Setting_UnitFilterChanged;
                Setting.PersistChanged -= Setting_PersistChanged;
                Setting.ConfigurationChanged -= Setting_ConfigChanged;
            }
            base.Cleanup();
            this.db.Dispose(true);
        }
    }
}
