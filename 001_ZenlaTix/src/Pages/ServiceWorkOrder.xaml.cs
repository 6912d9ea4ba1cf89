/*
 * A work-order page that shows the bound work order, collects a customer signature and signer
 * name, and stores the signature as an FSSignatures row tied to the work order's reference keys.
 * The constructor copies those keys from the view model, builds the signature pad, name entry and
 * Share and Submit buttons in code, and appends them to sigStack. Submit saves the signature,
 * producing a report first when auto-attach is set, then closes the page; Share saves whatever the
 * pad holds, always produces a report, then closes. Both handlers check the shared isBusy flag, so
 * a tap while either is running returns at once. Size changes show or hide the header and totals,
 * and the toolbar or an action sheet routes to the view model's commands by platform and RefType.
 */
namespace ZenlaTix.Pages
{
    using System;
    using System.Threading.Tasks;
    using ZenlaTix.REST;
    using SignaturePad.Forms;
    using Xamarin.Forms;

    /// <summary>
    ///     Service work order Page
    /// </summary>
    public partial class ServiceWorkOrder : ContentPage, ILifetimePage
    {
        /// <summary>
        /// The view model's ShowTotals value as it was at construction, kept so OnSizeAllocated can
        /// restore it after landscape layout has forced totals off.
        /// </summary>
        private bool _showTotals;
        /// <summary>
        /// Shared by the Submit and Share handlers; whichever sets it first makes the other's taps
        /// return until the page closes or Submit fails.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Holds the signer's name, copied into each saved signature row and passed to the report.
        /// </summary>
        public CustomEntry Signatory = new CustomEntry
        {
            Style = (Style)Application.Current.Resources["CustomEntryStyle"],
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(2, 0, 5, 0)
        };
        /// <summary>
        /// Built in code rather than XAML and placed into sigStack by the constructor; both button
        /// handlers read its image.
        /// </summary>
        private SignaturePadView sig;
        /// <summary>
        /// Reference keys copied from the view model and written into every signature row; line
        /// suffix and release are stored as text and converted with Shared.GetInteger when saved.
        /// </summary>
        public string RefType;
        public string RefNum;
        public string RefLineSuf;
        public string RefRelease;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ServiceWorkOrder" /> class.
        /// </summary>
        /// <param name="woView">work order view model</param>
        public ServiceWorkOrder(WorkOrderViewModel woView)
        {
            // An empty back-button title means the page pushed on top of this one shows no text
            // beside its back arrow.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            this.InitializeComponent();
            this.BindingContext = woView;

            // Estimates get their own title; otherwise the title stays whatever the XAML sets.
            if (woView.IsEstimate)
            {
                this.Title = AppResources.sEstimate;
            }

            // RefLineSuf is filled from the view model's RefLine property.
            this.RefType = woView.RefType;
            this.RefNum = woView.RefNum;
            this.RefLineSuf = woView.RefLine;
            this.RefRelease = woView.RefRelease;
            this.TotalDetailBtn.ImageSource = ImageSourceCustom.FromFile("more.png");

            this.sig = new SignaturePadView
            {
                HeightRequest = Shared.GetWidth(150, 200, 300),
                StrokeColor = Color.Black,
                BackgroundColor = (Color)Application.Current.Resources["SecondaryBackground"],
                InputTransparent = false,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };
            // Captured before any layout pass, so a landscape pass that sets ShowTotals to false
            // cannot overwrite the value restored in portrait.
            this._showTotals = woView.ShowTotals;
            var submitSignature = new Button
            {
                WidthRequest = 100
            };

            var shareSignature = new Button
            {
                WidthRequest = 100
            };

            submitSignature.Text = AppResources.sSubmit;
            submitSignature.TextColor = (Color)Application.Current.Resources["PrimaryForeground"];
            submitSignature.BackgroundColor = (Color)Application.Current.Resources["PrimaryBackground"];
            submitSignature.Margin = new Thickness(5, 0, 20, 0);
            submitSignature.Clicked += async (a, e) =>
            {
                try
                {
                    // A blank pad is rejected silently here, so Submit never saves an empty
                    // signature; Share does not make this check.
                    if (this.sig.IsBlank || this.isBusy)
                    {
                        return;
                    }

                    this.isBusy = true;
                    // The Submit handler's isBusy flag is set here and cleared only on failure,
                    // when the page stays open so the user can retry; a second tap, or a Share tap,
                    // while the first is still running returns at the check above.
                    System.IO.Stream stream = await this.sig.GetImageStreamAsync(SignatureImageFormat.Png);
                    // If the image stream is null or empty, nothing is saved or reported, but the
                    // page still closes below.
                    if (stream != null && stream.Length > 0)
                    {
                        using (var signatures = new DatabaseIntegration<FSSignatures>(true))
                        {
                            var signature = new FSSignatures
                            {
                                RefNum = this.RefNum,
                                RefType = this.RefType,
                                RemovePostUpload = true,
                                RefLineSuf = Shared.GetInteger(this.RefLineSuf),
                                RefRelease = Shared.GetInteger(this.RefRelease),
                                RowPointer = Guid.NewGuid().ToString(),
                                Name = this.Signatory.Text,
                                SignatureDate = await DependencyService.Get<IIntent>().GetTime(),
                            };
                            // Rewinds the stream before copying so the whole PNG is read from its
                            // start into a buffer sized to its full length.
                            stream.Position = 0;
                            var buff = new byte[stream.Length];
                            stream.Read(buff, 0, Convert.ToInt32(stream.Length));
                            signature.Signature = buff;
                            // When auto-attach is on, the report is generated with the signature
                            // before the row is saved, so a failure in PrintReport skips the save
                            // and the user is told, with the signature left on the pad.
                            if ((Shared.LocalSettings != null) && Shared.LocalSettings.gAutoAttachDocs)
                            {
                                await woView.PrintReport(buff, signature.SignatureDate, true, false, this.Signatory.Text);
                            }

                            // Runs only after any auto-attach report has finished, so the row is
                            // saved last.
                            await signatures.SaveAsync(signature, signature, false, true, false);
                        }
                    }

                    // Reached after a successful save and also when no image was produced; isBusy
                    // stays set because the page is leaving.
                    await this.Navigation.PopAsync();
                }
                catch (System.Exception exception)
                {
                    // On failure the error is logged, isBusy is cleared so Submit or Share can be
                    // tapped again, and the user sees the message while the page stays open.
                    Shared.WriteToLog(true, "ServiceWorkOrder", exception.Message);
                    this.isBusy = false;
                    await this.DisplayAlert(AppResources.sSubmit, exception.Message, AppResources.sOK);
                }
            };

            shareSignature.Text = AppResources.sShare;
            shareSignature.TextColor = (Color)Application.Current.Resources["PrimaryForeground"];
            shareSignature.BackgroundColor = (Color)Application.Current.Resources["PrimaryBackground"];
            shareSignature.Margin = new Thickness(20, 0, 0, 0);
            shareSignature.Clicked += async (a, e) =>
            {
                try
                {
                    // No blank-pad check here: Share proceeds whether or not anything was drawn.
                    if (this.isBusy)
                    {
                        return;
                    }
                    this.isBusy = true;
                    // Stays null when no image stream is produced, and is then passed to
                    // PrintReport as null.
                    byte[] buff = null;
                    System.IO.Stream stream = await this.sig.GetImageStreamAsync(SignatureImageFormat.Png);
                    // Read once so the saved row and the report carry the same signature time.
                    System.DateTime signDate = await DependencyService.Get<IIntent>().GetTime();

                    // Unlike Submit, Share saves the row before producing the report.
                    if (stream != null && stream.Length > 0)
                    {
                        using (var signatures = new DatabaseIntegration<FSSignatures>(true))
                        {
                            var signature = new FSSignatures
                            {
                                RefNum = this.RefNum,
                                RefType = this.RefType,
                                RemovePostUpload = true,
                                RefLineSuf = Shared.GetInteger(this.RefLineSuf),
                                RefRelease = Shared.GetInteger(this.RefRelease),
                                RowPointer = Guid.NewGuid().ToString(),
                                Name = this.Signatory.Text,
                                SignatureDate = signDate,
                            };

                            stream.Position = 0;
                            buff = new byte[stream.Length];
                            stream.Read(buff, 0, Convert.ToInt32(stream.Length));
                            signature.Signature = buff;

                            await signatures.SaveAsync(signature, signature, false, true, false);
                        }
                    }

                    // A report is produced in both branches; only the third argument changes,
                    // following the auto-attach setting, while the fourth is true for Share and
                    // false for Submit.
                    if ((Shared.LocalSettings != null) && Shared.LocalSettings.gAutoAttachDocs)
                    {
                        await woView.PrintReport(buff, signDate, true, true, this.Signatory.Text);
                    }
                    else
                    {
                        await woView.PrintReport(buff, signDate, false, true, this.Signatory.Text);
                    }

                    await this.Navigation.PopAsync();
                }
                catch (System.Exception exception)
                {
                    // Unlike Submit, a failure here is only logged and the page closes without an
                    // alert, so the user cannot retry on this page.
                    Shared.WriteToLog(true, "ServiceWorkOrder", exception.Message);
                    await this.Navigation.PopAsync();
                }
            };

            // Order of the children sets the layout: header label, pad, name label, name entry,
            // then the button row.
            this.sigStack.Children.Add(new Label { Text = AppResources.sSignature, Style = (Style)Application.Current.Resources["CustomHeaderStyle"], Margin = new Thickness(2, 0, 5, 0) });
            this.sigStack.Children.Add(this.sig);

            this.sigStack.Children.Add(new Label { Text = AppResources.sSignatureName, Style = (Style)Application.Current.Resources["CustomHeaderStyle"], Margin = new Thickness(2, 0, 5, 0) });
            this.sigStack.Children.Add(this.Signatory);

            var widthStack = new StackLayout { Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center
            };
            // Share is added first, so it sits to the left of Submit in the centred horizontal
            // row.
            widthStack.Children.Add(shareSignature);
            widthStack.Children.Add(submitSignature);
            this.sigStack.Children.Add(widthStack);
            // Must come after BindingContext is set, since SetupToolbar casts BindingContext to
            // read RefType.
            this.SetupToolbar();
        }

        /// <summary>
        /// shows the correct set of totals
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        protected override void OnSizeAllocated(double width, double height)
        {
            // Any exception during layout is logged and swallowed so a bad cast or property change
            // cannot escape the layout pass.
            try
            {
                base.OnSizeAllocated(width, height);

                // Layout can run before the view model is bound; nothing is toggled until it is.
                if (this.BindingContext == null)
                {
                    return;
                }

                // Portrait or square: the header always shows and totals return to the value
                // captured at construction.
                if (width <= height)
                {
                    this.HeaderFrame.IsVisible = true;
                    ((WorkOrderViewModel)this.BindingContext).ShowTotals = this._showTotals;
                }
                else
                {
                    // In landscape, tablets always hide the header and totals; phones hide them
                    // only if the signature area would come within 100 units of the bottom, e.g.
                    // height 400 with sigStack bottom at 350 gives 450 > 400, so they are hidden.
                    if (Device.Idiom == TargetIdiom.Tablet || this.sigStack.Bounds.Bottom + 100 > height)
                    {
                        this.HeaderFrame.IsVisible = false;
                        ((WorkOrderViewModel)this.BindingContext).ShowTotals = false;
                    }
                    else
                    {
                        this.HeaderFrame.IsVisible = true;
                        ((WorkOrderViewModel)this.BindingContext).ShowTotals = this._showTotals;
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceWorkOrder OnSizeAllocated", ex.Message);
            }
        }

        private void SetupToolbar()
        {
            // UWP gets each action as its own secondary toolbar item; other platforms get one
            // Options item that opens an action sheet.
            if (Device.RuntimePlatform == Device.UWP)
            {
                if (((WorkOrderViewModel)this.BindingContext).RefType == "S")
                {
                    // On UWP the S list always includes the reason/resolution item, whereas the
                    // action sheet offers it only when RefRelease is set.
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sMaterial, null, () => ((WorkOrderViewModel)this.BindingContext).MatlCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sLabor, null, () => ((WorkOrderViewModel)this.BindingContext).LaborCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sMiscellaneous, null, () => ((WorkOrderViewModel)this.BindingContext).MiscCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSReasonResolutions, null, () => ((WorkOrderViewModel)this.BindingContext).ReasonCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sSSSCCIPayWithCreditCard, null, () => ((WorkOrderViewModel)this.BindingContext).AuthCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                }
                else if (((WorkOrderViewModel)this.BindingContext).RefType == "N")
                {
                    this.ToolbarItems.Add(new ToolbarItem(AppResources.sSSSFSReasonResolutions, null, () => ((WorkOrderViewModel)this.BindingContext).ReasonCommand.Execute(null), ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                // The lambda passes this page and a new EventArgs just to reuse the
                // MoreOptions_Clicked handler.
                this.ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => this.MoreOptions_Clicked(this, new EventArgs()), ToolbarItemOrder.Default, 0) { IconImageSource = ImageSource.FromFile("morevertical.png") });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // On iOS the main page's gesture is turned off while this page is showing;
            // OnDisappearing turns it back on, so the two must stay paired.
            if (Device.RuntimePlatform == Device.iOS)
            {
                ((MenuDetailPage)Application.Current.MainPage).IsGestureEnabled = false;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (Device.RuntimePlatform == Device.iOS)
            {
                ((MenuDetailPage)Application.Current.MainPage).IsGestureEnabled = true;
            }
        }

        /// <summary>
        /// The action sheet returns the chosen button's text, so each choice is matched by
        /// comparing it with the same resource string used to build the sheet; Cancel or dismissal
        /// matches nothing and does nothing.
        /// </summary>
        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (((WorkOrderViewModel)this.BindingContext).RefType == "S")
                {
                    string option;
                    // The reason/resolution choice appears only when RefRelease is non-null; the
                    // other four choices are always offered for S.
                    if (((WorkOrderViewModel)this.BindingContext).RefRelease != null)
                    {
                        option = await this.DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sMaterial, AppResources.sLabor, AppResources.sMiscellaneous, AppResources.sSSSFSReasonResolutions, AppResources.sSSSCCIPayWithCreditCard);
                    }
                    else
                    {
                        option = await this.DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sMaterial, AppResources.sLabor, AppResources.sMiscellaneous, AppResources.sSSSCCIPayWithCreditCard);
                    }

                    if (option == AppResources.sMaterial)
                    {
                        ((WorkOrderViewModel)this.BindingContext).MatlCommand.Execute(null);
                    }
                    else if (option == AppResources.sLabor)
                    {
                        ((WorkOrderViewModel)this.BindingContext).LaborCommand.Execute(null);
                    }
                    else if (option == AppResources.sMiscellaneous)
                    {
                        ((WorkOrderViewModel)this.BindingContext).MiscCommand.Execute(null);
                    }
                    else if (option == AppResources.sSSSFSReasonResolutions)
                    {
                        ((WorkOrderViewModel)this.BindingContext).ReasonCommand.Execute(null);
                    }
                    else if (option == AppResources.sSSSCCIPayWithCreditCard)
                    {
                        ((WorkOrderViewModel)this.BindingContext).AuthCommand.Execute(null);
                    }
                }
                else if (((WorkOrderViewModel)this.BindingContext).RefType == "N")
                {
                    // For N only the reason/resolution choice is offered; any other RefType gets
                    // no sheet at all.
                    string option = await this.DisplayActionSheet(null, AppResources.sCancel, null, AppResources.sSSSFSReasonResolutions);
                    if (option == AppResources.sSSSFSReasonResolutions)
                    {
                        ((WorkOrderViewModel)this.BindingContext).ReasonCommand.Execute(null);
                    }
                }
            }
            catch (System.Exception exception)
            {
                Shared.WriteToLog(true, "WorkOrder Options", exception.Message);
            }
        }

        /// <inheritdoc />
        public void CleanupPage()
        {
            // Cleanup is skipped when no view model is bound, so this can be called before binding
            // without a null cast.
            if (this.BindingContext != null)
            {
                ((WorkOrderViewModel)this.BindingContext).Cleanup();
            }
        }

        /// <summary>
        /// Always reports true, with nothing to wait for.
        /// </summary>
        public Task<bool> GoToHome()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Setting SelectedItem to null below fires this handler again with a null item, which the
        /// early return absorbs.
        /// </summary>
        private void TransList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (this.TransList.SelectedItem == null)
            {
                return;
            }

            ((WorkOrderViewModel)this.BindingContext).SpecificTranCommand.Execute(this.TransList.SelectedItem);
            // Clearing the selection lets the same row be tapped again and open the same
            // transaction.
            this.TransList.SelectedItem = null;
        }
    }
}
