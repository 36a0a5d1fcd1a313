/*
 * Handles the list page's alert popup buttons, barcode scans, comms and GPS status icons, and the
 * callbacks StatusStackHelper calls when a launched form closes. An alert button either settles a
 * GPS or break alert on the spot, or wraps its action under an alert-marked name and passes it to
 * StatusStackHelper.ValidateFirstAndDoActionAgainstList. When that form closes, ReceivedJM5Closed
 * hands this page's callbacks to Shared_ReceivedJM5Closed, and JM5FormResultGetHiddenAction splits
 * the marked name to find the alert and button again. A barcode scan selects the matching row and
 * writes its fields to SingletonSharedData's global variable caches.
 * PreventTimerAndScreenTransitionButtonClicks is set when the screen backs out or Home is pressed,
 * and is cleared on refresh.
 */
using Autofac;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    public partial class SharedListPage : JMBasePage
    {
        #region Events
        private void Alert_Button_Clicked(object sender, EventArgs e)
        {
            // Nothing happens while no alert is showing. Each path below that acts hides
            // popupAlert and clears AlertCurrentlyDisplayed before it returns.
            if (AlertCurrentlyDisplayed == null)
            {
                return;
            }

            // Only the first button can take the special path. A special first button on an alert
            // that is neither the GPS alert nor a break alert falls through and does nothing,
            // because the else branch is never reached for it.
            if (sender == Alert_Button_1 && AlertCurrentlyDisplayed.Button1.IsSpecial)
            {
                if (AlertCurrentlyDisplayed.EntityId == Constants.GPSRequiredAlertID)
                {
                    // The alert is hidden, deleted from shared data and cleared before the device
                    // location settings are opened.
                    if (ContainerConfig.DeviceType == PlatformDeviceType.iOS)
                    {
                        popupAlert.IsVisible = false;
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
                    return;
                }
                else if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID || AlertCurrentlyDisplayed.EntityId == Constants.BreakRequiredAlertID)
                {
                    // The acknowledgement is logged as VIOLATION or REMINDER, depending on which
                    // break alert is showing, together with the app version, OS version and device
                    // type.
                    AlertHelper.QueueBreakMessage("breakinfo", "OK",
                        AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER",
                        "Pressed OK button",
                        DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), ContainerConfig.DeviceType.ToString());

                    // Acknowledgement flags are stored per value of SDString.IDs: for id X the key
                    // is "BREAKACKNOWLEDGED_X". Both kinds of break alert delete the
                    // required-break alert; only a violation also sets its own flag and deletes
                    // the violation alert.
                    string id = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + id, TCoreRoutines.AsString(true), false);
                    SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

                    if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID)
                    {
                        SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + id, TCoreRoutines.AsString(true), false);
                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
                    }
                    popupAlert.IsVisible = false;
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                    return;
                }
            }
            else
            {
                TStatusStackAction action = null;
                // A sender that matches none of the three buttons leaves action null and takes the
                // dismiss path below.
                if (sender == Alert_Button_1)
                {
                    action = AlertCurrentlyDisplayed.Button1.Action;
                }
                else if (sender == Alert_Button_2)
                {
                    action = AlertCurrentlyDisplayed.Button2.Action;
                }
                else if (sender == Alert_Button_3)
                {
                    action = AlertCurrentlyDisplayed.Button3.Action;
                }
                // A button with no action only dismisses the alert. This path also removes the
                // alert from the database, while the special paths above only delete it from
                // shared data.
                if (action == null)
                {
                    popupAlert.IsVisible = false;
                    DAL.RemoveJMAlertFromDB(AlertCurrentlyDisplayed.EntityId);
                    SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                    AlertCurrentlyDisplayed = null;
                    return;
                }
                // The alert id is placed in the global cache and packed into the action name as
                // prefix|name|id. JM5FormResultGetHiddenAction splits on '|' and reads fields 1
                // and 2, so a '|' inside the original action name would shift those fields.
                SingletonSharedData.Instance.globalVariableCache["ALERTENTITYID"] = AlertCurrentlyDisplayed.EntityId;
                action.name = Constants.JM5ALERTACTION_NAME + "|" + action.name + "|" + AlertCurrentlyDisplayed.EntityId;
                action.DisplayName = AlertCurrentlyDisplayed.EntityId;
                // No back or cancel flow is set on the wrapped action.
                action.BackFlowType = StatusStackBackFlowType.None;
                action.CancelFlowType = StatusStackBackFlowType.None;

                Thing thing = null;
                // The alert's linked thing is loaded from the database only when ThingEntityId is
                // set. Otherwise, or when no row is found, the action runs with a null thing.
                if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.ThingEntityId))
                {
                    DBThing dbthing = DAL.GetDBThingFromDB(AlertCurrentlyDisplayed.ThingEntityId);
                    if (dbthing != null)
                    {
                        thing = new Thing(dbthing);
                    }
                }

                // The single action is wrapped as a one-item list with a fresh JMPathItem, because
                // the helper validates and runs a list of items.
                List<ThingToValidateAndActionItem> ItemsToValidateAndAction = new List<ThingToValidateAndActionItem>();
                List<UIDSTrackedControl> FocusTarget = null;
                JMPathItem pi = new JMPathItem();
                ItemsToValidateAndAction.Add(new ThingToValidateAndActionItem(ref thing, ref action, pi,
                    1, 1, false,
                    "SharedListPage:Alert_Button_Clicked()", "", "", action.name, "",
                    "", ""));

                // The popup is cleared before the helper starts, but the alert is not deleted on
                // this path. That lets JM5FormResultGetHiddenAction still find it by id when the
                // launched form closes.
                popupAlert.IsVisible = false;
                AlertCurrentlyDisplayed = null;

                StatusStackHelper.ValidateFirstAndDoActionAgainstList(
                    this, JM5StartArgs,
                    OnJM5FormClose, ReceivedJM5Closed,
                    ActionResValidationFailed,
                    ActionResReloadList,
                    ActionResStartedScreen,
                    JM5ReceivedClose_ScreenWillBackOut,
                    ref FocusTarget,
                    ItemsToValidateAndAction);

                return;
            }
        }

        /// <summary>
        /// A scan is ignored when it is blank, when no selectBarcodePaths were passed, or when the
        /// list or view model is not ready. Only the first passed path is used for matching.
        /// </summary>
        public void OnBarcode(string barcode, bool playOKBeep)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            if (passed_selectBarcodePaths == null || passed_selectBarcodePaths.Length == 0)
            {
                return;
            }

            if (ListView_list_things.ItemsSource == null)
            {
                return;
            }

            if (viewModel == null)
            {
                return;
            }

            // The work runs on the main thread because it changes the list selection. Rows are
            // tested in order and the loop stops at the first match, so SelectedIndices holds at
            // most that one row, even in multi-select mode.
            Device.BeginInvokeOnMainThread(() =>
            {
                bool found = false;
                bool foundStatusOk = false;
                for (int rowIndex = 0; rowIndex < viewModel.Items.Count; rowIndex++)
                {
                    List<int> barcodePairIndexes = new List<int>();
                    bool consumed = false;
                    ListItem_ThingType1 thing;
                    if (StatusStackHelper.DoesLineMatchListSearchPath(passed_selectBarcodePaths[0], barcode, "selectBarcodePaths", 0, ref consumed, ref barcodePairIndexes, out thing, viewModel.Items, rowIndex, true))
                    {
                        found = true;
                        SelectedIndices.Clear();
                        SelectedIndices.Add(rowIndex);
                        ListView_list_things.SelectedItem = thing;
                        var cell = ListView_list_things.TemplatedItems[rowIndex];

                        // A matched row counts as usable only when it has neither a
                        // TimeActionError nor a ConnectError. A matched row with an error stays
                        // selected, but it leads to the warning below and nothing is published.
                        if (string.IsNullOrEmpty(thing.TimeActionError) && string.IsNullOrEmpty(thing.ConnectError))
                        {
                            foundStatusOk = true;
                        }

                    }
                    if (found)
                    {
                        break;
                    }
                }
                // Both failures are reported as WARN and shown to the user, and they return before
                // any cache values are written.
                if (!foundStatusOk)
                {
                    if (found)
                    {
                        global::SYREVIA.Core.Shared.JMErrorReporting.JMErrorReporter.ReportMessage("WARN", "SharedListPage.OnBarcode(): barcode found but status stack selections failed", "SHAREDLISTPAGE");
                        DependencyService.Get<IDS_SYREVIA>().ShortAlert("Unable to find selection(s) because some status stack selections for the list failed", 0D);
                    }
                    else
                    {
                        global::SYREVIA.Core.Shared.JMErrorReporting.JMErrorReporter.ReportMessage("WARN", "SharedListPage.OnBarcode():barcode not found", "SHAREDLISTPAGE");
                        DependencyService.Get<IDS_SYREVIA>().ShortAlert("Unable to find selection(s) which match the barcode", 0D);
                    }
                    return;
                }

                // In single-select mode the selected row's type, status, entity id and action text
                // are stored as they are. In multi-select mode they are comma-joined: rows of type
                // "A" and "B" give "A,B". The action texts are stored as a string array instead.
                if (!passed_multiSelect)
                {
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeJMType1"] = viewModel.Items[SelectedIndices[0]].jmtype;
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeJMStatus"] = viewModel.Items[SelectedIndices[0]].jmstatus;
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeEntityID"] = viewModel.Items[SelectedIndices[0]].EntityId;
                    SingletonSharedData.Instance.globalVariableCacheString["__UISelectBarcodeString"] = viewModel.Items[SelectedIndices[0]].actionText;
                }
                else
                {
                    List<string> SelectedTypes = new List<string>();
                    List<string> SelectedStatuses = new List<string>();
                    List<string> SelectedEntityIDs = new List<string>();
                    List<string> SelectedActionStrings = new List<string>();
                    foreach (int n in SelectedIndices)
                    {
                        SelectedTypes.Add(viewModel.Items[n].jmtype);
                        SelectedStatuses.Add(viewModel.Items[n].jmstatus);
                        SelectedEntityIDs.Add(viewModel.Items[n].EntityId);
                        SelectedActionStrings.Add(viewModel.Items[n].actionText);
                    }
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeJMType1"] = string.Join(",", SelectedTypes);
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeJMStatus"] = string.Join(",", SelectedStatuses);
                    SingletonSharedData.Instance.globalVariableCache["__UISelectBarcodeEntityID"] = string.Join(",", SelectedEntityIDs);
                    SingletonSharedData.Instance.globalVariableCacheString["__UISelectBarcodeString"] = SelectedActionStrings.ToArray();
                }

                // A successful scan shows the configured scan-OK alert text when playOKBeep is
                // true; otherwise the device gives a long vibration.
                if (playOKBeep)
                {
                    DependencyService.Get<IDS_SYREVIA>().ShortAlert(SingletonSharedData.Instance.Locked_Get(SDString.BarcodeScanOKAlert), 0D);
                }
                else
                {
                    DependencyService.Get<IDS_SYREVIA>().LongVibrate();
                }
}
                );
        }
        #endregion

        #region Privates
        /// <summary>
        /// Returns the first passed entity id that exists in the database and skips ids with no
        /// row. With no ids, it returns the first thing from the type and status filter query. It
        /// returns null when nothing is found.
        /// </summary>
        private Thing GetFirstThingFromPassedEntityIDs()
        {
            Thing thing = null;
            if (passed_entityIDs != null && passed_entityIDs.Length > 0)
            {
                foreach (var eid in passed_entityIDs)
                {
                    if (thing == null)
                    {
                        DBThing dbthing = DAL.GetDBThingFromDB(eid);
                        if (dbthing != null)
                        {
                            thing = new Thing(dbthing);
                        }
                    }
                }
            }
            else
            {
                //no entity ids passed, send first from filter types
                IEnumerable<DBThing> things = DAL.GetThingsInDB(passed_jmTypesFilter, passed_notJMTypesFilter, passed_jmStatusesFilter, passed_notJMStatusesFilter);
                foreach (var dbthing in things)
                {
                    if (thing == null)
                    {
                        thing = new Thing(dbthing);
                    }
                }
            }

            return thing;
        }

        /// <summary>
        /// The screen type is Level2ListViaProfile1Thing only when a profile was passed and
        /// passed_mainscreenrowindex is not -1; otherwise it is Level2List1Thing. The thing and
        /// path item start empty and are passed by reference, together with potentialActions.
        /// </summary>
        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            Thing thing = null;
            JMPathItem pathItem = new JMPathItem();

            StatusStackHelper.Shared_ReceivedJM5Closed(
                sender, e,
                this,
                !string.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex != -1 ? StatusStackHelper.JMScreenTypes.Level2ListViaProfile1Thing : StatusStackHelper.JMScreenTypes.Level2List1Thing,
                JM5StartArgs,
                OnJM5FormClose,
                HandlePhotoDrawResponse,
                JM5FormResultGetHiddenAction,
                JM5ReceivedClose_DoRefresh,
                JM5ReceivedClose_ScreenWillBackOut,
                JM5FormGetSingleMainThing,
                JM5FormGetMultipleSelectedThings,
                ref potentialActions,
                ref thing,
                ref pathItem,
                passed_multiSelect,
                logTag,
                "SharedListPage:ReceivedJM5Closed(): ");
        }

        private void HandlePhotoDrawResponse(object sender)
        {

        }

        private void JM5FormResultGetHiddenAction(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing_, ref bool overrideThing)
        {
            // Only names that start with the alert-action prefix are handled. Any other name
            // leaves action null and overrideThing unchanged.
            action = null;
            if (!string.IsNullOrEmpty(JMAction) && JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
            {
                overrideThing = true;
                // For a name of the form prefix|Approve|A1, the alert A1 is looked up and the
                // first button whose action is named Approve is deep-copied.
                var split = JMAction.Split('|');
                var ActionName = split[1];
                var AlertV1ID = split[2];

                AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(AlertV1ID);
                if (alert != null)
                {
                    if (alert.Button1 != null && alert.Button1.Action != null && alert.Button1.Action.name == ActionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button1.Action);
                    }
                    else if (alert.Button2 != null && alert.Button2.Action != null && alert.Button2.Action.name == ActionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button2.Action);
                    }
                    else if (alert.Button3 != null && alert.Button3.Action != null && alert.Button3.Action.name == ActionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button3.Action);
                    }
                }
                // The thing is replaced only when a button action was found and the alert's linked
                // thing exists in the database. Otherwise thing_ keeps the value passed in, even
                // though overrideThing has been set.
                if (action != null && !string.IsNullOrEmpty(alert.ThingEntityId))
                {
                    DBThing dbthing;
                    dbthing = DAL.GetDBThingFromDB(alert.ThingEntityId);
                    if (dbthing != null)
                    {
                        thing_ = new Thing(dbthing);
                    }
                }
            }
        }

        private void JM5ReceivedClose_ScreenWillBackOut(object sender)
        {
            // Marks the screen as closing and blocks timer and transition clicks while it backs
            // out.
            __screenClosing = true;
            PreventTimerAndScreenTransitionButtonClicks = true;
        }

        private void JM5ReceivedClose_DoRefresh(object sender)
        {
            // Clears the click block. The list reload is queued to the main thread, so
            // ResumeTimerAndRunASAP may be called before the reload has run.
            PreventTimerAndScreenTransitionButtonClicks = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                ReloadListAndEnableDataRefresh();
            });
            ResumeTimerAndRunASAP();
        }

        private void JM5FormGetSingleMainThing(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            // Adds only the row at _SelectedItemIndex. With no selection (-1), ThingItems is left
            // unchanged; mainThing and mainPathItem are never touched.
            if (_SelectedItemIndex != -1 && viewModel != null && viewModel.Items != null)
            {
                ListItem_ThingType1 lit = viewModel.Items.ElementAt(_SelectedItemIndex);
                ThingHelper.AddSingleThingRow(ref ThingItems, lit.EntityId, new JMPathItem(lit));
            }
        }

        private void JM5FormGetMultipleSelectedThings(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            // Adds one row for each index in SelectedIndices.
            if (viewModel != null && viewModel.Items != null)
            {
                ThingHelper.AddThingRows_FromType1(ref ThingItems, viewModel, SelectedIndices);
            }
        }

        private void ShowCommsGPSIcons()
        {
            // Each icon's StyleId holds the text shown when it is tapped: the failure reason on a
            // "No" icon, or the connection type on the comms "Yes" icon.
            IJM5Service Svc = ContainerConfig.Container.Resolve<IJM5Service>();

            string reason = "";

            // Without a configuration both pairs show "No", and no connection or location check is
            // made.
            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                reason = "No configuration";
                imageCommsNo.StyleId = reason;
                imageCommsNo.IsVisible = true;
                imageCommsYes.StyleId = reason;
                imageCommsYes.IsVisible = false;
                imageGPSNo.StyleId = reason;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = reason;
                imageGPSYes.IsVisible = false;
                return;
            }

            string connectionType = "";
            // Connectivity is checked against the configured API base URI. The connection type it
            // reports is shown on tap, or is appended to the failure reason.
            if (Svc.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out connectionType))
            {
                imageCommsNo.StyleId = "";
                imageCommsYes.IsVisible = true;
                imageCommsYes.StyleId = connectionType;
                imageCommsNo.IsVisible = false;
            }
            else
            {
                reason = "No connection. " + connectionType;
                imageCommsNo.StyleId = reason;
                imageCommsNo.IsVisible = true;
                imageCommsNo.StyleId = reason;
                imageCommsYes.IsVisible = false;
            }
            // A location update is forced before the recency check. The 300 passed to
            // Locked_LocationIsRecent goes with the five-minute wording of the failure message.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();
            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300))
            {
                imageGPSNo.StyleId = "";
                imageGPSYes.IsVisible = true;
                imageGPSYes.StyleId = "";
                imageGPSNo.IsVisible = false;
            }
            else
            {
                reason = "GPS is older than 5 minutes";
                imageGPSNo.StyleId = reason;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = reason;
                imageGPSYes.IsVisible = false;
            }
        }

        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {
            // A tap shows the icon's stored reason or connection type, if there is one, and then
            // re-runs the status check on the main thread.
            string reasonOrType = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(reasonOrType))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(reasonOrType, 0D);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            // Works the same way as the comms icon, but is wired to the GPS icons.
            string reasonOrType = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(reasonOrType))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(reasonOrType, 0D);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnHomeImageButtonPressed(object sender, System.EventArgs e)
        {
            if (this.OnJM5FormClose != null)
            {
                // The flag set below makes a repeated press return at once until
                // JM5ReceivedClose_DoRefresh clears it.
                if (PreventTimerAndScreenTransitionButtonClicks)
                {
                    return;
                }

                PreventTimerAndScreenTransitionButtonClicks = true;
                // Closes the flow with a Procedure back flow and a result that is not OK. A
                // missing close handler throws instead.
                OnJM5FormClose(this, new JM5FormResultEventArgs()
                {
                    FromProcess = JM5StartArgs.ThisProcess,
                    BackFlowType = StatusStackBackFlowType.Procedure,
                    ResultIsOK = false,
                });
            }
            else
            {
                throw new ApplicationException("SharedListPage:OnHomeImageButtonPressed(): OnJM5FormClose not assigned");
            }
        }
        #endregion
    }
}
