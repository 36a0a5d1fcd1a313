// Stands in for Android.OS.Build and BuildVersionCodes (Mono.Android): what the device says it is; the host plays an Android 11 device named after this machine.

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        Q = 29,
        R = 30
    }

    public static class Build
    {
        // Android's value for what the device does not tell.
        private const string Unknown = "unknown";

        // Since Android 10 apps get no serial number.
        public static string Serial => Unknown;

        public static string Board => Unknown;

        public static string Brand => Unknown;

        public static string Manufacturer => Unknown;

        public static string Model => System.Environment.MachineName;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;

            public static string Release => "11";
        }
    }
}
