namespace CalvoVia.Droid
{
    // The request codes MainActivity gives its permission and settings requests, to tell their answers apart.
    public static class Constants
    {
        public const int RequestCode_PermissionOnStart = 1001;
        public const int RequestCode_BackgroundLocationPermissionOnStart = 1002;
        public const int RequestCode_IgnoreBatteryOptimizations = 1003;
    }
}
