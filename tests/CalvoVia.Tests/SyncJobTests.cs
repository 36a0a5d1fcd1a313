/*
 * Checks both directions of sync. Server data edited through server.Edit reaches the device's
 * screens after a push, and what the device queues reaches the server in order, once. Crash text
 * left in the device's data folder is uploaded on the next start. CountOf reads the count line
 * under a menu row. After the device closes, state.json shows whether its queue was drained.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvoVia.Tests
{
    // What the server hands out reaches the person, and what the app queues reaches the server.
    public class SyncJobTests
    {
        private static string CountOf(string screen, string row)
        {
            var lines = screen.Split('\n').Select(l => l.Trim()).ToList();
            return lines[lines.IndexOf(row) + 1];
        }

        [Fact]
        public void Jobs_alerts_scripts_deletions_and_new_settings_reach_the_person_and_every_message_is_acknowledged()
        {
            using (var server = new ServerRun())
            {
                // the app downloads only when asked (a push), so that the push is what brings the changes
                server.Edit("tenant.json", t => t["DeviceConfig"]["MinimumDownloadTimeMillis"] = 600000);
                // A 3-second snooze brings the alert back well within the 15 waited for below.
                server.Edit("alerts.json", a => a[0]["Alert"]["SnoozeSeconds"] = 3);
                using (var device = DeviceRun.LoggedIn(server, "1002"))
                {
                    device.WaitFor("The gate code changed to 4711");
                    Assert.Contains("sound: newjob", device.Transcript);
                    Assert.Contains("sound: alert1", device.Transcript);
                    Assert.Equal("2", CountOf(device.Screen, "My jobs"));
                    Assert.Matches(@"Break \d\d:\d\d", device.Screen);   // the server's SCRIPT set the break times

                    device.Send("back");   // snoozes the alert
                    Assert.DoesNotContain("The gate code changed", device.Screen);
                    device.WaitFor("The gate code changed to 4711", 15);
                    device.Send("tap Open job");   // the alert's button runs its action
                    Assert.StartsWith("== SharedBasicDetailsPage", device.Screen);
                    Assert.Contains("Tasman Books", device.Screen);
                    device.Send("back");

                    server.Edit("jobs.json", jobs =>
                    {
                        var mine = (JArray)jobs["1002"];
                        var added = mine[0].DeepClone();
                        added["EntityId"] = "JOB-24099";
                        added["Data"]["id"] = "JOB-24099";
                        // ToList is taken before the removals, so the JArray is not changed while
                        // it is being walked.
                        mine.Where(j => (string)j["EntityId"] == "JOB-24004").ToList().ForEach(j => j.Remove());
                        mine.Add(added);
                        // The second added job is cloned from the first one, so the two differ
                        // only in id. The count becomes 2 - 1 + 2 = 3.
                        added = added.DeepClone();
                        added["EntityId"] = "JOB-24098";
                        added["Data"]["id"] = "JOB-24098";
                        mine.Add(added);
                    });
                    server.Edit("settings/WS.json", ws =>
                    {
                        // The version is raised along with the renamed My jobs row.
                        ws["version"] = "2";
                        ws.SelectTokens("$..MainScreenRows[?(@.Text == 'My jobs')].Text").ToList().ForEach(t => t.Replace("My work"));
                    });
                    device.Send("push title=Versions updated");
                    device.WaitFor("My work", 30);
                    // The renamed row can show before the job count has caught up, so the loop
                    // polls for up to 30 waits.
                    for (int i = 0; i < 30 && CountOf(device.Screen, "My work") != "3"; i++)
                    {
                        device.Send("wait 1");
                    }
                    Assert.Equal("3", CountOf(device.Screen, "My work"));   // JOB-24004 deleted, two added
                }

                var state = JObject.Parse(File.ReadAllText(Path.Combine(server.DataFolder, "state.json")));
                // Single requires exactly one device in the server state. An empty Queue means
                // every message sent to it was acknowledged.
                var deviceState = (JObject)((JObject)state["Devices"]).Properties().Single().Value;
                Assert.Empty((JArray)deviceState["Queue"]);
                Assert.False(string.IsNullOrEmpty((string)deviceState["PushToken"]));
            }
        }

        [Fact]
        public void Messages_queued_while_the_server_is_away_reach_it_in_order_and_once_when_it_is_back()
        {
            using (var server = new ServerRun())
            using (var device = DeviceRun.LoggedIn(server))
            {
                // With the server stopped, the break start, break end and GPS point can only be
                // queued on the device.
                server.Stop();
                device.Send("tap Break");
                device.Send("tap buttonStart1");
                device.Send("gps -41.2865 174.7762");
                device.Send("back");
                device.Send("tap Break");
                device.WaitFor("buttonStop");
                device.Send("tap buttonStop");
                device.Send("wait 3");
                server.Restart();

                // After the restart, the loop waits for up to 60 waits for breakend to arrive.
                for (int i = 0; i < 60 && !server.UploadTypes().Contains("breakend"); i++)
                {
                    device.Send("wait 1");
                }
                var types = server.UploadTypes();
                Assert.Equal(1, types.Count(t => t == "breakstart"));
                Assert.Equal(1, types.Count(t => t == "breakend"));
                // Each break message arrives once, and the start comes before the end.
                Assert.True(types.IndexOf("breakstart") < types.IndexOf("breakend"));
                // The device's GPS queue drains to 0 once the server is back, and the last GPS
                // upload has the queued latitude.
                device.WaitFor("Queue: GPS(0)", 30);
                Assert.Contains("-41.2865", server.Uploads("gps").Last());
            }
        }

        [Fact]
        public void An_exception_left_by_the_last_run_reaches_the_server_as_a_crash_at_the_next_resume()
        {
            using (var server = new ServerRun())
            {
                string data;
                using (var device = DeviceRun.LoggedIn(server))
                {
                    data = device.DataFolder;
                }
                // The file is written into the device's data folder between two runs, as an
                // earlier run would have left it.
                File.WriteAllText(Path.Combine(data, "unhandled-exception.txt"), "Time: now\r\nError: Unhandled Exception\r\nSystem.Exception: it broke");
                using (var device = new DeviceRun(server.ProvisioningUrl, data))
                {
                    Assert.Contains("it broke", server.WaitForUploads("crash", uploads => uploads.Count > 0).Single());
                }
                // Once the crash is uploaded, the file is deleted, so it is not sent again on the
                // next start.
                Assert.False(File.Exists(Path.Combine(data, "unhandled-exception.txt")));
            }
        }
    }
}
