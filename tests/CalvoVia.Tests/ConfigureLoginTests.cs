using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvoVia.Tests
{
    // what the configure, login, menu and break tests share
    internal static class Job
    {
        // the first upload of that type (that matches) the server received
        public static JObject Upload(ServerRun server, string type, Func<JObject, bool> match = null)
        {
            // Polls through WaitForUploads, for about a minute at most, until some upload of the
            // type parses and passes `match`. It then takes the first such upload in the order
            // Uploads returns them. A null `match` accepts any upload, so the result is simply the
            // first of the type.
            JObject found = server.WaitForUploads(type, uploads => uploads.Select(JObject.Parse).Any(match ?? (u => true)))
                .Select(JObject.Parse).FirstOrDefault(match ?? (u => true));
            // Null means the minute ran out with no match; throwing here fails the test with the
            // type named, instead of with a null reference further on.
            if (found == null)
            {
                throw new Xunit.Sdk.XunitException("the server received no matching upload of type " + type);
            }
            return found;
        }
    }

    public class ConfigureLoginTests
    {
        [Fact]
        public void A_tenancy_code_configures_the_app_and_LoginPage_shows_the_servers_company_profiles_and_a_newer_version()
        {
            // The server must be up before the device starts, because the device is handed its
            // provisioning URL and resolves the typed code through it.
            using (var server = new ServerRun())
            using (var device = new DeviceRun(server.ProvisioningUrl))
            {
                // Only the code is typed, the number ServerRun.ConfigUrl ends in, not a full
                // configuration URL.
                device.Send("type editConfigureURL 50417");
                device.Send("tap Go");
                device.WaitFor("[ Supervisor ]");
                // The Supervisor button shows that the configuration arrived; the upgrade button
                // can come later, so it gets its own wait of up to 60 more seconds.
                string screen = device.WaitFor("[ Upgrade Available ]");

                Assert.StartsWith("== LoginPage", screen);
                Assert.Contains("Calvo Freight", screen);
                Assert.Contains("entry ID1Entry", screen);
                Assert.Contains("[ Driver ] (profileButton1/DRIVER)", screen);
                // The upgrade button's target is an .apk under the same server's downloads/ path.
                Assert.Contains("(buttonUpgrade/" + server.BaseUrl + "downloads/CalvoVia-5.1.0.apk)", screen);
            }
        }

        [Fact]
        public async Task ConfigurePage_rewrites_a_v0_URL_and_stays_with_its_message_for_a_foreign_product_an_unknown_code_and_a_dead_address()
        {
            // Records every path the second site is asked for; the lock is there because request
            // handlers run on server threads while the test runs on its own.
            var asked = new List<string>();
            WebApplication site = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            site.Run(context =>
            {
                lock (asked)
                {
                    asked.Add(context.Request.Path);
                }
                // Every path answers with a product other than the app's, so any configuration
                // read from this site is refused.
                return context.Response.WriteAsync("{\"Product\":\"ACME\"}");
            });
            await site.StartAsync();
            string siteUrl = site.Urls.First().TrimEnd('/');

            using (var server = new ServerRun())
            using (var device = new DeviceRun(server.ProvisioningUrl))
            {
                Assert.Contains("toast: Company not found", Go(device, "50499", "toast:"));
                Assert.Contains("toast: The linked site is not for PelriNo 5. \"ACME\"", Go(device, siteUrl + "/v0/syrevia", "toast:"));
                // Only one request reached the site, with v0 turned into v2 and a trailing slash
                // added; the unknown code above never reached it.
                Assert.Equal(new[] { "/v2/syrevia/" }, asked);

                await site.StopAsync();
                // Once the site is stopped nothing answers at its address, so the same kind of URL
                // now ends in a timeout rather than a refusal.
                Assert.Contains("toast: Timed out", Go(device, siteUrl + "/config/50417", "toast:"));
                Assert.StartsWith("== ConfigurePage", device.Screen);
            }
        }

        /// <summary>
        /// Each attempt waits, types and taps, then sends `wait 1` for up to 20 seconds until
        /// `until` shows. It returns that screen, or the last one if the text never came, so a
        /// failing Assert.Contains still shows what was on screen.
        /// </summary>
        private static string Go(DeviceRun device, string typed, string until)
        {
            device.Send("wait 3");   // Go takes one tap in three seconds
            device.Send("type editConfigureURL " + typed);
            device.Send("tap Go");
            return device.WaitFor(until, 20);
        }

        [Fact]
        public void Login_refuses_an_ID_the_server_does_not_know_and_brings_a_known_one_to_the_menu_and_the_server()
        {
            using (var server = new ServerRun())
            using (DeviceRun device = DeviceRun.Configured(server).LogIn("9999", "Driver"))
            {
                // The refusal leaves the app on LoginPage, so the same device can try again below.
                Assert.Contains("toast: Unknown ID [9999]", device.Screen);
                Assert.StartsWith("== LoginPage", device.Screen);

                device.Send("wait 1");
                device.Send("type ID1Entry 1001");
                string menu = device.Send("tap Driver");
                Assert.StartsWith("== SharedMenuPage", menu);
                Assert.Contains("Driver 1001 - Aroha Ngata", menu);

                // IDs are sent as type:value pairs, here ID1:1001.
                JObject login = Job.Upload(server, "login");
                Assert.Equal("ID1:1001", (string)login["IDs"]);
                Assert.Equal("DRIVER", (string)login["Profile"]);
                Assert.Equal("Aroha Ngata", (string)login["LoginName"]);
            }
        }

        [Fact]
        public void Logout_asks_first_then_returns_to_LoginPage_and_the_server_gets_logout()
        {
            using (var server = new ServerRun())
            using (DeviceRun device = DeviceRun.Configured(server).LogIn("1001", "Driver"))
            {
                // Logging out goes through a confirmation dialog first; `answer Yes` picks its
                // button.
                Assert.Contains("Are you sure you want to log out?", device.Send("tap buttonLogout"));
                string screen = device.Send("answer Yes");
                Assert.StartsWith("== LoginPage", screen);
                Assert.Contains("Last logged in as 1001", screen);

                JObject logout = Job.Upload(server, "logout");
                Assert.Equal("ID1:1001", (string)logout["IDs"]);
                Assert.Equal("Logout", (string)logout["Status"]);
            }
        }

        [Fact]
        public void LoginPage_refuses_an_empty_required_ID_itself_and_offline_lets_in_only_a_profile_that_allows_it()
        {
            // The server is not in a using block because the test stops it partway through.
            var server = new ServerRun();
            using (DeviceRun device = DeviceRun.Configured(server))
            {
                // No server call is needed for this refusal: the ID field is empty and the Driver
                // profile requires it.
                Assert.Contains("toast: Scan or type your driver ID first", device.Send("tap Driver"));

                // Stopping the server leaves the device configured but offline.
                server.Dispose();
                device.Send("type ID1Entry 2001");
                // Offline, the Supervisor profile is refused.
                Assert.Contains("toast: Login failed", device.Send("tap Supervisor"));
                Assert.StartsWith("== LoginPage", device.Screen);

                device.Send("wait 1");
                device.Send("type ID1Entry 1001");
                string screen = device.Send("tap Driver");
                // Offline, the Driver profile is let in; the toast marks the login as offline.
                Assert.Contains("toast: Offline Login", screen);
                Assert.StartsWith("== SharedMenuPage", screen);
            }
        }

        [Fact]
        public void The_login_questionnaire_is_asked_when_never_or_over_16_hours_ago_filled_in_and_skipped_within()
        {
            using (var server = new ServerRun())
            {
                // a script for 2001 that dates the questionnaire 17 hours back, and tells the server it ran
                server.Edit("scripts.json", scripts => ((JArray)scripts).Add(JObject.FromObject(new
                {
                    Id = "SCRIPT-AGED",
                    User = "2001",
                    NotifyReference = "AGED",
                    Script = new[]
                    {
                        "SET %R = SETPERSISTEDVARIABLE(\"LOGINQUESTIONNAIRE_SUPERVISOR_ID1:2001\", ADDHOURS(%NOW, -17))",
                        "SET %R = SAVEPERSISTEDVARIABLES()",
                        "SET %R = QUEUERAW(\"\", \"aged\")"
                    }
                })));
                using (DeviceRun device = DeviceRun.Configured(server).LogIn("2001", "Supervisor"))
                {
                    // On the first login the questionnaire has never been filled in, so it is
                    // asked.
                    Assert.Contains("Before you start your shift", device.Screen);
                    Assert.StartsWith("== SharedMenuPage", device.Send("tap Start shift"));
                    // Waits until the script's upload arrives, so the backdated timestamp is
                    // already in place before the next login.
                    Job.Upload(server, "raw_aged");

                    // The timestamp is now 17 hours old, and 17 is over the 16-hour limit, so the
                    // questionnaire is asked again.
                    Assert.Contains("Before you start your shift", LogOutAndIn(device));
                    device.Send("tap Start shift");
                    // Tapping Start shift just now filled the questionnaire in again, which is
                    // within 16 hours, so this login goes straight to the menu.
                    Assert.StartsWith("== SharedMenuPage", LogOutAndIn(device));
                }
            }
        }

        /// <summary>
        /// Logs supervisor 2001 out through the confirmation and the logout questionnaire, then
        /// back in, and returns the screen after the login tap.
        /// </summary>
        private static string LogOutAndIn(DeviceRun device)
        {
            device.Send("tap buttonLogout");
            device.Send("answer Yes");
            device.Send("tap Log out");   // the supervisor's logout questionnaire
            device.Send("wait 1");
            device.Send("type ID1Entry 2001");
            return device.Send("tap Supervisor");
        }
    }
}
