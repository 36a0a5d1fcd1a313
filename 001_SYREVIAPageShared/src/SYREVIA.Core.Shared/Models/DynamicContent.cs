/*
 * Lookup records for content supplied at run time: depots with an optional colour, and code-keyed
 * delivery statuses, reject reasons, canned messages and scan functions. Each pairs a short code
 * with a display name or description.
 */
namespace SYREVIA.Core.Shared.Models
{
    #region Dynamic Content Model
    public class Depot
    {
        public string code { get; set; }
        public string name { get; set; }
        public int? colour { get; set; }
    }
    
    public class DeliveryStatus
    {
        public string code { get; set; }
        public string description { get; set; }
    }
    public class RejectReason
    {
        public string code { get; set; }
        public string description { get; set; }
    }
    public class CannedMessage
    {
        public string code { get; set; }
        public string description { get; set; }
    }
    public class ScanFunction
    {
        public string code { get; set; }
        public string name { get; set; }
    }
    #endregion Dynamic Content Model
}
