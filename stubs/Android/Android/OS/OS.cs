// Stands in for Android.OS PowerManager, Binder/IBinder, Environment, Vibrator and VibrationEffect (Mono.Android).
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

namespace Android.OS
{
    // The device's vibrator: a vibration goes to the host, which shows it.
    public class Vibrator : Java.Lang.Object
    {
        public void Vibrate(VibrationEffect vibe)
        {
            HostBridge.AddVibration(vibe.Milliseconds);
        }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        public const int DefaultAmplitude = -1;

        private VibrationEffect(long milliseconds)
        {
            Milliseconds = milliseconds;
        }

        internal long Milliseconds { get; }

        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect(milliseconds);
    }
}
