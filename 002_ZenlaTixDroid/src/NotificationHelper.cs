using Android.App;
using Android.Content;

namespace ZenlaTix.Droid
{
    /// <summary>
    /// The app's notifications. They go to one channel, which the helper creates, because
    /// Android 8 and later show a notification only in a channel of the app.
    /// </summary>
    public class NotificationHelper
    {
        public const string PrimaryChannel = "default";

        readonly Context context;
        readonly NotificationManager manager;

        public NotificationHelper(Context context)
        {
            this.context = context;
            manager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            manager.CreateNotificationChannel(new NotificationChannel(PrimaryChannel, AppResources.AppName, NotificationImportance.Default));
        }

        /// <summary>
        /// A notification of the primary channel with the title and text, which closes when
        /// tapped.
        /// </summary>
        public Notification.Builder GetNotification1(string title, string desc)
        {
            return new Notification.Builder(context, PrimaryChannel)
                .SetContentTitle(title)
                .SetContentText(desc)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetAutoCancel(true);
        }

        /// <summary>
        /// Shows the notification; one shown before with the same id is replaced.
        /// </summary>
        public void Notify(int id, Notification.Builder notification)
        {
            manager.Notify(id, notification.Build());
        }
    }
}
