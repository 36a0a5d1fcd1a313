// Stands in for Android.Content.Context (Mono.Android): package, system services, permissions, and starting services and activities in this process.
using Android.App;
using Android.Content.PM;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string TelephonyService = "phone";
        public const string VibratorService = "vibrator";

        public string PackageName => HostBridge.PackageName;

        public PackageManager PackageManager => PackageManager.Device;

        public ApplicationInfo ApplicationInfo => ApplicationInfo.Device;

        public ContentResolver ContentResolver => ContentResolver.Device;

        public Java.Lang.Object GetSystemService(string name) => SystemServices.Get(name);

        // The app holds every permission it asks for.
        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public ComponentName StartService(Intent service) => ServiceHost.Start(service);

        /// <summary>
        /// Calls the same ServiceHost.Start as StartService, so this stub cannot tell a foreground
        /// start apart; Android requires the service to call StartForeground soon after.
        /// </summary>
        public ComponentName StartForegroundService(Intent service) => ServiceHost.Start(service);

        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => ServiceHost.Bind(service, conn, flags);

        public void UnbindService(IServiceConnection conn) => ServiceHost.Unbind(conn);

        // Another app's screen (a settings page...): the host reports it.
        public void StartActivity(Intent intent) => HostBridge.AddStartedActivity(intent);
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Device = new ContentResolver();
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }

        public string ClassName { get; }

        /// <summary>
        /// Gives package/class, as Android's FlattenToString does; Android's ToString wraps it as
        /// ComponentInfo{package/class}.
        /// </summary>
        public override string ToString() => PackageName + "/" + ClassName;
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, Android.OS.IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    [System.Flags]
    public enum Bind
    {
        AutoCreate = 1
    }

    [System.Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    public class DialogClickEventArgs : System.EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        // The button: -1 positive, -2 negative, -3 neutral.
        public int Which { get; }
    }
}

namespace Android.Content
{
    // The device's system services, one each, as Context.GetSystemService hands them out.
    internal static class SystemServices
    {
        private static readonly Android.Net.ConnectivityManager Connectivity = new Android.Net.ConnectivityManager();
        private static readonly NotificationManager Notification = new NotificationManager();
        private static readonly Android.OS.PowerManager Power = new Android.OS.PowerManager();
        private static readonly Android.Telephony.TelephonyManager Telephony = new Android.Telephony.TelephonyManager();
        private static readonly Android.OS.Vibrator Vibrator = new Android.OS.Vibrator();
        internal static readonly Android.Locations.LocationManager Location = new Android.Locations.LocationManager();

        internal static Java.Lang.Object Get(string name)
        {
            switch (name)
            {
                case Context.ConnectivityService: return Connectivity;
                case Context.NotificationService: return Notification;
                case Context.PowerService: return Power;
                case Context.TelephonyService: return Telephony;
                case Context.VibratorService: return Vibrator;
                case Context.LocationService: return Location;
                // Names other than these six give null in this stub, while Android serves many
                // more.
                default: return null;
            }
        }
    }
}
