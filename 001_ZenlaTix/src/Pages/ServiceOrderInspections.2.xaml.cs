using ZenlaTix.Model;
using ZenlaTix.MvvmHelpers;
using ZenlaTix.ViewModels;
using System;
using Xamarin.Essentials;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderInspections : ContentPage, ILifetimePage
    {
        public ServiceOrderInspections()
        {
            InitializeComponent();
        }

        private bool _isSyncing;

        Func<object> ILifetimePage.GetPageLoadTask(SqliteConnector db) =>
            () => (ViewModel = new ServiceOrderInspectionsViewModel(null, false, db));

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext is ServiceOrderViewModel sovm)
            {
                // The order's SRO code and serial number are copied into the view model whenever
                // the binding context becomes a ServiceOrderViewModel.
                ViewModel.SROCode = sovm.ServiceOrder.SRONo;
                ViewModel.SerialNo = sovm.ServiceOrder.SerialNo;
            }
        }

        private async void ListRefresh(object sender, EventArgs e)
        {
            // The same alert shows while a sync is already running, so a second pull returns
            // without syncing again or calling EndRefresh.
            if (_isSyncing || !Connectivity.NetworkAccess.Equals(NetworkAccess.Internet))
            {
                await DisplayAlert("No Network Connection", "You do not have a valid network connection, please contact system administrator if the problem persists.", "Ok");
                return;
            }

            // The flag guards against overlapping syncs. If Iterate_SROIRequest throws, it stays
            // true and later pulls are refused.
            _isSyncing = true;
            await SyncHandler.Iterate_SROIRequest(ViewModel.ServiceOrder);
            _isSyncing = false;
            // The list is reloaded only after the sync finishes, so it shows the server's changes.
            ViewModel.RefreshList();
            List.EndRefresh();
        }

        private async void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                A2I_CheckListItem sItemSelected = e.SelectedItem as A2I_CheckListItem;
                await Navigation.PushAsync(new ServiceOrderInspectionDetail(ViewModel, sItemSelected, null));
            }
            ((ListView)sender).SelectedItem = null;
        }
         
        /// <summary>
        /// Returning true stops the default back navigation, so leaving the page goes through
        /// OrderReferralCompleteClicked.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.ViewModel.OrderReferralCompleteClicked();
            return true;
        }

        ViewModel ILifetimePage.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as ServiceOrderInspectionsViewModel;
        }

        ServiceOrderInspectionsViewModel ViewModel
        {
            get => BindingContext as ServiceOrderInspectionsViewModel;
            set => BindingContext = value;
        }

        private void InitializeComponent()
        {
            Inspections = this;

            Resources = new ResourceDictionary();
            Resources.Add("vtbci", new ValueToBooleanConverterInverted());
            Resources.Add("vtbc", new ValueToBooleanConverter());

            Title = (string)((IMarkupExtension)new TranslateTitleExtension { Title = "sInspections" }).ProvideValue(null);
            SetDynamicResource(BackgroundColorProperty, "PageBackground");

            var stack = new StackLayout();
            stack.SetDynamicResource(StyleProperty, "VerticalStackStyle");

            List = new ListView
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                IsPullToRefreshEnabled = true,
                Margin = new Thickness(2, 0, 5, 0)
            };
            List.SetBinding(ListView.HeaderProperty, ".");
            List.Refreshing += ListRefresh;
            List.ItemSelected += ListView_OnItemSelected;
            List.SetBinding(ListView.ItemsSourceProperty, "SROInspects");

            var headerLoader = new HeaderTemplateLoader { root = this };
            var headerTemplate = new DataTemplate(headerLoader.LoadDataTemplate);
            headerLoader.parentValues = new object[] { headerTemplate, List, stack, this };
            List.HeaderTemplate = headerTemplate;

            var itemLoader = new ItemTemplateLoader { root = this };
            var itemTemplate = new DataTemplate(itemLoader.LoadDataTemplate);
            itemLoader.parentValues = new object[] { itemTemplate, List, stack, this };
            List.ItemTemplate = itemTemplate;

            ListFooter = new CustomLabel
            {
                Text = (string)((IMarkupExtension)new TranslateExtension { Text = "sNoDataAvailable" }).ProvideValue(null),
                HorizontalTextAlignment = TextAlignment.Center
            };
            ListFooter.SetDynamicResource(StyleProperty, "CustomHeaderStyle");
            ListFooter.SetBinding(IsVisibleProperty, new Binding("BindingContext.NoRecords", source: Inspections));
            List.Footer = ListFooter;

            stack.Children.Add(List);
            Content = stack;
        }

        private sealed partial class HeaderTemplateLoader
        {
            internal object[] parentValues;
            internal ServiceOrderInspections root;
        }
    }
}
