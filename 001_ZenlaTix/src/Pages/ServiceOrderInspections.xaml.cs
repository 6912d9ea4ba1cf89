/*
 * Shows a drill-down list of service order inspections that moves from section rows to item rows
 * to task rows, driven by level flags on the view model used as binding context. Tapping a row
 * stores it as the current inspect, advances the flags and asks the view model to reload, or at
 * task level opens a task page that shares the same view model. After each reload the view model
 * raises RefreshCompleted, and the page scrolls to the row whose Sequence matches a stored one.
 * Pull-to-refresh downloads data behind an IsBusy guard.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;

namespace ZenlaTix.Pages
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public partial class ServiceOrderInspections : ContentPage, ILifetimePage
    {
        //Constructor
        public ServiceOrderInspections(ServiceOrderInspectionViewModel inspects)
        {
            // An empty title means pages pushed on top of this one show no text on the back
            // button.
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();
            BindingContext = inspects;
            // The handler reads BindingContext, so it is hooked up only after the context is
            // assigned.
            inspects.RefreshCompleted += Inspects_RefreshCompleted;
        }

        private void Inspects_RefreshCompleted(object sender, EventArgs e)
        {
            try
            {
                if (BindingContext != null)
                {
                    // A Sequence of zero means there is no row to return to, so scrolling only
                    // happens at task level with a non-zero value.
                    if (((ServiceOrderInspectionViewModel)BindingContext).TaskLevel && ((ServiceOrderInspectionViewModel)BindingContext).Sequence != 0)
                    {
                        foreach (FSSROInspects inspect in ((ServiceOrderInspectionViewModel)BindingContext).SROInspects)
                        {
                            // For example, with Sequence 3 the first inspect whose Sequence is 3
                            // is scrolled into view, and Sequence is reset to 0 so later refreshes
                            // do not jump back to it.
                            if (inspect.Sequence == ((ServiceOrderInspectionViewModel)BindingContext).Sequence)
                            {
                                // Passing false scrolls without animation.
                                List.ScrollTo(inspect, ScrollToPosition.MakeVisible, false);
                                ((ServiceOrderInspectionViewModel)BindingContext).Sequence = 0;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderInspections RefreshCompleted", ex.Message);
            }
        }

        /// <summary>
        /// If Level is Section, then select the section and load the item level items
        /// Else if Level is Item, then select the item and load the list of Inspection Tasks
        /// Else if Level is Task, then go to Task Page
        /// </summary>
        private async void ListView_OnItemSelected(Object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // Clearing SelectedItem at the end of this handler raises the event again with no
                // selection, and this return ignores that call.
                if (List.SelectedItem == null)
                {
                    return;
                }

                //Current inspect was selected
                ((ServiceOrderInspectionViewModel)BindingContext).CurrentInspect = (FSSROInspects) List.SelectedItem;

                // Each tap moves one level down, from section to item or from item to task, and
                // refresh(true) reloads the list for the CurrentInspect just chosen.
                if (((ServiceOrderInspectionViewModel)BindingContext).SectionLevel)
                {
                    //Selecting a section
                    ((ServiceOrderInspectionViewModel)BindingContext).SectionLevel = false;
                    ((ServiceOrderInspectionViewModel)BindingContext).ItemLevel = true;
                    ((ServiceOrderInspectionViewModel)BindingContext).IsChild = true;
                    await ((ServiceOrderInspectionViewModel)BindingContext).refresh(true);
                }
                else if (((ServiceOrderInspectionViewModel)BindingContext).ItemLevel)
                {
                    //Selecting an item.
                    ((ServiceOrderInspectionViewModel)BindingContext).ItemLevel = false;
                    ((ServiceOrderInspectionViewModel)BindingContext).TaskLevel = true;
                    ((ServiceOrderInspectionViewModel)BindingContext).IsChild = true;
                    await ((ServiceOrderInspectionViewModel)BindingContext).refresh(true);
                }
                else if (((ServiceOrderInspectionViewModel)BindingContext).TaskLevel)
                {
                    //Selecting an inspection task.
                    await Navigation.PushAsync(new ServiceOrderInspectionTask((ServiceOrderInspectionViewModel)BindingContext));
                }

                // Clearing the selection lets the same row be tapped again after returning from a
                // pushed page.
                List.SelectedItem = null;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderInspections ItemSelected", ex.Message);
            }
        }

        //pull down refresh handler
        private async void ListRefresh(object sender, EventArgs e)
        {
            var bSyncData = false;

            if (sender != null)
            {
                // Only an exact ListView sender, which is the pull-down gesture, triggers a data
                // download. Any other sender just runs the busy and spinner reset.
                if (sender.GetType() == typeof(ListView))
                {
                    bSyncData = true;
                }
            }

            await DoRefresh(bSyncData);
        }

        private void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext == null)
            {
                return;
            }

            // Adds the view model's custom fields to the view whose binding context changed.
            Shared.AddCustomStackToList(sender, ((ServiceOrderInspectionViewModel)BindingContext).CustomFields);
        }

        //refresh button action
        private async Task<bool> DoRefresh(bool bSync = false)
        {
            //this will prevent double taps from performing refresh
            //more than once.
            if (IsBusy)
            {
                // A second tap during a refresh returns at once, still reporting true.
                return true;
            }

            // The busy flag stays set while the download runs. If the download throws, the error
            // is logged and the flag and the spinner are still reset.
            IsBusy = true;

            try
            {
                if (bSync)
                {
                    await Shared.DownloadData(false, true);
                }
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ServiceOrderInspections DoRefresh", ex.Message);
            }
            finally
            {
                // This runs in finally, so the busy flag and spinner are reset even when the
                // download throws.
                IsBusy = false;

                //make sure and cancel the pull down to refresh spinner.
                List.IsRefreshing = false;
            }

            // Always reports true, whether or not a download ran.
            return true;
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((ServiceOrderInspectionViewModel)BindingContext).Cleanup();
            }
        }

        public Task<bool> GoToHome()
        {
            // Completes at once with true and does not navigate.
            return Task.FromResult(true); 
        }
    }
}
