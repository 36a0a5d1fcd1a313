/*
 * Builds the login page's options menu, handles scanned barcodes, and draws the ID entry sections
 * from the login settings held in SingletonSharedData. The menu handler builds its option list
 * under lockVersions and runs the chosen option by matching the returned label text. OnBarcode
 * runs on the main thread and tests the barcode against the mask of each enabled scanner ID in
 * order (ID1, ID2, ID3). The first match becomes that ID's candidate, and then RedisplayUIControls
 * runs. RedisplaySingleIDSection sets one ID section's visibility, texts, entry and picker from
 * its settings, its current value and its candidate.
 */
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.BarcodeMasks;
using CalvoVia.IoC;
using CalvoVia.Shared;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    public partial class LoginPage : JMBasePage
    {
        /// <summary>
        /// Async void event handler that shows an action sheet and acts on the tapped label; a
        /// cancelled or unrecognised result falls through every branch and does nothing.
        /// </summary>
        protected async void OnMenuImageButtonPressed(object sender, EventArgs e)
        {
            //should FIRST CHECK THE SERVICE IS RUNNING
            DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound();

            // Stays empty unless settings exist and ShowExitButton is set, so the exit branch at
            // the end of the dispatch is skipped in every other case.
            string exitLabel = "";
            // Option order is the order shown: four fixed options first, then the optional service
            // and exit items, then About last.
            List<string> optionLabelList = new List<string>();
            optionLabelList.Add("Configure");
            optionLabelList.Add("Reset COMMS");
            optionLabelList.Add("Check Settings");
            optionLabelList.Add("Force Settings");

            // Settings are read only while lockVersions is held, so the optional items reflect one
            // consistent WorkflowSettings snapshot; with null settings only the fixed options and
            // About are offered.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    if (SingletonSharedData.Instance.WorkflowSettings.ShowServiceMenuItems)
                    {
                        optionLabelList.Add("Stop Services");
                        optionLabelList.Add("Start Services");
                    }

                    if (SingletonSharedData.Instance.WorkflowSettings.ShowExitButton)
                    {
                        exitLabel = SingletonSharedData.Instance.WorkflowSettings.ExitLabel;
                        if (String.IsNullOrEmpty(exitLabel))
                        {
                            // A configured but empty ExitLabel falls back to this default text so
                            // the exit option never shows as a blank button.
                            exitLabel = "Shutdown PelriNo";
                        }

                        optionLabelList.Add(exitLabel);
                    }
                }
            }

            optionLabelList.Add("About");
            string action = "";
            // DisplayActionSheet returns the text of the pressed button, so the branches below
            // compare against the same literal labels added to the list; an exit label equal to a
            // fixed label, for example "About", is handled by that fixed branch because the exit
            // check comes last.
            action = await DisplayActionSheet("", "Cancel", null, optionLabelList.ToArray());

            if (action == "About")
            {
                IJM5Service jM = ContainerConfig.Container.Resolve<IJM5Service>();

                // Default texts for the About box; they stay like this unless a configuration is
                // present, in which case "No Settings" is cleared and the company, tenant and
                // scanner lines are filled.
                string settingsOK = "No Settings\n";
                string companyName = "";
                string tenant = "";
                string softwareScanner = "";

                // androidVersionName fills the Version line; androidVersionCode is read here but
                // not placed in the message.
                string androidVersionName = jM.GetAppVersionName();
                var androidVersionCode = jM.GetAppVersionCode();

                if (SingletonSharedData.Instance.Locked_HasConfig())
                {
                    settingsOK = "";
                    companyName = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";

                    // Adds a tenant line only when TenantID has a value, e.g. 42 gives "Tenant:
                    // 42\n"; a null TenantID adds nothing.
                    tenant = SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID).HasValue ?
                    "Tenant: " + SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID).GetValueOrDefault(0).ToString() + "\n"
                                    : "";

                    // A null HasHardwareScanner is treated as false, so an unknown setting reports
                    // "No Hardware Scanner".
                    if
                    (
                        (!SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner.GetValueOrDefault(false))
                    )
                    {
                        softwareScanner = "No Hardware Scanner";
                    }
                    else
                    {
                        softwareScanner = "Scanner: Hardware";
                    }
                }

                // The inner string.Format runs first and inserts the GPS and comms queue counts as
                // literal text between {1} (company) and {2}{3}{4} (tenant, settingsOK, scanner).
                string messageText = string.Format(
                                    "Version: {0}\nCopyright © 2019\nPelvitia New Zealand Limited\n\n" +
                                    "{1}" +
                                    string.Format("Queue: GPS({0}) Comms({1})\n", DAL.CountGpsData(), DAL.CountComms()) +
                                    "{2}{3}{4}",
                       androidVersionName,
                       companyName,
                       tenant,
                       settingsOK,
                       softwareScanner);

                await DisplayAlert("Pelvitia PelriNo 5", messageText, "Ok");
            }
            else if (action == "Reset COMMS")
            {
                // ResetCOMMS is posted to the main thread rather than called inline from the
                // handler.
                Device.BeginInvokeOnMainThread(() =>
                {
                            DependencyService.Get<IDS_ServicesControl>().ResetCOMMS();
                });
            }
            else if (action == "Check Settings")
            {
                // Check Settings only requests a versions check, passing false; unlike Force
                // Settings, it keeps stored versions.
                DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired(false);
            }
            else if (action == "Force Settings")
            {
                // Force Settings first deletes all stored versions, then posts a UI refresh, then
                // requests a versions check with true.
                SingletonSharedData.Instance.Locked_DeleteAllVersions(true);

                Device.BeginInvokeOnMainThread(() =>
                {
                    RedisplayUIControls();
                });

                // Runs before the posted RedisplayUIControls, which runs later on the main thread.
                DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired(true);
            }
            else if (action == "Configure")
            {
                LaunchConfiguration();
            }
            else if (action == "Stop Services")
            {
                DependencyService.Get<IDS_ServicesControl>().StopServices();
            }
            else if (action == "Start Services")
            {
                DependencyService.Get<IDS_ServicesControl>().StartServices();
            }
            else if (!String.IsNullOrEmpty(exitLabel))
            {
                // Reached only when an exit label was added to the menu this time, so action is
                // compared with the label actually shown.
                if (action == exitLabel)
                {
                    // The confirmation dialog is awaited inside a lambda posted to the main
                    // thread; the outer handler returns without waiting for the user's answer.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (await DisplayAlert(exitLabel, "Shutdown PelriNo Comms/GPS and exit?", "Yes", "No"))
                        {
                            // The shutdown is logged first, then an upload is requested, and only
                            // after the one-second pause are services stopped and shut down.
                            DAL.LogInformation("Shutdown", "User shutdown pelrino via menu item", LogTo.Both);

                            DependencyService.Get<IDS_ServicesControl>().UploadNowRequested();

                            // so that debug can catch up writing
                            System.Threading.Thread.Sleep(1000);

                            // StopServices is called before Shutdown on the same services-control
                            // instance.
                            DependencyService.Get<IDS_ServicesControl>().StopServices();
                            DependencyService.Get<IDS_ServicesControl>().Shutdown();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Lifecycle hook that only writes a log line; derived pages can override it.
        /// </summary>
        protected virtual void App_OnStart()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:App_OnStart()");
        }

        protected virtual void App_OnResume()
        {
            // Sets NextButtonClickTime to 10 ms after the moment of resuming.
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:App_OnResume()");
        }

        /// <summary>
        /// On sleep the page logs and then pauses its timer through PauseTimer.
        /// </summary>
        protected virtual void App_OnSleep()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:App_OnSleep()");

            PauseTimer();
        }

        /// <summary>
        /// Handles one scanned barcode; playOKBeep decides whether the "scanok" sound plays, while
        /// the "scanfail" sound plays whenever it is chosen.
        /// </summary>
        public void OnBarcode(string barcode, bool playOKBeep)
        {
            // All work, including the ID candidate updates and the redisplay, runs on the main
            // thread; any exception is caught at the end and shown as a long alert.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Without both WorkflowSettings and barcodeMasks, no match is tried and the
                    // scan can only produce the OK beep.
                    bool isSetups = true;
                    lock (SingletonSharedData.Instance.lockVersions)
                    {
                        if
                            (
                                SingletonSharedData.Instance.WorkflowSettings == null ||
                                SingletonSharedData.Instance.barcodeMasks == null
                            )
                        {
                            isSetups = false;
                        }
                    }

                    if (!isSetups)
                    {
                        if (playOKBeep)
                        {
                            DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        }
                    }
                    else
                    {
                        // if ID1 not finalised and it uses scanner and matches the barcode then set it as a candidate
                        // else if ID2 not finalised and it uses scanner and matches the barcode then set it as a candidate
                        // else if fail and it has masks then play fail sound
                        // else if no masks then play ok sound

                        int indexThisId = 1;

                        // Loop state: barcodeMatch ends the loop when set, and indexThisId is
                        // already one past the ID that produced it.
                        TBarcodeMatch barcodeMatch = null;
                        // Becomes true once any enabled scanner ID has been examined; this
                        // separates "no mask matched" (fail sound) from "no ID uses the scanner"
                        // (OK beep).
                        bool haveScannerID = false;

                        // Stops at the first match, so later IDs are not examined; e.g. a match on
                        // ID1 leaves ID2 and ID3 unchecked.
                        while (barcodeMatch == null && indexThisId <= 3)
                        {
                            string thisMask = "";
                            bool thisHasSettings = false;

                            // Settings and the mask are read under lockVersions, with lockConfig
                            // taken inside it only for the mask copy; FindMatch below runs after
                            // both locks are released.
                            lock (SingletonSharedData.Instance.lockVersions)
                            {
                                TLoginIDSettings idSettings = null;

                                switch (indexThisId)
                                {
                                    case 1: idSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID1Settings; break;
                                    case 2: idSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID2Settings; break;
                                    case 3: idSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID3Settings; break;
                                    default: idSettings = null; break;
                                }
                                // A null, disabled or non-scanner ID leaves thisHasSettings false,
                                // so no match is tried for it.
                                if (idSettings != null)
                                {
                                    if (idSettings.Enabled && idSettings.UsesScanner)
                                    {
                                        haveScannerID = true;
                                        lock (SingletonSharedData.Instance.lockConfig)
                                        {
                                            thisMask = idSettings.BarcodeMask;
                                            thisHasSettings = true;
                                        }
                                    }
                                }

                                // The index advances before the match is tried, which is why it is
                                // decremented after a match.
                                indexThisId++;
                            }

                            if (thisHasSettings)
                            {
                                // Each ID is matched against its own single mask, passed as a
                                // one-element array.
                                barcodeMatch = SingletonSharedData.Instance.barcodeMasks.FindMatch(new string[] { thisMask }, barcode);
                            }
                        }

                        // At least one ID uses the scanner and none matched, so the fail sound
                        // plays even when playOKBeep is false.
                        if (haveScannerID && barcodeMatch == null)
                        {
                            DependencyService.Get<IDS_SYREVIA>().PlaySound("scanfail");
                        }
                        else if (barcodeMatch == null)
                        {
                            // No ID uses the scanner, so the barcode is accepted without effect
                            // apart from the optional OK beep.
                            if (playOKBeep)
                            {
                                DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                            }
                        }
                        else
                        {
                            // Worked example: if ID1 is disabled and ID2 matches, the first pass
                            // leaves indexThisId at 2 and the second at 3; decrementing gives 2,
                            // so ID2Candidate receives the value.
                            indexThisId--;

                            switch (indexThisId)
                            {
                                // Only the matched value is stored as a candidate; it reaches the
                                // screen through RedisplayUIControls below.
                                case 1: ID1Candidate = barcodeMatch.Value; break;
                                case 2: ID2Candidate = barcodeMatch.Value; break;
                                case 3: ID3Candidate = barcodeMatch.Value; break;
                            }

                            if (playOKBeep)
                            {
                                DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                            }

                            // Redraws only after a match; the fail and no-scanner paths leave the
                            // UI unchanged.
                            RedisplayUIControls();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Shows only the exception message, in a long alert.
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(ex.Message);
                }
            });
        }

        /// <summary>
        /// Renders one ID section (which is 1, 2 or 3) from idSettings, where idValue is the stored
        /// value and idCandidate is the pending entry or selection. IDSpinCodes and IDSpintexts are
        /// parallel lists, so index i of the picker text maps to code i. A disabled ID is hidden. A
        /// non-empty idValue is drawn according to MemoryStyle. An empty idValue shows the "unset"
        /// title and label, with tap handlers when the ID uses the scanner.
        /// </summary>
        public void RedisplaySingleIDSection
        (
            int which,
            ref StackLayout container,
            ref Label lblTitle,
            ref Label lblLabel,
            ref Label lblDisplay,
            ref Entry edtEntry,
            ref Picker picker,
            ref List<string> IDSpinCodes,
            ref List<string> IDSpintexts,
            TLoginIDSettings idSettings,
            string idCandidate,
            string idValue,
            bool hasAnotherIdAfter = false
        )
        {
            //clear any previous tapped event
            lblTitle.GestureRecognizers.Clear();
            // Both labels are cleared on every redraw so that tap handlers added in the unset
            // branch do not pile up across repeated redisplays.
            lblLabel.GestureRecognizers.Clear();

            //___IDSetting_true_?_1
            if (!idSettings.Enabled)
            {
                // A disabled ID hides its whole container, and none of its child controls are
                // touched.
                container.IsVisible = false;
            }
            //___memory_?_2__not_empty_true
            else if (!String.IsNullOrEmpty(idValue))
            {
                // MemoryStyle decides how an ID that already has a value is shown; a style not
                // listed in this switch leaves every control as it was.
                switch (idSettings.MemoryStyle)
                {
                    //___memory_mandatoryEditable_false_3...___memory_mandatoryNotEditable_false_4
                    case LoginMemoryStyle.UiHide:
                        {
                            container.IsVisible = false;
                        }
                        break;

                    //___memory_unseenNotEditable_true_5
                    case LoginMemoryStyle.ShowTextOnly:                     {                            container.IsVisible = true;
                            //__isVisible_true

                            //___title_empty_false...___title_empty_true
                            if (String.IsNullOrEmpty(idSettings.TitleSet))
                            {
                                lblTitle.IsVisible = false;
                            }
                            else
                            {
                                lblTitle.IsVisible = true;
                                lblTitle.Text = idSettings.TitleSet;
                            }
                            //___label_empty_ID_false...___label_empty_ID_true
                            if (String.IsNullOrEmpty(idSettings.LabelSetCode))
                            {
                                lblLabel.IsVisible = false;
                            }
                            else
                            {
                                lblLabel.IsVisible = true;
                                // The {ID} placeholder in the label is replaced with the stored
                                // value, e.g. "Driver {ID}" with value 17 becomes "Driver 17".
                                lblLabel.Text = idSettings.LabelSetCode.Replace("{ID}", idValue);
                            }
                            //___text_true
                            lblDisplay.IsVisible = true;
                            // ShowTextOnly shows the stored value as read-only text and hides both
                            // the entry and the picker.
                            lblDisplay.Text = idValue;
                            //___edit_false

                            //___dropdown_false
                            edtEntry.IsVisible = false;
                            picker.IsVisible = false;
                        }
                        break;

                    //___memory_unseenEditable_true_5
                    case LoginMemoryStyle.ShowEntry:
                        {
                            // ShowEntry and MandatoryShowEntry draw identically here: set title
                            // and label, display text hidden, and entry or picker according to
                            // UsesEdit and UsesDropdown.
                            container.IsVisible = true;
                            //__isVisible_true

                            //___edit_true
                            //_____title_empty_?_1
                            if (String.IsNullOrEmpty(idSettings.TitleSet))
                            {
                                //___title_empty_true
                                lblTitle.IsVisible = false;
                            }
                            else
                            {
                                //___title_empty_false
                                lblTitle.IsVisible = true;
                                lblTitle.Text = idSettings.TitleSet;
                            }

                            //_____label_empty_?_2
                            if (String.IsNullOrEmpty(idSettings.LabelSetCode))
                            {
                                //___label_empty_ID_true
                                lblLabel.IsVisible = false;
                            }
                            else
                            {
                                //___label_empty_ID_false
                                lblLabel.IsVisible = true;
                                lblLabel.Text = idSettings.LabelSetCode.Replace("{ID}", idValue);
                            }

                            //___text_false
                            lblDisplay.IsVisible = false;

                            //_____edit_?_3
                            if (!idSettings.UsesEdit)
                            {
                                //____edit_false
                                edtEntry.IsVisible = false;
                            }
                            else
                            {
                                //_____edit_true  _________________________
                                edtEntry.IsVisible = true;
                                // Next is used when another ID section follows, so the keyboard's
                                // return key moves on; the last section gets Done.
                                edtEntry.ReturnType = hasAnotherIdAfter ? ReturnType.Next : ReturnType.Done;
                                edtEntry.Text = idCandidate;
                                SetEntryKeyboardType(edtEntry, idSettings.TextEntryType);
                            }

                            //_____dropdown_?_4
                            if (!idSettings.UsesDropdown)
                            {
                                //___dropdown_false
                                picker.IsVisible = false;
                            }
                            else
                            {
                                //_____dropdown_true  _________________________
                                picker.IsVisible = true;
                picker.IsVisible = true;
                                // Both lists are cleared and refilled together so that they stay
                                // index-aligned with the picker items.
                                IDSpinCodes.Clear();
                                IDSpintexts.Clear();

                                //record if top value is fake, in that case ZERO will be top value
                                //and we need this information when user selects this in OnItemSelected
                                if (which == 1) { id1PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                                // The fake-top flag is stored for each of the three IDs so that a
                                // later selection of index 0 can be recognised as the placeholder
                                // rather than a real code.
                                if (which == 2) { id2PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                                if (which == 3) { id3PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }

                                //__fakeTop
                                if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                                {
                                    // The fake top item gets an empty code at index 0, keeping
                                    // codes and texts aligned; e.g. the fake text plus codes A and
                                    // B gives codes "", A, B.
                                    IDSpinCodes.Add("");
                                    IDSpintexts.Add(idSettings.FakeTopValue);
                                }

                                //__load items into dropdown
                                if (SingletonSharedData.Instance.Locked_SyncList_Exists(idSettings.ListNameForDropdown))
                                {
                                    // Codes and short texts come from the same named sync list; a
                                    // missing list leaves only the fake item, if there is one.
                                    IDSpinCodes.AddRange(SingletonSharedData.Instance.Locked_SyncList_Codes(idSettings.ListNameForDropdown));
                                    IDSpintexts.AddRange(SingletonSharedData.Instance.Locked_SyncList_ShortTexts(idSettings.ListNameForDropdown));
                                }

                                // The picker shows the text list, while the selection index is
                                // looked up in the code list.
                                picker.ItemsSource = IDSpintexts;

                                //choose item from candidate IF the item is in the list
                                int candidateIndex = IDSpinCodes.IndexOf(idCandidate);
                                // The candidate is matched by code. With codes "", A, B, the
                                // candidate B selects index 2. An empty candidate finds the fake
                                // item's "" code at index 0.
                                if (candidateIndex != -1)
                                {
                                    picker.SelectedIndex = candidateIndex;
                                }
                                //else if fake, there is guaranteedly at least one item there
                                else if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                                {
                                    picker.SelectedIndex = 0;
                                }
                                //else just leave as no-selection
                                else
                                {
                                    picker.SelectedIndex = -1;
                                }
                            }
                        }
                        break;

                    //___memory_unseenEditable_true_5
                    case LoginMemoryStyle.MandatoryShowEntry:
                        {
                            // MandatoryShowEntry renders the same way as ShowEntry in this method.
                            container.IsVisible = true;
                            //__isVisible_true

                            //___edit_true
                            //_____title_empty_?_1
                            if (String.IsNullOrEmpty(idSettings.TitleSet))
                            {
                                //___title_empty_true
                                lblTitle.IsVisible = false;
                            }
                            else
                            {
                                //___title_empty_false
                                lblTitle.IsVisible = true;
                                lblTitle.Text = idSettings.TitleSet;
                            }

                            //_____label_empty_?_2
                            if (String.IsNullOrEmpty(idSettings.LabelSetCode))
                            {
                                //___label_empty_ID_true
                                lblLabel.IsVisible = false;
                            }
                            else
                            {
                                //___label_empty_ID_false
                                lblLabel.IsVisible = true;
                                lblLabel.Text = idSettings.LabelSetCode.Replace("{ID}", idValue);
                            }

                            //___text_false
                            lblDisplay.IsVisible = false;

                            //_____edit_?_3
                            if (!idSettings.UsesEdit)
                            {
                                //____edit_false
                                edtEntry.IsVisible = false;
                            }
                            else
                            {
                                //_____edit_true  _________________________
                                edtEntry.IsVisible = true;
                                edtEntry.ReturnType = hasAnotherIdAfter ? ReturnType.Next : ReturnType.Done;
                                edtEntry.Text = idCandidate;
                                SetEntryKeyboardType(edtEntry, idSettings.TextEntryType);
                            }

                            //_____dropdown_?_4
                            if (!idSettings.UsesDropdown)
                            {
                                //___dropdown_false
                                picker.IsVisible = false;
                            }
                            else
                            {
                                //_____dropdown_true  _________________________
                                picker.IsVisible = true;
                picker.IsVisible = true;
                                // Both lists are cleared and refilled together so that they stay
                                // index-aligned with the picker items.
                                IDSpinCodes.Clear();
                                IDSpintexts.Clear();

                                //record if top value is fake, in that case ZERO will be top value
                                //and we need this information when user selects this in OnItemSelected
                                if (which == 1) { id1PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                                if (which == 2) { id2PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                                if (which == 3) { id3PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }

                                //__fakeTop
                                if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                                {
                                    // The empty code keeps index 0 of the codes aligned with the
                                    // fake text, as in the ShowEntry branch.
                                    IDSpinCodes.Add("");
                                    IDSpintexts.Add(idSettings.FakeTopValue);
                                }

                                //__load items into dropdown
                                if (SingletonSharedData.Instance.Locked_SyncList_Exists(idSettings.ListNameForDropdown))
                                {
                                    IDSpinCodes.AddRange(SingletonSharedData.Instance.Locked_SyncList_Codes(idSettings.ListNameForDropdown));
                                    IDSpintexts.AddRange(SingletonSharedData.Instance.Locked_SyncList_ShortTexts(idSettings.ListNameForDropdown));
                                }

                                picker.ItemsSource = IDSpintexts;

                                //choose item from candidate IF the item is in the list
                                int candidateIndex = IDSpinCodes.IndexOf(idCandidate);
                                // The selection rule is the same as in ShowEntry: use the
                                // candidate's index if found, else the fake item at 0 if present,
                                // else no selection.
                                if (candidateIndex != -1)
                                {
                                    picker.SelectedIndex = candidateIndex;
                                }
                                //else if fake, there is guaranteedly at least one item there
                                else if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                                {
                                    picker.SelectedIndex = 0;
                                }
                                //else just leave as no-selection
                                else
                                {
                                    picker.SelectedIndex = -1;
                                }
                            }
                        }
                        break;
                }
            }
            //___memory_?_2__empty_true_seen
            else
            {
                //_____isVisible_true
                container.IsVisible = true;

                //________title_empty_false...____title_empty_true
                if (String.IsNullOrEmpty(idSettings.TitleUnset))
                {
                    // This branch covers an enabled ID with no stored value; it uses TitleUnset
                    // and LabelUnsetCode rather than the Set texts.
                    lblTitle.IsVisible = false;
                }
                else
                {
                    lblTitle.IsVisible = true;
                    lblTitle.Text = idSettings.TitleUnset;

                    //tap_?_
                    if (idSettings.UsesScanner)
                    {
                        // Only a visible, scanner-using title gets a tap handler; the handlers
                        // were cleared at the top, so each redraw adds at most one to each label.
                        var tap = new TapGestureRecognizer();
                        tap.Tapped += TapGestureRecognizer_ForZXing_Tapped;
                        lblTitle.GestureRecognizers.Add(tap);
                    }
                }
                //_________label_empty_ID_false...____label_empty_ID_true
                if (String.IsNullOrEmpty(idSettings.LabelUnsetCode))
                {
                    lblLabel.IsVisible = false;
                }
                else
                {
                    lblLabel.IsVisible = true;
                    // idValue is empty or null here, so the {ID} placeholder is replaced with
                    // nothing; e.g. "Scan {ID}" becomes "Scan ".
                    lblLabel.Text = idSettings.LabelUnsetCode.Replace("{ID}", idValue);

                    //tap_?_
                    if (idSettings.UsesScanner)
                    {
                        var tap = new TapGestureRecognizer();
                        tap.Tapped += TapGestureRecognizer_ForZXing_Tapped;
                        lblLabel.GestureRecognizers.Add(tap);
                    }
                }
                //________text_false
                lblDisplay.IsVisible = false;

                //________edit_?__
                if (!idSettings.UsesEdit)
                {
                    //____edit_false
                    edtEntry.IsVisible = false;
                }
                else
                {
                    //edit_true
                    edtEntry.IsVisible = true;
                    // The entry is refilled from idCandidate, so a value matched by OnBarcode
                    // shows here after the redisplay.
                    edtEntry.ReturnType = hasAnotherIdAfter ? ReturnType.Next : ReturnType.Done;
                    edtEntry.Text = idCandidate;
                    SetEntryKeyboardType(edtEntry, idSettings.TextEntryType);
                }

                //________dropdown_?___
                if (!idSettings.UsesDropdown)
                {
                    //___dropdown_false
                    picker.IsVisible = false;
                }
                else
                {
                    //_________dropdown_true
                    picker.IsVisible = true;

                    //_________ID_INIT
                    IDSpinCodes.Clear();
                    // The pick lists are rebuilt from scratch on every redraw, so repeated calls
                    // do not add duplicate items.
                    IDSpintexts.Clear();

                    //record if top value is fake, in that case ZERO will be top value
                    //and we need this information when user selects this in OnItemSelected
                    if (which == 1) { id1PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                    if (which == 2) { id2PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }
                    if (which == 3) { id3PickListHasFakeTopValue = !String.IsNullOrEmpty(idSettings.FakeTopValue); }

                    //__fakeTop
                    if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                    {
                        // The empty code at index 0 pairs with the fake text, keeping the two
                        // lists the same length.
                        IDSpinCodes.Add("");
                        IDSpintexts.Add(idSettings.FakeTopValue);
                    }

                    //__load items into dropdown
                    if (SingletonSharedData.Instance.Locked_SyncList_Exists(idSettings.ListNameForDropdown))
                    {
                        IDSpinCodes.AddRange(SingletonSharedData.Instance.Locked_SyncList_Codes(idSettings.ListNameForDropdown));
                        IDSpintexts.AddRange(SingletonSharedData.Instance.Locked_SyncList_ShortTexts(idSettings.ListNameForDropdown));
                    }

                    picker.ItemsSource = IDSpintexts;

                    //choose item from candidate IF the item is in the list
                    int candidateIndex = IDSpinCodes.IndexOf(idCandidate);
                    // A candidate missing from the codes, including a null candidate, gives -1 and
                    // falls through to the fake-item or no-selection cases.
                    if (candidateIndex != -1)
                    {
                        picker.SelectedIndex = candidateIndex;
                    }
                    //else if fake, there is guaranteedly at least one item there
                    else if (!String.IsNullOrEmpty(idSettings.FakeTopValue))
                    {
                        // Index 0 is always valid here because the fake item was added above.
                        picker.SelectedIndex = 0;
                    }
                    //else just leave as no-selection
                    else
                    {
                        picker.SelectedIndex = -1;
                    }
                }
            }
        }
    }
}
