// Stands in for the Android-only parts of Xamarin.Essentials (Platform.Init, Platform.OnRequestPermissionsResult) and of ZXing.Net.Mobile (Forms.Android.Platform.Init, Android.PermissionsHandler).
using global::Android.App;
using global::Android.Content.PM;
using global::Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        // On a device Essentials keeps the activity for the calls that open other apps; the Essentials stand-ins in stubs/Xamarin need none.
        public static void Init(Activity activity, Bundle bundle)
        {
        }

        // Essentials completes here the permission requests it is waiting on; every permission is granted when checked, so none is ever waiting.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        // The Forms scanner page needs no native view set up here: nothing draws.
        public static void Init()
        {
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        // The scanner completes here its camera permission request; the camera permission is granted when checked, so none is ever waiting.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
