/*
 * Builds and runs the app's flyout menu: a fixed list of entries plus entries for custom forms
 * read from the local database, each mapped by its FormName string to a detail page. Selecting an
 * entry first unwinds the detail navigation stack through PopToHome. It then builds the matching
 * view model, either through a factory or directly, refreshes it where needed and pushes the page.
 * Login state in Shared.LocalSettings gates every entry except settings. MessagingCenter messages
 * trigger menu rebuilds, header updates and ChangeSite, which logs the user out and puts a sign-in
 * page at the root of the stack.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.Process;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZenlaTix.REST;
using System.IO;
using ZenlaTix.Factory;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuDetailPage : FlyoutPage
    {
        /// <summary>
        /// Backing list bound to MenuList; SetupMenu, TranslateMaster and AddCustomOptions change
        /// it in place, so the list view follows without being rebound.
        /// </summary>
        private ObservableCollection<MasterMenuItem> menuItems = new ObservableCollection<MasterMenuItem>();
        private readonly IEssentialsWrapper essentialsWrapper;
        private readonly IAppFeature appFeature;
        /// <summary>
        /// Re-entry guard for ListView_OnItemSelected. It stays true across the awaits of one
        /// selection so that a second tap cannot start another navigation until the first has
        /// finished.
        /// </summary>
        private bool selecting;

        /// <summary>
        /// Factory classes that are used to create ViewModels.
        /// </summary>
        internal readonly IIncidentViewModelFactory incidentViewModelFactory;
        internal readonly IServiceOrderViewModelFactory serviceOrderViewModelFactory;
        internal readonly IAppointmentViewModelFactory appointmentViewModelFactory;
        internal readonly ICustomerViewModelFactory customerViewModelFactory;
        internal readonly IPartnerViewModelFactory partnerViewModelFactory;
        internal readonly IUnitViewModelFactory unitViewModelFactory;

        public MenuDetailPage(IEssentialsWrapper essentials, IAppFeature feature)
        {
            // InitializeComponent must run first, because Flyout, picture, name and MenuList come
            // from the XAML and are null before it.
            InitializeComponent();
            essentialsWrapper = essentials;
            appFeature = feature;
           
            this.Flyout.IconImageSource = ImageSourceCustom.FromFile("menu.png");   

            SetupMenu();

            // Lets other code log the user out by sending "ChangeSite" with a string sender,
            // without holding a reference to this page.
            MessagingCenter.Subscribe<string>(this, "ChangeSite", (sender) =>
            {
                ChangeSite();
            });

            //Create factories
            incidentViewModelFactory = new IncidentViewModelFactory();
            serviceOrderViewModelFactory = new ServiceOrderViewModelFactory();
            appointmentViewModelFactory = new AppointmentViewModelFactory();
            customerViewModelFactory = new CustomerViewModelFactory();
            partnerViewModelFactory = new PartnerViewModelFactory();
            unitViewModelFactory = new UnitViewModelFactory();
        }

        private void SetupMenu()
        {
            // Before login, the header shows the generic user image; UpdateMaster swaps in the
            // partner's picture after sign-in.
            if (!Shared.LocalSettings.bIsLoggedIn)
            {
                picture.Source = ImageSourceCustom.FromFile("user.png");
            }
            // The first seven fixed entries occupy indexes 0 to 6. AddCustomOptions relies on this
            // and inserts custom forms at index 7, between ItemAvailability and Conflicts.
            MasterMenuItem menuItem = new MasterMenuItem()
            {
                Caption = AppResources.sAppointments,
                FormName = "Appointments",
                Image = ImageSourceCustom.FromFile("appointment.png")
            };
            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fIncidents,
                FormName = "Incidents",
                Image = ImageSourceCustom.FromFile("incident.png")
            };
            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fServiceOrders,
                FormName = "ServiceOrders",
                Image = ImageSourceCustom.FromFile("sro.png")
            };
            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fPartners,
                FormName = "Partners",
                Image = ImageSourceCustom.FromFile("partner.png")
            };

            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fCustomers,
                FormName = "Customers",
                Image = ImageSourceCustom.FromFile("profile.png")
            };

            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fUnits,
                FormName = "Units",
                Image = ImageSourceCustom.FromFile("tools.png")
            };

            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.sItemAvailability,
                FormName = "ItemAvailability",
                Image = ImageSourceCustom.FromFile("itemavail.png")
            };

            menuItems.Add(menuItem);

            // Called without clearing because the list holds no custom entries yet at this point.
            // It must stay between ItemAvailability and Conflicts for index 7 to land in the right
            // place.
            AddCustomOptions(false);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.sSyncConflicts,
                FormName = "Conflicts",
                Image = ImageSourceCustom.FromFile("error.png")
            };

            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.sSettings,
                FormName = "UserSettings",
                Image = ImageSourceCustom.FromFile("settings.png")
            };

            menuItems.Add(menuItem);

            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.fChangeSite,
                FormName = "ChangeSite",
                Image = ImageSourceCustom.FromFile("changesite.png")
            };

            menuItems.Add(menuItem);

            // The sign-out entry is recognised by the FormName "MenuDetailPage"; the selection
            // handler keys on this string, not on the caption.
            menuItem = new MasterMenuItem()
            {
                Caption = AppResources.sSignOut,
                FormName = "MenuDetailPage",
                Image = ImageSourceCustom.FromFile("logout.png")
            };

            menuItems.Add(menuItem);

            MenuList.ItemsSource = menuItems;

            // These subscriptions are only made while logged out. TranslateMaster calls SetupMenu
            // again, so the subscription block runs again on each rebuild done while logged out.
            if (!Shared.LocalSettings.bIsLoggedIn)
            {
                MessagingCenter.Subscribe<string>(this, "LanguageChanged", (sender) =>
                {
                    TranslateMaster();
                });
                MessagingCenter.Subscribe<string>(this, "UpdateMaster", (sender) =>
                {
                    UpdateMaster();
                });
            }
        }

        /// <summary>
        /// Rebuilds the whole menu so that captions are re-read from AppResources after a language
        /// change.
        /// </summary>
        private void TranslateMaster()
        {
            try
            {
                // The try only covers queuing the delegate; the clear and rebuild run later on the
                // UI thread, outside this handler.
                Device.BeginInvokeOnMainThread(() =>
                {
                    menuItems.Clear();
                    SetupMenu();
                });
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "FlyoutPage TranslateMaster", ex.Message,true);
            }
        }

        /// <summary>
        /// Replaces, when clearFirst is true, and then re-adds the custom-form entries, and
        /// refreshes Shared.CustomForms from the database on every call.
        /// </summary>
        private void AddCustomOptions(bool clearFirst)
        {
            try
            {                
                if (clearFirst)
                {
                    //Remove any current custom forms
                    int startIdx = 0;
                    int endIdx = 0;
                    // The removal below assumes the custom entries form one contiguous block. For
                    // example, customs at 7, 8 and 9 give startIdx 7 and endIdx 9, and the loop
                    // removes 9, 8 and 7.
                    foreach (MasterMenuItem item in menuItems)
                    {
                        if (item.IsCustom && startIdx == 0)
                        {
                            startIdx = menuItems.IndexOf(item);
                            endIdx = startIdx;
                        }
                        else if (item.IsCustom)
                        {
                            endIdx = menuItems.IndexOf(item);
                        }

                    }//foreach (MasterMenuItem item in menuItems)

                    if (startIdx > 0 && endIdx > 0)
                    {
                        // Removing from the end backwards keeps the lower indexes valid while
                        // items are taken out.
                        for (int iLoop = endIdx; iLoop >= startIdx; iLoop--)
                        {
                            menuItems.RemoveAt(iLoop);
                        }
                    }

                }//if (clearFirst)


                //Add formsto the options                
                using (DatabaseIntegration<SLMobileDeviceIDOs> s = new DatabaseIntegration<SLMobileDeviceIDOs>(true))
                {
                    // The result is stored globally in Shared.CustomForms, so other code reading
                    // that list sees the forms as of the last menu build.
                    Shared.CustomForms = s.GetRecords();
                }

                foreach (SLMobileDeviceIDOs form in Shared.CustomForms)
                {
                    // Only forms flagged for the menu and not already shown on a base page get an
                    // entry.
                    if (form.ShowOnMenu == true && form.ShownInBase == false)
                    {
                        MasterMenuItem menuItem = new MasterMenuItem()
                        {
                            Caption = form.ListCaption,
                            Collection = form,
                            FormName = "CustomList"                            
                        };

                        if (form.Picture != null)
                        {
                            byte[] imgArray = form.Picture;
                            // The stream factory creates a fresh MemoryStream over the same bytes
                            // each time the image is loaded, so a closed stream is never reused.
                            menuItem.Image = ImageSource.FromStream(() => new MemoryStream(imgArray));
                        }
                        else
                        {
                            menuItem.Image = ImageSourceCustom.FromFile("insertimage.png");
                        }
                        menuItem.IsCustom = true;

                        // Each form is inserted at the same index, so they appear in reverse of
                        // their database order. Forms A then B end up as B at 7 and A at 8.
                        menuItems.Insert(7, menuItem);
                    }
                }//foreach (SLMobileDeviceIDOs form in Shared.CustomForms)                
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "FlyoutPage AddCustomOptions", ex.Message, true);
            }
        }

        /// <summary>
        /// Refreshes the header and the custom entries after login; it is reached through the
        /// "UpdateMaster" message.
        /// </summary>
        public void UpdateMaster()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Shared.LocalSettings.bIsLoggedIn)
                    {
                        // The header is filled only while the name is blank, so it is set once per
                        // sign-in; ChangeSite blanks the name so that the next login fills it
                        // again.
                        if (String.IsNullOrEmpty(name.Text))
                        {
                            name.Text = Shared.LocalSettings.gPartnerDetail.Name;
                            homeButton.ImageSource = ImageSourceCustom.FromFile("home.png");

                            if (Shared.LocalSettings.gPartnerDetail.DerPrimaryPicture != null)
                            {
                                byte[] imgArray = Shared.LocalSettings.gPartnerDetail.DerPrimaryPicture;
                                if (imgArray != null)
                                {
                                    picture.Source = ImageSource.FromStream(() => new MemoryStream(imgArray));
                                }
                            }

                        }
                        // Clearing first keeps repeated UpdateMaster calls from adding the same
                        // custom entries twice.
                        AddCustomOptions(true);
                    }

                });
            }

            catch (Exception ex)
            {
                Shared.WriteToLog(true, "FlyoutPage UpdateMaster", ex.Message, true);
            }
        }

        /// <summary>
        /// Routes a tapped menu entry to its page by FormName. Every branch that navigates calls
        /// PopToHome first, so the new page is pushed onto the unwound stack.
        /// </summary>
        async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // Setting SelectedItem to null at the end raises this event again; this return
                // swallows that second call.
                if (MenuList.SelectedItem == null)
                    return;

                if (selecting)
                {
                    return;
                }
                selecting = true;

                // The flyout is closed before any await so that it is hidden while the next page
                // loads.
                this.IsPresented = false;

                // Settings is the only entry reachable while logged out. It reuses the
                // LocalSettingsViewModel already bound to the sign-in page at the root of the
                // stack instead of creating a new one.
                if ((((MasterMenuItem)MenuList.SelectedItem).FormName == "UserSettings" && !Shared.LocalSettings.bIsLoggedIn ))
                {
                    await PopToHome();

                    if (Detail?.Navigation?.NavigationStack?.Count > 0)
                    {
                        // If the root is not a SignInPage, nothing is pushed and the selection
                        // simply ends.
                        if (Detail.Navigation.NavigationStack[0].GetType() == typeof(ZenlaTix.Views.SignInPage))
                        {
                            LocalSettingsViewModel vm = (LocalSettingsViewModel)((ZenlaTix.Views.SignInPage)Detail.Navigation.NavigationStack[0]).BindingContext;
                            await Detail.Navigation.PushAsync(new UserSettings(vm));
                        }                        
                    }
                }
                else if (!Shared.LocalSettings.bIsLoggedIn)
                {
                    await DisplayAlert("Login Error", "Please Log In", "Ok");
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Appointments")
                {
                    await PopToHome();
                    
                    // The filter values are passed through Shared.ValueQuoted so that the partner
                    // id reaches the factory as a quoted value.
                    IAppointmentViewModel vm = (IAppointmentViewModel)await appointmentViewModelFactory.Create(
                        new Dictionary<string, string>() {
                            { "PartnerID", Shared.ValueQuoted(Shared.LocalSettings.gPartner) },
                            { "Complete", "0" }
                        }, false, true);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new Appointments(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Incidents")
                {
                    await PopToHome();
                    
                    IIncidentViewModel vm = (IIncidentViewModel) await incidentViewModelFactory.Create(
                        new Dictionary<string, string>() {
                            { "Owner", Shared.ValueQuoted(Shared.LocalSettings.gPartner)},
                            { "DerClosed", "0" }
                        }, false, true, false);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    // This branch pushes through the Detail cast to NavigationPage; the other
                    // branches use Detail.Navigation.
                    await ((NavigationPage)this.Detail).PushAsync(new Incidents(vm, true));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "ServiceOrders")
                {
                    await PopToHome();
                    
                    // The SroStat value is passed as a ready-made list literal, not through
                    // ValueQuoted.
                    IServiceOrderViewModel vm = (IServiceOrderViewModel)await serviceOrderViewModelFactory.Create( 
                        new Dictionary<string, string>() { 
                            { "PartnerId", Shared.ValueQuoted(Shared.LocalSettings.gPartner) },
                            { "SroStat", "('O','E')" }
                        },
                        false, true, false );

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new ServiceOrders(vm, true));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Partners")
                {
                    await PopToHome();
                    
                    IPartnerViewModel vm = (IPartnerViewModel)await partnerViewModelFactory.Create( 
                        new Dictionary<string, string>() { 
                            { "Active", "1" } 
                        }, false, true);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new Partners(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Customers")
                {
                    await PopToHome(); 
                    
                    // Reaches the factory through Application.Current.MainPage, so MainPage must
                    // be a MenuDetailPage; any other page makes the cast throw, which the catch
                    // below logs.
                    ICustomerViewModel vm = (ICustomerViewModel) await ((MenuDetailPage)Application.Current.MainPage).customerViewModelFactory.Create(null, false, true, false);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new Customers(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Units")
                {
                    await PopToHome();
                    
                    IUnitViewModel vm = (IUnitViewModel)await unitViewModelFactory.Create(null, false, true);
                    
                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new Units(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "ItemAvailability")
                {
                    await PopToHome();

                    ItemWhseViewModel vm = new ItemWhseViewModel(true);

                    // Unlike the factory-created view models, these are refreshed here before
                    // their page is pushed.
                    await vm.refresh(true);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new ItemAvailability(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "CustomList")
                {
                    await PopToHome();

                   // Collection carries the SLMobileDeviceIDOs record that AddCustomOptions
                   // attached to the entry, which tells the view model which custom form to load.
                   CustomViewModel vm = new CustomViewModel(((MasterMenuItem)MenuList.SelectedItem).Collection,true,null);

                    await vm.refresh(true);

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new CustomList(vm));

                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "Conflicts")
                {
                    await PopToHome();

                    // A null ResolutionMethod together with "IS NOT NULL" on Message passes the
                    // view model a filter for conflicts that have a message but no resolution yet.
                    LocalConflictViewModel tmpConflicts = new LocalConflictViewModel(new Dictionary<string, string>() { { "ResolutionMethod", null }, { "Message", "IS NOT NULL" } });
                    await tmpConflicts.refresh(true); 

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    await Detail.Navigation.PushAsync(new Conflicts(tmpConflicts));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "UserSettings")
                {
                    await PopToHome();

                    this.Title = ((MasterMenuItem)MenuList.SelectedItem).Caption;
                    INavigation navigation = Detail.Navigation;
                    // LocalSettingsVMFactory builds a new view model from the injected wrappers,
                    // unlike the logged-out settings path above, which reuses the sign-in page's
                    // model.
                    Task<LocalSettingsViewModel> vmTask = LocalSettingsVMFactory.CreateAsync(essentialsWrapper, appFeature);
                    LocalSettingsViewModel vm = await vmTask;
                    await navigation.PushAsync(new UserSettings(vm));
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "ChangeSite")
                {
                    ChangeSite();
                }
                else if (((MasterMenuItem)MenuList.SelectedItem).FormName == "MenuDetailPage")
                {
                    //Check if using Infor integration and remove the refresh token if it has been set.
                    if (Shared.LocalSettings.gUseION)
                    {
                        await OAuth.Cleanup();
                    }

                    // Sign-out and change site both end in ChangeSite; sign-out only adds the
                    // OAuth cleanup first.
                    ChangeSite();
                }
                else
                {
                    await DisplayAlert("Error", "Invalid Selection", "Ok");
                }

                // Clearing the selection lets the same entry be tapped again, because
                // SelectedItemChanged fires only when the selection changes.
                selecting = false;
                MenuList.SelectedItem = null;
                return;
            }

            catch(Exception ex)
            {
                // The guard is reset here too, otherwise one failed navigation would block every
                // later selection.
                selecting = false;
                Shared.WriteToLog(true, "MenuDetailPage ListView_OnItemSelected", ex.Message, true);
            }
        }

        /// <summary>
        /// Logs the user out and returns the detail stack to a new sign-in page. It is shared by
        /// the change-site entry, the sign-out entry and the "ChangeSite" message.
        /// </summary>
        private void ChangeSite()
        {
            //Send signal to cancel sync process is in progress
            MessagingCenter.Send("ChangeSite", "CancelSync");
           
            //Clear out user password to prevent accidentally login
            Shared.LocalSettings.bIsLoggedIn = false;
            // These flags are cleared synchronously, before the queued UI work runs, so any code
            // that checks bIsLoggedIn in between already sees the user as logged out.
            Shared.LocalSettings.gPwd = null;

            Device.BeginInvokeOnMainThread(async () =>
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    //Set the Nav bar on the main application to the normal color
                    if (App.NavPage != null)
                        App.NavPage.BarBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["SecondaryBackground"];
                }
                                
                // The new sign-in page is placed beneath the current root, so the following
                // PopToHome leaves it as the only page on the stack.
                Detail.Navigation.InsertPageBefore(new ZenlaTix.Views.SignInPage(essentialsWrapper, appFeature), Detail.Navigation.NavigationStack[0]);
                await PopToHome();

                this.Title = ZenlaTix.AppResources.AppName;

                picture.Source = ImageSourceCustom.FromFile("user.png");

                name.Text = "";

            });

            //Send to platform to clichange the main intent.  This is used on the Android platform to change the way the INTENT is handled when someone clicks on a notification.
            DependencyService.Get<IIntent>().MainPartnerChanged();
        }



        /// <summary>
        /// Unwinds the detail stack to its root page and returns false only when an exception was
        /// logged. When the top page's GoToHome returns false, nothing is popped, but the method
        /// still returns true.
        /// </summary>
        async Task<bool> PopToHome()
        {
            try
            {
                
                // With no detail navigation there is nothing to unwind, which counts as success.
                if (Detail == null || Detail.Navigation == null || Detail.Navigation.NavigationStack == null)
                {
                    return true;
                }


                if (Detail.Navigation.NavigationStack.Count > 1)
                {
                    // The top page must implement ILifetimePage; any other page makes this cast
                    // throw, and the method returns false.
                    ILifetimePage lifetimePage = (ILifetimePage)Detail.Navigation.NavigationStack[Detail.Navigation.NavigationStack.Count - 1];

                    this.IsPresented = false;

                    // The top page decides whether leaving is allowed, for example after asking
                    // the user.
                    bool goHome = await lifetimePage.GoToHome();
                    if (goHome)
                    {
                        // On Android, pages are popped one at a time and only the last pop (idx 1)
                        // is animated. A stack of four pops index 3 and index 2 silently, then
                        // index 1 with animation.
                        for (int idx = Detail.Navigation.NavigationStack.Count - 1; idx > 0; idx--)
                        {
                            if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.Android)
                            {
                                if (idx == 1)
                                {
                                    await Detail.Navigation.PopAsync();
                                }
                                else
                                {
                                    await Detail.Navigation.PopAsync(false);
                                }
                            }
                            else
                            {
                                ((ILifetimePage)Detail.Navigation.NavigationStack[idx]).CleanupPage();
                            }
                        }
                    }

                    // On other platforms, each page above the root is only cleaned up in the loop
                    // and then removed here in one unanimated PopToRootAsync.
                    if (goHome && Xamarin.Essentials.DeviceInfo.Platform != Xamarin.Essentials.DevicePlatform.Android)
                    {
                        await Detail.Navigation.PopToRootAsync(false);
                    }
                }
                                
                return true;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "MenuDetailPage.PopToHome", ex.Message,true);
                return false;
            }
        }

        /// <summary>
        /// Closes the flyout on both the success path and the failure path, so a failed unwind
        /// still leaves the menu hidden.
        /// </summary>
        private async void Home_Tapped(object sender, EventArgs e)
        {
            try
            {
                await PopToHome();
                IsPresented = false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "MenuDetailPage.Home_Tapped", ex.Message,true);
                IsPresented = false;
            }
        }
    }
}
