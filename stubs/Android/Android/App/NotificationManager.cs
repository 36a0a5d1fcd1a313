// Stands in for Android.App.NotificationManager, Notification with its Builder, and NotificationChannel (Mono.Android): the app's notifications in the status bar, which the host shows.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public enum NotificationImportance
    {
        Low = 2,
        Default = 3,
        High = 4
    }

    public class NotificationChannel : Java.Lang.Object
    {
        // The name and importance are what the user sees in the app's notification settings; nothing shows them here.
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        internal string Id { get; }
    }

    public class Notification : Java.Lang.Object
    {
        internal string ChannelId { get; private set; }

        internal string Title { get; private set; }

        internal string Text { get; private set; }

        internal bool Ongoing { get; set; }

        public class Builder : Java.Lang.Object
        {
            private readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            // The icons are drawn by the system; nothing draws here.
            public Builder SetSmallIcon(int icon)
            {
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            public Notification Build() => notification;
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        private readonly Dictionary<(string Tag, int Id), Notification> posted = new Dictionary<(string Tag, int Id), Notification>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (sync)
            {
                channels[channel.Id] = channel;
            }
        }

        // A notification goes up only on a channel the app created (Android 8 and later drop the others).
        public void Notify(string tag, int id, Notification notification)
        {
            lock (sync)
            {
                // Only the channel is checked here. Android also rejects a notification that has
                // no small icon, throwing IllegalArgumentException.
                if (notification.ChannelId == null || !channels.ContainsKey(notification.ChannelId))
                {
                    Android.Util.Log.Warn("NotificationService", "No channel found for notification " + tag + "/" + id);
                    return;
                }
                posted[(tag, id)] = notification;
            }
            HostBridge.AddNotification(new HostNotification(notification.Title, notification.Text, notification.Ongoing));
        }

        // A foreground service's notification: ongoing, as long as the service runs in the foreground.
        internal void NotifyForeground(int id, Notification notification)
        {
            notification.Ongoing = true;
            Notify("foreground", id, notification);
        }

        internal void Cancel(string tag, int id)
        {
            lock (sync)
            {
                posted.Remove((tag, id));
            }
        }

        // Removes the app's notifications, but not those of a foreground service, which stay while it runs.
        public void CancelAll()
        {
            lock (sync)
            {
                // Every ongoing notification stays here, including one marked ongoing with
                // SetOngoing. Android's cancelAll keeps only a foreground service's notification.
                foreach (var key in posted.Where(p => !p.Value.Ongoing).Select(p => p.Key).ToList())
                {
                    posted.Remove(key);
                }
            }
        }
    }
}
