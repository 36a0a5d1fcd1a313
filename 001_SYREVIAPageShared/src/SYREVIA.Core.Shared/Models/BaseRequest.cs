/*
 * Generic request and reply shapes: a request pairs a query name with a single string value, and a
 * response pairs an integer status with text. Both also have parameterless constructors.
 */
namespace SYREVIA.Core.Shared.Models
{
    #region Base Requests and Replies
    public class BaseRequest
    {
        public BaseRequest() { }
        public BaseRequest(string q, string v) {
            Query = q;
            Value = v;
        }
        public string Query { get; set; }
        public string Value { get; set; }
    }

    public class BaseResponse
    {
        public BaseResponse() { }

        public BaseResponse(int status, string text)
        {
            Status = status;
            Text = text;
        }
        public int Status { get; set; }
        public string Text { get; set; }
    }
    #endregion Base Requests and Replies
}
