using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CalvoVia.Shared;
using SkiaSharp;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using Xunit;

namespace CalvoVia.Tests
{
    // The dynamic screens (JOBFORM, DAMAGEPHOTO), their photos and signatures, run from the host
    // against the server stand-in as a driver works through a job.
    public class DynamicScreenJobTests
    {
        // driver 1001 logged in, with JOB-24001 handed out already started (its Complete, Photo and Damage actions shown)
        private static DeviceRun DriverWithStartedJob(ServerRun server)
        {
            // Edits the server's jobs before the device starts, so JOB-24001 is handed out with
            // both JMStatus and its data status already STARTED.
            server.Edit("jobs.json", jobs =>
            {
                JToken job = jobs["1001"].First(j => (string)j["EntityId"] == "JOB-24001");
                job["JMStatus"] = "STARTED";
                job["Data"]["status"] = "STARTED";
            });
            // Provisions the device, points it at the configuration URL, logs in as driver 1001
            // and opens My jobs.
            var device = new DeviceRun(server.ProvisioningUrl);
            device.Send("type editConfigureURL " + server.ConfigUrl);
            device.Send("tap Go");
            device.WaitFor("Driver ID");
            device.Send("type ID1Entry 1001");
            device.Send("tap Driver");
            device.Send("tap My jobs");
            device.WaitFor("JOB-24001");
            // Selects row 3 of the things list; the assertion after it confirms the job's Complete
            // action is shown.
            device.Send("row ListView_list_things 3");
            Assert.Contains("[ Complete ]", device.Screen);
            return device;
        }

        private static List<JObject> WaitForUploads(ServerRun server, string type, int count = 1)
        {
            // Waits until the server holds at least count uploads of the type, then parses each
            // one as JSON.
            return server.WaitForUploads(type, uploads => uploads.Count >= count).Select(JObject.Parse).ToList();
        }

        private static SKBitmap Decoded(string base64)
        {
            // Fails the test if the base64 text does not decode to an image.
            SKBitmap bitmap = SKBitmap.Decode(Convert.FromBase64String(base64));
            Assert.NotNull(bitmap);
            return bitmap;
        }

        [Fact]
        public void The_job_form_shows_the_job_runs_its_change_script_validates_and_sends_every_value_with_the_signature()
        {
            using (var server = new ServerRun())
            using (var device = DriverWithStartedJob(server))
            {
                string form = device.Send("tap Complete");
                Assert.Contains("Deliver to the loading dock at the rear.", form);   // a label from the job's data
                Assert.Contains("RESULT: [Delivered] | Part delivered | Refused", form);   // the sync list, its default
                Assert.Contains("time timepicker_dyn_timepicker/FINISHED", form);
                Assert.Contains("list listView_barcodes/SCANSSMALL", form);
                Assert.Contains("entry2_dyn_LabelsRightEditSwitchEdit/LEFTATDOOR", form);
                Assert.Contains("(signature pad signature2: blank)", form);

                Assert.Contains("image_checked/DELIVERED", device.Send("tap All items delivered"));
                // Picking Refused runs the list's on-change script, which unticks All items
                // delivered.
                Assert.Contains("image_unchecked/DELIVERED", device.Send("pick RESULT Refused"));   // its on-change script
                Assert.DoesNotContain("Waited on site", form);
                Assert.Contains("Waited on site", device.Send("tap Extras"));   // the collapsed group opens

                // Completing without Received by stops on the required check, and the alert must
                // be answered before continuing.
                Assert.Contains("Received by is required", device.Send("tap Complete"));
                device.Send("answer OK");
                device.Send("type RECEIVEDBY Mere Tane");
                device.Send("type PALLETS 41");
                // 41 is outside 0 to 40, so Complete is refused again.
                Assert.Contains("Pallets returned must be between 0 and 40", device.Send("tap Complete"));
                device.Send("answer OK");
                device.Send("type PALLETS 3");
                device.Send("scan PCL000101");
                Assert.Contains("0: PCL000101", device.Screen);
                device.Send("sign signature1 10,10 60,40 120,20");
                Assert.Contains("My jobs", device.Send("tap Complete"));

                JObject done = WaitForUploads(server, "jobstatus").Last();
                // The Refused choice is sent as REF.
                Assert.Equal(new[] { "JOB-24001", "DONE", "Mere Tane", "REF", "3" },
                    new[] { "id", "status", "receivedby", "result", "pallets" }.Select(k => (string)done[k]));
                // The second '|' section of signaturepoints holds three ';'-separated points,
                // matching the three points signed.
                Assert.Equal(3, ((string)done["signaturepoints"]).Split('|')[1].Split(';', StringSplitOptions.RemoveEmptyEntries).Length);
                Assert.True(Decoded((string)done["signature"]).Width > 0);
            }
        }

        [Fact]
        public void A_photo_action_sends_the_picture_at_the_configured_size()
        {
            using (var server = new ServerRun())
            using (var device = DriverWithStartedJob(server))
            {
                device.Send("tap Photo");

                JObject photo = WaitForUploads(server, "raw_photo").Single();
                SKBitmap picture = Decoded((string)photo["data"]);
                // The longer side is scaled to 1024, whichever of width or height that is.
                Assert.Equal(1024, Math.Max(picture.Width, picture.Height));
            }
        }

        [Fact]
        public void A_photo_group_sends_each_photo_taken_and_the_removal_of_one()
        {
            using (var server = new ServerRun())
            using (var device = DriverWithStartedJob(server))
            {
                device.Send("tap Complete");
                // Tapping the empty card opens the photo page.
                Assert.StartsWith("== PhotoPage", device.Send("tap dyn_photogroupcard_image"));
                device.Send("tap Camera");
                // Counts card tags on the returned screen: 2 means the taken photo plus a new
                // blank card.
                Assert.Equal(2, device.WaitFor("== DynamicPage").Split("dyn_photogroupcard_image").Length - 1);   // the photo and a blank card

                JObject taken = WaitForUploads(server, "syrevia_PHOTOGROUPITEM").Single();
                Assert.Equal("false", (string)taken["ImageDelete"]);
                Assert.Equal(1024, Math.Max(Decoded((string)taken["ImageData"]).Width, Decoded((string)taken["ImageData"]).Height));

                Assert.Contains("Delete Photo", device.Send("tap dyn_photogroupcard_image"));
                device.Send("answer Yes");
                // The removal is a second upload with ImageDelete true and the same group and ref
                // as the photo it removes.
                JObject removed = WaitForUploads(server, "syrevia_PHOTOGROUPITEM", 2).Last();
                Assert.Equal(new[] { "true", (string)taken["ImageGroup"], (string)taken["ImageRef"] },
                    new[] { (string)removed["ImageDelete"], (string)removed["ImageGroup"], (string)removed["ImageRef"] });
            }
        }

        [Fact]
        public void The_photo_draw_screen_sends_the_photo_with_the_lines_drawn_on_it()
        {
            using (var server = new ServerRun())
            using (var device = DriverWithStartedJob(server))
            {
                device.Send("tap Damage");
                device.Send("tap imagePhotoDrawCamera");
                device.Send("wait 2");
                device.Send("pick colorPickerPhotoDraw Black");
                device.Send("draw canvasView 20,20 60,60 100,20");
                device.Send("tap Save");

                JObject drawn = WaitForUploads(server, "raw_damagephoto").Single();
                SKBitmap picture = Decoded((string)drawn["data"]);
                // The bottom-right pixel keeps the blank photo's white.
                Assert.Equal(SKColors.White, picture.GetPixel(picture.Width - 1, picture.Height - 1));   // the (blank) photo
                // (60,60) is a point of the drawn line, so it is black.
                Assert.Equal(SKColors.Black, picture.GetPixel(60, 60));   // on the line
            }
        }
    }

    // Where a control's value comes from (and an edited value goes back to), by its data-source type
    [Collection("InProcessApp")]
    public class DynamicScreenDataSourceTests
    {
        /// <summary>
        /// The fixture is unused; joining the collection keeps these tests from running alongside
        /// CoreTests, which share SingletonSharedData.
        /// </summary>
        public DynamicScreenDataSourceTests(InProcessApp app_)
        {
        }

        [Fact]
        public void A_control_reads_the_job_by_its_data_source_type_and_an_updated_value_goes_to_the_local_data()
        {
            var thing = new Thing(JToken.Parse("{EntityId:'DS-1', JMType:'JOB', JMStatus:'NEW', Data:{customer:'Harbour Foods', details:{title:'Delivery', sections:[{text:'first'},{text:'second'}]}}}"));
            thing.LocalData["arrived"] = "09:10";
            // With this path, Data lookups resolve inside details.sections[2], whose text is
            // "second". DataPair reads from details, and AbsolutePath reads from the root of Data.
            var path = new JMPathItem("details.sections[2]", "", "details", false, false);
            SingletonSharedData.Instance.globalVariableCache["DEPOT"] = "Penrose";
            SingletonSharedData.Instance.Locked_SetPersistedVariable("DEPOTPHONE", "+64 9 555 0100");
            Func<DataSourceType, string, string> lookup = (type, value) => StatusStackHelper.SimpleLookupValue(thing, path, type, value);

            // The lowercase GVC name "depot" finds the value stored under "DEPOT".
            Assert.Equal(new[] { "Complete by 5pm", "second", "Delivery", "Harbour Foods", "09:10", "Penrose", "+64 9 555 0100" },
                new[] { lookup(DataSourceType.Static, "Complete by 5pm"), lookup(DataSourceType.Data, "text"), lookup(DataSourceType.DataPair, "title"),
                    lookup(DataSourceType.AbsolutePath, "customer"), lookup(DataSourceType.Local, "arrived"), lookup(DataSourceType.GVC, "depot"),
                    lookup(DataSourceType.Persisted, "DEPOTPHONE") });

            StatusStackHelper.SetSimpleValue(thing, path, DataSourceType.Local, "notes", "Left with the neighbour");   // an editable's UpdateSource
            Assert.Equal("Left with the neighbour", lookup(DataSourceType.Local, "notes"));
            // A value set through Local goes to LocalData only, so the Data lookup for the same
            // name is empty.
            Assert.Equal("", lookup(DataSourceType.AbsolutePath, "notes"));
        }
    }

    // The rules a control checks before an action goes ahead (ValidateControls asks each one)
    public class DynamicScreenValidationTests
    {
        private static string Check(UIDSTrackedControl control)
        {
            int met = 0;
            string title = "", text = "";
            var raw = new List<string>();
            var values = new List<string>();
            return control.CheckRequiredMet(ref met, ref title, ref text, ref raw, ref values) ? "ok " + met : text;
        }

        private static TScreenControl Screen(ScreenControlType type, string tag, int editables)
        {
            var control = new TScreenControl { ControlType = type, Tag = tag };
            for (int i = 0; i < editables; i++)
            {
                control.Editables.Add(new TEditable());
            }
            return control;
        }

        [Fact]
        public void A_ticked_edit_needs_its_text_a_switched_on_note_its_entry_and_a_group_its_count_of_filled_controls()
        {
            var waited = new UIDSTaggedControl_LabelCheckBoxEdit { control = Screen(ScreenControlType.LabelCheckBoxEdit, "WAITING", 2),
                label = new Xamarin.Forms.Label { Text = "Waited on site" }, image_checked = new Xamarin.Forms.Image(), image_unchecked = new Xamarin.Forms.Image(), editText = new Xamarin.Forms.Entry() };
            // Ticked with no text, so the required check fails.
            waited.Check();
            Assert.Equal("Waited on site is required", Check(waited));
            // The mask is checked on the second editable, so "twenty" fails the format check and
            // "20" passes.
            waited.control.Editables[1].Mask = "^[0-9]+$";   // the text's own editable
            waited.SetValue("twenty");
            Assert.Equal("Waited on site is not in the correct format", Check(waited));
            waited.SetValue("20");
            Assert.Equal("ok 0", Check(waited));

            var door = new UIDSTaggedControl_LabelsRightEditSwitchEdit { control = Screen(ScreenControlType.LabelsRightEditSwitchEdit, "LEFTATDOOR", 3),
                label1 = new Xamarin.Forms.Label(), label2 = new Xamarin.Forms.Label(), label3 = new Xamarin.Forms.Label { Text = "Add a note" }, label4 = new Xamarin.Forms.Label { Text = "note" },
                entry1 = new Xamarin.Forms.Entry(), entry2 = new Xamarin.Forms.Entry(), switch1 = new Xamarin.Forms.Switch() };
            door.SwitchOn();
            // With the switch on, the note entry becomes required.
            Assert.Equal("note is required when Add a note is selected", Check(door));
            door.SetValue("porch", "ENTRY2");
            Assert.Equal("ok 0", Check(door));

            var group = new UIDSTaggedControl_Group { control = Screen(ScreenControlType.Group, "EXTRAS", 0), imageview_collapse = new Xamarin.Forms.Image(), imageview_expand = new Xamarin.Forms.Image() };
            group.control.Required = true;
            // ExactCount with 2 requires both children to pass, so an empty NOTES fails the group.
            group.control.GroupRequiredStyle = ScreenGroupRequiredStyle.ExactCount;
            group.control.GroupRequiredCount = 2;
            var notes = new UIDSTaggedControl_Memo { Tag = "NOTES", control = Screen(ScreenControlType.Memo, "NOTES", 1), editText = new Xamarin.Forms.Editor() };
            notes.control.Required = true;
            group.Children.Add(waited);
            group.Children.Add(notes);
            waited.control.Required = true;
            // waited already holds "20", so only NOTES is unfilled and its message comes back.
            Assert.Equal("NOTES is required", Check(group));   // one of the two filled
            notes.SetValue("two pallets left");
            Assert.StartsWith("ok", Check(group));
        }
    }
}
