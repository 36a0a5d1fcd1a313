/*
 * Runs the page's periodic timer, which refreshes the comms and GPS icons, checks blocking break
 * alerts and fills and shows the alert popup from the shared alert queue. It also handles taps on
 * the popup's buttons, the hardware and on-screen back buttons, the overflow action menu and
 * rebuilding the action buttons when the device rotates. DoTimer picks at most one alert per check
 * into AlertCurrentlyDisplayed, and the button and back handlers later read that field to delete,
 * snooze or act on that same alert, then set it to null. The __screenClosing and
 * PreventTimerAndScreenTransitionButtonClicks flags, set when the page closes, make DoTimer return
 * false and make the menu button ignore taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Common;
using ZXing;
using Autofac;
using CalvoVia.IoC;
using CalvoVia.Shared.Helpers;
using CalvoVia.Shared;
using Constants = SYREVIA.Core.Shared.Constants;

namespace CalvoVia.Views
{
    public partial class DynamicPage : JMBasePage
    {
        #region === = Page Timer(s) = ===

        /// <summary>
        /// Returns true only while the page is neither closing nor blocking screen transitions. The
        /// UI work is queued to the main thread, so the return value does not wait for it or depend
        /// on whether it succeeds.
        /// </summary>
        protected override bool DoTimer()
        {
            try
            {
                // Labels, buttons and popup visibility are changed here, so the whole body is
                // marshalled to the main thread. The outer catch covers only the queuing call;
                // errors in the queued work surface later on the main thread and are caught by the
                // inner catch.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                    ShowCommsGPSIcons();

                    // check Break required and violation
                    CheckImportantBlockingAlerts();

                    // DateTime.MinValue marks the first tick, which only arms the gate 5 seconds
                    // ahead and shows no alert. Later ticks do nothing until that time has passed,
                    // so at most one alert check runs per 10 seconds however often the timer
                    // fires.
                    if (_NextAlertCheckTime == DateTime.MinValue)
                    {
                        // give a hint of a delay on first call (time taking to load the page itself)
                        _NextAlertCheckTime = DateTime.Now.AddSeconds(5);
                    }
                    else if (_NextAlertCheckTime < DateTime.Now)
                    {
                        // every 10 seconds pick the next alert
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            // The gate is re-armed before any alert work, so an exception further
                            // down still delays the next attempt by 10 seconds instead of retrying
                            // on every tick.
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(10);

                            // An expired alert is hidden here, and because the popup is then no
                            // longer visible, the block below can pick and show the next alert in
                            // the same tick.
                            if (popupAlert.IsVisible &&
                                AlertCurrentlyDisplayed != null &&
                                AlertCurrentlyDisplayed.ExpiryUTC < DateTime.UtcNow)
                            {
                                popupAlert.IsVisible = false;
                            }

                            // important - don't show new alerts when a special system alert is on screen especially one from another form
                            if (!popupAlert.IsVisible &&
                                (!JM5StartArgs.JMAction.StartsWith(Constants.JM5ALERTACTION_NAME)))
                            {
                                // Reached only when nothing is on screen and this page was not
                                // started with an action whose name begins with the same constant
                                // that Alert_Button_Clicked puts in front of an alert's action
                                // name.
                                AlertCurrentlyDisplayed = null;

                                // The top active alert may be null, in which case the popup stays
                                // hidden and the field stays null until the next check.
                                AlertCurrentlyDisplayed = SingletonSharedData.Instance.Locked_GetTopActiveAlert();

                                if (AlertCurrentlyDisplayed != null)
                                {
                                    // Labels

                                    if (AlertCurrentlyDisplayed.Label1 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label1.Text))
                                    {
                                        // Each of the four label rows follows the same rule: the
                                        // row is shown only when the label exists and has
                                        // non-empty text, otherwise it is hidden, so no row keeps
                                        // text left over from an earlier alert.
                                        Label_Alert_1.Text = AlertCurrentlyDisplayed.Label1.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_1,
                                            AlertCurrentlyDisplayed.Label1.FGCol,
                                            AlertCurrentlyDisplayed.Label1.BGCol,
                                            AlertCurrentlyDisplayed.Label1.TypeFace);
                                        Alert_Row_1.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_1.IsVisible = false;
                                    }

                                    if (AlertCurrentlyDisplayed.Label2 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label2.Text))
                                    {
                                        Label_Alert_2.Text = AlertCurrentlyDisplayed.Label2.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_2,
                                            AlertCurrentlyDisplayed.Label2.FGCol,
                                            AlertCurrentlyDisplayed.Label2.BGCol,
                                            AlertCurrentlyDisplayed.Label2.TypeFace);
                                        Alert_Row_2.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_2.IsVisible = false;
                                    }

                                    if (AlertCurrentlyDisplayed.Label3 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label3.Text))
                                    {
                                        Label_Alert_3.Text = AlertCurrentlyDisplayed.Label3.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_3,
                                            AlertCurrentlyDisplayed.Label3.FGCol,
                                            AlertCurrentlyDisplayed.Label3.BGCol,
                                            AlertCurrentlyDisplayed.Label3.TypeFace);
                                        Alert_Row_3.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_3.IsVisible = false;
                                    }

                                    if (AlertCurrentlyDisplayed.Label4 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label4.Text))
                                    {
                                        Label_Alert_4.Text = AlertCurrentlyDisplayed.Label4.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_4,
                                            AlertCurrentlyDisplayed.Label4.FGCol,
                                            AlertCurrentlyDisplayed.Label4.BGCol,
                                            AlertCurrentlyDisplayed.Label4.TypeFace);
                                        Alert_Row_4.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_4.IsVisible = false;
                                    }

                                    // Divider and bottom margin are plain booleans on the alert
                                    // and are applied on every alert, not only when true.
                                    Alert_Divider_1.IsVisible = AlertCurrentlyDisplayed.Divider1;

                                    // Buttons

                                    if (AlertCurrentlyDisplayed.Button1 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button1.Text))
                                    {
                                        // Button text is passed through the helper with a flag
                                        // that is true only on iOS, and the button is shown only
                                        // when its text is non-empty.
                                        Alert_Button_1.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button1.Text, Device.RuntimePlatform == Device.iOS);

                                        Alert_Button_1.IsVisible = true;
                                        // Removing the handler before adding it keeps exactly one
                                        // subscription, even though this code runs again for every
                                        // alert that is displayed.
                                        Alert_Button_1.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_1.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_1.IsVisible = false;
                                    }

                                    if (AlertCurrentlyDisplayed.Button2 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Text))
                                    {
                                        Alert_Button_2.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button2.Text, Device.RuntimePlatform == Device.iOS);

                                        // Buttons 2 and 3 each sit in a grid with an optional
                                        // label; an absent label gets its text cleared so a label
                                        // from a previous alert is not shown under the new button.
                                        if (AlertCurrentlyDisplayed.Button2.Label != null &&
                                            !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Label.Text))
                                        {
                                            Label_Alert_Button_2.Text = AlertCurrentlyDisplayed.Button2.Label.Text;
                                            UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_2,
                                                AlertCurrentlyDisplayed.Button2.Label.FGCol,
                                                AlertCurrentlyDisplayed.Button2.Label.BGCol,
                                                AlertCurrentlyDisplayed.Button2.Label.TypeFace);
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

                                    if (AlertCurrentlyDisplayed.Button3 != null &&
                                        !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Text))
                                    {
                                        Alert_Button_3.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button3.Text, Device.RuntimePlatform == Device.iOS);

                                        if (AlertCurrentlyDisplayed.Button3.Label != null &&
                                            !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Label.Text))
                                        {
                                            Label_Alert_Button_3.Text = AlertCurrentlyDisplayed.Button3.Label.Text;
                                            UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_3,
                                                AlertCurrentlyDisplayed.Button3.Label.FGCol,
                                                AlertCurrentlyDisplayed.Button3.Label.BGCol,
                                                AlertCurrentlyDisplayed.Button3.Label.TypeFace);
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

                                    // The popup becomes visible only after every row, button and
                                    // margin has been set for this alert.
                                    Alert_Bottom_Margin.IsVisible = AlertCurrentlyDisplayed.BottomMargin;

                                    // show
                                    popupAlert.IsVisible = true;

                                    // play sound
                                    var now = DateTime.UtcNow;

                                    // Resurfacing popup is done in "AlertHelper", which re-adds the alert to the queue - check for double firing sound
                                    bool previouslyAlerted =
                                        (AlertCurrentlyDisplayed.EntityId == SingletonSharedData.Instance.Locked_Get(SDString.LastAlertIDShown) &&
                                        SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown).GetValueOrDefault(DateTime.MinValue).AddSeconds(1) >= now);

                                    // keep track so we don't repeatedly alert for tight overlaps
                                    SingletonSharedData.Instance.Locked_Set(SDString.LastAlertIDShown, AlertCurrentlyDisplayed.EntityId);
                                    // The id and UTC time recorded here are what the next display
                                    // compares against.
                                    SingletonSharedData.Instance.Locked_Set(SDDateTimeQ.LastAlertDateTimeShown, now);

                                    // An alert counts as previously alerted when the same EntityId
                                    // was last shown no more than 1 second ago, for example last
                                    // shown at t and now at t+0.8s gives t+1 >= t+0.8. In that
                                    // case neither the sound nor the break message below fires
                                    // again. An empty Sound string plays nothing.
                                    if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.Sound) && !previouslyAlerted)
                                    {
                                        DependencyService.Get<IDS_SYREVIA>().PlaySound(AlertCurrentlyDisplayed.Sound);
                                    }

                                    // Only break violation and break required alerts queue a
                                    // "SHOWED" message; it reports VIOLATION when the id equals
                                    // the violation constant and REMINDER otherwise.
                                    if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) ||
                                        AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                                    {
                                        if (!previouslyAlerted)
                                        {
                                            AlertHelper.QueueBreakMessage("breakinfo", "SHOWED",
                                                AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER",
                                                AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "Showed violation alert" : "Showed reminder alert",
                                                DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                                                DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                                                Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), ContainerConfig.DeviceType));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        // Catches errors from the queued UI work, which runs on the main thread
                        // after DoTimer has already returned.
                        DAL.LogException("DynamicPage: DoTimer()", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches only failures while queuing the work onto the main thread.
                DAL.LogException("DynamicPage: DoTimer()", ex);
            }

            // False once the page is closing or transitions are blocked; both flags are set
            // together in OnBackButtonPressed before the close event is raised.
            return (!__screenClosing && !PreventTimerAndScreenTransitionButtonClicks);
        }

        /// <summary>
        /// Shared click handler for all three popup buttons; the sender decides which button's data
        /// from AlertCurrentlyDisplayed is used.
        /// </summary>
        private void Alert_Button_Clicked(object sender, EventArgs e)
        {
            // A click that arrives after the alert was already handled or dismissed finds the
            // field null and does nothing.
            if (AlertCurrentlyDisplayed == null) return;

            // The sender test comes first, so Button1 is read only when button 1 was the one
            // tapped. A special button on an alert that is neither the GPS nor a break alert
            // matches no branch below and leaves the popup open.
            if (sender == Alert_Button_1 && AlertCurrentlyDisplayed.Button1.IsSpecial)
            {
                // Both platform branches hide the popup, delete the alert from the shared queue
                // and open the location settings; the alert is not removed from the database here.
                if (AlertCurrentlyDisplayed.EntityId == Constants.GPSRequiredAlertID)
                {
                    // If on iOS, we can auto-open the Location Settings for this app
                    if (ContainerConfig.DeviceType == SYREVIA.Core.Shared.PlatformDeviceType.iOS)
                    {
                        popupAlert.IsVisible = false;
                        SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;

                        // (Opening the settings application)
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
                else if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ||
                         AlertCurrentlyDisplayed.EntityId == Constants.BreakRequiredAlertID)
                {
                    // swallow - make alert OK only

                    AlertHelper.QueueBreakMessage("breakinfo", "OK",
                        AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER",
                        "Pressed OK button",
                        DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                        DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                        Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), ContainerConfig.DeviceType));

                    // The acknowledgement flags are persisted under keys built from the current
                    // IDs value, so each set of IDs records its own acknowledgement.
                    var currentIDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs);

                    // don't want to break all functionality on form, choosing refix
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + currentIDs, SYREVIA.ScriptLibrary.TCoreRoutines.AsString(true), false);

                    // The break required alert is always deleted, including when the violation
                    // alert was the one acknowledged, so the reminder does not resurface right
                    // after a violation is confirmed.
                    SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

                    // Only a violation also records the violation acknowledgement and deletes the
                    // violation alert.
                    if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID)
                    {
                        SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + currentIDs, SYREVIA.ScriptLibrary.TCoreRoutines.AsString(true), false);

                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
                    }

                    // The final delete by the displayed id covers whichever break alert was on
                    // screen.
                    popupAlert.IsVisible = false;
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                }
            }
            else
            {
                // determine which button action (not the same as system buttons)
                SYREVIA.Core.Shared.Models.TStatusStackAction act = null;

                // Button 1 reaches this branch only when it is not special, and buttons 2 and 3
                // always do.
                if (sender == Alert_Button_1)
                {
                    act = AlertCurrentlyDisplayed.Button1.Action;
                }
                else if (sender == Alert_Button_2)
                {
                    act = AlertCurrentlyDisplayed.Button2.Action;
                }
                else if (sender == Alert_Button_3)
                {
                    act = AlertCurrentlyDisplayed.Button3.Action;
                }

                // A button with no action is treated as a plain OK, which removes the alert
                // permanently from both the database and the shared queue.
                if (act == null)
                {
                    // just OK clicked
                    popupAlert.IsVisible = false;
                    // removal as this is permanent on downlink, not until they close it (above has done this already where some logic is needed)
                    DAL.RemoveJMAlertFromDB(AlertCurrentlyDisplayed.EntityId);
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                }
                else
                {
                    // store the ID of the alert being processed in a global cache just in case the action fails
                    // (reinsert version is done in ReloadForm)
                    SingletonSharedData.Instance.globalVariableCache["ALERTENTITYID"] = AlertCurrentlyDisplayed.EntityId;

                    // The action is renamed to the alert-action prefix, the original name and the
                    // alert id joined by '|', for example name "Deliver" and id "A7" give
                    // prefix|Deliver|A7. DoTimer checks the same prefix on JMAction when deciding
                    // whether to show alerts. The changes are made on the button's own action
                    // object, and this path leaves the alert in the shared queue and the database.
                    act.name = Constants.JM5ALERTACTION_NAME + "|" + act.name + "|" + AlertCurrentlyDisplayed.EntityId;
                    act.DisplayName = AlertCurrentlyDisplayed.EntityId;
                    act.BackFlowType = SYREVIA.Core.Shared.Models.StatusStackBackFlowType.Standard_Context;
                    act.CancelFlowType = SYREVIA.Core.Shared.Models.StatusStackBackFlowType.Standard_Context;

                    // The Thing stays null when the alert has no ThingEntityId or no matching
                    // database row is found; the action is still run, with a null thing.
                    Thing t = null;

                    if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.ThingEntityId))
                    {
                        var dbt = DAL.GetDBThingFromDB(AlertCurrentlyDisplayed.ThingEntityId);

                        if (dbt != null)
                        {
                            t = new Thing(dbt);
                        }
                    }

                    // A one-item list is built with the thing, the action and the calling method's
                    // name, which is the shape StatusStackHelper takes.
                    var actionsAndThings = new List<ThingToValidateAndActionItem>();

                    actionsAndThings.Add(new ThingToValidateAndActionItem(ref t, ref act,
                                                                          new JMPathItem(), 1, 1, false,
                                                                          "DynamicPage:Alert_Button_Clicked()",
                                                                          "", "", act.name, "", "", ""));

                    // The popup is hidden and the field cleared before the action runs, so a timer
                    // tick during the action can load another alert unless the new screen's action
                    // name carries the alert prefix.
                    popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;

                    // ok to handling closings here as this is a high level screen, talking to the StatusStackHelper
                    // if the statusstackhelper reports a message then we use the screen rather than dynanmic page closings
                    // so its all nicely marked up for screen reloads

                    List<UIDSTrackedControl> extras = null;

                    // Validation and the action are run through StatusStackHelper with this page's
                    // start arguments and its close, validation-failure, reload, screen-started
                    // and back-out callbacks, so their results come back through the page's normal
                    // screen handling.
                    StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, this.JM5StartArgs,
                                                                          OnJM5FormClose, new JM5FormResultEventHandler(ReceivedJM5Closed),
                                                                          ActionResValidationFailed, ActionResReloadList, ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut,
                                                                          ref extras,
                                                                          actionsAndThings);
                }
            }
        }

        #endregion

        /// <summary>
        /// The on-screen back image goes through the same logic as the hardware back button; the
        /// returned bool is discarded.
        /// </summary>
        protected void OnBackImageButtonPressed(System.Object sender, System.EventArgs e)
        {
            // fire the locally untouched physical back button
            OnBackButtonPressed();
        }

        /// <summary>
        /// When the popup is visible, back only handles the alert and returns true, leaving the
        /// page open. Otherwise it closes the page through OnJM5FormClose, or throws if that event
        /// has no handler.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:OnBackButtonPressed()");
            // screen alerting
            if (popupAlert.IsVisible)
            {
                // GPS alerts are removed from the shared queue. Break violation and break required
                // alerts are snoozed in memory and logged as DISMISS. Any other alert is snoozed,
                // written back to the database as JSON and updated in memory. In every case the
                // field is cleared so that the next timer check picks again.
                if (AlertCurrentlyDisplayed != null)
                {
                    // Dismissing the GPS alert with back deletes it only from the shared queue,
                    // not from the database.
                    if (AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        // remove from alert queuing system
                        SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                    }
                    else if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                    {
                        // Snooze length is the alert's own SnoozeSeconds, then the configured
                        // AlertSnoozeSeconds, then 60. With no alert value and a configured 30,
                        // TimeUTC becomes now+30.
                        AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "VIOLATION", "Back button pressed",
                            DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                            DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                            Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), ContainerConfig.DeviceType));

                        // keep alert shown until break terminated, latest point in the future where a popup would be needed while a break count is active
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                        // update appropriately in local and db
                        SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        // accommodate break required alert alongside violation (the order restored _is_ violation first)
                        var breakRequiredAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);

                        // The break required alert is pushed to after the violation so the
                        // violation resurfaces first. With the default 60, a violation due at
                        // now+60 and a reminder due at now+10 move the reminder to now+120.
                        if (breakRequiredAlert != null)
                        {
                            // Expiry is pushed only when the reminder would expire before the
                            // violation; a later expiry is left as it is.
                            if (breakRequiredAlert.ExpiryUTC < AlertCurrentlyDisplayed.ExpiryUTC)
                                breakRequiredAlert.ExpiryUTC = AlertCurrentlyDisplayed.ExpiryUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                            // TimeUTC is pushed only when the reminder would surface before the
                            // snoozed violation.
                            if (breakRequiredAlert.TimeUTC < AlertCurrentlyDisplayed.TimeUTC)
                                breakRequiredAlert.TimeUTC = AlertCurrentlyDisplayed.TimeUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                            SingletonSharedData.Instance.Locked_SetAlert(breakRequiredAlert);

                            breakRequiredAlert = null;
                        }

                        // remove from pop-up queue
                        AlertCurrentlyDisplayed = null;
                    }
                    else if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "REMINDER", "Back button pressed",
                            DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                            DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                            Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), ContainerConfig.DeviceType));

                        // keep alert shown until break terminated, latest point in the future where a popup would be needed while a break count is active
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                        // update appropriately in local and db
                        SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        // remove from pop-up queue
                        AlertCurrentlyDisplayed = null;
                    }
                    else // anything else that should not affect functioning
                    {
                        // increase time
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);

                        // and queue for resurfacing in local and db
                        DAL.UpdateJMAlertInDB(AlertCurrentlyDisplayed.EntityId, AlertCurrentlyDisplayed.Version,
                                              AlertCurrentlyDisplayed.ExpiryUTC,
                                              AlertCurrentlyDisplayed.ThingEntityId,
                                              JsonConvert.SerializeObject(AlertCurrentlyDisplayed));

                        // update the in-memory collection of alerts too
                        SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        // remove from pop-up queue
                        AlertCurrentlyDisplayed = null;
                    }
                }

                // Hidden even when AlertCurrentlyDisplayed was already null, so back always clears
                // a visible popup before doing anything else.
                popupAlert.IsVisible = false;

                // re-activate buttons on page
                return true;
            }
            // actual page logic can use the DynamicPage to do something different instead
            else if (this.OnJM5FormClose != null)
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:OnBackButtonPressed(): closing");
                // Both flags are set before raising the close event, so the timer stops returning
                // true and menu taps are ignored while the page is closing.
                __screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;

                // Closing with back reports a result that is not OK and uses the CancelFlowType
                // from the page's start arguments as the back flow.
                this.OnJM5FormClose(this, new JM5FormResultEventArgs()
                {
                    FromProcess = JM5StartArgs.ThisProcess,
                    BackFlowType = JM5StartArgs.CancelFlowType,
                    ResultIsOK = false
                });

                return true;
            }
            else
            {
                // Reached only when no close handler is assigned; the back press is not swallowed
                // and the exception reaches the caller.
                throw new ApplicationException("DynamicPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
            }
        }

        /// <summary>
        /// Lists the potential actions that did not fit as buttons in an action sheet, or an About
        /// entry when there are none, and runs the one chosen.
        /// </summary>
        protected async void OnMenuImageButtonPressed(System.Object sender, System.EventArgs e)
        {
            // CanClick throttles taps using NextButtonClickTime.
            if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks) { return; }
            if (!CanClick(ref NextButtonClickTime)) { return; }

            // Pushing the next allowed click 10 seconds ahead blocks repeated taps while the
            // action sheet is open; the finally block shortens it afterwards.
            NextButtonClickTime = DateTime.Now.AddSeconds(10);

            try
            {
                // ButtonsUsed is captured on entry so a change to the buttons while the sheet is
                // open can be detected below.
                var buttonsUsedOnEntry = this.ButtonsUsed;

                List<string> actionmenunames = new List<string>();

                // Actions from index ButtonsUsed onward are the ones without a visible button.
                // With 3 buttons used and 6 actions, the menu lists the display names of actions
                // 3, 4 and 5.
                if (this.ButtonsUsed < potentialActions.Count)
                {
                    for (int i = this.ButtonsUsed; i < potentialActions.Count; i++)
                    {
                        actionmenunames.Add(potentialActions[i].Action.DisplayName);
                    }
                }

                // The About entry appears only when no overflow actions exist, and the About
                // branch below fires only when it is the single entry.
                if (actionmenunames.Count == 0)
                {
                    actionmenunames.Add("About");
                }

                // Tapping "Close Menu" returns that text, which is not in the list, so IndexOf
                // gives -1 and nothing runs.
                var result = await DisplayActionSheet("", "Close Menu", null, actionmenunames.ToArray());

                // Without config, company and tenant are empty, the scanner text is empty and the
                // text says there are no settings. With config, tenant is shown only when TenantID
                // has a value, and a scanner flag of null counts as no hardware scanner.
                if (actionmenunames.Count == 1 && result == "About")
                {
                    IJM5Service JM5Svc = ContainerConfig.Container.Resolve<IJM5Service>();

                    var version = JM5Svc.GetAppVersionName();
                    var versionCode = JM5Svc.GetAppVersionCode();
                    var companyInfo = "No Settings\n";
                    var companyName = "";
                    var tennantID = "";
                    var hardwareScanner = "";

                    if (SingletonSharedData.Instance.Locked_HasConfig())
                    {
                        companyInfo = "";
                        companyName = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";
                        tennantID = SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID).HasValue ? "Tenant: " + SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID) + "\n" : "";

                        if (!(SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner ?? false))
                        {
                            hardwareScanner = "No Hardware Scanner";
                        }
                        else
                            hardwareScanner = "Scanner: Hardware";
                    }

                    // The inner string.Format runs first and inserts the GPS and comms queue
                    // counts as plain text. The outer format then fills {0} with the version and
                    // {1} to {4} with the company, tenant, settings and scanner strings.
                    var about = string.Format("Version: {0}\nCopyright © 2019\nPelvitia New Zealand Limited\n\n{1}" +
                                              string.Format("Queue: GPS({0}) Comms({1})\n", DAL.CountGpsData(), DAL.CountComms()) +
                                              "{2}{3}{4}",
                        version, companyName, tennantID, companyInfo, hardwareScanner);

                    await DisplayAlert("Pelvitia PelriNo 5", about, "Ok");
                }
                else if (buttonsUsedOnEntry == this.ButtonsUsed) // just in case something else has happened
                {
                    // A selection made after ButtonsUsed changed is ignored, because the listed
                    // names would no longer line up with the actions.
                    var ix = actionmenunames.IndexOf(result);

                    if (ix > -1)
                    {
                        // +1 as we always display an offset list
                        ix = ix + 1 + this.ButtonsUsed;

                        // The chosen position is turned into a 1-based index into
                        // potentialActions. With 3 buttons used, the second menu entry (ix 1)
                        // becomes 1+1+3=5, which is the 1-based position of potentialActions[4].
                        if (ix <= potentialActions.Count)
                        {
                            HandleActionMenuItem(ix);
                        }
                    }
                }
            }
            finally
            {
                // generous wait when clicked as this signals the intent to close the screen
                // or have something very wrong happen, in which case using the main menu over and over is known to stimulate shake up of the data
                NextButtonClickTime = DateTime.Now.AddSeconds(__screenClosing || PreventTimerAndScreenTransitionButtonClicks ? 5 : 1);
            }
        }

        #region === = Events = ===

        /// <summary>
        /// Recomputes the button row widths from the layout's width and rebuilds the action buttons
        /// only when the usable width really changed.
        /// </summary>
        private void DeviceRotated(object s, PageOrientationEventArgs e)
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:DeviceRotated - " + e.Orientation.ToString());

            // Skipped until the button metrics have been measured, while the buttons are being
            // built and while the width is unknown, and again when the layout reports width 0.
            if (buttonMetricsDone && !buildingActionButtons && OtherButtonRowWidth > 0)
            {
                var currentOtherButtonRowWidth = OtherButtonRowWidth;

                if (stackWrapLayout.Width > 0)
                {
                    // The top row is the layout width minus 48, and 32 less again when the menu
                    // button is shown; for example width 800 gives 752 and 720, and the other rows
                    // get the full 800.
                    TopButtonRowWidth = (Convert.ToInt32(stackWrapLayout.Width) - 48);
                    TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;
                    OtherButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width);

                    // only remake if the width really is different, some non-tablet devices fire the event too often
                    // this page does not use the padded screen layout for some reason
                    if (OtherButtonRowWidth != currentOtherButtonRowWidth)
                    {
                        // Only a change in OtherButtonRowWidth triggers a rebuild, so repeated
                        // rotation events at the same width do not remake the buttons.
                        ShowAvailableStatusStackActions(false);
                    }
                }
            }
        }

        #endregion
    }
}
