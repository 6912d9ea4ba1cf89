/*
 * Builds a detail page for one custom record. The constructor adds a caption label and a bound
 * input for each field with a positive sequence, sets the view model as binding context, and adds
 * toolbar entries for its child collections. A hardware back press is sent to an async handler
 * that saves through the view model and pops the page only when the save succeeds. CleanupPage
 * runs the view model's back command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace ZenlaTix.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomDetail : ContentPage, ILifetimePage
    {
        /// <summary>
        /// One slot with a 1 ms wait, so a second back press during a running save returns false
        /// instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
        public CustomDetail(CustomViewModel records)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            Title = records.collection.DetailCaption;
            foreach (SLMobileDeviceFields field in records.CustomFields)
            {
                // Fields with a sequence of zero or below get no controls.
                if (field.Sequence > 0)
                {
                    if (!string.IsNullOrEmpty(field.Caption))
                        CustomStack.Children.Add(Shared.AddCustomLabel(field, 12));
                    if (field.LocalProperty != null)
                        CustomStack.Children.Add(Shared.AddCustomField(field, nameof(CustomViewModel.CurrentRecord)));
                }
            }
            BindingContext = records;
            if (((CustomViewModel)BindingContext)?.ChildCollections?.Count > 0)
            {
                 // On UWP each child collection gets its own secondary toolbar item. Other
                 // platforms get one options button that opens an action sheet of ChildList.
                 if (Device.RuntimePlatform == Device.UWP)
                    foreach (var custom in ((CustomViewModel)BindingContext).ChildCollections)
                        ToolbarItems.Add(new ToolbarItem(custom.ListCaption, null, () => ((CustomViewModel)BindingContext).ChildCommand.Execute(custom.ListCaption), ToolbarItemOrder.Secondary, 0));
                else
                    ToolbarItems.Add(new ToolbarItem(AppResources.sOptions, null, () => MoreOptions_Clicked(this, new EventArgs()), ToolbarItemOrder.Default, 0) { IconImageSource = ImageSource.FromFile("morevertical.png") });
            }
        }

   
        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                if (await semaphore.WaitAsync(1))
                {
                    // A failed save keeps the page open and frees the slot so the user can try
                    // again.
                    if (await ((CustomViewModel)BindingContext).Save(false))
                    {
                        if (Navigation?.NavigationStack?.Count > 0)
                            await Navigation.PopAsync();
                        semaphore.Release();
                        return true;
                    }
                    else
                    {
                        semaphore.Release();
                        return false;
                    }
                }
                return false;
            }
            catch (Exception err)
            {
                Shared.WriteToLog(false, $"{this.GetType()?.ToString()}-OnBackButtonPressed", err.Message);
                semaphore?.Release();
                return false;
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Returns true at once so the platform never pops the page itself.
            Device.BeginInvokeOnMainThread(async () => await OnBackButtonPressedAsync());
            return true;
        }
        public void CleanupPage()
        {            
            if (BindingContext != null)
                ((CustomViewModel)BindingContext).BackCommand.Execute(null);
        }
        
        /// <summary>
        /// Always reports success and does not navigate.
        /// </summary>
        public Task<bool> GoToHome()
        {
           return Task.FromResult(true);
        }
        private async void MoreOptions_Clicked(object sender, EventArgs e)
        {
            string action = await DisplayActionSheet(null, AppResources.sCancel, null, ((CustomViewModel)BindingContext).ChildList.ToArray());
            // A dismissed sheet gives null, and null or Cancel changes nothing.
            if (action != null && action != AppResources.sCancel)
                ((CustomViewModel)BindingContext).ChildCommand.Execute(action);
        }
    }
}
