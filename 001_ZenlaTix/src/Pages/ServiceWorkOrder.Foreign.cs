// Foreign code kept out of the build (README, "Foreign code kept out of the build"): members of
// another page that shares the name ServiceWorkOrder, moved from
// ServiceWorkOrder.WorkOrderTemplate.cs. They fill a sales-transaction form (CSTranService.RestSvcTran,
// FormHelper, Global, LogManager, lkupSite, txtHeader... controls) that this project does not have.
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
        /// Builds the page and, when a transaction is passed, fills the header fields, the pickers,
        /// the totals and the work-order list from it. With no transaction, the controls keep what
        /// the layout gave them.
        /// </summary>
        public ServiceWorkOrder(CSTranService.RestSvcTran tran = null)
        {
            try
            {
                // InitializeComponent runs inside the try, so if it throws, the error is only
                // logged and the page is left without its controls.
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
                        // The short date alone, in the culture's form.
                        txtHeaderPromiseDate.Text = $"{tran.PromiseDate:d}";
                    }
                    else
                    {
                        txtHeaderPromiseDate.Text = "";
                    }
                    FormHelper.SetCollectionItem(cboTransShipTo, tran.ShipToCode, 0);
                    FormHelper.SetCollectionItem(cboTransSoldTo, tran.SoldToCode, 0);
                    FormHelper.SetCollectionItem(cboTransWhse, tran.Whse, 0);
                    txtHeaderTerms.Text = tran.Terms;
                    // The sign of the transaction's own TotalTax is flipped in place unless it
                    // holds Global.MissingValue. The object passed in is changed, so each pass
                    // over the same object flips the sign once more.
                    if (tran.TotalTax != Global.MissingValue)
                        tran.TotalTax = -1 * tran.TotalTax;
                    FormHelper.SetCollectionItem(cboTaxSchedule, tran.TaxSchedule);
                    // The "c" format shows each total as currency in the current culture.
                    txtTotalTax.Text = $"{tran.TotalTax:c}";
                    txtTotalSale.Text = $"{tran.TotalSale:c}";
                    txtTotalParts.Text = $"{tran.TotalParts:c}";
                    txtTotalService.Text = $"{tran.TotalService:c}";
                    txtTotalLabor.Text = $"{tran.TotalLabor:c}";

                    // The labels of every charge line of every service call are filled from the
                    // transaction before the list is given the calls to show.
                    tran.ServiceCalls.ForEach(gg => gg.ChargeLinesV2.ForEach(hh => hh.PopulateLabels(tran)));
                    lstWorkOrders.ItemsSource = tran.ServiceCalls;
                }
            }
            catch (Exception ex)
            {
                // Any failure while filling is logged, and the fields already set keep their
                // values.
                LogManager.Log(ex);
            }
        }

        // This function builds the screen fields from the object 
        public void SetTransFromObject(CSTranService.RestSvcTran tran)
        {
            // Fills the same fields as the constructor, but chooses each picker entry itself
            // rather than through FormHelper.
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
                    txtHeaderPromiseDate.Text = $"{tran.PromiseDate:d}";
                }
                else
                {
                    txtHeaderPromiseDate.Text = "";
                }

                // An empty or null code clears the picker by setting its index to -1.
                if (!string.IsNullOrEmpty(tran.ShipToCode))
                {
                    // Picks the first entry that contains the code as a substring. For example,
                    // the code "A1" matches "A10" when "A10" comes before "A1" in the list, and a
                    // code that is in no entry gives -1, which clears the picker.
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

                // As in the constructor, TotalTax is negated in place unless it is
                // Global.MissingValue, before the tax schedule is chosen and the totals are shown.
                if (tran.TotalTax != Global.MissingValue)
                    tran.TotalTax = -1 * tran.TotalTax;
                if (!string.IsNullOrEmpty(tran.TaxSchedule))
                {
                    // The tax schedule is matched in the same way as the other pickers: the first
                    // entry containing the code is chosen, and -1 when no entry contains it.
                    cboTaxSchedule.SelectedIndex = tran.TaxSchedules.FindIndex(delegate (string s) { return s.Contains(tran.TaxSchedule); });
                }
                else
                {
                    cboTaxSchedule.SelectedIndex = -1;
                }
                // The totals are shown as currency in the current culture, after the tax sign has
                // been set above.
                txtTotalTax.Text = $"{tran.TotalTax:c}";
                txtTotalSale.Text = $"{tran.TotalSale:c}";
                txtTotalParts.Text = $"{tran.TotalParts:c}";
                txtTotalService.Text = $"{tran.TotalService:c}";
                txtTotalLabor.Text = $"{tran.TotalLabor:c}";

                lstWorkOrders.ItemsSource = _tran.ServiceCalls;

            }
            catch (Exception ex)
            {
                // Errors are only logged; the fields set before the failure keep their new values
                // and the rest keep their old ones.
                LogManager.Log(ex);
            }
        }
    }
}
