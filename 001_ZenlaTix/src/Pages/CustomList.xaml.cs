/*
 * Shows custom records from a CustomViewModel in a list whose row layout is built in code from the
 * fields marked for the list. The constructor sets the title, an optional add button bound to
 * NewCommand, and the row template, and only then assigns the view model as BindingContext.
 * Selecting a row stores it as CurrentRecord and opens CustomDetail on the same view model. A
 * refresh raised by a ListView sender also downloads data, guarded by IsBusy.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomList : ContentPage, ILifetimePage
    {
        public CustomList(CustomViewModel records)
        {
            NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();

            Title = records.collection.ListCaption;

            if (records.collection.AllowAdd)
            {
                var addCustomRecord = new ToolbarItem {Text = AppResources.sNew, IconImageSource = ImageSourceCustom.FromFile("add.png")};
                addCustomRecord.SetBinding(MenuItem.CommandProperty, new Binding("NewCommand"));

                if (Device.RuntimePlatform == Device.UWP)
                {
                    addCustomRecord.Order = ToolbarItemOrder.Secondary;
                }

                ToolbarItems.Add(addCustomRecord);
            }

            CustomListView.ItemTemplate = new DataTemplate(() =>
            {
                var currentForm = new Frame { Style = (Style)(Application.Current.Resources["CustomFrameStyle"]) };

                var currentLineOne = new StackLayout { Style = (Style)(Application.Current.Resources["VerticalStackStyle"]) };

                foreach (var currentField in records.CustomFields)
                {
                    // A field must be shown on the list, have a local property and have a positive
                    // Sequence, so a field with Sequence 0 is left out even when ShowOnList is
                    // set.
                    if (currentField.ShowOnList && (currentField.LocalProperty != null) && (currentField.Sequence > 0))
                    {
                        currentLineOne.Children.Add(Shared.AddCustomField(currentField, null, true, 20));
                    }
                }

                currentForm.Content = currentLineOne;

                ViewCell currentView = new ViewCell { View = currentForm };

                if (records.collection.AllowDelete)
                {
                    var deleteCustomRecord = new MenuItem { Text = AppResources.sDelete };
                    // The row's own BindingContext is its record, so the command is taken from the
                    // page's view model through CustomListForm, while "." passes the row record as
                    // the parameter.
                    deleteCustomRecord.SetBinding(MenuItem.CommandProperty, new Binding("BindingContext.DeleteCommand", source: CustomListForm));
                    deleteCustomRecord.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                    deleteCustomRecord.IsDestructive = true;
                    currentView.ContextActions.Add(deleteCustomRecord);
                }

                return currentView;
            });

            BindingContext = records;
        }

        private void ListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises this handler again with null, and this check
            // stops a second navigation.
            if (CustomListView.SelectedItem == null)
            {
                return;
            }

            ((CustomViewModel) BindingContext).CurrentRecord =  ((LocalCustomRecords) CustomListView.SelectedItem);

            Navigation.PushAsync(new CustomDetail((CustomViewModel) BindingContext));

            CustomListView.SelectedItem = null;
        }

        private async void ListRefresh(Object sender, EventArgs e)
        {
            var iSync = false;

            // Only a ListView sender, as on pull to refresh, asks for a sync; any other sender,
            // including null, just ends the refresh.
            if (sender != null && sender.GetType() == typeof(ListView))
            {
                // Data sync pull to refresh
                iSync = true;
            }

            await DoRefresh(iSync);
        }

        private async Task<bool> DoRefresh(bool bSync = false)
        {
            // Avoid rapid refreshing
            if (IsBusy)
            {
                // An overlapping call leaves IsRefreshing alone; the running call resets it when
                // done.
                return true;
            }

            IsBusy = true;

            if (bSync)
            {
                // Full list sync
                await Shared.DownloadData(false, true);
            }

            IsBusy = false;

            // Runs whether or not a sync happened, so the refresh indicator always stops.
            CustomListView.IsRefreshing = false;

            return true;
        }

        public void CleanupPage()
        {
            // With no view model set, there is nothing to clean up.
            if (BindingContext != null)
            {
                ((CustomViewModel) BindingContext).Cleanup();
            }
        }

        public Task<bool> GoToHome()
        {
            // Finishes at once with true and does no navigation.
            return Task.FromResult(true);
        }
    }
}
