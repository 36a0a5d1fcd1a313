/*
 * Manages the action buttons and blocking alerts of a details page. It builds the list of
 * status-stack actions allowed for the current item, measures the rendered button widths and
 * persists them, and runs a clicked action through the shared validate-then-act helper. Before an
 * action runs, break and GPS checks create, replace or delete alerts in the shared singleton
 * store. When the alert on screen is removed, the checks hide the popup and reset
 * _NextAlertCheckTime. potentialActions is the shared state: ShowAvailableStatusStackActions fills
 * it, width measurement updates it, and HandleActionMenuItem picks from it by the clicked
 * control's 1-based StyleId. DisplayProfileUI sets RequireGPS and UseBreakAlerts, which gate the
 * two alert checks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CalvoVia.Shared;
using Core = SYREVIA.Core;

namespace CalvoVia.Views
{
    public partial class SharedBasicDetailsPage : JMBasePage
    {
        /// <summary>
        /// Measures the action buttons after layout has had time to run, and saves any widths that
        /// differ from those held in potentialActions. The 100 ms delay runs on a pool thread, and
        /// all control access is moved back onto the main thread because Xamarin.Forms views belong
        /// to it.
        /// </summary>
        private void RecalcWidthsInALittleWhile()
        {
            System.Threading.Tasks.Task task =
               System.Threading.Tasks.Task.Run(async () =>
               {
                   await System.Threading.Tasks.Task.Delay(100);
                   Device.BeginInvokeOnMainThread(() =>
                   {
                       // The flag is cleared before measuring, so a second delayed call that
                       // arrives before the flag is set again does nothing.
                       if (waitingActionButtonWidthConfirmation && potentialActions.Count > 0)
                       {
                           bool somethingWasChanged = false;
                           waitingActionButtonWidthConfirmation = false;

                           int arrayIndex = 0;
                           // Buttons are matched to actions by StyleId, read as a 1-based position
                           // in potentialActions. For example, a button with StyleId "3" rendered
                           // 87.2 wide gives actualWidth 88 (rounded up) and updates
                           // potentialActions[2].
                           for (int ctrlIndex = 0; ctrlIndex < stackTopLayout.Children.Count; ctrlIndex++)
                           {
                               if (stackTopLayout.Children[ctrlIndex] is Xamarin.Forms.Button)
                               {
                                   int actualWidth = Convert.ToInt32(Math.Ceiling(((Xamarin.Forms.Button)stackTopLayout.Children[ctrlIndex]).Width));
                                   arrayIndex = Convert.ToInt32(((Xamarin.Forms.Button)stackTopLayout.Children[ctrlIndex]).StyleId) - 1;

                                   // The round-trip comparison skips a StyleId that does not read
                                   // back as the same number, such as "03", and a null StyleId,
                                   // which converts to 0 but never equals "0".
                                   if (arrayIndex < potentialActions.Count && ((Xamarin.Forms.Button)stackTopLayout.Children[ctrlIndex]).StyleId == Convert.ToString(arrayIndex + 1))
                                   {
                                       if (potentialActions[arrayIndex].Width != actualWidth)
                                       {
                                           potentialActions[arrayIndex].Width = actualWidth;
                                           somethingWasChanged = true;
                                       }
                                   }
                               }
                           }
                           // Buttons that wrapped onto further rows sit inside child StackLayouts
                           // of stackWrapLayout, so each row is scanned with the same StyleId
                           // matching as the top row.
                           foreach (Xamarin.Forms.View wrapyView in stackWrapLayout.Children)
                           {
                               Xamarin.Forms.Layout wrapControl = (Xamarin.Forms.Layout)wrapyView;
                               if (wrapControl is StackLayout)
                               {
                                   for (int ctrlIndex = 0; ctrlIndex < wrapControl.Children.Count; ctrlIndex++)
                                   {
                                       if (wrapControl.Children[ctrlIndex] is Xamarin.Forms.Button)
                                       {
                                           int actualWidth = Convert.ToInt32(Math.Ceiling(((Xamarin.Forms.Button)wrapControl.Children[ctrlIndex]).Width));
                                           arrayIndex = Convert.ToInt32(((Xamarin.Forms.Button)wrapControl.Children[ctrlIndex]).StyleId) - 1;

                                           if (arrayIndex < potentialActions.Count && ((Xamarin.Forms.Button)wrapControl.Children[ctrlIndex]).StyleId == Convert.ToString(arrayIndex + 1))
                                           {
                                               if (potentialActions[arrayIndex].Width != actualWidth)
                                               {
                                                   potentialActions[arrayIndex].Width = actualWidth;
                                                   somethingWasChanged = true;
                                               }
                                           }
                                       }
                                   }
                               }
                           }

                           // Widths are saved and the buttons rebuilt only when at least one
                           // measured width differs, so a measurement that matches the stored
                           // widths leaves the buttons as they are.
                           if (somethingWasChanged)
                           {
                               Shared.SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_SetWidthsAndSave(ref potentialActions);

                               ShowAvailableStatusStackActions();
                           }
                       }

                   });
               });
        }

        /// <summary>
        /// Returns true when a break or GPS alert is due and should block actions. The GPS check
        /// runs only when the break check returned false, so while a break alert is due the GPS
        /// alert is neither created nor removed.
        /// </summary>
        private bool CheckImportantBlockingAlerts()
        {
            bool result = CheckBreakAlert();
            if (!result)
                result = CheckGPSRequired();

            return result;
        }

        /// <summary>
        /// Both break alerts are deleted as soon as either one exists.
        /// </summary>
        private void CheckAndRemoveBreakAlerts()
        {
            if (Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID)
             || Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID))
            {
                Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);
                // The popup is hidden only when the alert it shows is one of the removed ones; any
                // other alert stays on screen.
                if (CalvoVia.Shared.Helpers.AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed)
                 || CalvoVia.Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                {
                    popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;
                    _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                }
            }
        }


        /// <summary>
        /// Brings the break-required and break-violation alerts into line with the break times
        /// persisted for the current entity. Returns true when an unacknowledged alert has reached
        /// its TimeUTC. Times are stored per entity under keys suffixed with the entity ID, and are
        /// parsed from script format and marked as UTC.
        /// </summary>
        private bool CheckBreakAlert() 
        {
            bool displayedAnotherAlert = false;
     
            string entityID = Shared.SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            // Without an entity ID there is nothing to key the break times on, so stored break
            // alerts are cleared and nothing blocks.
            if (String.IsNullOrEmpty(entityID))
            {
                CheckAndRemoveBreakAlerts();
                return false;
            }

            string sBreakDueUTC = Shared.SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + entityID);
            DateTime dtBreakDueUTC = DateTime.SpecifyKind(SYREVIA.ScriptLibrary.TCoreRoutines.DateTimeFromScriptFormat(sBreakDueUTC), DateTimeKind.Utc);

            // A due time earlier than 1 January 2000 is treated as no break being scheduled, and
            // so is a profile with break alerts turned off.
            if (!UseBreakAlerts || dtBreakDueUTC < new DateTime(2000, 01, 01))
            {
                // The per-entity break variables are reset only when a due time string was stored,
                // so entities that never had a break are not written to. The acknowledgement flags
                // go back to "false" so the next break starts unacknowledged.
                if (!String.IsNullOrEmpty(sBreakDueUTC))
                { //Was an alert before so
                    Shared.SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKWARNINGTIME_UTC_" + entityID, "", false);
                    Shared.SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + entityID, "", false);
                    Shared.SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + entityID, "", false);
                    Shared.SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + entityID, "false", false);
                    Shared.SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + entityID, "false", false);
                }
                CheckAndRemoveBreakAlerts();
            }
            else
            {
                string sViolationUTC = Shared.SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + entityID);
                string sWarningUTC = Shared.SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKWARNINGTIME_UTC_" + entityID);

                DateTime dtViolationUTC = DateTime.SpecifyKind(SYREVIA.ScriptLibrary.TCoreRoutines.DateTimeFromScriptFormat(sViolationUTC), DateTimeKind.Utc);
                DateTime dtWarningUTC = DateTime.SpecifyKind(SYREVIA.ScriptLibrary.TCoreRoutines.DateTimeFromScriptFormat(sWarningUTC), DateTimeKind.Utc);
                DateTime dtNowUTC = DateTime.UtcNow;

                bool acknowledgedBreakViolation = SYREVIA.ScriptLibrary.TCoreRoutines.AsBool(Shared.SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + entityID));
                bool acknowledgedBreak = SYREVIA.ScriptLibrary.TCoreRoutines.AsBool(Shared.SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKACKNOWLEDGED_" + entityID));

                // Acknowledging the violation also counts as acknowledging the break warning, so
                // both alerts are removed below.
                if (acknowledgedBreakViolation)
                    acknowledgedBreak = true;

                //Remove alerts based on acknowledgement
                if (acknowledgedBreak && Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID))
                {
                    Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                    if (Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                    }
                }
                if (acknowledgedBreakViolation && Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID))
                {
                    Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);
                    if (Shared.Helpers.AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                    {
                        popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                    }
                }

                // Example: with warning 10:00 and violation 10:30 UTC, at 10:15 the break-required
                // alert is kept or recreated, while at 10:40 it is deleted and only the violation
                // alert remains.
                if (!acknowledgedBreak)
                {
                    if (dtViolationUTC < dtNowUTC)
                    { //Violation time passed so remove break required alert if just displayed
                        if (Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID))
                        {
                            Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                            if (Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                            {
                                popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                                _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                            }
                        }
                    }
                    else
                    { //Display the add break required alert
                        Core.Shared.Models.AlertV1 alertBreakRequired = Shared.SingletonSharedData.Instance.Locked_GetAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                        // The stored alert is replaced when it is missing, was built for a
                        // different warning time (the schedule changed), or has expired. A new
                        // alert's expiry is set one year after the due time.
                        if (alertBreakRequired == null || alertBreakRequired.OriginalTimeUTC != dtWarningUTC || alertBreakRequired.ExpiryUTC < dtNowUTC)
                        {   //Either the very first, or replaces current alert as is not valid
                            alertBreakRequired = null;
                            Core.Shared.Models.AlertV1 alertBreakRequiredNew = Shared.Helpers.AlertHelper.AlertBreakRequired(dtBreakDueUTC.AddYears(1), dtWarningUTC, dtViolationUTC, "", "");
                            Shared.SingletonSharedData.Instance.Locked_SetAlert(alertBreakRequiredNew);
                            popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;

                            _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                            // A new alert is reported as blocking only once its TimeUTC has been
                            // reached; before that it is stored but the method does not count it.
                            if (alertBreakRequiredNew.TimeUTC <= dtNowUTC)
                                displayedAnotherAlert = true;
                        }
                        else
                        {    //Add to blocking event queue if older or equal to now
                            if (alertBreakRequired.TimeUTC <= dtNowUTC)
                                displayedAnotherAlert = true;
                        }
                    }
                }
                // The violation alert is kept in step with the violation time whatever the clock
                // says, and it counts as blocking once its TimeUTC is reached.
                if (!acknowledgedBreakViolation)
                {
                        Core.Shared.Models.AlertV1 alertBreakViolation = Shared.SingletonSharedData.Instance.Locked_GetAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);
                        if (alertBreakViolation == null || alertBreakViolation.OriginalTimeUTC != dtViolationUTC || alertBreakViolation.ExpiryUTC < dtNowUTC)
                        {   //Either the very first, or replaces current alert as is not valid
                            alertBreakViolation = null;
                            Core.Shared.Models.AlertV1 alertBreakViolationNew = Shared.Helpers.AlertHelper.AlertBreakViolation(dtBreakDueUTC.AddYears(1), dtViolationUTC, dtViolationUTC, "", "");
                            Shared.SingletonSharedData.Instance.Locked_SetAlert(alertBreakViolationNew);
                            popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;

                            _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                            if (alertBreakViolationNew.TimeUTC <= dtNowUTC)
                                displayedAnotherAlert = true;
                        }
                        else
                        {    //Add to blocking event queue if older or equal to now
                            if (alertBreakViolation.TimeUTC <= dtNowUTC)
                                displayedAnotherAlert = true;
                        }
                }
            }
            return displayedAnotherAlert;
        }

        /// <summary>
        /// Keeps a GPS-required alert in the store while the profile demands GPS and the device
        /// reports GPS off, and returns true in that state. Only an explicit false from
        /// IsGPSEnabled counts as off; a null (unknown) result removes the alert just as an enabled
        /// one does.
        /// </summary>
        private bool CheckGPSRequired()
        {
            bool displayedAnotherAlert = false;
            if (RequireGPS)
            {
                bool? gpsenabled = Xamarin.Forms.DependencyService.Get<IDS_ServicesControl>().IsGPSEnabled();
                if (gpsenabled != null && gpsenabled == false)
                {
                    displayedAnotherAlert = true;
                    // When _NextAlertCheckTime is DateTime.MinValue, an existing GPS alert is
                    // deleted, and hidden if showing, so that a fresh one is created just below.
                    if (_NextAlertCheckTime == DateTime.MinValue)
                    {
                        if (Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID))
                        {
                            if (AlertCurrentlyDisplayed != null && Shared.Helpers.AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                            {
                                popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                            }
                            Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID);
                        }
                    }
                    // An existing GPS alert is left untouched, so repeated checks while GPS stays
                    // off do not recreate it.
                    if (!Shared.SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID))
                    {
                        Core.Shared.Models.AlertV1 alertBreakRequiredNew = Shared.Helpers.AlertHelper.AlertGPSRequired();
                        Shared.SingletonSharedData.Instance.Locked_SetAlert(alertBreakRequiredNew);
                        //Force an immediate check:
                        _NextAlertCheckTime = DateTime.Now; //Show another immediately for status update
                    }
                }
                else
                {
                    // With GPS on or unknown, the alert is deleted and the popup is hidden if it
                    // was showing that alert.
                    if (AlertCurrentlyDisplayed != null && Shared.Helpers.AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                    }
                    Shared.SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID);
                }
            }
            return displayedAnotherAlert;
        }

        /// <summary>
        /// Sends toolbar items and buttons to the same handler. Both carry the 1-based action
        /// position in StyleId, which is converted to an int.
        /// </summary>
        private void ActionButton_Click(object sender, EventArgs e)
        {
            if (__screenClosing)
                return;
            string actionID = "";
            if (sender is Xamarin.Forms.ToolbarItem)
            {
                actionID = ((Xamarin.Forms.ToolbarItem)sender).StyleId;
            }
            else
            {
                actionID = ((Xamarin.Forms.Button)sender).StyleId;
            }
            HandleActionMenuItem(Convert.ToInt32(actionID));
        }


        /// <summary>
        /// Rebuilds potentialActions from the status-stack actions allowed for the current item,
        /// then rebuilds the buttons on the main thread. With disable set, the list is emptied and
        /// the buttons are rebuilt with no actions.
        /// </summary>
        void ShowAvailableStatusStackActions(bool disable = false)
        {
            // Until the button row width is known nothing changes, and potentialActions keeps its
            // previous contents because this return comes before Clear.
            if (OtherButtonRowWidth == 0)
            {
                return;
            }

            potentialActions.Clear();

            // With no item loaded the list stays empty and the buttons are not rebuilt.
            if (thing == null)
            {
                return;
            }

            if (__screenClosing)
                return;
         
            List<SYREVIA.Core.Shared.Models.TStatusStackAction> actionList = new List<SYREVIA.Core.Shared.Models.TStatusStackAction>();
            if (!disable)
            {
                // StatusStack is read under lockVersions, the same lock DisplayProfileUI takes for
                // WorkflowSettings.
                lock (Shared.SingletonSharedData.Instance.lockVersions)
                {
                    if (Shared.SingletonSharedData.Instance.StatusStack != null && thing != null)
                    {
                        string jmType, jmStatus;
                        ThingHelper.GetJMTypeAndStatus(ref thing, MainPathItem, out jmType, out jmStatus);

                        actionList = Shared.SingletonSharedData.Instance.StatusStack.StandardActions_For(jmType, jmStatus, true);

                        // Iterating from the end lets RemoveAt drop actions whose condition fails
                        // without skipping the next one. Conditions are evaluated with
                        // JMSCREENTYPE set to "Details", the enum name of JMScreenTypes.Details.
                        for (int i = actionList.Count - 1; i >= 0; i--)
                        {
                            if (!Shared.StatusStackHelper.MeetsCondition(thing, MainPathItem, actionList[i].ScriptCondition, actionList[i].Condition, new Dictionary<string, string> { { "JMSCREENTYPE", Enum.GetName(typeof(StatusStackHelper.JMScreenTypes), Shared.StatusStackHelper.JMScreenTypes.Details) } }))
                            {
                                actionList.RemoveAt(i);
                            }
                        }
                    }
                }
            }

            // Every remaining action gets an entry with width 0, in the same order as actionList,
            // so StyleId positions follow this order.
            foreach (SYREVIA.Core.Shared.Models.TStatusStackAction action in actionList)
            {
                potentialActions.Add(
                    new PotentialActionSourceAndWidth()
                    {
                        Source = StatusStackHelper.PotentialActionSource.StatusStack,
                        Action = SYREVIA.Core.Shared.Models.TStatusStackAction.DeepCopy(action),
                        Width = 0
                    });
            }

            // Persisted widths are applied to the new entries by ref before the buttons are built.
            Shared.SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_GetWidths(ref potentialActions);

            Device.BeginInvokeOnMainThread(() =>
            {
                // buildingActionButtons is true only while BuildButtons runs, and finally clears
                // it even if building throws.
                buildingActionButtons = true; //We need to ignore construction triggered size mangling via triggers
                try
                {
                    BuildButtons();
                }
                finally
                {
                    buildingActionButtons = false;
                }
            });
        }

        /// <summary>
        /// Callback for a failed validation: the profile settings are re-read first, then the
        /// buttons are rebuilt.
        /// </summary>
        private void ActionResValidationFailed(System.Object sender, EventArgs e)
        {
            //Recalc and refresh top buttons
            DisplayProfileUI();
            ShowAvailableStatusStackActions();
        }

        /// <summary>
        /// Callback for a reload: the entity is reloaded before the actions are rebuilt, so
        /// conditions are tested against the fresh item.
        /// </summary>
        private void ActionResReloadList(System.Object sender, EventArgs e)
        {
            LoadEntityAndDisplayDetails(); //Base on object type

            ShowAvailableStatusStackActions();
        }

        /// <summary>
        /// Once an action has opened another screen, HandleActionMenuItem ignores later clicks;
        /// this handler only sets the flag.
        /// </summary>
        private void ActionResStartedScreen(object sender, EventArgs e)
        {
            PreventTimerAndScreenTransitionButtonClicks = true;
        }

        /// <summary>
        /// Runs the action at a 1-based position in potentialActions through the validate-then-act
        /// helper. A started screen, the click debounce, a closing screen, a due blocking alert or
        /// an empty list each end the call without running anything.
        /// </summary>
        private void HandleActionMenuItem(int actionIndex)
        {
            if (PreventTimerAndScreenTransitionButtonClicks)
            {
                return;
            }

            if (!CanClick(ref NextButtonClickTime))
            {
                return;
            }
            // The next click is pushed one second ahead before the later guards, so a click
            // stopped by an alert or an empty list still uses up the debounce.
            NextButtonClickTime = DateTime.Now.AddSeconds(1);

            if (__screenClosing)
                return;

            // The alert checks run on every click, so a break or GPS alert can appear and block at
            // the moment an action is tried.
            if (CheckImportantBlockingAlerts())
            {
                _NextAlertCheckTime = DateTime.Now; //next time on timer may not go negative so have set again
                return;
            }


            if (potentialActions == null || potentialActions.Count == 0)
                return;

            // Example: a button with StyleId "2" passes actionIndex 2 and runs
            // potentialActions[1].
            SYREVIA.Core.Shared.Models.TStatusStackAction actionItem = potentialActions[actionIndex - 1].Action;

            string jmType, jmStatus;
            ThingHelper.GetJMTypeAndStatus(ref thing, MainPathItem, out jmType, out jmStatus);

            List<ThingToValidateAndActionItem> actionThings = new List<ThingToValidateAndActionItem>();
            List<UIDSTrackedControl> UICodeToClose = null;

            // A single item is passed: the current thing, the chosen action, and the thing's type
            // and status next to the start arguments' type, status and action. The callbacks given
            // to the helper let it rebuild the buttons, reload the entity or block further clicks.
            actionThings.Add(new ThingToValidateAndActionItem(ref thing, ref actionItem, MainPathItem, 1, 1, false, "SharedBasicDetailsPage:HandleActionMenuItem()", jmType, jmStatus, actionItem.name, JM5StartArgs.JMType, JM5StartArgs.JMStatus, JM5StartArgs.JMAction));
            StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, ReceivedJM5Closed, ActionResValidationFailed, ActionResReloadList, ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut, ref UICodeToClose, actionThings);
            // The debounce restarts after the helper returns, so the one second counts from the
            // end of the call rather than from the click.
            NextButtonClickTime = DateTime.Now.AddSeconds(1);
        }

        /// <summary>
        /// Reads the current profile into RequireGPS, UseBreakAlerts and the home button
        /// visibility, and expires old alerts. Both flags are cleared first, so they stay off while
        /// WorkflowSettings has not arrived or the profile is unknown.
        /// </summary>
        private void DisplayProfileUI()
        {
            if (__screenClosing)
                return;

            RequireGPS = false;
            UseBreakAlerts = false;


            lock (Shared.SingletonSharedData.Instance.lockVersions)
            {
                if (Shared.SingletonSharedData.Instance.WorkflowSettings != null)
                {//not yet arrived
                    SYREVIA.Core.Shared.Models.TProfileSettings profile = Shared.SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(Shared.SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                    // For an unknown profile, a long alert is shown and the method returns from
                    // inside the lock, leaving imageHome as it was.
                    if (profile == null)
                    {
                        Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LongAlert("Profile [" + Shared.SingletonSharedData.Instance.Locked_Get(SDString.Profile) + "] does not exist", 0);
                        return; //Dont updat show home button etc
                    }
                    //Show secondary UI (but dont uncheck any controls prohibited by urgent alerts):
                    profileShowHomeButton = profile.HomeButton;
                    if (profile.RequireGPS)
                        RequireGPS = true;

                    if (profile.UseBreakAlerts)
                        UseBreakAlerts = true;



                    // Expiry runs on each call, and a short notice reports the count only when at
                    // least one alert expired, for example "Expired 3 alerts".
                    int newLastExpiredAlertCount = Shared.DAL.ExpireAlerts();
                    if (newLastExpiredAlertCount > 0)
                        Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().ShortAlert(string.Format("Expired {0} alerts",newLastExpiredAlertCount),0);
                }
            }
            // While WorkflowSettings is still null, this applies the previous
            // profileShowHomeButton value.
            imageHome.IsVisible = profileShowHomeButton;
        }
    }
}
