using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AndroidHost;
using Autofac;
using CalvoVia.IoC;
using CalvoVia.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared.Models;
using Xunit;

namespace CalvoVia.Tests
{
    // The app started in this process (the device stand-in's own start), beside the server stand-in: the tests call the
    // store, the settings and the sync as the app's pages and services do. Its state is process-wide: one per test run.
    public sealed class InProcessApp : IDisposable
    {
        public InProcessApp()
        {
            Server = new ServerRun();
            // A new GUID-named folder under the temp path keeps each run's device data apart from
            // earlier runs.
            Device = AndroidDevice.Start(new DeviceSettings { DataFolder = Path.Combine(Path.GetTempPath(), "calvovia-core-" + Guid.NewGuid().ToString("N")) });
        }

        public ServerRun Server { get; }
        public AndroidDevice Device { get; }

        // what ConfigurePage does with the configuration it downloaded
        public DeviceConfig Configure(Action<DeviceConfig> change = null, bool fresh = true)
        {
            var sci = new SecurityCredInfo();
            CommsResult reply = JM5Comms.JM5Get(Server.ConfigUrl, "", "test", ref sci);
            var config = JsonConvert.DeserializeObject<DeviceConfig>(reply.Data);
            change?.Invoke(config);
            bool refetch;
            string appVersion = ContainerConfig.Container.Resolve<IJM5Service>().GetAppVersionCode().ToString();
            SingletonSharedData.Instance.ApplyDownloadedConfiguration(config, appVersion, false, out refetch, fresh, fresh);
            return config;
        }

        // a configured device that has its six settings documents (through the sync, as the app gets them)
        public void ConfigureWithSettings(Action<DeviceConfig> change = null)
        {
            // Only reconfigures fresh when fewer than six settings versions are stored, so a
            // device that already has all six keeps them. An empty version string splits into one
            // element, and 1 < 6 makes it fresh.
            Configure(change, fresh: DAL.GetVersionStringFromDB().Split(',').Length < 6);
            var looper = SingletonCOMMSLooper.Instance;
            // Turns the looper on for an hour and flags a versions check so the sync downloads the
            // settings documents.
            looper.Locked_TurnOn(DateTime.Now.AddHours(1));
            looper.Locked_VersionsCheckRequired();
            // Polls every 100 ms for up to about 30 seconds and does not fail on timeout; the
            // caller's own assertions show whether the settings arrived.
            for (int i = 0; i < 300 && DAL.GetVersionStringFromDB().Split(',').Length < 6; i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Stops in the reverse of start order: first the comms thread, then the device, then
            // the server.
            SingletonCOMMSLooper.Instance.DestroyCommsThread();
            Device.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// One InProcessApp instance serves every class in this collection, and DisableParallelization
    /// keeps those tests from running at the same time as any others while they share its
    /// singletons.
    /// </summary>
    [CollectionDefinition("InProcessApp", DisableParallelization = true)]
    public class InProcessAppCollection : ICollectionFixture<InProcessApp>
    {
    }

    [Collection("InProcessApp")]
    public class CoreTests
    {
        private readonly InProcessApp app;

        public CoreTests(InProcessApp app_)
        {
            app = app_;
            SingletonCOMMSLooper.Instance.DestroyCommsThread();   // nothing uploads behind a test's back
        }

        /// <summary>
        /// Pops the head entry until GetFirstCommsOut returns null. Tests call it before and after
        /// their checks so leftover entries do not change which item comes first.
        /// </summary>
        private static void EmptyQueue()
        {
            for (CommsOut first = DAL.GetFirstCommsOut(); first != null; first = DAL.GetFirstCommsOut())
            {
                DAL.PopCommsOut(first.Id);
            }
        }

        [Fact]
        public void A_message_longer_than_the_maximum_is_queued_as_parts_that_leave_in_order()
        {
            EmptyQueue();
            string text = string.Concat(Enumerable.Range(0, 250).Select(i => i.ToString("D10")));   // 2500 characters
            // With a maximum of 1000, the 2500 characters are expected as three "part" entries.
            // Each part carries sequence, total_parts, the original type and a text_ slice.
            DAL.AddToQueue("bigtest", text, 1000);
            // Queued after the large message, so it must come out only after all three parts; this
            // shows parts are not interleaved with other entries.
            DAL.AddToQueue("small", "{}", 1000);

            var joined = "";
            for (int sequence = 1; sequence <= 3; sequence++)
            {
                CommsOut first = DAL.GetFirstCommsOut();
                Assert.Equal("part", first.type);
                JObject part = JObject.Parse(first.Data);
                Assert.Equal(sequence, (int)part["sequence"]);
                Assert.Equal(3, (int)part["total_parts"]);
                Assert.Equal("bigtest", (string)part["type"]);
                joined += (string)part["text_"];
                // PopCommsOut returns the removed entry, which must be the one just read.
                Assert.Equal(first.Id, DAL.PopCommsOut(first.Id).Id);
            }
            // Joining the slices in sequence order must give back the original text, so splitting
            // loses nothing.
            Assert.Equal(text, joined);
            Assert.Equal("small", DAL.GetFirstCommsOut().type);
            EmptyQueue();
        }

        [Fact]
        public void A_downloaded_configuration_is_stored_with_its_endpoints_rewritten_and_defaults_filled_in()
        {
            // Added before configuring so the assertion below can show that a fresh configuration
            // drops it.
            DAL.AddThingToDB(new Thing(JToken.Parse("{EntityId:'OLD-1', JMType:'JOB', JMStatus:'NEW', Data:{}}")));
            app.Configure(c =>
            {
                // The endpoints are given with paths, but the stored values asserted below are the
                // server's base URL alone.
                c.APIEndpoint = app.Server.BaseUrl + "v0/syrevia/";
                c.AuthEndpoint = app.Server.BaseUrl + "auth/";
                // Left empty so the stored value falls back to the 1024 checked below.
                c.PhotoWidth = null;
                c.MaximumMessageSize = 4096;
            });

            JM5Config stored = DAL.GetConfig();
            Assert.Equal(app.Server.BaseUrl, stored.APIBaseUri);
            Assert.Equal(app.Server.BaseUrl, stored.AuthEndpoint);
            // Tenant and company come unchanged from the server's configuration.
            Assert.Equal(417, stored.TenantID);
            Assert.Equal("Calvo Freight", stored.CompanyName);
            Assert.Equal(1024, stored.PhotoWidth);
            Assert.Equal(4096, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize));
            Assert.Null(DAL.GetDBThingFromDB("OLD-1"));   // a new configuration starts without the old jobs
            // An empty version string means all settings documents are fetched again.
            Assert.Equal("", DAL.GetVersionStringFromDB());
        }

        [Fact]
        public void A_device_script_changes_a_job_saves_it_and_queues_it()
        {
            // fresh false keeps existing data; only this test's own job is reset below.
            app.Configure(fresh: false);
            EmptyQueue();
            DAL.RemoveDBThingFromDB("JOB-T1");
            var thing = new Thing(JToken.Parse("{EntityId:'JOB-T1', JMType:'JOB', JMStatus:'NEW', Data:{id:'JOB-T1', status:'NEW'}}"));
            DAL.AddThingToDB(thing);
            var variables = new Dictionary<string, string>();

            // Three script lines run against the thing in order: set status in its data, save it,
            // then queue a jobstatus message. The variables and the thing are passed by reference.
            JMDeviceScripter.RunScript(new List<string>
            {
                "SET *:status = \"STARTED\"",
                "SET %R = SAVETHING()",
                "SET %R = QUEUE(\"jobstatus\", \"false\", \"\")"
            }, ref variables, ref thing);

            Assert.Equal("STARTED", (string)new Thing(DAL.GetDBThingFromDB("JOB-T1")).Data["status"]);
            Assert.Contains(DAL.GetThingsInDB("JOB", "", "", ""), t => t.EntityID == "JOB-T1");   // what ApplyScriptToThings looks up by type alone
            CommsOut queued = DAL.GetFirstCommsOut();
            Assert.Equal("jobstatus", queued.type);
            // The queued message carries the job's data as changed by the script.
            Assert.Equal("STARTED", (string)JObject.Parse(queued.Data)["status"]);
            EmptyQueue();
        }

        /// <summary>
        /// Wraps the message as the looper receives it from the server (AckId, Type, Message). It
        /// hands back only the alert id and whether the alert would show, and discards the other
        /// outputs.
        /// </summary>
        private static void Receive(string type, object message, ref string alertId, ref bool alertWouldShow)
        {
            var typesChanged = new List<string>();
            var versionsUpdated = new List<string>();
            string jmType = "", jmStatus = "", entityId = "";
            SingletonCOMMSLooper.Instance.HandleSingleReceivedData(JObject.FromObject(new { AckId = 1, Type = type, Message = message }),
                ref typesChanged, ref jmType, ref jmStatus, ref entityId, ref alertId, ref alertWouldShow, ref versionsUpdated);
        }

        /// <summary>
        /// For callers that do not need the alert results.
        /// </summary>
        private static void Receive(string type, object message)
        {
            string alertId = "";
            bool alertWouldShow = false;
            Receive(type, message, ref alertId, ref alertWouldShow);
        }

        [Fact]
        public void A_job_sent_again_keeps_its_local_data_and_status_unless_the_server_names_one_and_DELETE_removes_it()
        {
            // Settings are needed so the thing settings' arrival and update scripts exist. The
            // sync thread it started is stopped right after, so only the direct Receive calls
            // touch the thing.
            app.ConfigureWithSettings();
            SingletonCOMMSLooper.Instance.DestroyCommsThread();
            DAL.RemoveDBThingFromDB("M-1");

            // An empty JMStatus on a new job is stored as NEW.
            Receive("JOB", new { EntityId = "M-1", JMType = "JOB", JMStatus = "", Data = new { id = "M-1", v = 1 } });
            var stored = new Thing(DAL.GetDBThingFromDB("M-1"));
            Assert.Equal("NEW", stored.JMStatus);
            Assert.NotNull(stored.LocalData["arrived"]);   // the thing settings' arrival script ran

            // After STARTED and then an empty status, the status stays STARTED. Data is replaced
            // by the latest (v = 3), and LocalData keeps arrived and gains updated.
            Receive("JOB", new { EntityId = "M-1", JMType = "JOB", JMStatus = "STARTED", Data = new { id = "M-1", v = 2 } });
            Receive("JOB", new { EntityId = "M-1", JMType = "JOB", JMStatus = "", Data = new { id = "M-1", v = 3 } });
            stored = new Thing(DAL.GetDBThingFromDB("M-1"));
            Assert.Equal("STARTED", stored.JMStatus);
            Assert.Equal(3, (int)stored.Data["v"]);
            Assert.NotNull(stored.LocalData["arrived"]);
            Assert.NotNull(stored.LocalData["updated"]);

            // JMStatus DELETE removes the stored thing.
            Receive("JOB", new { EntityId = "M-1", JMType = "JOB", JMStatus = "DELETE" });
            Assert.Null(DAL.GetDBThingFromDB("M-1"));
        }

        [Fact]
        public void Only_an_alert_whose_time_has_come_and_not_gone_shows_and_deleting_its_job_removes_it()
        {
            app.Configure(fresh: false);
            SingletonCOMMSLooper.Instance.DestroyCommsThread();
            DAL.ClearJMAlerts();
            DateTime now = DateTime.UtcNow;
            string alertId = "";
            bool wouldShow = false;
            // Already expired, so it is not stored (see the list asserted below).
            Receive("ALERT", new { Version = 1, EntityId = "A-GONE", TimeUTC = now.AddHours(-2), ExpiryUTC = now.AddHours(-1), Label1 = new { Text = "gone" } }, ref alertId, ref wouldShow);
            // Not yet due: stored, but neither call sets wouldShow.
            Receive("ALERT", new { Version = 1, EntityId = "A-LATER", TimeUTC = now.AddHours(1), ExpiryUTC = now.AddHours(2), Label1 = new { Text = "later" } }, ref alertId, ref wouldShow);
            Assert.False(wouldShow);
            // Due now and not expired, so wouldShow becomes true. ThingEntityId links it to JOB-A
            // for the delete below.
            Receive("ALERT", new { Version = 1, EntityId = "A-NOW", ThingEntityId = "JOB-A", TimeUTC = now.AddMinutes(-1), ExpiryUTC = now.AddHours(1), Label1 = new { Text = "now" } }, ref alertId, ref wouldShow);
            Assert.True(wouldShow);

            Assert.Equal(new[] { "A-LATER", "A-NOW" }, DAL.GetJMAlertsInDB().Select(a => a.EntityID));
            SingletonSharedData.Instance.Locked_SetAlerts(DAL.GetJMAlertsInDB().ToList());   // as the pages do on JMDBAlert
            // A-LATER is stored but not yet due, so the currently due A-NOW is the top active
            // alert.
            Assert.Equal("A-NOW", SingletonSharedData.Instance.Locked_GetTopActiveAlert().EntityId);

            // Reset so the assertion sees only what the DELETE sets.
            alertId = "";
            Receive("DELETE", new { EntityId = "JOB-A", JMType = "JOB", JMStatus = "DELETE" }, ref alertId, ref wouldShow);
            // A DELETE for JOB-A reports "DELETED" and removes the alert linked to that job.
            Assert.Equal("DELETED", alertId);
            Assert.Equal(new[] { "A-LATER" }, DAL.GetJMAlertsInDB().Select(a => a.EntityID));
        }

        [Fact]
        public void An_upload_the_server_refuses_is_retried_and_after_its_tries_and_minutes_goes_up_as_stuck()
        {
            app.ConfigureWithSettings(c =>
            {
                // A 200 ms timer, expiry after one error and zero minutes make the entry count as
                // stuck right after its first refused try.
                c.TotalMillisecondsTmrForBackground = 200;
                c.ExpireUploadAfterErrorCount = 1;
                c.ExpireUploadAfterMinutes = 0;
            });
            var looper = SingletonCOMMSLooper.Instance;
            try
            {
                // Gives the settings sync up to about 5 seconds to drain whatever it queued, so
                // the refused entry is first.
                for (int i = 0; i < 50 && DAL.CountComms() > 0; i++)
                {
                    Thread.Sleep(100);
                }
                DAL.AddToQueue("", "{\"refused\":\"no type\"}");   // the server answers 400 to an upload without a type
                // The ?? 0 keeps polling while the queue is briefly empty.
                for (int i = 0; i < 100 && (DAL.GetFirstCommsOut()?.Tries ?? 0) < 1; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(1, DAL.GetFirstCommsOut().Tries);   // still queued, its try counted
                // Nudges an upload every 100 ms until the server has received the stuck report.
                for (int i = 0; i < 100 && app.Server.Uploads("stuck").Count == 0; i++)
                {
                    looper.Locked_UploadNowRequested();
                    Thread.Sleep(100);
                }
                // The stuck report's Data carries the original refused message.
                Assert.Contains("no type", JObject.Parse(app.Server.Uploads("stuck").Single())["Data"].ToString());
            }
            finally
            {
                looper.DestroyCommsThread();
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task The_sync_fetches_and_acknowledges_all_six_settings_and_uploads_a_long_message_as_one()
        {
            // A fresh configuration empties the versions, so the sync must fetch all six
            // documents.
            app.Configure();
            var looper = SingletonCOMMSLooper.Instance;
            try
            {
                looper.Locked_TurnOn(DateTime.Now.AddHours(1));
                looper.Locked_VersionsCheckRequired();
                for (int i = 0; i < 300 && DAL.GetVersionStringFromDB().Split(',').Length < 6; i++)
                {
                    Thread.Sleep(100);
                }
                // All six settings are at version 1, in this fixed order.
                Assert.Equal("BM=1,DS=1,LISTS=1,SS=1,TS=1,WS=1", DAL.GetVersionStringFromDB());

                // the server has nothing left for the device, and its settings are current
                string baseUri = SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri);
                string device = ContainerConfig.Container.Resolve<IJM5Service>().UniqueID();
                SecurityCredInfo sci = await SecurityCredInfo.LoadAuthInfo_Async();
                string fetch = JsonConvert.SerializeObject(new DataGetRequest { DeviceID = device, TenantID = 417, Platform = "A", Count = 1 });
                // A fetch for one item returns an empty array, so nothing fetched during the sync
                // is still waiting to be acknowledged.
                Assert.Equal("[]", JM5Comms.JM5Post(baseUri, "v2/syrevia/fetch", fetch, "test", ref sci, true, 5000, true).Data);
                CommsResult versions = JM5Comms.JM5Get(baseUri, "v2/syrevia/versions/" + device + "?versions=" + WebUtility.UrlEncode(DAL.GetVersionStringFromDB()), "test", ref sci, true, 5000, true);
                // Sending the stored version string back gets 304 Not Modified, so the device's
                // settings match the server's.
                Assert.Equal(HttpStatusCode.NotModified, versions.StatusCode);

                // 70003 characters, far above the configured maximum, so it is queued as parts.
                string text = new string('x', 70000) + "end";
                // Uses the configured maximum, or 0 if none is set.
                DAL.AddToQueue("bigtest", text, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize) ?? 0);
                looper.Locked_UploadNowRequested();
                for (int i = 0; i < 300 && app.Server.Uploads("bigtest").Count == 0; i++)
                {
                    Thread.Sleep(100);
                }
                // The server receives a single bigtest upload equal to the original text, even
                // though it was queued as parts.
                Assert.Equal(new[] { text }, app.Server.Uploads("bigtest"));
            }
            finally
            {
                looper.DestroyCommsThread();
            }
        }
    }
}
