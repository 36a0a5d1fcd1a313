// Stands in for Android.OS PowerManager, Binder/IBinder and Environment (Mono.Android).
using Android.App;

namespace Android.OS
{
    public class PowerManager : Java.Lang.Object
    {
        // True for the packages the user let skip battery optimization (the host's HostBridge.IgnoringBatteryOptimizations).
        public bool IsIgnoringBatteryOptimizations(string packageName)
        {
            return HostBridge.IsIgnoringBatteryOptimizations(packageName);
        }
    }

    // What a bound service hands its clients.
    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";

        // A folder of the device's shared storage, which is the host's HostBridge.ExternalStorageDirectory.
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(System.IO.Path.Combine(HostBridge.ExternalStorageDirectory, type));
        }
    }
}
