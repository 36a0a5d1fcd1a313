// Stands in for Android.Provider (Mono.Android): the settings actions the app starts, Settings.Secure (the device's ANDROID_ID) and MediaStore's capture action.
using Android.App;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            // Null for a setting the device does not have.
            public static string GetString(ContentResolver resolver, string name)
            {
                return name == AndroidId ? HostBridge.AndroidId : null;
            }
        }
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
    }
}
