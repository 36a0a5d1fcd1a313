/*
 * Holds one call's outcome: HTTP status, response text, result status and error text; Status
 * starts as UnhandledError until set.
 */
using System.Net;

namespace CalvoVia.Shared
{
  public class CommsResult
  {
    public           HttpStatusCode StatusCode { get; set; }
    public           string         Data       { get; set; }
    public           ResultStatus   Status     { get; set; }
    public           string         ErrorMsg   { get; set; }
        
    public CommsResult()
    {
      Status = ResultStatus.UnhandledError;
    }
  }
}
