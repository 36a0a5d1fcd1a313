/*
 * Per-device configuration: product and company names, API and auth endpoints, tenant, upgrade
 * download locations, GPS and timing limits, upload limits, alert snooze, photo size and quality,
 * a version hash and two customer logos.
 */
namespace SYREVIA.Core.Shared.Models
{
    public class DeviceConfig
    {
        public string Product { get; set; }
        public string CompanyName { get; set; }
        public string APIEndpoint { get; set; }
        public string AuthEndpoint { get; set; }
        public int TenantID { get; set; }
        public bool UpgradeCheckEnabled { get; set; }
        public string DownloadAndroidURL { get; set; }
        public string DownloadiOSURL { get; set; }
        /// <summary>
        /// Nullable settings keep "not supplied" apart from zero or false, so a reader must choose
        /// its own default when a value is null.
        /// </summary>
        public bool? EnableGPS { get; set; }
        public long? TotalMillisecondsTmrForBackground { get; set; }
        public int? MinimumTimeFromLastUpdate { get; set; }
        public int? MinimumGpsTimeMillis { get; set; }
        public int? MinimumGpsDistance { get; set; }
        public int? MinimumNetworkTimeMillis { get; set; }
        public int? MinimumNetworkDistance { get; set; }
        public int? MinimumDownloadTimeMillis { get; set; }
        public int? MaximumUploadsPerLoop { get; set; }
        public int? MaximumMessageSize { get; set; }
        public int? ExpireUploadAfterErrorCount { get; set; }
        public int? ExpireUploadAfterMinutes { get; set; }
        public int? AlertSnoozeSeconds { get; set; }
        public int? PhotoWidth { get; set; }
        public int? PhotoHeight { get; set; }
        public int? PhotoQuality { get; set; }
        public string VersionHash { get; set; }
        public string CustomerLogo1 { get; set; }
        public string CustomerLogo2 { get; set; }

        public DeviceConfig()
        {
        }
    }
}
