// Stands in for the Android system around the app, facing the console host (stubs/AndroidHost): the host drives the activity through it, reads what the app showed, and hands in scans, pushes and the device's settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Com.Panasonic.Toughpad.Android.Api.Barcode;
using Firebase.Messaging;

namespace Android.App
{
    public sealed record HostToast(string Text, bool Long);

    public sealed record HostDialog(string Title, string Message, IReadOnlyList<string> Buttons, bool Cancelable);

    public sealed record HostService(string Name, bool Started, int BoundClients);

    public sealed record HostNotification(string Title, string Text, bool Ongoing);

    public static class HostBridge
    {
        private const string AndroidNamespace = "http://schemas.android.com/apk/res/android";

        private static readonly object Sync = new object();
        private static readonly List<HostToast> toasts = new List<HostToast>();
        private static readonly List<string> sounds = new List<string>();
        private static readonly List<HostNotification> notifications = new List<HostNotification>();
        private static readonly List<long> vibrations = new List<long>();
        private static readonly List<string> startedActivities = new List<string>();
        private static readonly List<Dialog> dialogs = new List<Dialog>();
        private static readonly Dictionary<Dialog, Action> dialogCancelActions = new Dictionary<Dialog, Action>();
        private static readonly HashSet<string> batteryOptimizationExempt = new HashSet<string>();
        private static string manifestPackageName;
        private static string manifestVersionName;
        private static int? manifestVersionCode;
        private static Assembly appAssembly;

        // ---- The device: the host may change these before the activity starts.

        // Settings.Secure.AndroidId; by default made from this machine's and user's names, so it stays the same between runs.
        public static string AndroidId { get; set; } = DefaultAndroidId();

        // False: the device has no active network (ConnectivityManager.ActiveNetworkInfo is null).
        public static bool NetworkAvailable { get; set; } = true;

        public static bool PlayServicesAvailable { get; set; } = true;

        // False: the device's location is off (LocationManager providers disabled; no fixes reach the app).
        public static bool LocationEnabled { get; set; } = true;

        // Which scanner the device has: ScannerManager tries the Panasonic one first, then the Honeywell one.
        public static bool HoneywellScannerPresent { get; set; } = true;

        public static bool PanasonicScannerPresent { get; set; }

        // The device's shared storage (Android.OS.Environment.GetExternalStoragePublicDirectory).
        public static string ExternalStorageDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "storage");

        // The other apps' activities, by the action they answer: the camera app that takes photos is the Plugin.Media stand-in.
        public static IDictionary<string, string> InstalledActivities { get; } = new Dictionary<string, string>
        {
            [MediaStore.ActionImageCapture] = "camera"
        };

        // The user lets the package skip battery optimization (as the system dialog's "Allow" does).
        public static void IgnoreBatteryOptimizations(string packageName)
        {
            lock (Sync)
            {
                batteryOptimizationExempt.Add(packageName);
            }
        }

        // ---- The app's package: from its AndroidManifest.xml when the host loads it, else from the app's assembly.

        public static string PackageName => manifestPackageName ?? AppAssembly.GetName().Name.ToLowerInvariant();

        public static string VersionName => manifestVersionName ?? AppAssembly.GetName().Version?.ToString(3) ?? "1.0.0";

        public static int VersionCode => manifestVersionCode ?? 1;

        public static void LoadManifest(string path)
        {
            var manifest = XDocument.Load(path).Root;
            manifestPackageName = (string)manifest.Attribute("package");
            manifestVersionName = (string)manifest.Attribute(XName.Get("versionName", AndroidNamespace));
            manifestVersionCode = (int?)manifest.Attribute(XName.Get("versionCode", AndroidNamespace));
        }

        // ---- The activity: Android creates the Application, then the [Activity(MainLauncher = true)] class of the app, started by the launcher.

        public static Activity LaunchMainActivity(Assembly app)
        {
            appAssembly = app;
            var activityType = app.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (activityType == null)
            {
                throw new InvalidOperationException("The app has no [Activity(MainLauncher = true)]");
            }
            new Application();
            var activity = (Activity)Activator.CreateInstance(activityType);
            activity.Intent = new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            activity.IsTaskRoot = true;
            return activity;
        }

        public static void PerformCreate(Activity activity, Bundle savedInstanceState = null) => AndroidEnvironment.CallIntoApp(() => activity.PerformCreate(savedInstanceState));

        public static void PerformStart(Activity activity) => AndroidEnvironment.CallIntoApp(activity.PerformStart);

        public static void PerformResume(Activity activity) => AndroidEnvironment.CallIntoApp(activity.PerformResume);

        public static void PerformPause(Activity activity) => AndroidEnvironment.CallIntoApp(activity.PerformPause);

        public static void PerformStop(Activity activity) => AndroidEnvironment.CallIntoApp(activity.PerformStop);

        // The activity's window goes, and its dialogs with it.
        public static void PerformDestroy(Activity activity)
        {
            AndroidEnvironment.CallIntoApp(activity.PerformDestroy);
            lock (Sync)
            {
                dialogs.Clear();
                dialogCancelActions.Clear();
            }
        }

        public static void PerformNewIntent(Activity activity, Intent intent) => AndroidEnvironment.CallIntoApp(() => activity.PerformNewIntent(intent));

        // The back key: an open dialog takes it first (a cancelable one closes); else the activity gets OnBackPressed. Afterwards Activity.IsFinishing tells whether the app closes.
        public static void PerformBackPressed(Activity activity)
        {
            Dialog top;
            Action cancel = null;
            lock (Sync)
            {
                top = dialogs.LastOrDefault();
                if (top != null && top.Cancelable)
                {
                    dialogs.Remove(top);
                    dialogCancelActions.Remove(top, out cancel);
                }
            }
            if (top == null)
            {
                AndroidEnvironment.CallIntoApp(activity.OnBackPressed);
            }
            else if (cancel != null)
            {
                AndroidEnvironment.CallIntoApp(cancel);
            }
        }

        // The Xamarin.Forms application that the activity handed to LoadApplication: the host shows its pages.
        public static Xamarin.Forms.Application FormsApplication { get; internal set; }

        // ---- What the app showed. The Take... calls hand over what came since the last call.

        public static IReadOnlyList<HostToast> TakeToasts() => Take(toasts);

        // The names of the raw sounds played (Resource.Raw field names).
        public static IReadOnlyList<string> TakeSounds() => Take(sounds);

        // The notifications the app put up in the status bar.
        public static IReadOnlyList<HostNotification> TakeNotifications() => Take(notifications);

        // The vibrations, in milliseconds.
        public static IReadOnlyList<long> TakeVibrations() => Take(vibrations);

        // Other apps' screens the app opened (settings pages...), as their intents.
        public static IReadOnlyList<string> TakeStartedActivities() => Take(startedActivities);

        // The open dialogs, the top one last.
        public static IReadOnlyList<HostDialog> Dialogs
        {
            get
            {
                lock (Sync)
                {
                    return dialogs.Select(d => new HostDialog(d.Title, d.Message, d.Buttons.Select(b => b.Text).ToList(), d.Cancelable)).ToList();
                }
            }
        }

        // Taps the button with this text on the topmost dialog that has one: the dialog closes and the app's handler runs. False when no open dialog has it.
        public static bool AnswerDialog(string button)
        {
            Dialog dialog;
            Dialog.DialogButton chosen;
            lock (Sync)
            {
                dialog = Enumerable.Reverse(dialogs).FirstOrDefault(d => d.Buttons.Any(b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase)));
                if (dialog == null)
                {
                    return false;
                }
                chosen = dialog.Buttons.First(b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase));
                dialogs.Remove(dialog);
                dialogCancelActions.Remove(dialog);
            }
            if (chosen.Handler != null)
            {
                AndroidEnvironment.CallIntoApp(() => chosen.Handler(dialog, new DialogClickEventArgs(chosen.Which)));
            }
            return true;
        }

        public static IReadOnlyList<HostService> Services => ServiceHost.Describe();

        // The app leaves the device's memory: the system stops its services, each gets OnDestroy.
        public static void StopServices() => ServiceHost.StopAll();

        // An exception that nothing in the app caught on its main thread: Android hands it to the app's handler (which then crashes).
        public static void RaiseUnhandledException(Exception exception) => AndroidEnvironment.Raise(exception);

        // ---- The devices.

        // The scanners that a scan reaches now.
        public static IReadOnlyList<string> Scanners
        {
            get
            {
                var honeywell = Com.Honeywell.Aidc.BarcodeReader.Open().Select(r => "Honeywell AIDC reader" + (r.IsClaimed ? " (claimed)" : " (released)"));
                return honeywell.Concat(BarcodeReaderManager.BarcodeReaders.Select(r => r.ToString())).ToList();
            }
        }

        // Scans a barcode of this symbology (CODE128, QR, DATAMATRIX, EAN13...) with the device's scanner. True when the app's listener got it.
        public static bool Scan(string barcode, string symbology = "CODE128")
        {
            var delivered = false;
            foreach (var reader in Com.Honeywell.Aidc.BarcodeReader.Open())
            {
                delivered |= reader.Scan(barcode, symbology);
            }
            return BarcodeReaderManager.Scan(barcode, symbology) || delivered;
        }

        // A Firebase push: its data pairs, and a notification part when title or body is given. False when the app has no messaging service.
        public static bool DeliverPush(IDictionary<string, string> data, string title = null, string body = null)
        {
            var extras = new Bundle();
            foreach (var pair in data)
            {
                extras.PutString(pair.Key, pair.Value);
            }
            if (title != null)
            {
                extras.PutString(RemoteMessage.NotificationTitleExtra, title);
            }
            if (body != null)
            {
                extras.PutString(RemoteMessage.NotificationBodyExtra, body);
            }
            return FirebaseMessaging.Deliver(FirebaseMessagingService.MessagingEvent, extras);
        }

        // The device's position, as its GPS (or the network) finds it now. The number of the app's listeners that heard it
        // (a listener hears a fix only as often and as far apart as it asked).
        public static int GiveLocation(double latitude, double longitude, float accuracy = 5, string provider = Android.Locations.LocationManager.GpsProvider)
        {
            var location = new Android.Locations.Location(provider)
            {
                Latitude = latitude,
                Longitude = longitude,
                Accuracy = accuracy,
                Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            return SystemServices.Location.Deliver(location);
        }

        // Firebase gives the device a new registration token.
        public static bool DeliverNewToken(string token)
        {
            FirebaseMessaging.Instance.SetToken(token);
            var extras = new Bundle();
            extras.PutString(FirebaseMessagingService.TokenExtra, token);
            return FirebaseMessaging.Deliver(FirebaseMessagingService.InstanceIdEvent, extras);
        }

        // ---- Called by the stand-ins.

        internal static bool IsIgnoringBatteryOptimizations(string packageName)
        {
            lock (Sync)
            {
                return batteryOptimizationExempt.Contains(packageName);
            }
        }

        internal static IReadOnlyList<string> InstalledActivitiesFor(string action)
        {
            return action != null && InstalledActivities.TryGetValue(action, out var app) ? new[] { app } : new string[0];
        }

        internal static void AddToast(HostToast toast) => Add(toasts, toast);

        internal static void AddSound(string name) => Add(sounds, name);

        internal static void AddNotification(HostNotification notification) => Add(notifications, notification);

        internal static void AddVibration(long milliseconds) => Add(vibrations, milliseconds);

        internal static void AddStartedActivity(Intent intent) => Add(startedActivities, intent.ToString());

        internal static void ShowDialog(Dialog dialog)
        {
            lock (Sync)
            {
                if (!dialogs.Contains(dialog))
                {
                    dialogs.Add(dialog);
                }
            }
        }

        internal static void DismissDialog(Dialog dialog)
        {
            lock (Sync)
            {
                dialogs.Remove(dialog);
                dialogCancelActions.Remove(dialog);
            }
        }

        // Another app's screen for a result. The battery optimization request is the system's own dialog: the user allows or denies,
        // and the activity gets the answer in OnActivityResult. Other screens only open.
        internal static void StartActivityForResult(Activity activity, Intent intent, int requestCode)
        {
            AddStartedActivity(intent);
            if (intent.Action != Settings.ActionRequestIgnoreBatteryOptimizations)
            {
                return;
            }
            var packageName = intent.Data?.ToString().Replace("package:", "");
            var dialog = new Dialog { Title = "Battery optimization", Message = "Let " + packageName + " run in the background without battery optimization?" };
            dialog.SetButton(Dialog.ButtonNegative, "Deny", (sender, args) => activity.PerformActivityResult(requestCode, Result.Canceled, null));
            dialog.SetButton(Dialog.ButtonPositive, "Allow", (sender, args) =>
            {
                IgnoreBatteryOptimizations(packageName);
                activity.PerformActivityResult(requestCode, Result.Ok, null);
            });
            lock (Sync)
            {
                dialogCancelActions[dialog] = () => activity.PerformActivityResult(requestCode, Result.Canceled, null);
            }
            dialog.Show();
        }

        private static Assembly AppAssembly => appAssembly ?? Assembly.GetEntryAssembly();

        private static void Add<T>(List<T> list, T item)
        {
            lock (Sync)
            {
                list.Add(item);
            }
        }

        private static IReadOnlyList<T> Take<T>(List<T> list)
        {
            lock (Sync)
            {
                var taken = list.ToList();
                list.Clear();
                return taken;
            }
        }

        private static string DefaultAndroidId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(System.Environment.MachineName + "/" + System.Environment.UserName));
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }
    }
}
