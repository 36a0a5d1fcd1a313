/*
 * Login and logout messages. A login request carries a profile, three id fields, an optional
 * validate-only flag, app and OS versions, platform and the most recent GPS fix, and a logout
 * request reuses all of that and adds a reason. LoginResponse has the same Status and Text as
 * BaseResponse but does not derive from it, unlike LogoutResponse.
 */
namespace SYREVIA.Core.Shared.Models
{
    #region Login and Logout
    public class LoginRequest
    {
        public string Profile { get; set; }
        public string ID1 { get; set; }
        public string ID2 { get; set; }
        public string ID3 { get; set; }
        public bool? Validate_Only { get; set; }
        public decimal? App_Version { get; set; }
        public string OS_Version { get; set; }
        public string Platform { get; set; }
        // Most recent GPS location
        public double? Latitude { get; set; }
        public double? Longitude { get; set; } = null;
        public long? GPSUTCTime { get; set; } = null;
        public LoginRequest()
        {
        }
    }
    public class LogoutRequest : LoginRequest
    {
        public string Reason { get; set; }
        public LogoutRequest() : base()
        {

        }
    }
    public class LoginResponse
    {
        public LoginResponse(int status, string text)
        {
            Status = status;
            Text = text;
        }
        public int Status { get; set; }
        public string Text { get; set; }
    }
    public class LogoutResponse : BaseResponse
    {
        public LogoutResponse(int status, string text) : base(status, text)
        {
        }
    }
    #endregion Login and Logout
}
