// Stands in for Android.Telephony.TelephonyManager (Mono.Android): this machine has no phone radio, so it knows no MEID, IMEI, device id or line number.
namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public string Meid => null;

        /// <summary>
        /// Since Android 10, ordinary apps get SecurityException here rather than null.
        /// </summary>
        public string Imei => null;

        public string DeviceId => null;

        public string Line1Number => null;
    }
}
