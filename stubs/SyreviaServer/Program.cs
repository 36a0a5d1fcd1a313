// Stands in for the SYREVIA server that the app talks to: a loopback-only ASP.NET Core host that serves
// every call the app makes from its own data folder (see README.md beside this file).
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace SyreviaServer
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static int Main(string[] args)
        {
            WebApplication app;
            try
            {
                app = Build(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            app.Run();
            return 0;
        }

        // builds the server: --urls (loopback addresses only, default http://127.0.0.1:5080) and --data DIR (the working
        // folder; the shipped data/ is copied into it where files are missing, a fresh temporary folder when not given)
        public static WebApplication Build(string[] args)
        {
            string dataFolder = null;
            string urls = null;
            var rest = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    dataFolder = args[++i];
                }
                else if (args[i] == "--urls" && i + 1 < args.Length)
                {
                    urls = args[++i];
                }
                else
                {
                    rest.Add(args[i]);
                }
            }
            urls = string.IsNullOrEmpty(urls) ? DefaultUrl : urls;
            foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!IsLoopback(url))
                {
                    throw new ArgumentException($"--urls {url}: this server listens on loopback addresses only (127.0.0.1, [::1], localhost)");
                }
            }
            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = Path.Combine(Path.GetTempPath(), "SyreviaServer-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            }
            dataFolder = Path.GetFullPath(dataFolder);
            ServerStore.CopyShippedData(Path.Combine(AppContext.BaseDirectory, "data"), dataFolder);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(rest.ToArray());
            builder.WebHost.UseUrls(urls);
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            WebApplication app = builder.Build();
            var store = new ServerStore(dataFolder);
            Endpoints.Map(app, store, new TokenIssuer(), Console.Out);
            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine($"SYREVIA server stand-in on {string.Join(";", app.Urls)}, working data folder {dataFolder}"));
            return app;
        }

        private static bool IsLoopback(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            IPAddress address;
            return uri.Host == "localhost" || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out address) && IPAddress.IsLoopback(address));
        }
    }
}
