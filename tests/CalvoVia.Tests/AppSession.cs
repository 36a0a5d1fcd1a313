using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;

namespace CalvoVia.Tests
{
    // The server stand-in, in this process, on a free loopback port, with its own working data folder.
    public sealed class ServerRun : IDisposable
    {
        private WebApplication app;

        public ServerRun()
        {
            // A new GUID-named folder per run, so runs in parallel or after one another never
            // share server data.
            DataFolder = Path.Combine(Path.GetTempPath(), "calvovia-server-" + Guid.NewGuid().ToString("N"));
            Start("http://127.0.0.1:0");
            BaseUrl = app.Urls.First().TrimEnd('/') + "/";
        }

        private void Start(string url)
        {
            app = SyreviaServer.Program.Build(new[] { "--urls", url, "--data", DataFolder });
            app.StartAsync().GetAwaiter().GetResult();
        }

        // the server goes away (nothing answers on its port) and comes back on the same port with the same data
        public void Stop()
        {
            // Leaves app null, so Dispose after Stop stops nothing twice. Restart is meant to
            // follow Stop, because it binds the same port again.
            app.StopAsync().GetAwaiter().GetResult();
            app = null;
        }

        public void Restart()
        {
            // BaseUrl holds the port actually bound, so the server comes back on that port rather
            // than a new free one, with the same DataFolder.
            Start(BaseUrl.TrimEnd('/'));
        }

        // changes one of the server's data files (the server reads them on every call)
        public void Edit(string file, Action<Newtonsoft.Json.Linq.JToken> change)
        {
            // The file must already exist and hold JSON; otherwise the read or the parse throws
            // before anything is written.
            string path = Path.Combine(DataFolder, file);
            var data = Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(path));
            change(data);
            File.WriteAllText(path + ".new", data.ToString());   // whole, or not at all, when the server reads it
            File.Move(path + ".new", path, true);
        }

        // the uploads of that type once `enough` holds for them (the app's COMMS thread sends every few seconds), at most a minute
        public List<string> WaitForUploads(string type, Func<List<string>, bool> enough)
        {
            // Checks once, then again after each one-second pause, for at most 60 checks. The last
            // list is returned even if `enough` never held, so the caller still has to check it.
            for (int i = 0; i < 60 && !enough(Uploads(type)); i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            return Uploads(type);
        }


        public string BaseUrl { get; }
        public string DataFolder { get; }
        public string ConfigUrl => BaseUrl + "config/50417";
        public string ProvisioningUrl => BaseUrl + "provision/api/company/";

        // what the devices uploaded, as the server stored it (uploads/<device>/<seq>-<type>.json)
        public List<string> Uploads(string type)
        {
            string folder = Path.Combine(DataFolder, "uploads");
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            // Files are ordered by full path as strings: device folder first, then file name.
            // "10-x" sorts before "9-x" unless seq is zero-padded.
            return Directory.GetFiles(folder, "*-" + type + ".json", SearchOption.AllDirectories)
                .OrderBy(f => f).Select(File.ReadAllText).ToList();
        }

        // the types of what the devices uploaded, in the order the server received them
        public List<string> UploadTypes()
        {
            string folder = Path.Combine(DataFolder, "uploads");
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            // Lines from every device's uploads.jsonl are merged and ordered by their numeric Seq,
            // not by device.
            return Directory.GetFiles(folder, "uploads.jsonl", SearchOption.AllDirectories).SelectMany(File.ReadAllLines)
                .Select(Newtonsoft.Json.Linq.JObject.Parse).OrderBy(u => (int)u["Seq"]).Select(u => (string)u["Type"]).ToList();
        }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
        }
    }

    // The app on the Android device stand-in (stubs/AndroidHost) as its own process, as a person runs it: its state
    // (store, settings, COMMS thread) is process-wide, so every session is a process. Send() types one command and
    // returns the screen the host prints after it.
    public sealed class DeviceRun : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();

        public DeviceRun(string provisioningUrl = null, string dataFolder = null)
        {
            // Passing an earlier run's DataFolder starts a new process on the same device data.
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "calvovia-device-" + Guid.NewGuid().ToString("N"));
            string host = Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList passes each entry as one argument, so a path with spaces stays whole.
            foreach (string arg in new[] { host, "--data", DataFolder })
            {
                start.ArgumentList.Add(arg);
            }
            if (provisioningUrl != null)
            {
                start.ArgumentList.Add("--provisioning");
                start.ArgumentList.Add(provisioningUrl);
            }
            process = Process.Start(start);
            // Standard error arrives on another thread, hence the lock; standard output is read
            // only by ReadScreen.
            process.ErrorDataReceived += (s, e) => { lock (log) { log.AppendLine(e.Data); } };
            process.BeginErrorReadLine();
            // The host prints a screen at startup. Reading it here keeps each later Send paired
            // with exactly the screen after its command.
            Transcript = Screen = ReadScreen();
        }

        // a fresh device, configured from the server stand-in by its URL, once the six settings have arrived
        public static DeviceRun Configured(ServerRun server)
        {
            var device = new DeviceRun(server.ProvisioningUrl);
            device.Send("type editConfigureURL " + server.ConfigUrl);
            device.Send("tap Go");
            device.WaitFor("[ Supervisor ]");
            return device;
        }

        // types the ID on LoginPage and taps the profile's button
        public DeviceRun LogIn(string id1, string profileButton)
        {
            Send("type ID1Entry " + id1);
            Send("tap " + profileButton);
            return this;
        }

        // a fresh device, configured, with a person logged in and the main menu on screen
        public static DeviceRun LoggedIn(ServerRun server, string id1 = "1001", string profile = "Driver")
        {
            DeviceRun device = Configured(server).LogIn(id1, profile);
            device.WaitFor("== SharedMenuPage");
            return device;
        }

        public string DataFolder { get; }
        public string Screen { get; private set; }

        // every screen printed so far (sounds, toasts and the like are printed once, on the screen after they happened)
        public string Transcript { get; private set; } = "";
        public bool Closed => process.HasExited;

        // the app's log (logcat) so far
        public string Log { get { lock (log) { return log.ToString(); } } }

        public string Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            Screen = ReadScreen();
            Transcript += "> " + command + "\n" + Screen;
            return Screen;
        }

        // sends `wait 1` until the screen shows the text (the COMMS thread works in the background)
        public string WaitFor(string text, int seconds = 60)
        {
            // Stops early once the process has exited. The last screen is returned whether or not
            // the text appeared.
            for (int i = 0; i < seconds && !Screen.Contains(text) && !Closed; i++)
            {
                Send("wait 1");
            }
            return Screen;
        }

        private string ReadScreen()
        {
            var screen = new StringBuilder();
            Task<string> read = null;
            while (true)
            {
                read = process.StandardOutput.ReadLineAsync();
                // Each line may take up to 120 s; the timeout message carries the partial screen
                // and the log.
                if (!read.Wait(TimeSpan.FromSeconds(120)))
                {
                    throw new TimeoutException("the device printed no screen in time:\n" + screen + "\n" + Log);
                }
                // Null means standard output closed (the process ended), so the screen read so far
                // is returned.
                if (read.Result == null || read.Result == AndroidHost.Program.EndOfScreen)
                {
                    return screen.ToString();
                }
                // Blank lines and the "> " echo are skipped only before the first screen line;
                // after that every line is kept.
                if (screen.Length > 0 || (read.Result != "" && !read.Result.StartsWith("> ")))   // not the echo of the command
                {
                    screen.AppendLine(read.Result);
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    // "quit" asks the host to exit. After 30 s the whole process tree is killed.
                    process.StandardInput.WriteLine("quit");
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(30000))
                    {
                        process.Kill(true);
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
