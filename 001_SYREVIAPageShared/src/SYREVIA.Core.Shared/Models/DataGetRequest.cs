/*
 * Request for data, identified by tenant, device, profile, three id fields and platform, with an
 * optional Count.
 */
namespace SYREVIA.Core.Shared.Models
{
    public class DataGetRequest
    {
        public int TenantID { get; set; }
        public string DeviceID { get; set; }
        public string Profile { get; set; }
        public string ID1 { get; set; }
        public string ID2 { get; set; }
        public string ID3 { get; set; }
        public string Platform { get; set; }
        public int? Count { get; set; }
    }
}
