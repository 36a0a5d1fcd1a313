/*
 * Runs the menu page's logout flow, its periodic timer work and its in-page alert popup. A logout
 * click asks the user to confirm, then reads the current profile's logout questionnaire setting.
 * It then either pushes a dynamic questionnaire screen, with identity values placed in the global
 * variable cache, or raises OnJM5FormClose so the page's owner can close it. DoTimer moves its
 * work onto the UI thread, refreshes counts and status, runs version and settings checks on shared
 * schedules kept under lockConfig, and shows the top active alert in popupAlert.
 * Alert_Button_Clicked then dismisses that alert or runs its button action through
 * StatusStackHelper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Essentials;

using ZXing.Net.Mobile.Forms;
using dotMorten.Xamarin.Forms;
using Autofac;
using SQLite;

using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.IoC;
using SYREVIA.Core.Shared;

namespace CalvoVia.Views
{
    public partial class SharedMenuPage : JMBasePage
    {
        /// <summary>
        /// Adjusts only the horizontal padding of popupAlert: 128 on the left and right in
        /// portrait, and 32 for every other orientation value. The vertical padding stays 0 in both
        /// cases.
        /// </summary>
        private void DeviceRotated(object s, PageOrientationEventArgs e)
        {
            DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).LogI(logTag, "SharedBasicDetailsPage:DeviceRotated - " + e.Orientation.ToString());
            if (e.Orientation == PageOrientation.Portrait)
            {
                popupAlert.Padding = new Xamarin.Forms.Thickness(128, 0);
            }
            else
            {
                popupAlert.Padding = new Xamarin.Forms.Thickness(32, 0);
            }
        }

        void ButtonLogout_Clicked(object sender, EventArgs e)
        {
            // Once a close or screen transition has started, further logout clicks are ignored, so
            // a second tap cannot start a second logout.
            if (PreventTimerAndScreenTransitionButtonClicks)
            {
                return;
            }

            // The call is not awaited, so this handler returns at once and the confirmation dialog
            // runs on its own.
            HandleLogoutASYNC();
        }

        /// <summary>
        /// Has two modes. With alreadyValidated false, it asks for confirmation and, on Yes, hands
        /// off to DoQuestionnaireCheckBeforeLogout. That method calls back here with true when no
        /// questionnaire is needed. With true, it closes the page through OnJM5FormClose. Because
        /// the method is async void, the caller cannot catch any exception thrown here, including
        /// the ApplicationException.
        /// </summary>
        async void HandleLogoutASYNC(bool alreadyValidated = false)
        {
            if (alreadyValidated == true)
            {
                if (this.OnJM5FormClose != null)
                {
                    // The flag is set before the event is raised. From then on the logout button
                    // is ignored, and DoTimer's return value turns false while the owner handles
                    // the close.
                    this.PreventTimerAndScreenTransitionButtonClicks = true;
                    // Reports a successful result with no back-flow, tagged with the process this
                    // page was started for.
                    this.OnJM5FormClose(this, new JM5FormResultEventArgs { ResultIsOK = true, BackFlowType = StatusStackBackFlowType.None, FromProcess = JM5StartArgs.ThisProcess });
                }
                else
                {
                    // Without a subscriber the page has no way to close, so the missing handler is
                    // treated as a setup error rather than ignored.
                    throw new ApplicationException("SharedMenuPage: OnBackButtonPressed(): OnJM5FormClose not assigned");
                }
            }
            else
            {
                // DisplayAlert returns true only for the accept button, "Yes". "No" or a dismissal
                // leaves the user logged in and does nothing more.
                bool confirmed = await DisplayAlert("Log out", "Are you sure you want to log out?", "Yes", "No");
                if (confirmed == true)
                {
                    DoQuestionnaireCheckBeforeLogout();
                }
            }
        }

        /// <summary>
        /// Decides whether logout must first pass through a questionnaire screen. Profile settings
        /// are read and the screen is checked while holding lockVersions. The launch or the direct
        /// logout happens after the lock is released. If the current profile has no settings, a
        /// long alert is shown and the method returns, so logout stops there.
        /// </summary>
        void DoQuestionnaireCheckBeforeLogout()
        {
            bool showQuestionnaire;
            string screenName = "";
            string questionnaireScreenTimeField = "";
            // Read before the lock is taken. It is used only to build the per-user timestamp key
            // for the IfNotShownRecently case.
            string loginID = SingletonSharedData.Instance.Locked_GetDBValue("LAST_LOGGEDIN_CREDENTIALS"); 
            lock (SingletonSharedData.Instance.lockVersions)
            {
                var profSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                if (profSettings == null)
                {
                    // The message repeats the profile name so the user can see which profile value
                    // failed to resolve.
                    DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).LongAlert("Profile [" + SingletonSharedData.Instance.Locked_Get(SDString.Profile) + "] does not exist", 0);
                    return;
                }
                switch (profSettings.LogoutQuestionnaireType)
                {
                    case QuestionnaireType.Never:
                        showQuestionnaire = false;
                        break;
                    case QuestionnaireType.Always:
                        showQuestionnaire = true;
                        break;
                    // Shows the questionnaire by default. It is suppressed only when a persisted
                    // timestamp under the per-profile, per-login key parses and is less than 16
                    // hours old. Example: recorded at 08:00, now 20:00. Then 08:00 plus 16 hours
                    // is midnight, which is still after now, so the questionnaire is skipped. From
                    // midnight onward it is shown again.
                    case QuestionnaireType.IfNotShownRecently:
                        {
                            showQuestionnaire = true;
                            // The same key goes to the questionnaire screen as
                            // QUESTIONNAIRETIMEFIELD. For Always, the field stays empty.
                            questionnaireScreenTimeField = string.Format("LOGOUTQUESTIONNAIRE_{0}_{1}", profSettings.Profile, loginID);
                            string sTimeRecordStr = SingletonSharedData.Instance.Locked_GetPersistedVariable(questionnaireScreenTimeField);
                            if (!string.IsNullOrEmpty(sTimeRecordStr))
                            {
                                DateTime sTimeRecord = DateTime.MinValue;
                                // Parsing must match the exact pattern. With a null provider, the
                                // current culture supplies the month abbreviations. An empty value
                                // or a parse failure leaves showQuestionnaire true, and the
                                // comparison uses local time, not UTC.
                                if (DateTime.TryParseExact(sTimeRecordStr, "dd-MMM-yyyy HH:mm:ss.fff", null, DateTimeStyles.None, out sTimeRecord) == true)
                                {
                                    var hasExpired = sTimeRecord.AddHours(16) <= DateTime.Now;
                                    if (!hasExpired)
                                    {
                                        showQuestionnaire = false;
                                    }
                                }
                            }
                            break;
                        }
                    // Any questionnaire type not listed above is treated like Never.
                    default:
                        showQuestionnaire = false;
                        break;
                }
                if (showQuestionnaire == true)
                {
                    screenName = profSettings.LogoutQuestionnaireScreen;
                    // A configured but unknown screen name does not block logout. A warning is
                    // logged and the code falls through to the direct logout path.
                    if (!SingletonSharedData.Instance.DynamicScreens.ScreenExists(screenName))
                    {
                        DAL.LogWarning("LOGOUT Questionnaire", string.Format("Skipping Questionnaire. Screen does not exist [{0}]", screenName));
                        showQuestionnaire = false;
                        screenName = "";
                    }
                }
            }
            if (showQuestionnaire == true)
            {
                // Copies the current identity and profile values into the global cache under the
                // CANDIDATE names before the screen is launched, so they are in place when the
                // dynamic screen starts.
                SingletonSharedData.Instance.globalVariableCache["ID1CANDIDATE"] = SingletonSharedData.Instance.Locked_Get(SDString.ID1);
                SingletonSharedData.Instance.globalVariableCache["ID2CANDIDATE"] = SingletonSharedData.Instance.Locked_Get(SDString.ID2);
                SingletonSharedData.Instance.globalVariableCache["ID3CANDIDATE"] = SingletonSharedData.Instance.Locked_Get(SDString.ID3);
                SingletonSharedData.Instance.globalVariableCache["IDSCANDIDATE"] = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                SingletonSharedData.Instance.globalVariableCache["ID1CANDIDATENAME"] = SingletonSharedData.Instance.Locked_Get(SDString.LoginName);
                SingletonSharedData.Instance.globalVariableCache["PROFILECANDIDATE"] = SingletonSharedData.Instance.Locked_Get(SDString.Profile);
                SingletonSharedData.Instance.globalVariableCache["QUESTIONNAIRETIMEFIELD"] = questionnaireScreenTimeField;
                // The dynamic screen expects this fixed set of keys. Most are blank here, and
                // jmaction carries the logout questionnaire action name.
                var exValues = new Dictionary<string, object>();
                exValues.Add("jmtype", "");
                exValues.Add("jmstatus", "");
                exValues.Add("jmaction", Constants.LOGOUTQUESTIONNAIREACTION_NAME);
                exValues.Add("loginID", SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                exValues.Add("screen", screenName);
                exValues.Add("entityid", "");
                exValues.Add("relativenavpath1", "");
                exValues.Add("islocalnavpath1", "");
                exValues.Add("relativenavpath2", "");
                exValues.Add("islocalnavpath2", "");
                // A default JMPathItem supplies the navigation path entries. Its two boolean flags
                // are passed as strings.
                JMPathItem jmPathItem = new JMPathItem();
                exValues.Add("rowpath", jmPathItem.rowPath);
                exValues.Add("typestatusnavpath", jmPathItem.typeStatusPath);
                exValues.Add("propertiesnavpath", jmPathItem.propertiesPath);
                exValues.Add("typestatusarelocal", jmPathItem.typeStatusAreLocal.ToString());
                exValues.Add("propertiesarelocal", jmPathItem.propertiesAreLocal.ToString());
                LaunchDynamicScreenForLogoutQuestionnaire(exValues);
            }
            else
            {
                // Reached when no questionnaire applies, including when the screen is missing. It
                // goes straight to the close step and skips the confirmation dialog, which was
                // already answered.
                HandleLogoutASYNC(true);
            }

        }

        /// <summary>
        /// Starts the questionnaire as a Dynamic process with a Cancel back-flow. ReceivedJM5Closed
        /// is subscribed before the push so that the screen's close result returns to this page.
        /// The page is pushed on the application main page's navigation stack.
        /// </summary>
        async void LaunchDynamicScreenForLogoutQuestionnaire(Dictionary<string, object> values)
        {
            DynamicPage thePage = new DynamicPage(new JM5FormStartArgs(JMProcess.Dynamic, "", "", Constants.LOGOUTQUESTIONNAIREACTION_NAME, StatusStackBackFlowType.Cancel, "", values));
            thePage.OnJM5FormClose += new JM5FormResultEventHandler(ReceivedJM5Closed);

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(thePage);
        }

        /// <summary>
        /// Queues its work on the main thread and returns at once, so the returned value reflects
        /// the closing flags as they are now, before the queued work runs. It is false as soon as
        /// __screenClosing or PreventTimerAndScreenTransitionButtonClicks is set.
        /// </summary>
        protected override bool DoTimer()
        {

            // This time is captured before queueing and compared inside the lambda to measure how
            // long the work waited for the UI thread.
            DateTime dtUTC = DateTime.UtcNow;
            try
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                    DateTime gotUTC = DateTime.UtcNow;
                    // If the UI thread picks up the work more than 2 seconds after it was queued,
                    // the whole tick is logged and skipped. Example: queued at 10:00:00 and run at
                    // 10:00:03 is skipped; run at 10:00:01 goes ahead.
                    if (dtUTC.AddSeconds(2) < gotUTC)
                    {
                        DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).LogW(logTag, string.Format("SharedMenuPage:DoTimer() - From {0}  Actioned: {1}", dtUTC, gotUTC));
                        return;
                    }

                    GetDBThingCounts(true);

                    // The break button text is rebuilt from its template on every tick. It is
                    // assigned only when it differs, so an unchanged tick does not set Text again.
                    if (!string.IsNullOrEmpty(this.breakButtonTextTemplate) && this.labelBreakButton != null)
                    {
                        string newText = CredentialLineReplaces(this.breakButtonTextTemplate);
                        if (this.labelBreakButton.Text != newText)
                        {
                            this.labelBreakButton.Text = newText;
                        }
                    }

                    // The status line shows how many GPS records and comms items the local
                    // database still holds, as read on this tick.
                    this.lblBottomStatus.Text = string.Format("Queue: GPS({0}) Comms({1})", DAL.CountGpsData(), DAL.CountComms());
                    this.ShowCommsGPSIcons();

                    // _NextVersionsCheckTime is a local copy of the shared schedule. When it has
                    // passed, the shared value is reread under lockConfig. If the shared value is
                    // MinValue, nothing has been scheduled yet, so the first check is set 15
                    // seconds out and no check runs now. If the shared time has passed, this tick
                    // runs the check and moves the shared time 59 minutes ahead.
                    if (this._NextVersionsCheckTime < DateTime.Now)
                    {
                        bool doVersionChecks = false;
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            // Other instances of this page share the singleton's schedule.
                            // Rereading inside the lock means only the tick that moves the shared
                            // time runs the check; the others then read the future time.
                            this._NextVersionsCheckTime = SingletonSharedData.Instance.NextVersionsCheckTime;
                            if (_NextVersionsCheckTime == DateTime.MinValue)
                            {
                                this._NextVersionsCheckTime = DateTime.Now.AddSeconds(15);
                                SingletonSharedData.Instance.NextVersionsCheckTime = this._NextVersionsCheckTime;
                            }
                            else if (this._NextVersionsCheckTime < DateTime.Now)
                            {
                                doVersionChecks = true;
                                this._NextVersionsCheckTime = DateTime.Now.AddMinutes(59);
                                SingletonSharedData.Instance.NextVersionsCheckTime = this._NextVersionsCheckTime;
                            }
                        }

                        if (doVersionChecks == true)
                        {
                            // The versions check is requested only while the location service is
                            // bound. The schedule has already moved 59 minutes ahead, so an
                            // unbound service means this slot is skipped, not retried.
                            var loc = DependencyService.Get<IDS_ServicesControl>(DependencyFetchTarget.GlobalInstance).LocationServiceIsBound();
                            if (loc == true)
                            {
                                DependencyService.Get<IDS_ServicesControl>(DependencyFetchTarget.GlobalInstance).VersionsCheckRequired(false);
                            }
                        }
                    }


                    // Settings checks follow a different schedule. If the shared time is MinValue,
                    // only the local copy moves 25 seconds out; the shared value stays MinValue.
                    // If the shared time has passed, the shared value moves 5 minutes ahead while
                    // the local copy keeps the past time, which allows the download below.
                    // Example: shared 12:00, now 12:01, so shared becomes 12:06 and the download
                    // runs.
                    if (this._NextConfigCheckTime < DateTime.Now)
                    {
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            this._NextConfigCheckTime = SingletonSharedData.Instance.NextConfigCheckTime;
                            if (_NextConfigCheckTime == DateTime.MinValue)
                            {
                                this._NextConfigCheckTime = DateTime.Now.AddSeconds(25);
                            }
                            else if (this._NextConfigCheckTime < DateTime.Now)
                            {
                                SingletonSharedData.Instance.NextConfigCheckTime = DateTime.Now.AddMinutes(5);
                            }
                        }

                        // This is true only for the tick that found the shared time overdue. A
                        // tick that reread a future shared time set by another instance skips the
                        // download.
                        if (this._NextConfigCheckTime < DateTime.Now)
                        {
                            // The download runs outside the lock. Afterwards the local time is
                            // reloaded from the shared value, normally the 5-minute mark set
                            // above, and falls back to 25 seconds if the shared value is MinValue.
                            SilentlyDownloadSettingsIfNew();
                            lock (SingletonSharedData.Instance.lockConfig)
                            {
                                this._NextConfigCheckTime = SingletonSharedData.Instance.NextConfigCheckTime;
                                if (_NextConfigCheckTime == DateTime.MinValue)
                                {
                                    this._NextConfigCheckTime = DateTime.Now.AddSeconds(25);
                                }
                            }
                        }
                    }


                    // Runs on every tick that passed the 2-second check, independent of the
                    // 10-second alert schedule below.
                    CheckImportantBlockingAlerts();

                    DateTime nowAdjust;
                    // On the first tick, the alert check is only scheduled 5 seconds out and the
                    // rest of this tick is skipped. After that, the popup logic runs at most once
                    // every 10 seconds, under lockConfig.
                    if (this._NextAlertCheckTime == DateTime.MinValue)
                    {
                        this._NextAlertCheckTime = DateTime.Now.AddSeconds(5);
                        return;
                    }
                    else if (this._NextAlertCheckTime < DateTime.Now)
                    {
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            nowAdjust = DateTime.Now;
                            this._NextAlertCheckTime = nowAdjust.AddSeconds(10);

                            // Action to close current Alert.
                            if (((VisualElement)popupAlert).IsVisible == true)
                            {
                                if (AlertCurrentlyDisplayed != null)
                                {
                                    // Expiry is compared in UTC. An expired alert is hidden here,
                                    // and because it is no longer visible, the block below can
                                    // replace it in the same tick.
                                    if (AlertCurrentlyDisplayed.ExpiryUTC < DateTime.UtcNow)
                                    {
                                        ((VisualElement)popupAlert).IsVisible = false;
                                        // Don't remove from database, that will happen soon enough.
                                    }
                                }
                            }

                            // New Alert to open.
                            if (((VisualElement)popupAlert).IsVisible == false && !JM5StartArgs.JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
                            {
                                // Reached only when the popup is hidden and this page's JMAction
                                // does not start with the alert action prefix. That prefix is the
                                // one Alert_Button_Clicked gives alert-triggered actions, so a
                                // page opened by an alert shows no other alerts. A null top alert
                                // leaves the popup hidden.
                                AlertCurrentlyDisplayed = null;
                                AlertCurrentlyDisplayed = SingletonSharedData.Instance.Locked_GetTopActiveAlert();
                                if (AlertCurrentlyDisplayed != null)
                                {
                                    // Each of the four text rows is shown only when its label
                                    // exists with non-empty text. Otherwise the row is hidden, so
                                    // text left from a previous alert never shows.
                                    if (AlertCurrentlyDisplayed.Label1 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label1.Text))
                                    {
                                        Label_Alert_1.Text = AlertCurrentlyDisplayed.Label1.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_1, AlertCurrentlyDisplayed.Label1.FGCol, AlertCurrentlyDisplayed.Label1.BGCol, AlertCurrentlyDisplayed.Label1.TypeFace);
                                        Alert_Row_1.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_1.IsVisible = false;
                                    }
                                    if (AlertCurrentlyDisplayed.Label2 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label2.Text))
                                    {
                                        Label_Alert_2.Text = AlertCurrentlyDisplayed.Label2.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_2, AlertCurrentlyDisplayed.Label2.FGCol, AlertCurrentlyDisplayed.Label2.BGCol, AlertCurrentlyDisplayed.Label2.TypeFace);
                                        Alert_Row_2.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_2.IsVisible = false;
                                    }
                                    if (AlertCurrentlyDisplayed.Label3 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label3.Text))
                                    {
                                        Label_Alert_3.Text = AlertCurrentlyDisplayed.Label3.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_3, AlertCurrentlyDisplayed.Label3.FGCol, AlertCurrentlyDisplayed.Label3.BGCol, AlertCurrentlyDisplayed.Label3.TypeFace);
                                        Alert_Row_3.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_3.IsVisible = false;
                                    }
                                    if (AlertCurrentlyDisplayed.Label4 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label4.Text))
                                    {
                                        Label_Alert_4.Text = AlertCurrentlyDisplayed.Label4.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_4, AlertCurrentlyDisplayed.Label4.FGCol, AlertCurrentlyDisplayed.Label4.BGCol, AlertCurrentlyDisplayed.Label4.TypeFace);
                                        Alert_Row_4.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_4.IsVisible = false;
                                    }
                                    // The divider and the bottom margin below follow the alert's
                                    // own flags directly.
                                    Alert_Divider_1.IsVisible = AlertCurrentlyDisplayed.Divider1;

                                    if (AlertCurrentlyDisplayed.Button1 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button1.Text))
                                    {
                                        // This runs each time an alert is shown. Removing the
                                        // handler before adding it keeps exactly one
                                        // Alert_Button_Clicked subscription per button.
                                        Alert_Button_1.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button1.Text, Device.RuntimePlatform == Device.iOS);
                                        Alert_Button_1.IsVisible = true;
                                        Alert_Button_1.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_1.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_1.IsVisible = false;
                                    }
                                    if (AlertCurrentlyDisplayed.Button2 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Text))
                                    {
                                        // Buttons 2 and 3 also have an optional caption label. The
                                        // caption is cleared to empty when absent, and the whole
                                        // button grid is hidden when the button has no text.
                                        Alert_Button_2.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button2.Text, Device.RuntimePlatform == Device.iOS);
                                        if (AlertCurrentlyDisplayed.Button2.Label != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Label.Text))
                                        {
                                            Label_Alert_Button_2.Text = AlertCurrentlyDisplayed.Button2.Label.Text;
                                            UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_2, AlertCurrentlyDisplayed.Button2.Label.FGCol, AlertCurrentlyDisplayed.Button2.Label.BGCol, AlertCurrentlyDisplayed.Button2.Label.TypeFace);
                                        }
                                        else
                                        {
                                            Label_Alert_Button_2.Text = "";
                                        }
                                        Alert_Button_Grid_2.IsVisible = true;
                                        Alert_Button_2.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_2.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_Grid_2.IsVisible = false;
                                    }
                                    if (AlertCurrentlyDisplayed.Button3 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Text))
                                    {
                                        Alert_Button_3.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button3.Text, Device.RuntimePlatform == Device.iOS);
                                        if (AlertCurrentlyDisplayed.Button3.Label != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Label.Text))
                                        {
                                            Label_Alert_Button_3.Text = AlertCurrentlyDisplayed.Button3.Label.Text;
                                            UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_3, AlertCurrentlyDisplayed.Button3.Label.FGCol, AlertCurrentlyDisplayed.Button3.Label.BGCol, AlertCurrentlyDisplayed.Button3.Label.TypeFace);
                                        }
                                        else
                                        {
                                            Label_Alert_Button_3.Text = "";
                                        }
                                        Alert_Button_Grid_3.IsVisible = true;
                                        Alert_Button_3.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_3.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_Grid_3.IsVisible = false;
                                    }
                                    Alert_Bottom_Margin.IsVisible = AlertCurrentlyDisplayed.BottomMargin;

                                    ((VisualElement)popupAlert).IsVisible = true;

                                    // The alert counts as shown recently only if it has the same
                                    // EntityId as the last alert shown and that showing was 1
                                    // second ago or less. Example: last shown at 12:00:00.500, now
                                    // 12:00:01.200, so 01.500 >= 01.200 and the alert is recent:
                                    // no sound and no break message. At 12:00:02 it is no longer
                                    // recent.
                                    DateTime timeNowUTC = DateTime.UtcNow;
                                    bool haveShownCurrentAlertRecently = AlertCurrentlyDisplayed.EntityId == SingletonSharedData.Instance.Locked_Get(SDString.LastAlertIDShown) && SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown) != null && SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown).GetValueOrDefault(DateTime.MinValue).AddSeconds(1) >= timeNowUTC;
                                    // The id and time are updated on every showing, even a recent
                                    // one, so the 1-second window is measured from the latest
                                    // showing.
                                    SingletonSharedData.Instance.Locked_Set(SDString.LastAlertIDShown, AlertCurrentlyDisplayed.EntityId);
                                    SingletonSharedData.Instance.Locked_Set(SDDateTimeQ.LastAlertDateTimeShown, timeNowUTC);
                                    if ((!string.IsNullOrEmpty(this.AlertCurrentlyDisplayed.Sound) && haveShownCurrentAlertRecently == false))
                                    {
                                        DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).PlaySound(this.AlertCurrentlyDisplayed.Sound);
                                    }

                                    // AlertCurrentlyDisplayed is passed by ref, so these helpers
                                    // can replace it. A break alert queues one "SHOWED" message
                                    // per showing that is not recent. The violation or reminder
                                    // type is chosen by comparing EntityId with
                                    // BreakViolationAlertID.
                                    if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                                    {
                                        if (haveShownCurrentAlertRecently == false)
                                        {
                                            AlertHelper.QueueBreakMessage("breakinfo", "SHOWED", this.AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER", this.AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "Showed violation alert" : "Showed reminder alert", DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        // This catch covers everything done on the UI thread. The outer catch sees
                        // only failures while queueing the lambda, because the lambda runs later.
                        DAL.LogException("SharedMenuPage: DoTimer()", ex);
                    }
                });

            }
            catch (Exception ex)
            {
                DAL.LogException("SharedMenuPage: DoTimer()", ex);
            }

            return !this.__screenClosing && !this.PreventTimerAndScreenTransitionButtonClicks;
        }
        /// <summary>
        /// The null guard covers clicks that arrive after a timer tick or an earlier click has
        /// already cleared the alert.
        /// </summary>
        void Alert_Button_Clicked(object sender, EventArgs e)
        {
            if (this.AlertCurrentlyDisplayed == null)
            {
                return;
            }

            // Only button 1 can take the special path, and only when IsSpecial is set. A special
            // button on an alert that is neither the GPS alert nor a break alert matches no branch
            // below, and the click does nothing.
            if (sender == this.Alert_Button_1 && this.AlertCurrentlyDisplayed.Button1.IsSpecial == true)
            {
                // The GPS-required alert is hidden and removed from the shared alert list, and
                // then the location settings screen is opened.
                if (this.AlertCurrentlyDisplayed.EntityId == Constants.GPSRequiredAlertID)
                {
                    if (ContainerConfig.DeviceType == PlatformDeviceType.Mobile)
                    {
                        ((VisualElement)popupAlert).IsVisible = false;
                        SingletonSharedData.Instance.Locked_DeleteAlert(this.AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                        DependencyService.Get<IDS_ServicesControl>(DependencyFetchTarget.GlobalInstance).ShowLocationSettings();
                        return;
                    }
                    else
                    {
                        ((VisualElement)popupAlert).IsVisible = false;
                        SingletonSharedData.Instance.Locked_DeleteAlert(this.AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                        DependencyService.Get<IDS_ServicesControl>(DependencyFetchTarget.GlobalInstance).ShowLocationSettings();
                        return;
                    }
                }
                else if (this.AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID || this.AlertCurrentlyDisplayed.EntityId == Constants.BreakRequiredAlertID)
                {
                    // Queues an "OK" break message, records a persisted acknowledgement keyed by
                    // the current IDs value and deletes the required-break alert. For a violation,
                    // it also records the violation acknowledgement and deletes the violation
                    // alert. After that, the current id is deleted again, though it may already be
                    // gone.
                    AlertHelper.QueueBreakMessage("breakinfo", "OK", this.AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER", "Pressed OK button", DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>(DependencyFetchTarget.GlobalInstance).GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
                    string ids = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + ids, true.AsString(), false);
                    SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);
                    if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID)
                    {
                        SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + ids, true.AsString(), false);
                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
                    }

                    ((VisualElement)popupAlert).IsVisible = false;
                    SingletonSharedData.Instance.Locked_DeleteAlert(this.AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                    return;
                }
            }
            else
            {
                // Ordinary buttons run their configured action. The sender selects which button's
                // Action is used, and a sender that is none of the three leaves it null.
                TStatusStackAction actionToTrigger = null;
                if (sender == this.Alert_Button_1)
                {
                    actionToTrigger = this.AlertCurrentlyDisplayed.Button1.Action;
                }
                else if (sender == this.Alert_Button_2)
                {
                    actionToTrigger = this.AlertCurrentlyDisplayed.Button2.Action;
                }
                else if (sender == this.Alert_Button_3)
                {
                    actionToTrigger = this.AlertCurrentlyDisplayed.Button3.Action;
                }
                // A button without an action simply dismisses the alert. The alert is removed from
                // both the database and the shared alert list.
                if (actionToTrigger == null)
                {
                    ((VisualElement)popupAlert).IsVisible = false;
                    DAL.RemoveJMAlertFromDB(this.AlertCurrentlyDisplayed.EntityId);
                    SingletonSharedData.Instance.Locked_DeleteAlert(this.AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                    return;
                }

                // The action name is rewritten in place. Example: a name "ACK" on alert "A7"
                // becomes the alert prefix, then "|ACK|A7". The alert id also goes into the global
                // cache and DisplayName, and both flows are set to None.
                SingletonSharedData.Instance.globalVariableCache["ALERTENTITYID"] = this.AlertCurrentlyDisplayed.EntityId;
                actionToTrigger.name = Constants.JM5ALERTACTION_NAME + '|' + actionToTrigger.name + '|' + this.AlertCurrentlyDisplayed.EntityId;
                actionToTrigger.DisplayName = this.AlertCurrentlyDisplayed.EntityId;
                actionToTrigger.BackFlowType = StatusStackBackFlowType.None;
                actionToTrigger.CancelFlowType = StatusStackBackFlowType.None;

                // The related thing is optional. It stays null when ThingEntityId is empty or no
                // database record is found, and null is passed on as is.
                Thing thingToValidateAndAction = null;
                if (!string.IsNullOrEmpty(this.AlertCurrentlyDisplayed.ThingEntityId))
                {
                    DBThing thingWhereInServie = DAL.GetDBThingFromDB(this.AlertCurrentlyDisplayed.ThingEntityId);
                    if (thingWhereInServie != null)
                    {
                        thingToValidateAndAction = new Thing(thingWhereInServie);
                    }
                }
                // A single-item list is built. Each of the items and the action passed by ref can
                // be replaced by the item constructor.
                List<ThingToValidateAndActionItem> _thingToValidateAndActionLIST = new List<ThingToValidateAndActionItem>();
                List<UIDSTrackedControl> _ignoredControls = null;
                JMPathItem jmPathItem = new JMPathItem();
                _thingToValidateAndActionLIST.Add(new ThingToValidateAndActionItem(ref thingToValidateAndAction, ref actionToTrigger, jmPathItem, 1, 1, false, "SharedMenuPage:Alert_Button_Clicked()", "", "", actionToTrigger.name, "", "", ""));

                ((VisualElement)popupAlert).IsVisible = false;
                // The popup is hidden and the field cleared before the action runs, so the next
                // alert check can show a new alert. Unlike the no-action path, the alert is not
                // deleted here.
                AlertCurrentlyDisplayed = null;

                // Validation and the action run through StatusStackHelper. This page's handlers
                // receive the close result, validation failure, list reload, screen start and
                // back-out events that follow.
                StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, this.JM5StartArgs, this.OnJM5FormClose, new JM5FormResultEventHandler(ReceivedJM5Closed), new EventHandler(this.ActionResValidationFailed), new EventHandler(this.ActionResReloadList), new EventHandler(this.ActionResStartedScreen), new JM5FormCloseReceivedWillBackOutEventHandler(this.JM5ReceivedClose_ScreenWillBackOut), ref _ignoredControls, _thingToValidateAndActionLIST);
            }
        }
    }
}
