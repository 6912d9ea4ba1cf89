// Stand-in for Android.App: activities and the application, dialogs and notifications. A dialog
// is shown on the screen (TextScreen), a notification by printing it; an activity started for a
// result gets the answer of the stand-in device's apps (Android.Content.DeviceApps) on the main
// thread.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public class Activity : Context
    {
        public Activity()
        {
        }

        public Intent Intent { get; set; }

        public Application Application => Application.Instance;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// The device moves the activity through its life (Launcher): created, started, resumed,
        /// and at the end paused and destroyed.
        /// </summary>
        internal void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        internal void PerformStart()
        {
            OnStart();
        }

        internal void PerformResume()
        {
            OnResume();
        }

        internal void PerformPause()
        {
            OnPause();
        }

        internal void PerformDestroy()
        {
            OnDestroy();
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Console.WriteLine($"Start activity for result {requestCode}: {intent}");
            (Result result, Intent data) = DeviceApps.Answer(intent);
            MainThread.Post(() =>
            {
                Console.WriteLine($"Activity result {requestCode}: {result}" + (data?.Data != null ? " " + data.Data : ""));
                OnActivityResult(requestCode, result, data);
            });
        }
    }

    public class Application : Context
    {
        internal static readonly Application Instance = new Application();

        /// <summary>
        /// The application's own context, which lives as long as the app.
        /// </summary>
        public static Context Context => Instance;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    /// <summary>
    /// A dialog on the screen (TextScreen) with its title, message and buttons, as Android lays
    /// them out (negative, then positive); answering it runs the button's handler. Back closes a
    /// cancelable dialog without running any, and raises CancelEvent.
    /// </summary>
    public class AlertDialog : Java.Lang.Object
    {
        internal const int ButtonPositive = -1, ButtonNegative = -2;

        AlertDialog(string title, string message, Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> buttons, bool cancelable)
        {
            var choices = new List<(string, Action<string>)>();
            foreach (int which in new[] { ButtonNegative, ButtonPositive })
            {
                if (buttons.TryGetValue(which, out (string Text, EventHandler<DialogClickEventArgs> Handler) button))
                    choices.Add((button.Text, _ => button.Handler?.Invoke(this, new DialogClickEventArgs(which))));
            }
            new Xamarin.Forms.Platform.Android.Dialog("Alert", title, message, choices, cancelable ? () => CancelEvent?.Invoke(this, EventArgs.Empty) : null).Show();
        }

        public event EventHandler CancelEvent;

        public class Builder : Java.Lang.Object
        {
            readonly Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
            string title, message;
            bool cancelable = true;

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                this.message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                buttons[ButtonPositive] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                buttons[ButtonNegative] = (text, handler);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                this.cancelable = cancelable;
                return this;
            }

            public AlertDialog Show()
            {
                return new AlertDialog(title, message, buttons, cancelable);
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
        UpdateCurrent = 0x8000000,
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        internal Intent Intent { get; }

        /// <summary>
        /// A grant to start the activity of the intent later, as this app.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The request code and flags are ignored in this stub, which makes a new grant on each
            // call; Android tells pending intents apart by request code and intent, and applies
            // the flags, such as updating the extras of a matching one.
            return new PendingIntent(intent);
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // The importance is dropped in this stub; Android keeps it on the channel.
            Id = id;
            Name = name;
        }

        internal string Id { get; }

        internal string Name { get; }
    }

    public class Notification : Java.Lang.Object
    {
        Notification(string channel, string title, string text, PendingIntent contentIntent)
        {
            Channel = channel;
            Title = title;
            Text = text;
            ContentIntent = contentIntent;
        }

        internal string Channel { get; }
        internal string Title { get; }
        internal string Text { get; }
        internal PendingIntent ContentIntent { get; }

        public class Builder : Java.Lang.Object
        {
            readonly string channel;
            string title, text;
            PendingIntent contentIntent;

            public Builder(Context context, string channelId)
            {
                channel = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                // The icon is ignored here and never checked, while Android rejects a notification
                // that has no valid small icon.
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                // Ignored in this stub, where nothing is tapped; on Android the flag removes the
                // notification when the user taps it.
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                contentIntent = intent;
                return this;
            }

            public Notification Build()
            {
                return new Notification(channel, title, text, contentIntent);
            }
        }
    }

    /// <summary>
    /// Posts notifications to the stand-in device's shade by printing them; a notification of a
    /// channel the app has not created is dropped, as Android 8 and later drop it.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
                channels[channel.Id] = channel;
        }

        public void Notify(int id, Notification notification)
        {
            NotificationChannel channel;
            lock (channels)
                channels.TryGetValue(notification.Channel, out channel);
            if (channel == null)
            {
                Console.WriteLine($"Notification {id} dropped: no channel {notification.Channel}");
                return;
            }
            // Each call only prints; the stub keeps no shown notifications, so a second one with
            // the same id does not replace the first as it does on Android.
            Console.WriteLine($"Notification {id} ({channel.Name}): {notification.Title} - {notification.Text}" + (notification.ContentIntent != null ? ", opens " + notification.ContentIntent.Intent : ""));
        }
    }
}
