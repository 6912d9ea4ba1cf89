using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceWorkOrder : ContentPage, ILifetimePage
    {
        /// <summary>
        /// Fills the header fields and the service-call list from tran. With no tran, only the XAML
        /// layout is built and every field keeps its designer default.
        /// </summary>
        public ServiceWorkOrder(CSTranService.RestSvcTran tran = null)
        {
            // Any failure while filling fields is only logged, so the page still opens with
            // whatever fields were set before the failure.
            try
            {
                InitializeComponent();


                if (tran != null)
                {
                    lkupSite.Text = tran.Site;
                    txtHeaderFob.Text = tran.Fob;
                    txtHeaderSoldToName.Text = tran.SoldToName;
                    txtHeaderSoldToAddress.Text = tran.SoldToAddr;
                    txtHeaderShipToName.Text = tran.ShipToName;
                    txtHeaderShipToAddress.Text = tran.ShipToAddr;
                    txtHeaderDocDate.Date = tran.TransDate;
                    if (tran.PromiseDate != null)
                    {
                        // Keeps just the first ten characters of the default ToString text. This
                        // assumes the date part fills those ten characters, so a culture with a
                        // shorter date form would also pick up part of the time.
                        txtHeaderPromiseDate.Text = tran.PromiseDate.ToString().Substring(0, 10);
                    }
                    else
                    {
                        txtHeaderPromiseDate.Text = "";
                    }
                    FormHelper.SetCollectionItem(cboTransShipTo, tran.ShipToCode, 0);
                    FormHelper.SetCollectionItem(cboTransSoldTo, tran.SoldToCode, 0);
                    FormHelper.SetCollectionItem(cboTransWhse, tran.Whse, 0);
                    txtHeaderTerms.Text = tran.Terms;
                    // Flips the sign of the tax total on the tran object itself, so the change
                    // stays with the caller's object. The missing-value marker is left alone so
                    // that it is not turned into some other number.
                    if (tran.TotalTax != Global.MissingValue)
                        tran.TotalTax = -1 * tran.TotalTax;
                    // Unlike the calls above, no third argument is passed here, so this call takes
                    // the helper's default for that parameter.
                    FormHelper.SetCollectionItem(cboTaxSchedule, tran.TaxSchedule);
                    txtTotalTax.Text = $"{tran.TotalTax:c}";
                    txtTotalSale.Text = $"{tran.TotalSale:c}";
                    txtTotalParts.Text = $"{tran.TotalParts:c}";
                    txtTotalService.Text = $"{tran.TotalService:c}";
                    txtTotalLabor.Text = $"{tran.TotalLabor:c}";

                    // Every charge line gets its labels built from the whole transaction before
                    // the list is bound, so the cells can show them once the list is drawn.
                    tran.ServiceCalls.ForEach(gg => gg.ChargeLinesV2.ForEach(hh => hh.PopulateLabels(tran)));
                    lstWorkOrders.ItemsSource = tran.ServiceCalls;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log(ex);
            }
        }

        // This function builds the screen fields from the object 
        public void SetTransFromObject(CSTranService.RestSvcTran tran)
        {
            try
            {
                lkupSite.Text = tran.Site;
                txtHeaderFob.Text = tran.Fob;
                txtHeaderSoldToName.Text = tran.SoldToName;
                txtHeaderSoldToAddress.Text = tran.SoldToAddr;
                txtHeaderShipToName.Text = tran.ShipToName;
                txtHeaderShipToAddress.Text = tran.ShipToAddr;
                txtHeaderDocDate.Date = tran.TransDate;
                if (tran.PromiseDate != null)
                {
                    txtHeaderPromiseDate.Text = tran.PromiseDate.ToString().Substring(0, 10);
                }
                else
                {
                    txtHeaderPromiseDate.Text = "";
                }

                if (!string.IsNullOrEmpty(tran.ShipToCode))
                {
                    // The first entry that contains the code as a substring is selected, so a
                    // short code can match a longer entry that comes earlier in the list.
                    // FindIndex gives -1 when nothing matches, and that leaves the picker empty.
                    cboTransShipTo.SelectedIndex = tran.ShipToCodes.FindIndex(delegate (string s) { return s.Contains(tran.ShipToCode); });
                }
                else
                {
                    cboTransShipTo.SelectedIndex = -1;
                }

                if (!string.IsNullOrEmpty(tran.SoldToCode))
                {
                    cboTransSoldTo.SelectedIndex = tran.SoldToCodes.FindIndex(delegate (string s) { return s.Contains(tran.SoldToCode); });
                }
                else
                {
                    cboTransSoldTo.SelectedIndex = -1;
                }

                if (!string.IsNullOrEmpty(tran.Whse))
                {
                    cboTransWhse.SelectedIndex = tran.Whses.FindIndex(delegate (string s) { return s.Contains(tran.Whse); });
                }
                else
                {
                    cboTransWhse.SelectedIndex = -1;
                }
                txtHeaderTerms.Text = tran.Terms;

                // Calling this twice on the same object flips the tax sign back again, because the
                // negation is written into the tran object.
                if (tran.TotalTax != Global.MissingValue)
                    tran.TotalTax = -1 * tran.TotalTax;
                // This has no empty check like the pickers above, so the code relies on
                // TaxSchedule being set before it gets here.
                cboTaxSchedule.SelectedIndex = tran.TaxSchedules.FindIndex(delegate (string s) { return s.Contains(tran.TaxSchedule); });
                txtTotalTax.Text = $"{tran.TotalTax:c}";
                txtTotalSale.Text = $"{tran.TotalSale:c}";
                txtTotalParts.Text = $"{tran.TotalParts:c}";
                txtTotalService.Text = $"{tran.TotalService:c}";
                txtTotalLabor.Text = $"{tran.TotalLabor:c}";

                // The list is bound from the _tran field, not the tran parameter, so it shows
                // whatever _tran holds when this runs.
                lstWorkOrders.ItemsSource = _tran.ServiceCalls;

            }
            catch (Exception ex)
            {
                LogManager.Log(ex);
            }
        }

        // Builds the cell shown for each service call in the list
        private DataTemplate CreateWorkOrderTemplate()
        {
            return new DataTemplate(() =>
            {
                var frame = new Frame();
                frame.SetDynamicResource(VisualElement.StyleProperty, "CustomFrameStyle");

                var stack = new StackLayout();
                stack.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");
                stack.Margin = new Thickness(5, 0, 0, 0);

                var lblDate = new Label();
                lblDate.SetBinding(Label.TextProperty, new Binding("TransDate", stringFormat: "{0:d}"));
                lblDate.SetDynamicResource(VisualElement.StyleProperty, "CustomHeaderStyle");
                // The date line is shown only when HasDate is true, so a service call without a
                // date leaves no blank header line.
                lblDate.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDate", converter: FindConverter("vtbc")));
                stack.Children.Add(lblDate);

                var lblCode = new Label();
                lblCode.SetBinding(Label.TextProperty, new Binding("Code"));
                lblCode.SetDynamicResource(VisualElement.StyleProperty, "CustomHeaderStyle");
                stack.Children.Add(lblCode);

                var lblDescription = new Label();
                lblDescription.SetBinding(Label.TextProperty, new Binding("Description"));
                lblDescription.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                stack.Children.Add(lblDescription);

                var qtyStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                // The quantity row is bound to Project through the "vtbci" converter, while the
                // date line uses "vtbc".
                qtyStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Project", converter: FindConverter("vtbci")));

                var lblQtyCaption = new Label();
                // The caption is translated once, when the cell is created, and does not follow a
                // later change of language.
                lblQtyCaption.Text = (string)new TranslateExtension { Text = "sQuantity_colon" }.ProvideValue(null);
                lblQtyCaption.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                qtyStack.Children.Add(lblQtyCaption);

                var lblQty = new Label();
                lblQty.SetBinding(Label.TextProperty, new Binding("Qty", stringFormat: "{0:N}"));
                lblQty.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                qtyStack.Children.Add(lblQty);
                stack.Children.Add(qtyStack);

                var priceStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.EndAndExpand };
                priceStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("ProjTran", converter: FindConverter("vtbci")));

                var lblPriceCaption = new Label();
                lblPriceCaption.Text = (string)new TranslateExtension { Text = "sExtendedPrice_colon" }.ProvideValue(null);
                lblPriceCaption.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                lblPriceCaption.HorizontalTextAlignment = TextAlignment.End;
                priceStack.Children.Add(lblPriceCaption);

                var lblExtPrice = new Label();
                lblExtPrice.SetBinding(Label.TextProperty, new Binding("ExtPrice", stringFormat: "{0:c}"));
                lblExtPrice.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelStyle");
                lblExtPrice.HorizontalTextAlignment = TextAlignment.End;
                priceStack.Children.Add(lblExtPrice);
                stack.Children.Add(priceStack);

                frame.Content = stack;
                return new ViewCell { View = frame };
            });
        }

        /// <summary>
        /// Looks on the page first and then in the application resources. It returns null if
        /// neither has the key or the value there is not a converter, and the binding then runs
        /// with no converter.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value as IValueConverter;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }
}
