// Stands in for Android.App.ActivityManager's process state and Android.App.Importance (Mono.Android): the app's process is in the foreground while one of its activities is resumed.
namespace Android.App
{
    public enum Importance
    {
        Foreground = 100,
        Service = 300,
        Cached = 400
    }

    public class ActivityManager : Java.Lang.Object
    {
        private static readonly object Sync = new object();
        private static int resumedActivities;

        public static void GetMyMemoryState(RunningAppProcessInfo outState)
        {
            lock (Sync)
            {
                outState.Importance = resumedActivities > 0 ? Importance.Foreground
                    : HostBridge.Services.Count > 0 ? Importance.Service : Importance.Cached;
            }
        }

        internal static void ActivityResumed(bool resumed)
        {
            lock (Sync)
            {
                resumedActivities += resumed ? 1 : -1;
            }
        }

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }
    }
}
