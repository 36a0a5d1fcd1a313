// Stands in for Firebase Cloud Messaging (Firebase.Messaging): a push or a new token the host gives starts the app's messaging service, as the system does, and reaches OnMessageReceived or OnNewToken.
using System;
using System.Collections.Generic;
using System.Linq;
using global::Android.App;
using global::Android.Content;
using global::Android.OS;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        internal const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";
        internal const string InstanceIdEvent = "com.google.firebase.INSTANCE_ID_EVENT";
        internal const string TokenExtra = "token";

        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        // Each intent carries one message or one token; the service stops once it has handed it on.
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (intent.Action == MessagingEvent)
            {
                OnMessageReceived(new RemoteMessage(intent.Extras));
            }
            else if (intent.Action == InstanceIdEvent)
            {
                OnNewToken(intent.Extras?.GetString(TokenExtra));
            }
            StopSelf();
            return StartCommandResult.NotSticky;
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        internal const string NotificationTitleExtra = "gcm.notification.title";
        internal const string NotificationBodyExtra = "gcm.notification.body";

        private readonly Notification notification;

        // The data pairs of the message, and its notification part when it has one.
        internal RemoteMessage(Bundle extras)
        {
            Data = new Dictionary<string, string>();
            foreach (var key in extras?.KeySet() ?? new string[0])
            {
                if (key != NotificationTitleExtra && key != NotificationBodyExtra)
                {
                    Data[key] = extras.GetString(key);
                }
            }
            var title = extras?.GetString(NotificationTitleExtra);
            var body = extras?.GetString(NotificationBodyExtra);
            if (title != null || body != null)
            {
                notification = new Notification(title, body);
            }
        }

        public IDictionary<string, string> Data { get; }

        // Null for a data-only message.
        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }

    public class FirebaseMessaging : Java.Lang.Object
    {
        private readonly object sync = new object();
        private string token;

        private FirebaseMessaging()
        {
        }

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        // The device's registration token: the one the host gave last, else one made for this device on first asking.
        public global::Android.Gms.Tasks.Task GetToken()
        {
            string current;
            lock (sync)
            {
                if (token == null)
                {
                    token = Guid.NewGuid().ToString("N");
                }
                current = token;
            }
            var task = new global::Android.Gms.Tasks.Task();
            task.SetResult(new Java.Lang.Object(current));
            return task;
        }

        internal void SetToken(string newToken)
        {
            lock (sync)
            {
                token = newToken;
            }
        }

        // Hands a message or token to the app's messaging service: the [Service] class whose [IntentFilter] names the action.
        internal static bool Deliver(string action, Bundle extras)
        {
            var serviceType = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(Service).Assembly.GetName().Name))
                .SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));
            if (serviceType == null)
            {
                return false;
            }
            var intent = new Intent(global::Android.App.Application.Context, serviceType).SetAction(action);
            intent.Extras = extras;
            return global::Android.App.Application.Context.StartService(intent) != null;
        }
    }
}
