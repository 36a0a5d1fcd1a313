/*
 * Sends JSON over HTTP synchronously and turns each outcome of a send into a CommsResult rather
 * than an exception. The three public verbs all go through Send, which may fetch a token first,
 * calls SendOnce, and after a 401 retries once following a successful reauthentication. SendOnce
 * enforces each request's time limit with a cancellation token, because the one shared HttpClient
 * has no timeout of its own, and maps transport failures onto ResultStatus. The client is created
 * on first use under a lock, and DestroyClients drops it so the next request builds a new one.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalvoVia.Shared
{
    public enum ResultStatus
    {
        /// <summary>
        /// Exceptions other than timeouts and connection failures end up with this status.
        /// </summary>
        UnhandledError = 0,
        OKStatusCode = 1,       // HTTP 2xx
        NotOKStatusCode = 2,    // any other HTTP status; StatusCode says which
        Timeout = 3,            // no answer in time (or no server answering at all)
        /// <summary>
        /// An alias with the same value as OKStatusCode, so either name matches a 2xx result.
        /// </summary>
        Success = OKStatusCode
    }

    // the app's HTTP client: the URL is baseUri + restOfUri; useAuth sends the bearer token, and allowReauth fetches
    // a new one from AuthEndPoint with JsonAuthObject when there is none or the server answers 401 (ReAuthed is then set)
    public static class JM5Comms
    {
        private static readonly object clientLock = new object();
        private static HttpClient client;

        private static HttpClient Client
        {
            get
            {
                // The lock keeps two threads from each creating a client when both find the field
                // null.
                lock (clientLock)
                {
                    if (client == null)
                    {
                        // No client-wide timeout: each request's limit comes from SendOnce's
                        // token, so calls can use different limits.
                        client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                        client.DefaultRequestHeaders.UserAgent.ParseAdd(SYREVIA.Core.Shared.Constants.User_Agent);
                    }
                    return client;
                }
            }
        }

        public static void DestroyClients()
        {
            lock (clientLock)
            {
                client?.Dispose();
                // Clearing the field makes the next Client access build a fresh client.
                client = null;
            }
        }

        /// <summary>
        /// The time limit applies to each single send; a call with no token that gets a 401 can
        /// make four: a token request, the send, another token request and the retry.
        /// </summary>
        public static CommsResult JM5Get(string baseUri, string restOfUri, string logTag, ref SecurityCredInfo securityCredInfo, bool useAuth = false, int timeoutMilliseconds = 10000, bool allowReauth = false)
        {
            return Send(HttpMethod.Get, baseUri + restOfUri, null, securityCredInfo, useAuth, timeoutMilliseconds, allowReauth);
        }

        public static CommsResult JM5Post(string baseUri, string restOfUri, string body, string logTag, ref SecurityCredInfo securityCredInfo, bool useAuth = false, int timeoutMilliseconds = 10000, bool allowReauth = false)
        {
            // A null body goes out as an empty string, so a POST always carries JSON content,
            // while GET and DELETE carry none.
            return Send(HttpMethod.Post, baseUri + restOfUri, body ?? "", securityCredInfo, useAuth, timeoutMilliseconds, allowReauth);
        }

        public static CommsResult JM5Delete(string baseUri, string restOfUri, string logTag, ref SecurityCredInfo securityCredInfo, bool useAuth = false, int timeoutMilliseconds = 10000, bool allowReauth = false)
        {
            return Send(HttpMethod.Delete, baseUri + restOfUri, null, securityCredInfo, useAuth, timeoutMilliseconds, allowReauth);
        }

        private static CommsResult Send(HttpMethod method, string url, string body, SecurityCredInfo sci, bool useAuth, int timeoutMilliseconds, bool allowReauth)
        {
            bool canAuth = useAuth && sci != null;
            // With no token yet, one is fetched before the first send; if that fails the request
            // goes without an Authorization header, and a 401 then tries ReAuth again.
            if (canAuth && allowReauth && string.IsNullOrEmpty(sci.BearerToken))
            {
                ReAuth(sci, timeoutMilliseconds);
            }

            CommsResult result = SendOnce(method, url, body, canAuth ? sci.BearerToken : null, timeoutMilliseconds);
            // Only one retry is made, and its result is returned as it is even if it is another
            // 401; a failed ReAuth leaves the first 401 in place.
            if (canAuth && allowReauth && result.StatusCode == HttpStatusCode.Unauthorized && ReAuth(sci, timeoutMilliseconds))
            {
                result = SendOnce(method, url, body, sci.BearerToken, timeoutMilliseconds);
            }
            return result;
        }

        private static bool ReAuth(SecurityCredInfo sci, int timeoutMilliseconds)
        {
            // Reauthentication needs both the endpoint and the credentials body; without either,
            // the caller keeps the result it already has.
            if (string.IsNullOrEmpty(sci.AuthEndPoint) || string.IsNullOrEmpty(sci.JsonAuthObject))
            {
                return false;
            }
            // The token request itself is sent without a token and is never retried.
            CommsResult tokenResult = SendOnce(HttpMethod.Post, sci.AuthEndPoint, sci.JsonAuthObject, null, timeoutMilliseconds);
            if (tokenResult.Status != ResultStatus.OKStatusCode || string.IsNullOrEmpty(tokenResult.Data))
            {
                return false;
            }
            // The whole response body is the token, possibly as a JSON string, so a quoted abc
            // with spaces around it becomes abc; ReAuthed lets the caller see that the token
            // changed.
            sci.BearerToken = tokenResult.Data.Trim().Trim('"');
            sci.ReAuthed = true;
            return true;
        }

        private static CommsResult SendOnce(HttpMethod method, string url, string body, string bearerToken, int timeoutMilliseconds)
        {
            var result = new CommsResult();
            // A limit of zero or less falls back to 100000 ms; the countdown starts here and
            // covers the whole send, since the client has none.
            using (var cancel = new CancellationTokenSource(timeoutMilliseconds > 0 ? timeoutMilliseconds : 100000))
            {
                try
                {
                    var request = new HttpRequestMessage(method, url);
                    if (body != null)
                    {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }
                    if (!string.IsNullOrEmpty(bearerToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    }
                    // run off the caller's thread: callers wait synchronously, some of them on the UI thread
                    using (HttpResponseMessage response = Task.Run(() => Client.SendAsync(request, cancel.Token)).GetAwaiter().GetResult())
                    {
                        result.StatusCode = response.StatusCode;
                        // The body is read for failures too, so the error message can include what
                        // the server said.
                        result.Data = Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                        if (response.IsSuccessStatusCode)
                        {
                            result.Status = ResultStatus.OKStatusCode;
                        }
                        else
                        {
                            result.Status = ResultStatus.NotOKStatusCode;
                            // For example, a 404 whose body is x gives "404 Not Found: x".
                            result.ErrorMsg = string.Format("{0} {1}: {2}", (int)response.StatusCode, response.ReasonPhrase, result.Data);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // The token's time limit running out surfaces here as a cancellation.
                    result.Status = ResultStatus.Timeout;
                    result.ErrorMsg = "Timed out";
                }
                catch (HttpRequestException e)
                {
                    // nothing answered at that address
                    result.Status = ResultStatus.Timeout;
                    result.ErrorMsg = e.Message;
                }
                catch (Exception e)
                {
                    // Anything else, such as a URL that cannot be parsed, becomes UnhandledError
                    // with the exception's message.
                    result.Status = ResultStatus.UnhandledError;
                    result.ErrorMsg = e.Message;
                }
            }
            return result;
        }
    }
}
