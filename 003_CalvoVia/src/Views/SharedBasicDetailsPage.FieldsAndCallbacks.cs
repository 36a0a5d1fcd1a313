/*
 * Drives a details page's popup alert, its JSON-driven labels and images, date formatting, phone,
 * SMS and map launches, form-close callbacks and the comms/GPS status icons. An alert button
 * either handles a special case inline (GPS settings, break acknowledgement) or rewrites its
 * status-stack action name to carry the alert id and hands it to StatusStackHelper. When the
 * launched form closes, ReceivedJM5Closed passes this page's callbacks to the helper. Among them,
 * JM5FormResultGetHiddenAction splits that rewritten name to recover a copy of the button's action
 * from the alert still held in shared data. The handlers share AlertCurrentlyDisplayed, the
 * NextMinorClickTime gate and the __screenClosing and PreventTimerAndScreenTransitionButtonClicks
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Autofac;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    public partial class SharedBasicDetailsPage : JMBasePage
    {
        /// <summary>
        /// Handles all three alert popup buttons and returns at once if no alert is showing. A
        /// special Button1 is handled here for the GPS-required and break alerts. Any other press
        /// runs the button's status-stack action, or only dismisses and deletes the alert when the
        /// button has no action.
        /// </summary>
        private void Alert_Button_Clicked(object sender, EventArgs e)
        {
            if (AlertCurrentlyDisplayed == null)
                return;

            // Only Button1 is tested for being special. A special Button1 on an alert id that is
            // neither the GPS nor a break alert matches no inner branch, so nothing happens and
            // the popup stays open.
            if ((sender == Alert_Button_1) && (AlertCurrentlyDisplayed.Button1.IsSpecial))
            {
                if (AlertCurrentlyDisplayed.EntityId == Constants.GPSRequiredAlertID)
                {
                    if (ContainerConfig.DeviceType == PlatformDeviceType.iOS)
                    {
                        popupAlert.IsVisible = false;
                        // The alert is deleted before AlertCurrentlyDisplayed is cleared because
                        // its EntityId is read from that field.
                        SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                        DependencyService.Get<IDS_ServicesControl>().ShowLocationSettings();
                    }
                    else
                    {
                        popupAlert.IsVisible = false;
                        SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                        DependencyService.Get<IDS_ServicesControl>().ShowLocationSettings();
                    }
                }
                else if ((AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID) || (AlertCurrentlyDisplayed.EntityId == Constants.BreakRequiredAlertID))
                {
                    // Queues a "breakinfo" message recording the OK press, tagged VIOLATION or
                    // REMINDER, with the app version code, the OS version and the platform enum
                    // name.
                    AlertHelper.QueueBreakMessage("breakinfo", "OK", AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER", "Pressed OK button", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));
                    string Ids = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                    // The persisted key is "BREAKACKNOWLEDGED_" joined to the current SDString.IDs
                    // value, so the acknowledgement is stored separately for each such value.
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + Ids, TCoreRoutines.AsString(true), false);
                    // The reminder alert is removed for both break alert kinds. The violation flag
                    // and alert are handled only when the violation alert was the one shown.
                    SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);
                    if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID)
                    {
                        SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + Ids, TCoreRoutines.AsString(true), false);
                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
                    }
                    popupAlert.IsVisible = false;
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                }
            }
            else
            {
                TStatusStackAction action = null;

                // Maps the clicked control to its button. A sender matching none of the three
                // leaves action null and takes the dismiss path below.
                if (sender == Alert_Button_1)
                    action = AlertCurrentlyDisplayed.Button1.Action;
                else if (sender == Alert_Button_2)
                    action = AlertCurrentlyDisplayed.Button2.Action;
                else if (sender == Alert_Button_3)
                    action = AlertCurrentlyDisplayed.Button3.Action;

                // Without an action the alert is removed from the database through DAL as well as
                // from shared data. The special paths above only delete it from shared data.
                if (action == null)
                {
                    popupAlert.IsVisible = false;
                    DAL.RemoveJMAlertFromDB(AlertCurrentlyDisplayed.EntityId);
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;

                    return;
                }

                // Publishes the alert id in the global variable cache under "ALERTENTITYID" before
                // the action runs.
                SingletonSharedData.Instance.globalVariableCache["ALERTENTITYID"] = AlertCurrentlyDisplayed.EntityId;

                // The name becomes prefix|originalName|alertId, which JM5FormResultGetHiddenAction
                // later splits on '|'. For example, action "X" on alert "A7" becomes
                // JM5ALERTACTION_NAME + "|X|A7".
                action.name = Constants.JM5ALERTACTION_NAME + "|" + action.name + "|" + AlertCurrentlyDisplayed.EntityId;
                action.DisplayName = AlertCurrentlyDisplayed.EntityId; // take the opportunity to pass in the alert id here
                // Both back and cancel flows are set to return to this screen itself.
                action.BackFlowType = StatusStackBackFlowType.screenItself;
                action.CancelFlowType = StatusStackBackFlowType.screenItself;

                Thing thing = null;

                // The alert's linked thing is loaded only when it has a ThingEntityId and the
                // database returns a row. Otherwise thing stays null and is passed on as null.
                if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.ThingEntityId))
                {
                    DBThing dbthing = DAL.GetDBThingFromDB(AlertCurrentlyDisplayed.ThingEntityId);

                    if (dbthing != null)
                        thing = new Thing(dbthing);
                }

                List<ThingToValidateAndActionItem> thingsToValidateAndActionItems = new List<ThingToValidateAndActionItem>();
                List<UIDSTrackedControl> trackedControls = null;

                JMPathItem pathItem = new JMPathItem();

                // One item is built under the rewritten action name. trackedControls starts null
                // and is passed by ref for the helper to fill.
                thingsToValidateAndActionItems.Add(new ThingToValidateAndActionItem(ref thing, ref action, pathItem, 1, 1, false, "SharedBasicDetailsPage:Alert_Button_Clicked()", "", "", action.name, "", "", ""));

                // The popup and field are cleared before the helper runs. The alert itself stays
                // in shared data, so JM5FormResultGetHiddenAction can find it again by id.
                popupAlert.IsVisible = false;
                AlertCurrentlyDisplayed = null;
                
                StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, ReceivedJM5Closed, ActionResValidationFailed, ActionResReloadList, ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut, ref trackedControls, thingsToValidateAndActionItems);
            }
        }

        /// <summary>
        /// Sets the label from the named token field, falling back to defaultText, then applies the
        /// optional name+"fgcolour", name+"bgcolour" and name+"typeface" values. For name "title"
        /// these are "titlefgcolour" and so on. Returns true when the text shown is non-empty.
        /// </summary>
        private bool DisplayOneTextField(Label textView, JToken tkn, string name, string defaultText = "")
        {
            string text_;
            string text_fgc;
            string text_bgc;
            string text_face;

            text_ = TokenOrDefault(tkn, name, "");

            if (string.IsNullOrEmpty(text_))
                text_ = defaultText;

            // Assigned even when empty, so any text from an earlier display is cleared.
            textView.Text = text_;

            text_fgc = TokenOrDefault(tkn, name + "fgcolour", "");
            text_bgc = TokenOrDefault(tkn, name + "bgcolour", "");
            text_face = TokenOrDefault(tkn, name + "typeface", "");

            UIHelper.SetTextColorsAndTypeFace(textView, text_fgc, text_bgc, text_face);

            return !string.IsNullOrEmpty(text_);
        }

        /// <summary>
        /// Shows the embedded resource named by the token field, or by defaultName. Hides the image
        /// and returns false when neither gives a name.
        /// </summary>
        private bool DisplayOneImageField(Xamarin.Forms.Image image_, JToken tkn, string name, string defaultName = "")
        {
            string filename = TokenOrDefault(tkn, name, "");

            if (string.IsNullOrEmpty(filename))
                filename = defaultName;

            if (string.IsNullOrEmpty(filename))
            {
                image_.IsVisible = false;
                return false;
            }

            image_.Source = "";
            image_.IsVisible = true;

            Xamarin.Forms.Image NewImage = new Xamarin.Forms.Image { Source = ImageSource.FromResource(filename) };

            if (NewImage != null)
            {
                image_.Source = NewImage.Source;
                return true;
            }
            image_.Source = "";
            image_.IsVisible = false;
            return false;
        }

        /// <summary>
        /// Writes the time as bold HH:mm and picks date-label wording by the date's distance from
        /// today. A null date blanks the time and hides the date and heading labels.
        /// </summary>
        private void MakeSensibleReadableDate(DateTime? dtq, Label datelabel, Label timelabel, Label hdglabel, int warningMinutes)
        {
            if (!dtq.HasValue)
            {
                timelabel.Text = "";
                datelabel.IsVisible = false;
                hdglabel.IsVisible = false;
                return;
            }

            DateTime dt = dtq.GetValueOrDefault(DateTime.MinValue);

            timelabel.Text = dt.ToString("HH:mm");
            timelabel.FontAttributes = FontAttributes.Bold;

            // last week or date
            if (dt.Date.AddDays(7) < DateTime.Now.Date)
            {
                // A date more than seven days in the past (and, in the next branch, in the future)
                // shows as day and short month name, for example "05-Mar".
                datelabel.Text = dt.ToString("dd-MMM");
                datelabel.IsVisible = true;
            }
            else if (DateTime.Now.Date.AddDays(7) < dt.Date)
            {
                datelabel.Text = dt.ToString("dd-MMM");
                datelabel.IsVisible = true;
            }
            else if (dt.Date < DateTime.Now.Date)
            {
                // Within the past seven days the label is "Last" plus the short weekday, for
                // example "Last Mon".
                datelabel.Text = "Last " + dt.ToString("ddd");
                datelabel.IsVisible = true;
            }
            // next week or date
            else if (dt.Date > DateTime.Now.Date)
            {
                // Within the next seven days, "Next" is added only when today's DayOfWeek value
                // (Sunday 0 to Saturday 6) exceeds the date's and today is not Saturday. Today
                // Thursday (4) with date Tuesday (2) gives "Next Tue". Today Monday with date
                // Wednesday gives "Wed". Today Saturday with date Wednesday gives "Wed".
                if ((DateTime.Now.DayOfWeek > dt.DayOfWeek) && (DateTime.Now.DayOfWeek < DayOfWeek.Saturday))
                {
                    datelabel.Text = "Next " + dt.ToString("ddd");
                    datelabel.IsVisible = true;
                }
                else
                {
                    datelabel.Text = dt.ToString("ddd");
                    datelabel.IsVisible = true;
                }
            }
            // would be today so no date
            else
            {
                // The same day shows no date label; the heading label's visibility is left as it
                // was.
                datelabel.IsVisible = false;
            }

            // A negative warningMinutes leaves the time colour alone. Otherwise the time turns red
            // once it lies within warningMinutes of now or is past. With 30 at 10:00, 10:25 is red
            // and 10:45 is black.
            if (warningMinutes > -1)
            {
                if (DateTime.Now.AddMinutes(warningMinutes) >= dt)
                    timelabel.TextColor = Color.Red;
                else
                    timelabel.TextColor = Color.Black;
            }
        }

        /// <summary>
        /// Returns the field as a string, or default_ when the token or field is null or the value
        /// is empty.
        /// </summary>
        private string TokenOrDefault(JToken tkn, string field_, string default_)
        {
            string ans = "";

            if ((tkn != null) && (tkn[field_] != null))
                ans = (string)tkn[field_];

            if (string.IsNullOrEmpty(ans))
                ans = default_;

            return ans;
        }

        private void dyn_Phone_Click(object sender, EventArgs e)
        {
            // CanClick gates on NextMinorClickTime. The field is moved 100 ms ahead before the
            // work and again after it, so the window restarts once the work ends.
            if (!CanClick(ref NextMinorClickTime))
                return;

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);

            // StyleId holds the raw number. An empty result from PhoneHelper.ToNumber is reported
            // as illegal characters.
            var number = PhoneHelper.ToNumber(((View)sender).StyleId);

            if (string.IsNullOrEmpty(number))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert("Phone number contains illegal characters");
            }
            else
            {
                try
                {
                    // Dialler exceptions are shown as short alerts instead of propagating out of
                    // the event handler.
                    PhoneDialer.Open(number);
                }
                catch (ArgumentNullException)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert("Phone number was blank");
                }
                catch (Xamarin.Essentials.FeatureNotSupportedException)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert("Phone dialler not supported");
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert(ex.Message);
                }
            }

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private async void dyn_SMS_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime))
                return;

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);

            string styleId = ((View)sender).StyleId;

            // StyleId is "number|message". For "0123|Hi|there", message is "Hi|there" because
            // everything after the first '|' is kept rather than tokens[1]. Without a '|' the
            // message is empty.
            string[] tokens = styleId.Split('|');

            string number = tokens[0];
            string message = (tokens.Length < 2) ? "" : styleId.Remove(0, number.Length+1);

            number = PhoneHelper.ToNumber(number);

            if (string.IsNullOrEmpty(number))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert("Phone number contains illegal characters");
            }
            else
            {
                try
                {
                    var SmsMessage = new SmsMessage(message, new[] { number });
                    // The await sits inside the try, so failures from composing are caught below.
                    // The closing NextMinorClickTime update runs only after compose returns.
                    await Sms.ComposeAsync(SmsMessage);
                }
                catch (ArgumentNullException)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert("Phone number was blank");
                }
                catch (Xamarin.Essentials.FeatureNotSupportedException)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert("SMS not supported");
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert(ex.Message);
                }
            }

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_LocationGPS_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime))
                return;

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);

            string[] TourDetails = ((View)sender).StyleId.Split(',');

            // StyleId must be exactly "lat,lng". Any other count of comma-separated parts is
            // rejected with an alert.
            if (TourDetails.Length != 2)
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert("Not a valid GPS location");
                return;
            }

            string uri = "";

            // Requests a fresh location, then starts the route from the device only if the fix is
            // recent within 60; by the 300-equals-5-minutes note below, that unit is seconds.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            if (SingletonSharedData.Instance.Locked_LocationIsRecent(60, out double myLat, out double myLng, out DateTime _))
                uri = string.Format(CultureInfo.InvariantCulture, "https://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", myLat, myLng, TourDetails[0], TourDetails[1]);
            else
                uri = string.Format("https://maps.google.com/maps?daddr={0},{1}", TourDetails[0], TourDetails[1]);

            // OpenAsync is not awaited, so the click time is reset as soon as the launch starts.
            Launcher.OpenAsync(new Uri(uri));

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_Location_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime))
                return;

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);

            // The destination here is free text, URL-encoded for the query string; for example
            // "High St 1" becomes "High+St+1".
            string tour = WebUtility.UrlEncode(((View)sender).StyleId);

            string uri = "";

            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            if (SingletonSharedData.Instance.Locked_LocationIsRecent(60, out double myLat, out double myLng, out DateTime _))
                uri = string.Format(CultureInfo.InvariantCulture, "https://maps.google.com/maps?saddr={0},{1}&daddr={2}", myLat, myLng, tour);
            else
                uri = string.Format("https://maps.google.com/maps?daddr={0}", tour);
            
            Launcher.OpenAsync(new Uri(uri));

            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            // Handles the close as a Details screen. potentialActions, thing and MainPathItem go
            // by ref, so the helper can replace this page's values.
            StatusStackHelper.Shared_ReceivedJM5Closed(sender, e, this, StatusStackHelper.JMScreenTypes.Details, JM5StartArgs,
              OnJM5FormClose,
              HandlePhotoDrawResponse,
              JM5FormResultGetHiddenAction,
              JM5ReceivedClose_DoRefresh,
              JM5ReceivedClose_ScreenWillBackOut,
              JM5FormGetSingleMainThing,
              JM5FormGetMultipleSelectedThings,
              ref potentialActions, ref thing, ref MainPathItem, false, logTag, "SharedBasicDetailsPage:ReceivedJM5Closed(): ");
        }

        private void HandlePhotoDrawResponse(object sender)
        {
        }

        /// <summary>
        /// Recovers the action encoded by Alert_Button_Clicked: tokens[1] is the original action
        /// name and tokens[2] the alert id. action is reset to null first, so names without the
        /// alert prefix, or with no matching button, yield null. overrideThing is set for any
        /// prefixed name, even when nothing matches.
        /// </summary>
        private void JM5FormResultGetHiddenAction(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing, ref bool overrideThing)
        {
            action = null;

            if (!string.IsNullOrEmpty(JMAction) && JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
            {
                overrideThing = true;
                string[] tokens = JMAction.Split('|');
                string action_encrypted = tokens[1];
                string alert_entityid = tokens[2];

                AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(alert_entityid);

                if (alert != null)
                {
                    if ((alert.Button1 != null) && (alert.Button1.Action != null) && (alert.Button1.Action.name == action_encrypted))
                    {
                        // The copy keeps later changes to the returned action from altering the
                        // button stored on the alert.
                        action = TStatusStackAction.DeepCopy(alert.Button1.Action);
                    }
                    else if ((alert.Button2 != null) && (alert.Button2.Action != null) && (alert.Button2.Action.name == action_encrypted))
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button2.Action);
                    }
                    else if ((alert.Button3 != null) && (alert.Button3.Action != null) && (alert.Button3.Action.name == action_encrypted))
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button3.Action);
                    }
                }

                if (action != null)
                {
                    // alert is non-null here because action can only come from it. thing is
                    // replaced only when the database row exists; otherwise the caller's value
                    // stays.
                    if (!string.IsNullOrEmpty(alert.ThingEntityId))
                    {
                        DBThing dbthing = DAL.GetDBThingFromDB(alert.ThingEntityId);
                        if (dbthing != null)
                            thing = new Thing(dbthing);
                    }
                }
            }
        }

        private void JM5FormGetSingleMainThing(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            // mainThing must be non-null, since its EntityId is read directly.
            ThingHelper.AddSingleThingRow(ref ThingItems, mainThing.EntityId, mainPathItem);
        }

        private void JM5FormGetMultipleSelectedThings(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
        }

        private void JM5ReceivedClose_ScreenWillBackOut(object sender)
        {
            // Marks the page as closing and blocks timer and transition buttons;
            // JM5ReceivedClose_DoRefresh is what lifts the block.
            __screenClosing = true;
            PreventTimerAndScreenTransitionButtonClicks = true;
        }

        private void JM5ReceivedClose_DoRefresh(object sender)
        {
            // The block is lifted at once. The reload and the action-list refresh are queued on
            // the main thread because both touch the UI.
            PreventTimerAndScreenTransitionButtonClicks = false;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {

                LoadEntityAndDisplayDetails();
                ShowAvailableStatusStackActions(false);
            });
        }

        /// <summary>
        /// Sets each comms and GPS icon pair so that one icon of the pair shows, and stores reason
        /// text in StyleId for the tap handlers to display. Without a configuration, both "no"
        /// icons show and no connection or location check is made.
        /// </summary>
        private void ShowCommsGPSIcons()
        {
            IJM5Service myService = ContainerConfig.Container.Resolve<IJM5Service>();
            string state = "";

            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                state = "No configuration";

                imageCommsNo.StyleId = state;  // tooltip
                imageCommsNo.IsVisible = true;
                imageCommsYes.StyleId = state;
                imageCommsYes.IsVisible = false;
                imageGPSNo.StyleId = state;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = state;
                imageGPSYes.IsVisible = false;
                return;
            }

            string connectionState;

            // The connection check is made against the API base URI. Its out text becomes the
            // "yes" icon's StyleId or follows "No connection." on the "no" icon.
            if (myService.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out connectionState))
            {
                imageCommsNo.StyleId = "";
                imageCommsYes.IsVisible = true;
                imageCommsYes.StyleId = connectionState;
                imageCommsNo.IsVisible = false;
            }
            else
            {
                state = "No connection. " + connectionState;

                imageCommsNo.StyleId = state;
                imageCommsNo.IsVisible = true;
                imageCommsNo.StyleId = state;
                imageCommsYes.IsVisible = false;
            }

            // A location update is requested before the 300-second freshness test.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300))  // 5 minutes
            {
                imageGPSNo.StyleId = "";
                imageGPSYes.IsVisible = true;
                imageGPSYes.StyleId = "";
                imageGPSNo.IsVisible = false;
            }
            else
            {
                state = "GPS is older than 5 minutes";

                imageGPSNo.StyleId = state;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = state;
                imageGPSYes.IsVisible = false;
            }
        }

        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {
            // Shows the tapped icon's stored reason when one is present, then rechecks and redraws
            // both icon pairs on the main thread.
            string reason = ((Xamarin.Forms.Image)sender).StyleId;

            if (!string.IsNullOrEmpty(reason))
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(reason);
                
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            // Same behaviour as the comms handler, since both use the shared redraw routine.
            string reason = ((Xamarin.Forms.Image)sender).StyleId;

            if (!string.IsNullOrEmpty(reason))
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(reason);

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnHomeImageButtonPressed(object sender, EventArgs e)
        {
            // Closes to the parent screen with a not-OK result, and does nothing while transitions
            // are blocked. With no OnJM5FormClose handler it throws, and that check comes before
            // the block flag is read.
            if (this.OnJM5FormClose != null)
            {
                if (PreventTimerAndScreenTransitionButtonClicks)
                    return;

                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:OnHomeImageButtonPressed()");

                // The flags are set before the event is raised, so further taps are ignored while
                // the close is handled.
                __screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;

                this.OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JM5StartArgs.ThisProcess, BackFlowType = StatusStackBackFlowType.parentScreen, ResultIsOK = false });
            }
            else
                throw new ApplicationException("SharedbasicDetailsPage:OnHomeImageButtonPressed(): OnJM5FormClose not assigned");
        }
    }
}
