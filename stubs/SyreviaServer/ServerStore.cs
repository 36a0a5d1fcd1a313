// Stands in for the SYREVIA server's storage: the working data folder (settings documents, tenant, users, jobs,
// alerts, scripts and system messages, read afresh on every call so a person can edit them while it runs), the
// per-device message queues (state.json) and the uploads as they arrive (uploads/<device>/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared.Models;

namespace SyreviaServer
{
    public class QueuedMessage
    {
        public int AckId { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        public JToken Message { get; set; }
    }

    public class DeliveredJob
    {
        public string JMType { get; set; }
        public string Hash { get; set; }
    }

    public class DeviceState
    {
        public Dictionary<string, string> Versions { get; set; } = new Dictionary<string, string>();
        public List<QueuedMessage> Queue { get; set; } = new List<QueuedMessage>();
        public Dictionary<string, DeliveredJob> DeliveredJobs { get; set; } = new Dictionary<string, DeliveredJob>();
        public List<string> HandedOut { get; set; } = new List<string>();
        public string User { get; set; }
        public string Profile { get; set; }
        public string PushType { get; set; }
        public string PushToken { get; set; }
        public int Uploads { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public class ServerState
    {
        public int LastAckId { get; set; }
        public Dictionary<string, DeviceState> Devices { get; set; } = new Dictionary<string, DeviceState>();
    }

    public class ServerStore
    {
        // the settings documents in the order the server hands them out (thing settings before anything that needs them)
        public static readonly string[] SettingsNames = { "LISTS", "BM", "DS", "SS", "TS", "WS" };

        // an upload of this type carries a job's Data (with its "id" and "status"): the server takes it as the job's new state
        public const string JobStatusUploadType = "jobstatus";

        private readonly object locker = new object();
        private readonly string folder;
        private ServerState state;

        public ServerStore(string folder_)
        {
            folder = folder_;
            string statePath = Path.Combine(folder, "state.json");
            state = File.Exists(statePath) ? JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(statePath)) : new ServerState();
        }

        public string Folder { get { return folder; } }

        public static void CopyShippedData(string from, string to)
        {
            if (!Directory.Exists(from))
            {
                throw new ArgumentException($"the shipped data folder {from} is missing");
            }
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                if (!File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
        }

        #region data files

        public JObject Tenant()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, "tenant.json")));
        }

        public JObject Settings(string name)
        {
            string path = Path.Combine(folder, "settings", name + ".json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        public JArray Users()
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(folder, "users.json")));
        }

        public JObject FindUser(string id1)
        {
            return Users().OfType<JObject>().FirstOrDefault(u => string.Equals((string)u["ID1"], id1, StringComparison.OrdinalIgnoreCase));
        }

        private JObject Jobs()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, "jobs.json")));
        }

        private JArray List(string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }

        public string FileBase64(string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
        }

        public string DownloadPath(string file)
        {
            string path = Path.Combine(folder, "downloads", Path.GetFileName(file));
            return File.Exists(path) ? path : null;
        }

        #endregion

        #region device queues

        private DeviceState Device(string deviceId)
        {
            DeviceState device;
            if (!state.Devices.TryGetValue(deviceId, out device))
            {
                device = new DeviceState();
                state.Devices[deviceId] = device;
            }
            device.LastSeenUtc = DateTime.UtcNow;
            return device;
        }

        private void Save()
        {
            string path = Path.Combine(folder, "state.json");
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(state, Formatting.Indented));
            File.Move(path + ".tmp", path, true);
        }

        // queues a message for the device, replacing one with the same key that is still unacknowledged
        private void Enqueue(DeviceState device, string key, string type, JToken message)
        {
            device.Queue.RemoveAll(m => m.Key == key);
            device.Queue.Add(new QueuedMessage { AckId = ++state.LastAckId, Key = key, Type = type, Message = message });
        }

        // compares the versions the device reports ("BM=1,DS=3,...") with the server's settings documents and queues each
        // document that differs; returns the names of those that differ (none: the device is up to date)
        public List<string> CheckVersions(string deviceId, string versions)
        {
            var reported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (versions ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    reported[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
            var differing = new List<string>();
            lock (locker)
            {
                DeviceState device = Device(deviceId);
                device.Versions = new Dictionary<string, string>(reported);
                foreach (string name in SettingsNames)
                {
                    JObject document = Settings(name);
                    if (document == null)
                    {
                        continue;
                    }
                    string version = (string)document["version"];
                    string deviceVersion;
                    if (!reported.TryGetValue(name, out deviceVersion) || deviceVersion != version)
                    {
                        differing.Add(name);
                        QueuedMessage queued = device.Queue.FirstOrDefault(m => m.Key == "settings:" + name);
                        if (queued == null || (string)queued.Message["version"] != version)
                        {
                            Enqueue(device, "settings:" + name, name, document);
                        }
                    }
                }
                Save();
            }
            return differing;
        }

        // what the device gets from fetch: the jobs of the logged-in user that it lacks or that changed (DELETE for those it
        // has that are no longer the user's), once the device holds thing settings; the alerts and scripts for that user and
        // the system messages for that device not handed out yet; then everything still unacknowledged, oldest first
        public List<MessageOut> Fetch(DataGetRequest request)
        {
            lock (locker)
            {
                DeviceState device = Device(request.DeviceID);
                string user = string.IsNullOrEmpty(request.ID1) ? null : request.ID1;
                if (user != null && FindUser(user) != null)
                {
                    device.User = user;
                    device.Profile = request.Profile;
                    string tsVersion;
                    if (device.Versions.TryGetValue("TS", out tsVersion) && !string.IsNullOrEmpty(tsVersion) && tsVersion != "0")
                    {
                        SyncJobs(device, user);
                    }
                    HandOut(device, "alerts.json", "ALERT", user, null);
                    HandOut(device, "scripts.json", "SCRIPT", user, null);
                }
                HandOut(device, "system.json", "SYSTEM", user, request.DeviceID);
                Save();
                return device.Queue.OrderBy(m => m.AckId).Select(m => new MessageOut { AckId = m.AckId, Type = m.Type, Message = m.Message }).ToList();
            }
        }

        private void SyncJobs(DeviceState device, string user)
        {
            JArray jobs = (Jobs()[user] as JArray) ?? new JArray();
            var current = new HashSet<string>();
            foreach (JObject job in jobs.OfType<JObject>())
            {
                string id = (string)job["EntityId"];
                current.Add(id);
                string hash = Hash(job.ToString(Formatting.None));
                DeliveredJob delivered;
                if (!device.DeliveredJobs.TryGetValue(id, out delivered) || delivered.Hash != hash)
                {
                    var thing = (JObject)job.DeepClone();
                    if (string.IsNullOrEmpty((string)thing["ReferenceDate"]))
                    {
                        thing["ReferenceDate"] = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    Enqueue(device, "job:" + id, (string)job["JMType"], thing);
                    device.DeliveredJobs[id] = new DeliveredJob { JMType = (string)job["JMType"], Hash = hash };
                }
            }
            foreach (string id in device.DeliveredJobs.Keys.Where(k => !current.Contains(k)).ToList())
            {
                Enqueue(device, "job:" + id, "DELETE", new JObject { ["EntityId"] = id, ["JMType"] = device.DeliveredJobs[id].JMType, ["JMStatus"] = "DELETE" });
                device.DeliveredJobs.Remove(id);
            }
        }

        // entries of alerts.json, scripts.json or system.json: {"Id", "User" or "Device" (absent: everyone), ...}, each
        // handed out once per device and logged-in user
        private void HandOut(DeviceState device, string file, string type, string user, string deviceId)
        {
            foreach (JObject entry in List(file).OfType<JObject>())
            {
                string id = (string)entry["Id"];
                string forUser = (string)entry["User"];
                string forDevice = (string)entry["Device"];
                string handOutKey = type + ":" + id + ":" + (user ?? "");
                if (string.IsNullOrEmpty(id) || device.HandedOut.Contains(handOutKey)
                    || (!string.IsNullOrEmpty(forUser) && !string.Equals(forUser, user, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(forDevice) && forDevice != "*" && forDevice != deviceId)
                    || (type != "SYSTEM" && user == null))
                {
                    continue;
                }
                JToken message;
                if (type == "ALERT")
                {
                    var alert = (JObject)entry["Alert"].DeepClone();
                    DateTime now = DateTime.UtcNow;
                    alert["EntityId"] = id;
                    alert["Version"] = AlertV1._version;
                    alert["TimeUTC"] = now.AddMinutes((double?)entry["TimeOffsetMinutes"] ?? 0).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    alert["ExpiryUTC"] = now.AddMinutes((double?)entry["ExpiryMinutes"] ?? 60).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    message = alert;
                }
                else if (type == "SCRIPT")
                {
                    message = new JObject { ["NotifyReference"] = entry["NotifyReference"], ["Script"] = entry["Script"] };
                }
                else
                {
                    message = entry["Message"];
                }
                Enqueue(device, type.ToLowerInvariant() + ":" + id, type, message);
                device.HandedOut.Add(handOutKey);
            }
        }

        // removes an acknowledged message; a settings document acknowledged is the version the device now holds
        public bool Acknowledge(string deviceId, int ackId)
        {
            lock (locker)
            {
                DeviceState device = Device(deviceId);
                QueuedMessage message = device.Queue.FirstOrDefault(m => m.AckId == ackId);
                if (message == null)
                {
                    return false;
                }
                device.Queue.Remove(message);
                if (message.Key.StartsWith("settings:"))
                {
                    device.Versions[message.Type] = (string)message.Message["version"];
                }
                Save();
                return true;
            }
        }

        public void RememberLogin(string deviceId, string user, string profile)
        {
            lock (locker)
            {
                DeviceState device = Device(deviceId);
                device.User = user;
                device.Profile = profile;
                Save();
            }
        }

        public void RegisterPush(string deviceId, string pushType, string pushToken)
        {
            lock (locker)
            {
                DeviceState device = Device(deviceId);
                device.PushType = pushType;
                device.PushToken = pushToken;
                Save();
            }
        }

        #endregion

        #region uploads

        // stores an upload as uploads/<device>/<seq>-<type>.json and a line in uploads/<device>/uploads.jsonl;
        // a "part" is kept under uploads/<device>/parts/<reference>/ until all its parts are there, then they are joined
        // and stored as one upload of the part's type
        public void Upload(string deviceId, string type, string body, string tries)
        {
            lock (locker)
            {
                DeviceState device = Device(deviceId);
                string deviceFolder = Path.Combine(folder, "uploads", SafeName(deviceId));
                if (type == "part")
                {
                    JObject part = JObject.Parse(body);
                    string reference = (string)part["reference"];
                    int sequence = (int)part["sequence"];
                    int total = (int)part["total_parts"];
                    if (string.IsNullOrEmpty(reference) || sequence < 1 || sequence > total)
                    {
                        throw new FormatException("a part needs reference, sequence and total_parts");
                    }
                    string partsFolder = Path.Combine(deviceFolder, "parts", SafeName(reference));
                    Directory.CreateDirectory(partsFolder);
                    File.WriteAllText(Path.Combine(partsFolder, sequence.ToString("D6") + ".json"), body);
                    string[] files = Directory.GetFiles(partsFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                    if (files.Length == total)
                    {
                        var joined = new StringBuilder();
                        foreach (string file in files)
                        {
                            joined.Append((string)JObject.Parse(File.ReadAllText(file))["text_"]);
                        }
                        Directory.Delete(partsFolder, true);
                        Store(device, deviceFolder, (string)part["type"], joined.ToString(), tries, total);
                    }
                }
                else
                {
                    Store(device, deviceFolder, type, body, tries, 0);
                }
                Save();
            }
        }

        private void Store(DeviceState device, string deviceFolder, string type, string body, string tries, int parts)
        {
            Directory.CreateDirectory(deviceFolder);
            device.Uploads++;
            string file = $"{device.Uploads:D6}-{SafeName(type)}.json";
            File.WriteAllText(Path.Combine(deviceFolder, file), body);
            var line = new JObject
            {
                ["Seq"] = device.Uploads,
                ["Type"] = type,
                ["File"] = file,
                ["Length"] = body.Length,
                ["Parts"] = parts,
                ["Tries"] = tries,
                ["ReceivedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            };
            File.AppendAllText(Path.Combine(deviceFolder, "uploads.jsonl"), line.ToString(Formatting.None) + "\n");
            if (type == JobStatusUploadType)
            {
                ApplyJobStatus(JObject.Parse(body));
            }
        }

        // the job named by the upload's "id" takes its "status" and the uploaded Data; the next fetch of every device that
        // holds it hands it out again
        private void ApplyJobStatus(JObject data)
        {
            string id = (string)data["id"];
            string status = (string)data["status"];
            JObject jobs = Jobs();
            foreach (JProperty user in jobs.Properties())
            {
                foreach (JObject job in (user.Value as JArray ?? new JArray()).OfType<JObject>())
                {
                    if ((string)job["EntityId"] == id)
                    {
                        if (!string.IsNullOrEmpty(status))
                        {
                            job["JMStatus"] = status;
                        }
                        job["Data"] = data;
                    }
                }
            }
            File.WriteAllText(Path.Combine(folder, "jobs.json"), jobs.ToString(Formatting.Indented));
        }

        #endregion

        public static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant();
            }
        }

        private static string SafeName(string name)
        {
            var safe = new StringBuilder();
            foreach (char c in name ?? "")
            {
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            return safe.Length == 0 ? "_" : safe.ToString();
        }
    }
}
