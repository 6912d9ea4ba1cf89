using Android.Content;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(ZenlaTix.Droid.CustomAlert))]

namespace ZenlaTix.Droid
{
    /// <summary>
    /// Shows a native alert dialog and exposes the button choice as an awaitable Task.
    /// </summary>
    class CustomAlert: ICustomAlert
    {
        /// <summary>
        /// The Task completes true for OK and false for Cancel.
        /// </summary>
        public Task<bool> ShowAlert(bool AllowCancel, string Title, string Message, string OK, string Cancel)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (var builder = new Android.App.AlertDialog.Builder(MainActivity.gContext))
            {
                builder.SetTitle(Title);
                builder.SetMessage(Message);
                builder.SetPositiveButton(OK, (sender, args) =>
                {
                    tcs.TrySetResult(true);
                });

                // With no Cancel text there is no negative button, so the only button result is true.
                if (!string.IsNullOrEmpty(Cancel))
                {
                    builder.SetNegativeButton(Cancel, (sender, args) =>
                    {
                        tcs.TrySetResult(false);
                    });
                }

                // If AllowCancel is true and the dialog is dismissed with back or an outside tap,
                // the Task completes false.
                builder.SetCancelable(AllowCancel);
                var dialog = builder.Show();
                dialog.CancelEvent += (sender, args) =>
                {
                    tcs.TrySetResult(false);
                };
            }
            // The Task is returned before any button is pressed.
            return tcs.Task;
        }
    }
}
