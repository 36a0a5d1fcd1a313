/*
 * Runs the periodic tick, back-button handling, overflow menu and action-button layout for a
 * details page. Each tick refreshes the status icons and blocking alerts, then on a throttled
 * schedule pulls the top active alert from the shared singleton into an in-page popup, playing its
 * sound and queuing a break log only once per display. The back button first dismisses and snoozes
 * any visible alert, and otherwise closes the form through OnJM5FormClose, which also stops the
 * tick. Action-panel widths are measured once from placeholder controls on the first layout pass
 * and again on rotation. BuildButtons then packs potentialActions into button rows, and any
 * actions that do not fit are reached through the menu image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Autofac;
using Newtonsoft.Json;
using dotMorten.Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.IoC;

namespace CalvoVia.Views
{
    public partial class SharedBasicDetailsPage : JMBasePage
    {
        #region Wizard Timer Event
        /// <summary>
        /// Timer callback that also reports whether the timer should keep running: it returns false
        /// once the screen is closing or transitions are blocked. The UI work is queued to the main
        /// thread, so the returned value is computed before that work runs and does not depend on
        /// it.
        /// </summary>
        protected override bool DoTimer()
        {
            try
            {
                // All popup and label changes must happen on the UI thread. The inner try/catch
                // logs failures in the queued work; the outer one only sees failures while
                // queueing it.
                Device.BeginInvokeOnMainThread((System.Action)(() =>
                {
                    try
                    {

                    ShowCommsGPSIcons();

                    CheckImportantBlockingAlerts();

                    // The alert check is throttled. The first tick only schedules a check 5
                    // seconds ahead, and each check that runs schedules the next one 10 seconds
                    // later. Ticks in between only refresh icons and blocking alerts.
                    if (_NextAlertCheckTime == DateTime.MinValue)
                    {
                        _NextAlertCheckTime = DateTime.Now.AddSeconds(5d);
                    }
                    else if (_NextAlertCheckTime < DateTime.Now)
                    {
                        // The check and the alert field updates run while holding the shared
                        // config lock, so they are not interleaved with other holders of that
                        // lock.
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(10d);

                            // A displayed alert whose ExpiryUTC has passed is hidden here. The
                            // block below can then replace it on this same check.
                            if (popupAlert.IsVisible && AlertCurrentlyDisplayed != null)
                            {
                                if (AlertCurrentlyDisplayed.ExpiryUTC < DateTime.UtcNow)
                                {
                                    popupAlert.IsVisible = false;
                                }
                            }

                            // A new alert is fetched only when the popup is hidden, and never
                            // while the page was started for the alert action itself. A visible,
                            // unexpired alert therefore stays on screen until it expires or is
                            // dismissed.
                            if (!popupAlert.IsVisible && !JM5StartArgs.JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
                            {
                                AlertCurrentlyDisplayed = null;

                                //use this instead of DAL so new and updated alerts are seen (e.g. break violation), not stale DB copy
                                AlertCurrentlyDisplayed = SingletonSharedData.Instance.Locked_GetTopActiveAlert();

                                if (AlertCurrentlyDisplayed != null)
                                {
                                    // Each of the four text rows is shown only when its label
                                    // exists and has non-empty text. Otherwise the whole row is
                                    // hidden, so leftover text from an earlier alert is never
                                    // visible.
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

                                    // The divider and the bottom margin are plain flags on the
                                    // alert, copied straight to visibility.
                                    Alert_Divider_1.IsVisible = AlertCurrentlyDisplayed.Divider1;

                                    // On iOS the button text is passed through the padding helper
                                    // with true; on other platforms the helper is called with
                                    // false.
                                    if (AlertCurrentlyDisplayed.Button1 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button1.Text))
                                    {
                                        Alert_Button_1.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button1.Text, (Device.RuntimePlatform == Device.iOS) ? true : false);
                                        Alert_Button_1.IsVisible = true;
                                        // Removing the handler before adding it keeps exactly one
                                        // subscription. Without this, every re-display of an alert
                                        // would add another handler and one tap would fire
                                        // Alert_Button_Clicked several times.
                                        Alert_Button_1.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_1.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_1.IsVisible = false;
                                    }

                                    if (AlertCurrentlyDisplayed.Button2 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Text))
                                    {
                                        Alert_Button_2.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button2.Text, (Device.RuntimePlatform == Device.iOS) ? true : false);

                                        // Buttons 2 and 3 have an optional caption beside them. A
                                        // missing caption is cleared to "" so text from a previous
                                        // alert does not remain, and the whole button grid is
                                        // hidden when the button has no text.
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
                                        Alert_Button_3.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button3.Text, (Device.RuntimePlatform == Device.iOS) ? true : false);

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

                                    popupAlert.IsVisible = true;


                                    DateTime dtNow = DateTime.UtcNow;
                                    // The alert counts as repeated when it has the same EntityId
                                    // as the last one recorded and was recorded no more than one
                                    // second ago. For example, if it was recorded at 10:00:00.4
                                    // and now is 10:00:00.9, it is repeated; at 10:00:10 it is
                                    // not. Because the values live in the shared singleton, a
                                    // record written by any caller counts.
                                    bool repeatedAlert = AlertCurrentlyDisplayed.EntityId == SingletonSharedData.Instance.Locked_Get(SDString.LastAlertIDShown) &&
                                                         (SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown) ?? DateTime.MinValue).AddSeconds(1) >= dtNow;                      

                                    //sounds
                                    SingletonSharedData.Instance.Locked_Set(SDString.LastAlertIDShown, AlertCurrentlyDisplayed.EntityId);
                                    SingletonSharedData.Instance.Locked_Set(SDDateTimeQ.LastAlertDateTimeShown, dtNow);

                                    // Sound playback and break logging are both skipped for a
                                    // repeated alert. The last-shown id and time above are still
                                    // refreshed every time.
                                    if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.Sound) && !repeatedAlert)
                                    {
                                        DependencyService.Get<IDS_SYREVIA>().PlaySound(AlertCurrentlyDisplayed.Sound);                                        
                                    }

                                    // Violation and reminder alerts both queue a "SHOWED" break
                                    // message. The category is chosen by comparing EntityId with
                                    // BreakViolationAlertID: a match logs VIOLATION, and anything
                                    // else, including the reminder, logs REMINDER.
                                    if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                                    {
                                        //log violations and reminders
                                        if (!repeatedAlert)
                                        {                                            
                                            AlertHelper.QueueBreakMessage("breakinfo",
                                                                          "SHOWED",
                                                                          (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID) ? "VIOLATION" : "REMINDER",
                                                                          (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID) ? "Showed violation alert" : "Showed reminder alert",
                                                                          DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                                                                          DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                                                                          Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
                                        }
                                    }                                    
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the queued UI work are logged and swallowed, so one bad
                        // alert does not stop later ticks.
                        DAL.LogException("SharedBasicDetailsPage: DoTimer()", ex);
                    }
                }));
            }
            catch(Exception ex)
            {
                DAL.LogException("SharedBasicDetailsPage: DoTimer()", ex);
            }

            // Once the form is closing through the back button, both flags are true, so the next
            // tick returns false and the timer stops.
            return (!__screenClosing && !PreventTimerAndScreenTransitionButtonClicks); 
        }

        /// <summary>
        /// The on-screen back image routes to the same logic as the hardware back button.
        /// </summary>
        protected void OnBackImageButtonPressed(object sender, EventArgs e)
        {
            OnBackButtonPressed();
        }

        /// <summary>
        /// Returns true in both of its paths, so the platform never performs its own back
        /// navigation. It throws when no close handler is assigned.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:OnBackButtonPressed()");


            // While an alert popup is visible, back only dismisses that alert and the page stays
            // open. The popup is hidden even when AlertCurrentlyDisplayed is null.
            if (popupAlert.IsVisible)
            {
                if (AlertCurrentlyDisplayed != null)
                {
                    if (AlertCurrentlyDisplayed != null)
                    {
                        // A GPS-required alert is removed from shared data instead of snoozed. It
                        // only returns if something adds it again.
                        if (AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                        {
                            SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId); //if its one we want done until settings are fixed then delete it entirely                   
                            AlertCurrentlyDisplayed = null;
                        }
                        else if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                        {                            
                            // Logs the dismissal of the violation before snoozing it.
                            AlertHelper.QueueBreakMessage("breakinfo",
                                                                        "DISMISS",
                                                                        "VIOLATION",
                                                                        "Back button pressed",
                                                                        DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                                                                        DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                                                                        Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));

                            // The snooze length comes from the alert's own SnoozeSeconds, then the
                            // shared AlertSnoozeSeconds, then 60. For example, null and 120 gives
                            // now plus 120 seconds. Moving TimeUTC forward and storing it back
                            // stops the next check from showing the alert again straight away.
                            AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                            SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed); //update the next check time, so it doesnt immediately show up again

                            //reset the reminder break alert too, so you get a full 5/10/15 before headlight
                            AlertV1 reminderAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);
                            // Dismissing a violation also pushes the reminder alert past it. If
                            // the reminder expires earlier, its expiry becomes the violation's
                            // expiry plus the shared snooze (default 60). If it is due earlier,
                            // its TimeUTC becomes the violation's TimeUTC plus that snooze. The
                            // reminder therefore cannot appear as soon as the violation is
                            // snoozed.
                            if (reminderAlert != null)
                            {
                                if (reminderAlert.ExpiryUTC < AlertCurrentlyDisplayed.ExpiryUTC)
                                    reminderAlert.ExpiryUTC = AlertCurrentlyDisplayed.ExpiryUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                                if (reminderAlert.TimeUTC < AlertCurrentlyDisplayed.TimeUTC)
                                    reminderAlert.TimeUTC = AlertCurrentlyDisplayed.TimeUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                                SingletonSharedData.Instance.Locked_SetAlert(reminderAlert);
                                reminderAlert = null;
                            }

                            AlertCurrentlyDisplayed = null;

                        }
                        else if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                        {
                            AlertHelper.QueueBreakMessage("breakinfo",
                                                                        "DISMISS",
                                                                        "REMINDER",
                                                                        "Back button pressed",
                                                                        DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                                                                        DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                                                                        Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));


                            // Reminder alerts get the same snooze calculation but only update the
                            // shared copy, like violations.
                            AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                            SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);
                            AlertCurrentlyDisplayed = null;

                        }
                        else
                        {
                            AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                            // Alerts that are neither GPS nor break alerts are also written to the
                            // database as JSON together with their id, version, expiry and thing
                            // id, so the new snooze time persists as well as being set in memory.
                            DAL.UpdateJMAlertInDB(AlertCurrentlyDisplayed.EntityId,
                                                  AlertCurrentlyDisplayed.Version,
                                                  AlertCurrentlyDisplayed.ExpiryUTC,
                                                  AlertCurrentlyDisplayed.ThingEntityId,
                                                  JsonConvert.SerializeObject(AlertCurrentlyDisplayed)); //need to update for snooze
                            SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed); //update the next check time, so it doesnt immediately show up again
                            AlertCurrentlyDisplayed = null;
                        }
                    }
                }

                // Hiding the popup lets the next alert check fetch the next top active alert.
                popupAlert.IsVisible = false;
                return true;
            }           


            // With no popup showing, back cancels the whole form.
            if (OnJM5FormClose != null)
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:OnBackButtonPressed()");

                // These flags are set before the close event is raised, so the timer stops and
                // further screen-transition clicks are blocked while the caller navigates away.
                __screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;
                
                // Reports a cancelled result (ResultIsOK false) carrying this process and the
                // start arguments' cancel flow type, so the listener can route back.
                OnJM5FormClose(this, new JM5FormResultEventArgs
                                            {
                                                FromProcess = JM5StartArgs.ThisProcess,
                                                BackFlowType = JM5StartArgs.CancelFlowType,
                                                ResultIsOK = false
                                            }
                );
                return true;
            }
            else
            {
                // A page without a close listener cannot leave, so this is treated as a setup
                // error and thrown instead of ignored.
                throw new ApplicationException("SharedBasicDetailsPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
            }
        }
        #endregion

        #region Misc Event Handlers
        /// <summary>
        /// Shows an action sheet listing every action that did not get a button. If there are none,
        /// the sheet offers only "About".
        /// </summary>
        protected async void OnMenuImageButtonPressed(object sender, EventArgs e)
        {
            // ButtonsUsed is captured before the await, because the buttons can be rebuilt while
            // the sheet is open, for example on rotation.
            int buttonsusedonentry = ButtonsUsed;

            List<string> actionmenunames = new List<string>();

            // Actions from index ButtonsUsed onward are exactly the ones BuildActualButtons did
            // not place. In MenuOnly style ButtonsUsed is 0, so all actions are listed.
            if (potentialActions.Count > 0)
            {
                if (ButtonsUsed < potentialActions.Count)
                {
                    for (int i = ButtonsUsed; i < potentialActions.Count; i++)
                    {
                        actionmenunames.Add(potentialActions[i].Action.DisplayName);
                    }
                }
            }

            if (actionmenunames.Count == 0)
            {
                actionmenunames.Add("About");
            }

            string action = await DisplayActionSheet("", "Close Menu", null, actionmenunames.ToArray());

            // The About branch runs only when the list has one entry and that entry was chosen.
            // Choosing "Close Menu" or dismissing the sheet does nothing.
            if (actionmenunames.Count == 1 && action == "About")
            {
                IJM5Service theContainer = ContainerConfig.Container.Resolve<IJM5Service>();
                string appVersion = theContainer.GetAppVersionName();
                int appVersionCode = theContainer.GetAppVersionCode();

                string aboutsettings = "No Settings\n";
                string aboutcompany = "";
                string aboutscanner = "";

                // Without loaded config the text shows "No Settings" and no company or scanner
                // lines.
                if (SingletonSharedData.Instance.Locked_HasConfig())
                {
                    aboutsettings = "";

                    aboutcompany = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";

                    if (!(SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner ?? false))
                    {
                        aboutscanner = "No Hardware Scanner";
                    }
                    else
                    {
                        aboutscanner = "Scanner: Hardware";
                    }
                }

                // The queued GPS and comms counts are read from the DAL each time the dialog
                // opens, so they are current.
                string aboutstring = string.Format("Version: {0}\nCopyright © 2019\nPelvitia New Zealand Limited\n\n{1}" +
                                                   $"Queue: GPS({DAL.CountGpsData()}) Comms({DAL.CountComms()})\n" +
                                                   "{2}{3}", appVersion, aboutcompany, aboutsettings, aboutscanner);

                await DisplayAlert("Pelvitia PelriNo 5", aboutstring, "Ok");
            }
            else
            {
                //they cant have deleted any buttons between the formation of this popup and the selection, so do a basic check
                if (buttonsusedonentry == ButtonsUsed)
                {
                    // The selection is ignored if the button count changed while the sheet was
                    // open, because the offsets would then point at the wrong action.
                    int menuindex = actionmenunames.IndexOf(action);
                    if (menuindex > -1)
                    {
                        // Converts the sheet position to the same 1-based number used for button
                        // StyleIds. For example, with 3 buttons placed, the second menu entry
                        // (index 1) becomes 5, which means potentialActions[4]. Values above
                        // potentialActions.Count are dropped.
                        menuindex = menuindex + 1 + ButtonsUsed;
                        if (menuindex <= potentialActions.Count)
                        {
                            HandleActionMenuItem(menuindex);
                        }
                    }
                }
            }

        }
        #endregion

        #region Creating Action Panel - Metric Gathering
        /// <summary>
        /// Re-measures the row widths after a rotation, but only after the first measurement has
        /// finished, while no build is running and once a width is known.
        /// </summary>
        private void DeviceRotated(object s, PageOrientationEventArgs e)
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:DeviceRotated - " + e.Orientation.ToString());
            if (buttonMetricsDone && !buildingActionButtons && OtherButtonRowWidth > 0)
            {
                int oldbuttonwidth = OtherButtonRowWidth;
                if (stackWrapLayout.Width > 0)
                {
                    // The top row keeps 48 units back from the full width, and 32 more when the
                    // menu image must also fit. For example, a width of 400 gives 352 and 320, and
                    // the other rows get the full 400.
                    TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48; //2024-11 was 40 as 16 was for menu - and was fine - but with clear now text it started to clip, with how about vs about? Who knows 48 works well now on tablets
                    TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;
                    OtherButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width);

                    // The buttons are rebuilt only when the full row width has actually changed. A
                    // rotation that leaves the width the same keeps the current buttons.
                    if (OtherButtonRowWidth != oldbuttonwidth)
                    {
                        ShowAvailableStatusStackActions(disable: false);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the panel with placeholder labels so the layout gets a real width. Button
        /// widths are then computed from that measurement on the first layout pass, not from XAML
        /// sizing.
        /// </summary>
        private void CreateActionPanelMetrics()
        {
            // Old toolbar items and rows are removed, so the only child of stackWrapLayout is the
            // placeholder stack that the handler below looks for.
            if (ToolbarItems.Count > 0)
            {
                ToolbarItems.Clear();
            }
            if (stackTopLayout.Children.Count > 0)
            {
                stackTopLayout.Children.Clear();
            }
            if (stackWrapLayout.Children.Count > 0)
            {
                stackWrapLayout.Children.Clear();
            }

            //just so we have something wide that we can use to calculate metrics controls we'll artifically size them and use old skool layout instead of content oriented xaml
            Label lbl = new Label { Text = "Loading" };
            // The "Loading" label only fills the top row until the buttons replace it.
            stackTopLayout.Children.Add(lbl);

            StackLayout expectedSpaceLayout = new StackLayout();
            expectedSpaceLayout.Orientation = StackOrientation.Horizontal;
            stackWrapLayout.Children.Add(expectedSpaceLayout);

            Label lbl2 = new Label { Text = "Calculating Buttons" };
            expectedSpaceLayout.Children.Add(lbl2);

            // Each layout change first tries to work out the page orientation once Width is set.
            // It then takes the metrics only once, before buttonMetricsDone is set.
            stackWrapLayout.LayoutChanged += new EventHandler((sender, e) =>
            {
                if (pageOrientation == PageOrientation.Unknown && Width != -1)
                {
                    DeduceOrientation();
                }

                // Layout changes caused by the buttons being built are ignored, so a build cannot
                // trigger a re-measure of itself.
                if (buildingActionButtons) { return; }
                if (!buttonMetricsDone)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // TopButtonRowWidth of 0 means nothing has been measured yet. The checks
                        // below confirm the placeholder stack and label are still the first
                        // children before their widths are trusted.
                        if (TopButtonRowWidth == 0)
                        {
                            if (stackWrapLayout.Children.Count > 0)
                            {
                                if (stackWrapLayout.Children[0] is StackLayout tempshowsstackisthere)
                                {
                                    if (tempshowsstackisthere.Children.Count > 0)
                                    {
                                        if (tempshowsstackisthere.Children[0] is Label)
                                        {
                                            // Uses the same offsets as DeviceRotated, except that
                                            // the other rows take the width of the placeholder
                                            // stack instead of the whole wrap layout.
                                            TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48; //2024-11 was 40 as 16 was for menu - and was fine - but with clear now text it started to clip, with how about vs about? Who knows 48 works well now on tablets
                                            TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;
                                            OtherButtonRowWidth = Convert.ToInt32(tempshowsstackisthere.Width);

                                            // Setting the flag before building stops this handler
                                            // from measuring again on later layout passes.
                                            buttonMetricsDone = true;

                                            ShowAvailableStatusStackActions(disable: false);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
            });
        }
        #endregion

        #region Creating Action Panel - Creating Buttons
        /// <summary>
        /// Rebuilds the action panel from potentialActions using the measured widths. It does
        /// nothing once the screen is closing.
        /// </summary>
        private void BuildButtons()
        {
            // Skipping the rebuild during close keeps controls from being added to a page that is
            // leaving.
            if (__screenClosing) { return; }

            if (ToolbarItems.Count > 0)
            {
                ToolbarItems.Clear();
            }
            if (stackTopLayout.Children.Count > 0)
            {
                stackTopLayout.Children.Clear();
            }
            if (stackWrapLayout.Children.Count > 0)
            {
                stackWrapLayout.Children.Clear();
            }

            ButtonsUsed = 0;

            // In MenuOnly style no buttons are created. The menu image is shown exactly when there
            // is at least one action.
            if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.MenuOnly)
            {
                ButtonsUsed = 0;
                imageMenu.IsVisible = (potentialActions.Count > 0);
            }
            else
            {
                BuildActualButtons();
            }

            // RecalcWidthsInALittleWhile is called only when at least one button was placed.
            if (ButtonsUsed > 0)
            {
                RecalcWidthsInALittleWhile(); // quick fix for small phone actions panel (added .1 second extra delay when logfile is written)
            }

        }

        //complicated is happening
        private void BuildActualButtons()
        {
            // Packs actions in order into rows. The first row is compared against
            // TopButtonRowWidth or TopButtonRowWidthWithMenu, and later rows against
            // OtherButtonRowWidth. Each button placed adds 4 for spacing, but the candidate button
            // is compared without its own 4.
            int availablespace = TopButtonRowWidth;

            int totalButtonWidth = 0;
            int allUsedButtonCount = 0;
            int potentialActionIndex = 0;

            int thisRowButtonIndex = 0;
            bool breakOut = false;


            List<int> rowsneeded = new List<int>();

            if (ActionMenuButtonStyle != WorkflowActionMenuButtonStyle.MenuOnly) //should be already returned but whatever
            {
                // Stops when every action is placed or when a button cannot fit even as the first
                // button of its row. Everything after that point is left for the menu.
                while (!breakOut && potentialActionIndex < potentialActions.Count)
                {
                    // The first-row branch is used until a row is recorded. In ShowIfNeeded style
                    // a row is never recorded inside the loop, so that style only ever fills one
                    // row.
                    if (rowsneeded.Count == 0) //first time through is special, we need to know if there is any room for the isMenu button too
                    {
                        // In ShowIfNeeded style, the last action may use the full top width
                        // because no menu image will be needed. Any earlier action must fit within
                        // the reduced width that leaves room for the menu image. The first action
                        // that does not fit ends the loop.
                        if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.ShowIfNeeded)
                        {
                            if (potentialActionIndex + 1 == potentialActions.Count && totalButtonWidth + potentialActions[potentialActionIndex].Width < availablespace) //its last one in that doesnt show isMenu
                            {
                                totalButtonWidth = totalButtonWidth + potentialActions[potentialActionIndex].Width + 4; //4 is for the layout spacing
                                allUsedButtonCount++;
                                thisRowButtonIndex++;
                                potentialActionIndex++;
                            }
                            else if (potentialActionIndex + 1 < potentialActions.Count && totalButtonWidth + potentialActions[potentialActionIndex].Width < TopButtonRowWidthWithMenu) //its not last one, and also past with isMenu buttons subtracted
                            {
                                totalButtonWidth = totalButtonWidth + potentialActions[potentialActionIndex].Width + 4; //4 is for the layout spacing
                                allUsedButtonCount++;
                                thisRowButtonIndex++;
                                potentialActionIndex++;
                            }
                            else if (thisRowButtonIndex == 0) //i wont ever fit, is first button in a row and we've FAILED
                            {
                                thisRowButtonIndex = 0;
                                breakOut = true;
                            }
                            else
                            {
                                breakOut = true;
                            }

                        }
                        else if (totalButtonWidth + potentialActions[potentialActionIndex].Width < TopButtonRowWidth)
                        {
                            // In other styles, worked example with a top width of 300 and buttons
                            // 100, 120 and 90: the totals are 104, then 228, then 228+90 does not
                            // fit under 300. Row 0 takes 2 buttons and the 90 starts row 1.
                            totalButtonWidth = totalButtonWidth + potentialActions[potentialActionIndex].Width + 4;
                            allUsedButtonCount++;
                            thisRowButtonIndex++;
                            potentialActionIndex++;
                        }
                        else if (thisRowButtonIndex == 0)
                        {
                            thisRowButtonIndex = 0;
                            breakOut = true;
                        }
                        else
                        {
                            // Closes the current row and starts a new one at zero width. The same
                            // action is tested again on the next pass, now against the other-row
                            // width.
                            rowsneeded.Add(thisRowButtonIndex);
                            thisRowButtonIndex = 0;
                            totalButtonWidth = 0;
                        }
                    }
                    else
                    {
                        //second or later loop through, different basic width subtracted
                        if (totalButtonWidth + potentialActions[potentialActionIndex].Width < OtherButtonRowWidth)
                        {
                            // Later rows are compared against the full OtherButtonRowWidth,
                            // because the menu image only takes space in the top row.
                            totalButtonWidth = totalButtonWidth + potentialActions[potentialActionIndex].Width + 4;
                            allUsedButtonCount++;
                            thisRowButtonIndex++;
                            potentialActionIndex++;
                        }
                        else if (thisRowButtonIndex == 0)
                        {
                            thisRowButtonIndex = 0;
                            breakOut = true;
                        }
                        else
                        {
                            // The same row-close step as in the first row. The action that did not
                            // fit is retried on an empty row.
                            rowsneeded.Add(thisRowButtonIndex);
                            thisRowButtonIndex = 0;
                            totalButtonWidth = 0;
                        }

                    }

                }
            }

            // The row still being filled when the loop ends is recorded here. In the example
            // above, rowsneeded becomes [2, 1].
            if (thisRowButtonIndex > 0)
            {
                rowsneeded.Add(thisRowButtonIndex);
            }

            // Row 0 buttons go straight into stackTopLayout. Later rows are new horizontal stacks
            // added under stackWrapLayout.
            stackTopLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
            stackWrapLayout.Padding = new Thickness(0, 0, 0, 0);

            int buildingindex = 0;
            StackLayout currentRow = null;
            for (int row = 0; row < rowsneeded.Count; row++)
            {
                // Later rows use spacing 4, matching the 4 added per button while measuring, so
                // the measured row widths match the built ones.
                if (row > 0)
                {
                    currentRow = new StackLayout();
                    currentRow.Orientation = StackOrientation.Horizontal;
                    currentRow.Spacing = 4; //2024-11 was 3 - same as stacktoplayout (as uwp would be defaulted to 4) - not our issue
                    currentRow.HorizontalOptions = LayoutOptions.EndAndExpand;
                }

                // buildingindex counts buttons already created across all rows, so it is the
                // action index when buttons run left to right.
                for (int i = 0; i < rowsneeded[row]; i++)
                {
                    int actualindex = buildingindex;

                    // With buttonsRTL, the order within each row is reversed. The formula reduces
                    // to (row start) + (row count - 1 - i); for a row of 3 starting at index 2, i
                    // = 0, 1, 2 gives 4, 3, 2.
                    if (buttonsRTL)
                    {
                        actualindex = buildingindex - i + ((rowsneeded[row] - 1) - i);
                    }

                    Button actionbutton = new Button();
                    actionbutton.Style = global::Xamarin.Forms.Application.Current.Resources["StyleActionButton"] as Style;
                    actionbutton.Text = potentialActions[actualindex].Action.DisplayName;
                    // StyleId stores the 1-based action index. The menu computes the same
                    // numbering, so both paths resolve to the same potentialActions entry.
                    actionbutton.StyleId = Convert.ToString(actualindex + 1);
                    actionbutton.HorizontalOptions = LayoutOptions.End; //FillAndExpand breaks the nice evelside right alignment stackpanel, last few tiles dont right align to the edge
                    // Each button is a new object, so adding the handler here subscribes it only
                    // once.
                    actionbutton.Clicked += ActionButton_Click;

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        actionbutton.Text = UIHelper.ButtonSpacePadKludgeForiOS(actionbutton.Text); //this was a shortfall of Xamarin Forms - but they've fixed it now, so its too late to fix this in the main program - maybe when android app continues...
                    }

                    if (row == 0)
                    {
                        stackTopLayout.Children.Add(actionbutton);
                    }
                    else
                    {
                        currentRow.Children.Add(actionbutton);
                    }

                    // A row stack is added to the wrap layout when its first button is added. A
                    // row is only recorded when it has at least one button, so every new stack
                    // gets added.
                    if (row > 0 && i == 0)
                    {
                        stackWrapLayout.Children.Add(currentRow);
                    }

                    buildingindex++;

                }

            }

            // ButtonsUsed tells the menu where the unplaced actions start.
            ButtonsUsed = allUsedButtonCount;

            // The menu image is shown whenever some actions did not get a button, so those actions
            // stay reachable.
            if (allUsedButtonCount < potentialActions.Count)
            {
                imageMenu.IsVisible = true;
            }
            else
            {
                imageMenu.IsVisible = false;
            }

            // This flag is set after every build.
            waitingActionButtonWidthConfirmation = true;

        }
        #endregion


    }
}
