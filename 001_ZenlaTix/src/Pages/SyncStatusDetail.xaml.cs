/*
 * Shows one SyncStatus on a page whose XAML bindings read from it; the cleanup hook does nothing,
 * and GoToHome reports true at once.
 */
using System.Threading.Tasks;
using Xamarin.Forms;


namespace ZenlaTix.Pages {
    public partial class SyncStatusDetail: ContentPage, ILifetimePage {
        public SyncStatusDetail(SyncStatus syncStatus) {
            NavigationPage.SetBackButtonTitle(this,""); //RemoveBackButtonText
            InitializeComponent();
            // Set after InitializeComponent so the bindings declared in XAML resolve against this
            // status object.
            this.BindingContext = syncStatus;
        }

        public void CleanupPage() {
        }

        public Task<bool> GoToHome()
        {
            return Task.FromResult(true);
        }
    }
}
