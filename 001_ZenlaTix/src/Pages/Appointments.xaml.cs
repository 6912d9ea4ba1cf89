/*
 * Xamarin.Forms page that lists appointments from an injected view model, opens a detail page for
 * a selected entry and refreshes when the view model's rest object raises PostProcessAll or the
 * list sends a refresh. DoRefresh uses IsBusy to skip overlapping runs, and CleanupPage detaches
 * the selection and PostProcessAll handlers.
 */
using ZenlaTix.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Appointments : ContentPage, ILifetimePage
    {
        /// <summary>
        /// The view model must be an AppointmentViewModel, since it is cast to that type to
        /// subscribe to PostProcessAll.
        /// </summary>
        public Appointments(IAppointmentViewModel Appts)
        {
            IconImageSource = ImageSourceCustom.FromFile("menu.png");

            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = Appts;

            ((AppointmentViewModel)BindingContext).rest.PostProcessAll += ListRefresh;
        }

        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection after navigation raises this event again with a null item,
            // which returns here.
            if (e.SelectedItem == null)
                return;

            // List sources are loaded on demand when the status list holds at most one entry.
            if (((AppointmentViewModel)BindingContext).ApptStatListSource.Count <= 1)
                await ((AppointmentViewModel)BindingContext).SetupListSources();

            ((AppointmentViewModel)BindingContext).CurrentAppt = (FSSchedules)e.SelectedItem;

            await Navigation.PushAsync(new AppointmentDetail((AppointmentViewModel)BindingContext));

            // don't show item as selected
            ApptList.SelectedItem = null;
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            bool bSync = false;
            // Only a ListView sender triggers a download; a PostProcessAll or null sender gives
            // bSync false.
            if(sender!=null && sender.GetType()==typeof(ListView))
            {
                bSync = true;
            }
            await DoRefresh(bSync);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // An overlapping call returns at once without resetting IsRefreshing.
            if (IsBusy)
                return true;

            IsBusy = true;

            if (bSync)
                await Shared.DownloadData(false, true);

            this.IsBusy = false;

            ApptList.IsRefreshing = false;

            return true;
        }

        protected override  async void OnAppearing()
        {
            base.OnAppearing();
            await DoRefresh(false);
        }

        public void CleanupPage()
        {
            // Call before discarding the page so the view model's event no longer calls into it.
            ApptList.ItemSelected -= ListView_OnItemSelected;

            if (BindingContext != null)
            {
                ((AppointmentViewModel)BindingContext).rest.PostProcessAll -= ListRefresh;
            }

        }


        public Task<bool> GoToHome()
        {
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// The toggle's value is ignored; refresh always receives true.
        /// </summary>
        private async void Switch_Toggled(Object sender, ToggledEventArgs e)
        {
            //Pull current and future only
            if (BindingContext != null)
                await ((AppointmentViewModel)BindingContext).refresh(true);
        }

        void View_BindingContextChanged(object sender, EventArgs e)
        {
            if (sender == null || BindingContext==null)
                return;

            Shared.AddCustomStackToList(sender, ((AppointmentViewModel)BindingContext).CustomFields);
            return;
        }
    }
}
