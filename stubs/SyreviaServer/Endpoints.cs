// Stands in for the SYREVIA server's HTTP interface: the routes the app calls, each answered from the data folder
// and the request as the app's callers parse it (ConfigurePage, SharedMenuPage, LoginPage, SingletonCOMMSLooper,
// MyFirebaseMessagingService).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared.Models;

namespace SyreviaServer
{
    public static class Endpoints
    {
        public static void Map(WebApplication app, ServerStore store, TokenIssuer tokens, TextWriter log)
        {
            app.Use(async (context, next) =>
            {
                await next();
                log.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });

            app.MapGet("/", (HttpContext context) => Text(200,
                "SYREVIA server stand-in\n" +
                $"device configuration: {BaseUrl(context.Request)}config/{(string)store.Tenant()["Code"]}\n" +
                $"tenancy code: {(string)store.Tenant()["Code"]}\n"));

            // the device configuration, at the URL a person types on ConfigurePage
            app.MapGet("/config/{code}", (HttpContext context, string code) =>
            {
                JObject tenant = store.Tenant();
                if (!string.Equals((string)tenant["Code"], code, StringComparison.OrdinalIgnoreCase))
                {
                    return Text(404, $"Company {code} not found");
                }
                return Json(200, DeviceConfigFor(store, tenant, context.Request));
            });

            // the provisioning look-up of a tenancy code
            app.MapGet("/provision/api/company/{code}", (HttpContext context, string code) =>
            {
                JObject tenant = store.Tenant();
                if (!string.Equals((string)tenant["Code"], code, StringComparison.OrdinalIgnoreCase))
                {
                    return Text(200, $"Company {code} not found");
                }
                return Json(200, new JObject { ["url"] = $"{BaseUrl(context.Request)}config/{(string)tenant["Code"]}" });
            });

            // the sign-in stand-in: JsonAuthObject {locationID, userName, securityDef, pass} -> a bearer token as plain text
            app.MapPost("/auth/token/", async (HttpContext context) =>
            {
                JObject auth;
                try
                {
                    auth = JObject.Parse(await Body(context));
                }
                catch (JsonException)
                {
                    return Text(401, "not signed in");
                }
                JObject tenant = store.Tenant();
                if ((string)auth["locationID"] != Convert.ToString((int)tenant["DeviceConfig"]["TenantID"], CultureInfo.InvariantCulture)
                    || (string)auth["securityDef"] != SYREVIA.Core.Shared.Constants.DEFTOKENENTITY)
                {
                    return Text(401, "not signed in");
                }
                return Text(200, tokens.Issue());
            });

            // the files that upgrade URLs name, from the working folder's downloads/ when there
            app.MapGet("/downloads/{file}", (string file) =>
            {
                string path = store.DownloadPath(file);
                return path == null ? Text(404, $"{file} is not in downloads/") : Results.File(path, "application/octet-stream", file);
            });

            // the configuration again, or 304 when the device's hash is the current one (no token needed)
            app.MapGet("/v2/syrevia/get", (HttpContext context, string deviceId, string hash) =>
            {
                DeviceConfig config = DeviceConfigFor(store, store.Tenant(), context.Request);
                if (!string.IsNullOrEmpty(hash) && hash == config.VersionHash)
                {
                    return Results.StatusCode(304);
                }
                return Json(200, config);
            });

            RouteGroupBuilder api = app.MapGroup("/v2/syrevia");
            api.AddEndpointFilter(async (invocation, next) =>
            {
                string header = invocation.HttpContext.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !tokens.IsValid(header.Substring("Bearer ".Length).Trim()))
                {
                    invocation.HttpContext.Response.Headers.WWWAuthenticate = "Bearer";
                    return Text(401, "bearer token missing or unknown");
                }
                return await next(invocation);
            });

            // 200 when a settings version differs (those documents are queued for fetch), 304 when all match
            api.MapGet("/versions/{dev}", (string dev, string versions) =>
            {
                List<string> differing = store.CheckVersions(dev, versions);
                return differing.Count == 0 ? Results.StatusCode(304) : Json(200, differing);
            });

            // everything queued for the device until acknowledged: a JSON array of MessageOut
            api.MapPost("/fetch", async (HttpContext context) =>
            {
                DataGetRequest request;
                try
                {
                    request = JsonConvert.DeserializeObject<DataGetRequest>(await Body(context));
                }
                catch (JsonException e)
                {
                    return Text(400, e.Message);
                }
                if (request == null || string.IsNullOrEmpty(request.DeviceID))
                {
                    return Text(400, "DeviceID is required");
                }
                return Json(200, store.Fetch(request));
            });

            // acknowledges one fetched message
            api.MapDelete("/data/{dev}/{ackId:int}", (string dev, int ackId) =>
                store.Acknowledge(dev, ackId) ? Text(200, "OK") : Text(404, $"message {ackId} is not queued for {dev}"));

            // an upload from the device's queue (parts are joined back into one message); "OK" when stored
            api.MapPost("/data/{dev}", async (HttpContext context, string dev, string type, string tries) =>
            {
                if (string.IsNullOrEmpty(type))
                {
                    return Text(400, "type is required");
                }
                try
                {
                    store.Upload(dev, type, await Body(context), tries);
                }
                catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException)
                {
                    return Text(400, e.Message);
                }
                return Text(200, "OK");
            });

            // asked before a large upload: the server is ready to take it
            api.MapGet("/check/{dev}", (string dev) => Text(200, "OK"));

            // checks the profile and IDs against the users: Status 1 with the user's name, else 2 with the reason
            api.MapPost("/Login/{dev}", async (HttpContext context, string dev) =>
            {
                LoginRequest request;
                try
                {
                    request = JsonConvert.DeserializeObject<LoginRequest>(await Body(context));
                }
                catch (JsonException e)
                {
                    return Text(400, e.Message);
                }
                if (request == null)
                {
                    return Text(400, "LoginRequest is required");
                }
                LoginResponse response = CheckLogin(store, request);
                if (response.Status == SYREVIA.Core.Shared.Constants.BaseResponse_OK && !(request.Validate_Only ?? false))
                {
                    store.RememberLogin(dev, request.ID1, request.Profile);
                }
                return Json(200, response);
            });

            // the download URL (a JSON string) when the data names a newer version for the platform, else 304
            api.MapGet("/UpgradeCheck/{dev}", (HttpContext context, string dev, string version, string platform) =>
            {
                JObject upgrade = store.Tenant()["Upgrades"]?[platform ?? ""] as JObject;
                Version offered, running;
                if (upgrade == null || !Version.TryParse((string)upgrade["Version"], out offered)
                    || !Version.TryParse(version ?? "", out running) || offered <= running)
                {
                    return Results.StatusCode(304);
                }
                string url = (string)upgrade["Url"];
                return Json(200, url.Contains("://") ? url : BaseUrl(context.Request) + url);
            });

            // remembers the device's push token
            api.MapPost("/registerpush/{dev}", (string dev, string pushtype, string pushtoken) =>
            {
                store.RegisterPush(dev, pushtype, pushtoken);
                return Text(200, "OK");
            });
        }

        public static LoginResponse CheckLogin(ServerStore store, LoginRequest request)
        {
            int failed = SYREVIA.Core.Shared.Constants.BaseResponse_Failed;
            JObject user = string.IsNullOrEmpty(request.ID1) ? null : store.FindUser(request.ID1.Trim());
            if (user == null)
            {
                return new LoginResponse(failed, $"Unknown ID [{request.ID1}]");
            }
            string name = (string)user["Name"];
            if (!(user["Profiles"] as JArray ?? new JArray()).Any(p => string.Equals((string)p, request.Profile, StringComparison.OrdinalIgnoreCase)))
            {
                return new LoginResponse(failed, $"{name} may not log in as {request.Profile}");
            }
            // an ID2 picked from a list must be one of that list's codes
            string id2List = (string)store.Settings("WS")?["LoginSetings"]?["ID2Settings"]?["ListNameForDropdown"];
            if (!string.IsNullOrEmpty(request.ID2) && !string.IsNullOrEmpty(id2List))
            {
                JObject list = (store.Settings("LISTS")?["items"] as JArray ?? new JArray()).OfType<JObject>()
                    .FirstOrDefault(l => string.Equals((string)l["name"], id2List, StringComparison.OrdinalIgnoreCase));
                if (list != null && !(list["codes"] as JArray ?? new JArray()).Any(c => (string)c == request.ID2))
                {
                    return new LoginResponse(failed, $"Unknown {id2List} [{request.ID2}]");
                }
            }
            return new LoginResponse(SYREVIA.Core.Shared.Constants.BaseResponse_OK, name);
        }

        // the tenant's DeviceConfig with this server's own base URL, its token URL, the logo and a hash of the rest
        public static DeviceConfig DeviceConfigFor(ServerStore store, JObject tenant, HttpRequest request)
        {
            DeviceConfig config = tenant["DeviceConfig"].ToObject<DeviceConfig>();
            string baseUrl = BaseUrl(request);
            config.APIEndpoint = baseUrl;
            config.AuthEndpoint = baseUrl + "auth/token/";
            if (!string.IsNullOrEmpty((string)tenant["Logo1File"]))
            {
                config.CustomerLogo1 = store.FileBase64((string)tenant["Logo1File"]);
            }
            config.VersionHash = null;
            config.VersionHash = ServerStore.Hash(JsonConvert.SerializeObject(config));
            return config;
        }

        public static string BaseUrl(HttpRequest request)
        {
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        private static async Task<string> Body(HttpContext context)
        {
            using (var reader = new StreamReader(context.Request.Body))
            {
                return await reader.ReadToEndAsync();
            }
        }

        private static IResult Text(int status, string text)
        {
            return Results.Text(text, "text/plain; charset=utf-8", null, status);
        }

        private static IResult Json(int status, object value)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json; charset=utf-8", null, status);
        }
    }
}
