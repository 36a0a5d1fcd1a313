/*
 * Drives a logged-in device through the job lists against a ServerRun and checks two sides: the
 * screen text each device command returns, and the JSON uploads the server receives. Each Fact
 * opens its own server and device in using blocks. Any server.Edit that should shape what the
 * device loads is made before the device is created. WaitForUpload joins the two sides by blocking
 * until a matching upload arrives and parsing it. The last Fact needs no device: it calls
 * StatusStackHelper directly to pin where a screen closes to after an action.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using CalvoVia.Shared;
using SYREVIA.Core.Shared.Models;
using Xunit;

namespace CalvoVia.Tests
{
    // The job lists, the status actions they offer, the details page and the HC list, run from the host
    // against the server stand-in.
    public class ListJobTests
    {
        /// <summary>
        /// Waits until some upload of the given type contains the text, then parses the last
        /// matching one, so a later upload for the same job wins over an earlier one; JObject.Parse
        /// throws if that upload is not JSON.
        /// </summary>
        private static JObject WaitForUpload(ServerRun server, string type, string text)
        {
            // The wait condition and the Last filter use the same Contains test.
            return JObject.Parse(server.WaitForUploads(type, uploads => uploads.Any(u => u.Contains(text))).Last(u => u.Contains(text)));
        }

        [Fact]
        public void A_driver_opens_a_job_by_tap_or_job_sheet_and_starting_it_moves_it_to_Started_and_sends_it()
        {
            using (var server = new ServerRun())
            using (var device = DeviceRun.LoggedIn(server))
            {
                device.Send("tap My jobs");
                // WaitFor returns the screen once the second job shows, so the row asserts below
                // see the list fully loaded.
                string list = device.WaitFor("JOB-24002");
                // Row 0 is a status header and job rows are numbered after it. A job row reads id
                // | time window | customer | item count | address.
                Assert.Contains("0: New\n    1: JOB-24001 | 09:00-11:00 | Harbour Foods | 6 items | 12 Quay Street, Auckland\n    2: JOB-24002", list);
                Assert.Contains("total: 2", list);

                // the scanner: a job sheet opens its job as a tap does, another is refused
                Assert.Contains("Unable to find selection(s) which match the barcode", device.Send("scan JOB-99999"));
                Assert.Contains("Ask for Sam at the trade counter.", device.Send("scan JOB-24002"));
                // Back from the job opened by the scan returns to the same list page.
                Assert.Contains("== SharedListPage", device.Send("back"));

                // Row 1 is JOB-24001, the first job under the New header.
                string details = device.Send("row ListView_list_things 1");
                Assert.Contains("Deliver to the loading dock at the rear.", details);
                Assert.DoesNotContain("Mark urgent", details);   // its condition asks for a supervisor
                // The phone and location icons leave the app: one dials the job's number, the
                // other opens map directions to the job's coordinates.
                Assert.Contains("outside: dial +6495550101", device.Send("tap ImagePhone"));
                Assert.Contains("outside: open https://maps.google.com/maps?daddr=-36.8441,174.7681", device.Send("tap ImageLocation"));

                // The first tap on Start opens the action's form, and the second tap below submits
                // it once vehicle and odometer are filled.
                device.Send("tap Start");
                device.Send("pick VEHICLE Truck 2");
                device.Send("type ODOMETER 12345");
                list = device.Send("tap Start");   // back flow List: the form and the details close, the list reloads
                Assert.Contains("== SharedListPage", list);
                // After the start, JOB-24002 is alone under New, so a Started header takes row 2
                // and the started job takes row 3, with its status shown in the row.
                Assert.Contains("0: New\n    1: JOB-24002", list);
                Assert.Contains("2: Started\n    3: JOB-24001 | 09:00-11:00 | Harbour Foods | Started ", list);

                JObject sent = WaitForUpload(server, "jobstatus", "JOB-24001");
                // The upload carries the vehicle's code TRK02, not the "Truck 2" text picked on
                // screen.
                Assert.Equal("STARTED", (string)sent["status"]);
                Assert.Equal("TRK02", (string)sent["vehicle"]);   // the form's values survive the action's script
                Assert.Equal("12345", (string)sent["odometerstart"]);
            }
        }

        [Fact]
        public void With_every_action_in_the_menu_the_details_menu_offers_the_jobs_actions()
        {
            using (var server = new ServerRun())
            {
                // The setting is written before the device logs in, so the device loads it with
                // its first settings.
                server.Edit("settings/WS.json", settings => settings["ActionMenuButtonStyle"] = "MenuItems");
                using (var device = DeviceRun.LoggedIn(server))
                {
                    device.Send("tap My jobs");
                    device.WaitFor("JOB-24002");
                    // With menu items, the details page shows no Start button; the same action is
                    // reached through imageMenu instead.
                    Assert.DoesNotContain("[ Start ]", device.Send("row ListView_list_things 1"));
                    Assert.Contains("[Start]", device.Send("tap imageMenu"));
                    // Answering the menu item opens the same start form as the button, which has
                    // the ODOMETER field.
                    Assert.Contains("ODOMETER", device.Send("answer Start"));
                }
            }
        }

        [Fact]
        public void A_supervisor_selects_jobs_and_marks_them_urgent_in_bulk()
        {
            using (var server = new ServerRun())
            using (var device = new DeviceRun(server.ProvisioningUrl))
            {
                // The supervisor configures the device by hand from the provisioning URL instead
                // of using DeviceRun.LoggedIn.
                device.Send("type editConfigureURL " + server.ConfigUrl);
                device.Send("tap Go");
                device.WaitFor("profileButton1");
                device.Send("type ID1Entry 1002");
                device.Send("tap Supervisor");
                device.WaitFor("Start shift");
                device.Send("tap I am fit for duty");   // the supervisor's shift-start questionnaire
                device.Send("tap I have my safety gear");
                device.Send("tap Start shift");
                device.WaitFor("Team jobs");
                device.Send("tap Team jobs");
                device.WaitFor("JOB-24004");
                // A tap on a row selects it; "2" is the total number of team jobs.
                Assert.Contains("1 of 2 selected", device.Send("row ListView_list_things 1"));
                // Row 3 holds a STARTED job, so selecting it next to the NEW job on row 1 leaves
                // no action that fits both.
                Assert.DoesNotContain("[ Mark urgent ]", device.Send("row ListView_list_things 3"));   // NEW and STARTED share no action
                // A second tap on row 3 takes it back out of the selection, and the lone NEW job
                // offers Mark urgent again.
                string list = device.Send("row ListView_list_things 3");
                Assert.Contains("[ Mark urgent ]", list);

                list = device.Send("tap Mark urgent");
                // The bulk action marks JOB-24003, the job on row 1, as URGENT in the list; the
                // job count stays 2.
                Assert.Contains("1: JOB-24003 | URGENT | Tasman Books", list);
                Assert.Contains("total: 2", list);
                Assert.Equal("true", (string)WaitForUpload(server, "jobstatus", "JOB-24003")["urgent"]);
            }
        }

        [Fact]
        public void The_load_check_counts_scans_taps_and_added_items_and_Done_saves_them_into_the_job_and_sends_them()
        {
            using (var server = new ServerRun())
            {
                // JOB-24001 is moved to STARTED in both JMStatus and the Data status, so it lists
                // under Started and offers Load check. It sits on row 3: New header, JOB-24002,
                // Started header, JOB-24001.
                server.Edit("jobs.json", jobs =>
                {
                    JToken job = jobs["1001"].First(j => (string)j["EntityId"] == "JOB-24001");
                    job["JMStatus"] = job["Data"]["status"] = "STARTED";
                });
                using (var device = DeviceRun.LoggedIn(server))
                {
                    device.Send("tap My jobs");
                    device.WaitFor("JOB-24001");
                    device.Send("row ListView_list_things 3");
                    // A load check row reads icon | description | checked / expected unit |
                    // barcode | image. 0 of 4 with itemnotok marks a line still short.
                    Assert.Contains("0: [#1 itemnotok.png] | Chilled Produce | 0 / 4 carton | PCL000101 | [#2 image]\n", device.Send("tap Load check"));
                    // Cell 2 of row 0 is the + button. Its change is dropped below, because back
                    // runs the cancel flow.
                    device.Send("row listView 0 2");   // +
                    Assert.Contains("== SharedListPage", device.Send("back"));   // its cancel flow: List, nothing kept
                    device.Send("row ListView_list_things 3");
                    Assert.Contains("Chilled Produce | 0 / 4 carton", device.Send("tap Load check"));

                    // Scanning a listed parcel's barcode adds one to that line: 0 / 4 becomes 1 /
                    // 4.
                    Assert.Contains("Chilled Produce | 1 / 4 carton", device.Send("scan PCL000101"));
                    Assert.Contains("sound: barcodemismatch", device.Send("scan JOB-24001"));   // not a parcel
                    string list = device.Send("scan PCL999999");   // a parcel not on the list joins it
                    Assert.Contains("2: [#1 itemnotok.png] | Miscellaneous | 1 / 0 Kg | PCL999999", list);
                    // Cell 1 of the Dry Goods row checks it off in one step: checked becomes the
                    // expected 2, and the icon turns to itemok.
                    Assert.Contains("1: [#1 itemok.png] | Dry Goods | 2 / 2 carton", device.Send("row listView 1 1"));   // checked off
                    Assert.Contains("Chilled Produce | 2 / 4 carton", device.Send("row listView 0 2"));
                    // Cell 3 is -. It takes the Miscellaneous line from 1 to 0, and a line at 0
                    // that was added by scanning is removed.
                    Assert.DoesNotContain("Miscellaneous", device.Send("row listView 2 3"));   // - to none: it leaves
                    // The Add button opens a popup whose quantity starts at 1.
                    Assert.Contains("entry editPopupAddItemQty = \"1\"", device.Send("tap Add"));
                    // An item added through the popup has no barcode. It takes the freed row 2 as
                    // "Unbarcoded", 1 / 0 Kg.
                    Assert.Contains("2: [#1 itemnotok.png] | Unbarcoded | 1 / 0 Kg", device.Send("tap Button_AddItem"));

                    Assert.Contains("== SharedListPage", device.Send("tap Done"));   // its back flow: List
                    JObject load = WaitForUpload(server, "loadcheck", "PCL000101");
                    // The upload lists only lines still present, as barcode:checked quantity. The
                    // removed Miscellaneous line is not sent, and the unbarcoded item gives an
                    // empty barcode, hence ":1".
                    Assert.Equal(new[] { "PCL000101:2", "PCL000102:2", ":1" },
                        load["items"].Select(i => (string)i["barcode"] + ":" + (int)i["actual"]["qty"]));
                    device.Send("row ListView_list_things 3");
                    Assert.Contains("Chilled Produce | 2 / 4 carton", device.Send("tap Load check"));   // the job keeps them
                }
            }
        }

        [Fact]
        public void A_screen_closes_back_to_the_list_or_menu_its_flow_names_and_stays_when_it_is_that_screen()
        {
            // A List flow also counts as already there when the current screen is a specific list
            // or a specific row, so nothing closes.
            Assert.Equal(StatusStackBackFlowType.DoNothing, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.List, StatusStackHelper.JMScreenTypes.SpecificList));
            Assert.Equal(StatusStackBackFlowType.DoNothing, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.List, StatusStackHelper.JMScreenTypes.SpecificRow));
            // From Details or the HC list, a List flow closes back to the list.
            Assert.Equal(StatusStackBackFlowType.List, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.List, StatusStackHelper.JMScreenTypes.Details));
            Assert.Equal(StatusStackBackFlowType.List, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.List, StatusStackHelper.JMScreenTypes.HCList));
            // A Menu flow closes a List screen back to the menu, but on the menu itself it does
            // nothing.
            Assert.Equal(StatusStackBackFlowType.Menu, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.Menu, StatusStackHelper.JMScreenTypes.List));
            Assert.Equal(StatusStackBackFlowType.DoNothing, StatusStackHelper.EvaluateFlowType(StatusStackBackFlowType.Menu, StatusStackHelper.JMScreenTypes.Menu));
            // a screen's own back flow gives way to the action's, unless the action leaves it to the screen
            Assert.Equal(StatusStackBackFlowType.List, StatusStackHelper.MergeBackFlowTypes(StatusStackBackFlowType.Menu, StatusStackBackFlowType.List));
            Assert.Equal(StatusStackBackFlowType.Menu, StatusStackHelper.MergeBackFlowTypes(StatusStackBackFlowType.Menu, StatusStackBackFlowType.DoNothing));
        }
    }
}
