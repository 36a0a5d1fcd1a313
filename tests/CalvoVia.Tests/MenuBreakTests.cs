/*
 * Checks the driver's main menu and break screens for a device logged in as driver 1001. Settings
 * and scripts are changed on the server through server.Edit; the edits made before
 * DeviceRun.Configured shape what the device loads. Row gives a menu label together with the count
 * line under it, so one Contains checks both. Driver is the first entry of the login profiles
 * inside WS.json. The break tests check both the screens and the uploads that Job.Upload returns
 * for a type, in the Reason and IDs fields.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvoVia.Tests
{
    public class MenuBreakTests
    {
        // a menu row as the device shows it: its text, and its count on the line under it
        private static string Row(string text, int count)
        {
            // Row("My jobs", 2) gives "My jobs", a newline, "  2" and a newline. It only matches
            // screen text whose lines end with Environment.NewLine.
            return text + Environment.NewLine + "  " + count + Environment.NewLine;
        }

        private static JToken Driver(JToken workflowSettings)
        {
            // Takes the first entry of ProfileSettings; the tests that change it log in with the
            // "Driver" profile.
            return workflowSettings["LoginSetings"]["ProfileSettings"][0];
        }

        [Fact]
        public void The_menu_counts_each_rows_jobs_and_a_job_the_server_adds_later_raises_its_count()
        {
            using (var server = new ServerRun())
            using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
            {
                // WaitFor returns the menu once My jobs counts 2; that same screen must also show
                // 0 completed jobs today.
                Assert.Contains(Row("Completed today", 0), device.WaitFor(Row("My jobs", 2)));

                server.Edit("jobs.json", jobs =>
                {
                    // The added job is a clone of the driver's first job. Both EntityId and Data
                    // id get a new value, so it counts as a third job.
                    var added = (JObject)jobs["1001"][0].DeepClone();
                    added["EntityId"] = added["Data"]["id"] = "JOB-24099";
                    ((JArray)jobs["1001"]).Add(added);
                });
                // The server edit comes while the device is logged in, and the count rises to 3
                // with no new login.
                Assert.Contains(Row("Completed today", 0), device.WaitFor(Row("My jobs", 3)));
            }
        }

        [Fact]
        public void A_menu_row_whose_condition_fails_is_hidden_and_the_rows_after_it_open_their_own_page()
        {
            using (var server = new ServerRun())
            {
                server.Edit("settings/WS.json", settings =>
                {
                    JToken rows = Driver(settings)["ProfileMainScreenSettings"]["MainScreenRows"];
                    // Row 1's whole action is replaced by one whose condition needs the SUPERVISOR
                    // profile, so for the driver the row is hidden.
                    rows[1]["Action"] = JObject.FromObject(new { name = "SUPERVISORSONLY", ScriptCondition = new[] { "SET %RESULT = %PROFILE = \"SUPERVISOR\"" } });
                    // Row 3's condition holds on the menu, so Vehicle check stays and must still
                    // open its own page after the hidden row.
                    rows[3]["Action"]["ScriptCondition"] = new JArray("SET %RESULT = %JMSCREENTYPE = \"Menu\"");
                });
                using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
                {
                    Assert.Contains("My jobs", device.Screen);
                    Assert.DoesNotContain("Completed today", device.Screen);
                    Assert.Contains("Daily vehicle check", device.Send("tap Vehicle check"));
                }
            }
        }

        [Fact]
        public void A_break_started_and_stopped_reaches_the_server_as_breakstart_and_breakend_and_clears_the_break_plan()
        {
            using (var server = new ServerRun())
            using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
            {
                device.WaitFor("Break 05:");   // the server's break plan: a break due within five and a half hours
                device.Send("tap Break");
                device.Send("tap Short break (15 min)");
                // Gives the running break a second before it is stopped.
                device.Send("wait 1");
                // Stopping the break replaces the Stop button with Return, and Return goes back to
                // the menu with the break plan row gone.
                Assert.Contains("[ Return ]", device.Send("tap buttonStop"));
                device.Send("wait 1");
                string menu = device.Send("tap Return");
                Assert.StartsWith("== SharedMenuPage", menu);
                Assert.DoesNotContain("Break 05:", menu);

                JObject start = Job.Upload(server, "breakstart");
                JObject end = Job.Upload(server, "breakend");
                // The start carries the IDs as "ID1:1001", the profile in capitals and the reason
                // "Unavailable". The end carries the same IDs and profile with an empty reason.
                Assert.Equal(new[] { "ID1:1001", "DRIVER", "Unavailable" }, new[] { (string)start["IDs"], (string)start["Profile"], (string)start["Reason"] });
                Assert.Equal(new[] { "ID1:1001", "DRIVER", "" }, new[] { (string)end["IDs"], (string)end["Profile"], (string)end["Reason"] });
            }
        }

        [Fact]
        public void Without_break_alerts_a_stopped_break_offers_Return_in_place_of_Stop()
        {
            using (var server = new ServerRun())
            {
                // With break alerts off for the driver, stopping the break shows Return in place
                // of the Stop button.
                server.Edit("settings/WS.json", settings => Driver(settings)["UseBreakAlerts"] = false);
                using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
                {
                    device.Send("tap Break");
                    device.Send("tap Short break (15 min)");
                    device.Send("wait 1");
                    string stopped = device.Send("tap buttonStop");
                    Assert.Contains("[ Return ]", stopped);
                    Assert.DoesNotContain("buttonStop", stopped);
                }
            }
        }

        [Fact]
        public void A_break_ends_by_itself_at_its_auto_stop_time_and_PreventEarlyBreakExit_hides_Stop()
        {
            using (var server = new ServerRun())
            {
                server.Edit("settings/WS.json", settings =>
                {
                    // With these two settings the break screen has no Stop button. The device
                    // returns to the menu by itself and sends breakend.
                    Driver(settings)["CustomBreakMinutes"] = new JArray(0, 30);
                    Driver(settings)["PreventEarlyBreakExit"] = true;
                });
                using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
                {
                    device.Send("tap Break");
                    Assert.DoesNotContain("buttonStop", device.Send("tap Short break (15 min)"));

                    Assert.StartsWith("== SharedMenuPage", device.WaitFor("== SharedMenuPage"));
                    Assert.Equal("ID1:1001", (string)Job.Upload(server, "breakend")["IDs"]);
                }
            }
        }

        [Fact]
        public void A_due_break_alerts_until_OK_reaches_the_server_and_a_break_stopped_before_its_minimum_keeps_the_plan()
        {
            using (var server = new ServerRun())
            {
                server.Edit("scripts.json", scripts =>
                {
                    var script = (JArray)scripts[0]["Script"];
                    // The warning time is set one minute before now, so the Break Due alert comes
                    // straight after login.
                    script[0] = "SET %R = SETPERSISTEDVARIABLE(\"BREAKWARNINGTIME_UTC_\" & %IDS, ADDMINUTES(%UTCNOW, -1))";
                    script.AddFirst("SET %R = SETPERSISTEDVARIABLE(\"BREAKMINIMUMMINUTES_\" & %IDS, \"30\")");
                });
                using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
                {
                    string alert = device.WaitFor("Break Due");
                    Assert.Contains("sound: alert3", alert);
                    // Alert_Button_1 is the alert's OK. It is sent as a breakinfo upload with
                    // Action OK and Reference REMINDER, and the test waits for that upload.
                    device.Send("tap Alert_Button_1");
                    Job.Upload(server, "breakinfo", info => (string)info["Action"] == "OK" && (string)info["Reference"] == "REMINDER");

                    device.Send("tap Break");
                    // The persisted minimum appears as a warning when a break starts.
                    Assert.Contains("Exiting the break before 30 minutes", device.Send("tap Short break (15 min)"));
                    device.Send("wait 1");
                    device.Send("tap buttonStop");
                    device.Send("wait 1");
                    // A break stopped before its 30 minutes keeps the break plan row on the menu.
                    Assert.Contains("Break 05:", device.Send("tap Return"));
                }
            }
        }
    }
}
