/*
 * Builds and runs a detail page for one appointment, using the view model's current appointment
 * and its list of custom device fields. The constructor adds a label and an input for each custom
 * field, sets the binding context, and builds the toolbar. On UWP the toolbar lists one command
 * per entry. On other platforms it has a single options button that opens an action sheet with the
 * same choices. OnAppearing attaches event handlers and a "UIUpdate" subscription, and CleanupPage
 * detaches them and clears the current appointment. Back navigation saves first and leaves the
 * page only when the save succeeds, with a semaphore so that only one save-and-leave runs at a
 * time.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class AppointmentDetail : ContentPage, ILifetimePage
    {
        #region Fields

        /// <summary>
        /// A gate with a single slot around back navigation. OnBackButtonPressedAsync waits only 1
        /// ms for it, so a second back press during a save is dropped instead of queued.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Property names separated by pipes. A custom field is made visible only when it has
        /// BaseOverride set and its Property exactly equals one of these entries.
        /// </summary>
        private string visibleProps = "RefType|RefNum|Description|Hrs|SchedDate|PartnerId|ApptStat|Complete|NotesSubject|Notes";

        #endregion

        #region Constructors

        /// <summary>
        /// ApptView must in practice be an AppointmentViewModel. Every other method casts
        /// BindingContext to that class, and the cast throws for any other implementation of the
        /// interface.
        /// </summary>
        public AppointmentDetail(IAppointmentViewModel ApptView)
        {
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();

            // This is declared once, but it is reset for each field that gets an input, so no
            // field inherits the previous field's visibility.
            bool visible = false;

            foreach (SLMobileDeviceFields sLMobileDeviceFields in ApptView.CustomFields)
            {
                // A field with a null or empty Caption gets no label, but it can still get an
                // input below.
                if (!string.IsNullOrEmpty(sLMobileDeviceFields.Caption))
                {
                    this.CustomStack.Children.Add(Shared.AddCustomLabel(sLMobileDeviceFields, 12));
                }

                // Fields with no LocalProperty get at most a label and no input.
                if (sLMobileDeviceFields.LocalProperty != null)
                {
                    visible = false;
                    // The check splits the list and compares whole entries. Property "Hrs" with
                    // BaseOverride true gives visible = true. "Hour" gives false, because it only
                    // partly matches an entry. "Hrs" with BaseOverride false also gives false.
                    if (sLMobileDeviceFields.BaseOverride && visibleProps.Split('|').Contains(sLMobileDeviceFields.Property))
                        visible = true;

                    // The field binds under "CurrentAppt" and is tied to "CurrentAppt.Complete"
                    // through the converter looked up by key in this page's resources. The numbers
                    // 12 and 20 are passed through to Shared unchanged.
                    this.CustomStack.Children.Add(Shared.AddCustomField(sLMobileDeviceFields, "CurrentAppt", visible,
                            20, "CurrentAppt.Complete", (IValueConverter)Resources["vtbci"]));
                }
            }

            // The binding context is set after the custom fields are added to CustomStack, so the
            // new fields and the XAML controls receive it at the same time.
            BindingContext = ApptView;

            btnCustomer.ImageSource = ImageSourceCustom.FromFile("more.png");
            btnAddr.ImageSource = ImageSourceCustom.FromFile("mappin.png");
            btnPhone.ImageSource = ImageSourceCustom.FromFile("phone.png");
            btnReference.ImageSource = ImageSourceCustom.FromFile("more.png");

            // This must come after BindingContext is assigned, because the UWP branch of
            // SetupToolbar reads CurrentAppt and ChildCollections from it.
            SetupToolbar();
        }

        #endregion

        #region Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscriptions and event handlers are attached only when an appointment is present.
            // Any set left from an earlier call of OnAppearing is removed first, so CleanupPage
            // detaches the only set.
            if (BindingContext != null)
            {
                if (((AppointmentViewModel)BindingContext).CurrentAppt != null)
                {
                    MessagingCenter.Unsubscribe<string>(this, "UIUpdate");
                    // Any "UIUpdate" message with a string sender rebuilds the toolbar from the
                    // current RefType and ChildCollections.
                    MessagingCenter.Subscribe<string>(this, "UIUpdate", (sender) =>
                    {
                        SetupToolbar();
                    });

                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefTypeChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_RefTypeChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefTypeChanged += ((AppointmentViewModel)BindingContext).CurrentAppt_RefTypeChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefNumChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_RefNumChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefNumChanged += ((AppointmentViewModel)BindingContext).CurrentAppt_RefNumChanged;

                    ((AppointmentViewModel)BindingContext).CurrentAppt.ApptStatChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_ApptStatChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.ApptStatChanged += ((AppointmentViewModel)BindingContext).CurrentAppt_ApptStatChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.CompleteChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_CompleteChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.CompleteChanged += ((AppointmentViewModel)BindingContext).CurrentAppt_CompleteChanged;
                }
            }
        }


        /// <summary>
        /// Rebuilds the toolbar on the main thread, because it is also called from the messaging
        /// callback. The toolbar is cleared first, so repeated calls replace the items instead of
        /// adding duplicates.
        /// </summary>
        private void SetupToolbar()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                ToolbarItems.Clear();

                // UWP shows every command as a secondary toolbar item. Other platforms get one
                // options button, and MoreOptions_Clicked builds the choices when it is tapped.
                if (Xamarin.Forms.Device.RuntimePlatform == Device.UWP)
                {
                    if (BindingContext != null)
                    {
                        // If CurrentAppt is null, the null-conditional makes both RefType tests
                        // false, and only the child collection items below are added.
                        if (((AppointmentViewModel)BindingContext).CurrentAppt?.RefType == "S")
                        {
                            // RefType "S" gets six fixed items: lines, operations, material,
                            // labor, miscellaneous, and estimate. Estimate runs SignOffCommand
                            // with true.
                            ToolbarItems.Add(new ToolbarItem(AppResources.sLines, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).LineCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));

                            ToolbarItems.Add(new ToolbarItem(AppResources.sOperations, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).OperCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));

                            ToolbarItems.Add(new ToolbarItem(AppResources.sMaterial, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).MatlCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));

                            ToolbarItems.Add(new ToolbarItem(AppResources.sLabor, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).LaborCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));

                            ToolbarItems.Add(new ToolbarItem(AppResources.sMiscellaneous, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).MiscCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));

                            ToolbarItems.Add(new ToolbarItem(AppResources.sEstimate, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).SignOffCommand.Execute(true);
                            }, ToolbarItemOrder.Secondary));
                        }
                        else if (((AppointmentViewModel)BindingContext).CurrentAppt?.RefType == "N")
                        {
                            ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSReasonResolutions, null, () =>
                            {
                                ((AppointmentViewModel)BindingContext).ReasonCommand.Execute(null);
                            }, ToolbarItemOrder.Secondary));
                        }
                        // Each foreach iteration captures its own custom, so each toolbar item
                        // sends its own ListCaption to ChildCommand.
                        if (((AppointmentViewModel)BindingContext).ChildCollections.Count > 0)
                        {
                            foreach (SLMobileDeviceChildIDOs custom in ((AppointmentViewModel)BindingContext).ChildCollections)
                            {
                                ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () =>
                                {
                                    ((AppointmentViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption);
                                }, ToolbarItemOrder.Secondary));
                            }
                        }
                    }
                }
                else
                {
                    // A single primary item at priority 0 with an icon. It calls the same handler
                    // the action sheet path uses.
                    ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () =>
                    {
                        MoreOptions_Clicked(this, new EventArgs());
                    }, ToolbarItemOrder.Default, 0) { IconImageSource = (FileImageSource)ImageSource.FromFile("morevertical.png") });

                }
            });

        }

        /// <summary>
        /// Builds the action sheet from RefType and ChildCollections, then maps the chosen text
        /// back to a view model command. It does nothing when BindingContext or CurrentAppt is
        /// null.
        /// </summary>
        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            if (BindingContext != null)
            {
                if (((AppointmentViewModel)BindingContext).CurrentAppt != null)
                {
                    if (((AppointmentViewModel)BindingContext).CurrentAppt.RefType == "S")
                    {
                        List<string> buttons = new List<string>() { AppResources.sLines, AppResources.sOperations, AppResources.sMaterial, AppResources.sLabor, AppResources.sMiscellaneous, AppResources.sEstimate };

                        if (((AppointmentViewModel)BindingContext).ChildCollections.Count > 0)
                        {
                            foreach (SLMobileDeviceChildIDOs custom in ((AppointmentViewModel)BindingContext).ChildCollections)
                            {
                                buttons.Add(custom.ListCaption);
                            }
                        }
                        // The result is the chosen button text, the cancel text, or null when the
                        // sheet is dismissed.
                        string selection = await DisplayActionSheet(null, AppResources.sCancel, null, buttons.ToArray());

                        // Fixed captions are checked before child captions. A child collection
                        // whose ListCaption equals a fixed caption therefore runs the fixed
                        // command, not ChildCommand.
                        if (selection == AppResources.sMaterial)
                        {
                            ((AppointmentViewModel)BindingContext).MatlCommand.Execute(null);
                        }
                        else if (selection == AppResources.sLabor)
                        {
                            ((AppointmentViewModel)BindingContext).LaborCommand.Execute(null);
                        }
                        else if (selection == AppResources.sMiscellaneous)
                        {
                            ((AppointmentViewModel)BindingContext).MiscCommand.Execute(null);
                        }
                        else if (selection == AppResources.sEstimate)
                        {
                            ((AppointmentViewModel)BindingContext).SignOffCommand.Execute(true);
                        }
                        else if (selection == AppResources.sLines)
                        {
                            ((AppointmentViewModel)BindingContext).LineCommand.Execute(null);
                        }
                        else if (selection == AppResources.sOperations)
                        {
                            ((AppointmentViewModel)BindingContext).OperCommand.Execute(null);
                        }
                        else if (selection != null && selection != AppResources.sCancel)
                        {
                            ((AppointmentViewModel)BindingContext).ChildCommand.Execute(selection);
                        }
                    }
                    else if (((AppointmentViewModel)BindingContext).CurrentAppt.RefType == "N")
                    {
                        // For RefType "N", reasons and resolutions comes first, followed by any
                        // child collection captions.
                        List<string> buttons = new List<string>() { AppResources.sSSSFSReasonsResolutions };

                        if (((AppointmentViewModel)BindingContext).ChildCollections.Count > 0)
                        {
                            foreach (SLMobileDeviceChildIDOs custom in ((AppointmentViewModel)BindingContext).ChildCollections)
                            {
                                buttons.Add(custom.ListCaption);
                            }
                        }
                        string selection = await DisplayActionSheet(null, AppResources.sCancel, null, buttons.ToArray());

                        if (selection == AppResources.sSSSFSReasonsResolutions)
                        {
                            ((AppointmentViewModel)BindingContext).ReasonCommand.Execute(null);
                        }
                        else if (selection != null && selection != AppResources.sCancel)
                        {
                            ((AppointmentViewModel)BindingContext).ChildCommand.Execute(selection);
                        }
                    }
                    else if (((AppointmentViewModel)BindingContext).ChildCollections.Count > 0)
                    {
                        List<string> buttons = new List<string>();

                        foreach (SLMobileDeviceChildIDOs custom in ((AppointmentViewModel)BindingContext).ChildCollections)
                        {
                            buttons.Add(custom.ListCaption);
                        }
                        string selection = await DisplayActionSheet(null, AppResources.sCancel, null, buttons.ToArray());

                        // Only null and cancel are filtered out, so every other result is treated
                        // as a child collection caption.
                        if (selection != null && selection != AppResources.sCancel)
                        {
                            ((AppointmentViewModel)BindingContext).ChildCommand.Execute(selection);
                        }
                    }
                    else
                    {
                        Shared.DoToast(AppResources.sNotApplicable);
                    }
                }
            }
        }

        /// <summary>
        /// Saves through the view model and pops the page only when Save(false) returns true. The
        /// result is true only when the save succeeded. It is false when the save failed, when
        /// another call held the gate, or when an exception was thrown.
        /// </summary>
        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // The 1 ms timeout means a call made while another is saving returns false at
                // once.
                if (await semaphore.WaitAsync(1))
                {
                    // A failed save keeps the user on this page. The gate is still released so a
                    // later back press can retry.
                    if (await ((AppointmentViewModel)BindingContext).Save(false))
                    {
                        // The pop happens only when the navigation stack has pages. A save that
                        // succeeds with an empty stack still returns true.
                        if (Navigation?.NavigationStack?.Count > 0)
                        {
                            await Navigation.PopAsync();
                        }
                        // The release happens after PopAsync finishes, so a back press during the
                        // pop animation is still dropped.
                        semaphore.Release();

                        return true;

                    }
                    else
                    {
                        semaphore.Release();

                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The log entry is labelled with the runtime type name plus
                // "-OnBackButtonPressed".
                Shared.WriteToLog(false, $"{ this.GetType()?.ToString()}-OnBackButtonPressed", ex.Message);

                semaphore?.Release();
                return false;
            }
        }

        /// <summary>
        /// Returning true stops the platform's default back handling right away. The save and pop
        /// run later on the main thread, and their result is discarded.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {

            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });

            return true;
        }

        /// <summary>
        /// Saves without navigating and reports whether the save succeeded. Any exception is logged
        /// and reported as false.
        /// </summary>
        public async Task<bool> GoToHome()
        {
            try
            {
                return await ((AppointmentViewModel)BindingContext).Save(false);
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "AppointmentDetail.GoToHome", ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Undoes what OnAppearing attached, then sets CurrentAppt to null whenever a binding
        /// context exists, even if it was already null.
        /// </summary>
        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                if (((AppointmentViewModel)BindingContext).CurrentAppt != null)
                {
                    // The unsubscribe is posted to the main thread, while the event handlers below
                    // are detached at once in the calling thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessagingCenter.Unsubscribe<string>(this, "UIUpdate");
                    });

                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefTypeChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_RefTypeChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.RefNumChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_RefNumChanged;

                    ((AppointmentViewModel)BindingContext).CurrentAppt.ApptStatChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_ApptStatChanged;
                    ((AppointmentViewModel)BindingContext).CurrentAppt.CompleteChanged -= ((AppointmentViewModel)BindingContext).CurrentAppt_CompleteChanged;
                }
                ((AppointmentViewModel)BindingContext).CurrentAppt = null;
            }
        }
        #endregion
    }
}
