/*
 * Shows a single note bound to an ObjectNotesViewModel and saves it before the page can be left.
 * Back presses go through a one-permit semaphore so that only one save-and-pop runs at a time, and
 * the page pops only when Save returns true. CleanupPage and GoToHome give other callers a way to
 * end or save the page outside the back button.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ObjectNoteDetail : ContentPage, ILifetimePage
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public ObjectNoteDetail(ObjectNotesViewModel noteView) : base()
        {
            NavigationPage.SetBackButtonTitle(this, "");
            InitializeComponent();
            BindingContext = noteView;
        }

        public async Task<bool> OnBackButtonPressedAsync()
        {
            try
            {
                // Waits at most one millisecond, so a repeated press during a running save returns
                // false instead of queuing a second save.
                if (await semaphore.WaitAsync(1))
                {
                    if (await ((ObjectNotesViewModel)BindingContext).Save())
                    {
                        if (Navigation?.NavigationStack?.Count > 0)
                        {
                            await Navigation.PopAsync();
                        }
                        semaphore.Release();
                        return true;
                    }
                    semaphore.Release();
                }
                return false;
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(false, $"{GetType().ToString()}-OnBackButtonPressed", ex.Message);
                semaphore?.Release();
                return false;
            }
        }

        /// <summary>
        /// Returning true always cancels the default back navigation; the queued async handler
        /// alone decides whether to pop.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await OnBackButtonPressedAsync();
            });
            return true;
        }

        public void CleanupPage()
        {
            if (BindingContext != null)
            {
                ((ObjectNotesViewModel)BindingContext).BackCommand.Execute(null);
                ((ObjectNotesViewModel)BindingContext).CurrentNote = null;
            }
        }

        public async Task<bool> GoToHome()
        {
            try
            {
                // Save exceptions are logged and reported as false rather than thrown.
                return await ((ObjectNotesViewModel)BindingContext).Save();
            }
            catch (Exception ex)
            {
                Shared.WriteToLog(true, "ObjectNoteDetail.GoToHome", ex.Message);
                return false;
            }
        }
    }
}
