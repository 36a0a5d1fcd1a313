/*
 * Keeps the shared list page's rows and its break and GPS alerts in step with shared state.
 * LoadType1AdapterItems reads Things from the data layer and builds one row per Thing or per array
 * entry. It filters, sorts and groups the rows under header rows, restores the earlier selection
 * by entity ID, and refreshes the status line through UpdateCount. CheckBreakAlert and
 * CheckGPSRequired create or delete alerts in SingletonSharedData from persisted break times and
 * the GPS state, hide the popup when the alert it shows is removed, and report whether an alert is
 * already due. DisplayProfileUI sets the RequireGPS and UseBreakAlerts flags those checks read,
 * and DisableListDataRefresh holds off reloads while a started screen is active.
 */
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.ViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    public partial class SharedListPage : JMBasePage
    {
        /// <summary>
        /// Deletes both break alerts once either exists, for use whenever break tracking no longer
        /// applies. If the popup is showing one of them, the popup is hidden and cleared and the
        /// next-check time is pulled back to now, as every path in this file does after removing or
        /// replacing a displayed alert.
        /// </summary>
        private void CheckAndRemoveBreakAlerts()
        {
            // Both IDs are deleted even if only one was present; the check only avoids touching
            // the popup when neither alert exists.
            if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID) || SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakViolationAlertID))
            {
                SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);
                SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);

                // Both helpers are tried because either break alert may be the one on screen; they
                // take the displayed alert by ref.
                if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) ||
                    AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                {
                    this.popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;
                    _NextAlertCheckTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Brings the break-required and break-violation alerts in line with the persisted break
        /// times for the current break key. Returns true when either alert's TimeUTC has been
        /// reached, so the caller knows an alert is due now. Every persisted variable is suffixed
        /// with the value read from SDString.IDs, so the times stored under one key never affect
        /// another.
        /// </summary>
        private bool CheckBreakAlert()
        {
            bool toExpire = false;

            // With no key there are no break variables to read, so any leftover break alerts are
            // removed and nothing is reported as due.
            string breakProc = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            if (String.IsNullOrEmpty(breakProc))
            {
                CheckAndRemoveBreakAlerts();
                return false;
            }

            string breakCompletionString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + breakProc);
            // Times are stored in script format and forced to UTC kind so they compare correctly
            // with DateTime.UtcNow below.
            DateTime breakCompletionBefore = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakCompletionString), DateTimeKind.Utc);

            // Break alerts switched off by the profile, or a completion time before 1 Jan 2000,
            // mean no break is being tracked. The stored break times are then blanked and both
            // acknowledgements are reset to false, so a later break starts from a clean state. The
            // reset runs only when a completion string was stored, which avoids needless writes.
            if (!UseBreakAlerts || breakCompletionBefore < new DateTime(2000, 1, 1))
            {
                if (!String.IsNullOrEmpty(breakCompletionString))
                {
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKWARNINGTIME_UTC_" + breakProc, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + breakProc, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + breakProc, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + breakProc, "false", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + breakProc, "false", false);
                }

                CheckAndRemoveBreakAlerts();
            }
            else
            {
                string breakViolationString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + breakProc);
                string breakWarningString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKWARNINGTIME_UTC_" + breakProc);
                DateTime breakViolation = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakViolationString), DateTimeKind.Utc);
                DateTime breakWarning = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakWarningString), DateTimeKind.Utc);

                DateTime dtUTCNow = DateTime.UtcNow;

                bool breakViolationAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + breakProc));
                bool breakAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKACKNOWLEDGED_" + breakProc));

                // Acknowledging the violation implies the earlier warning is acknowledged too, so
                // a violation acknowledgement on its own suppresses both alerts.
                if (breakViolationAcknowledged)
                {
                    breakAcknowledged = true;
                }

                // Acknowledged alerts are deleted rather than kept up to date; the violation alert
                // is deleted only when the violation itself was acknowledged.
                if (breakAcknowledged)
                {
                    if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID))
                    {
                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

                        if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                        {
                            this.popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                            _NextAlertCheckTime = DateTime.Now;
                        }
                    }

                    if (breakViolationAcknowledged)
                    {
                        if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakViolationAlertID))
                        {
                            SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);

                            if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                            {
                                this.popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                                _NextAlertCheckTime = DateTime.Now;
                            }
                        }
                    }
                }
                else
                {
                    // Once the violation time has passed, the required-break warning is no longer
                    // relevant and is removed, leaving only the violation alert handled below.
                    // Example: a violation at 14:00 UTC with now at 14:05 removes the required
                    // alert.
                    if (breakViolation < dtUTCNow)
                    {
                        if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID))
                        {
                            SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

                            if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                            {
                                this.popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                                _NextAlertCheckTime = DateTime.Now;
                            }
                        }
                    }
                    else
                    {
                        // The stored alert is replaced when it is missing, when its
                        // OriginalTimeUTC differs from the persisted warning time, or when it has
                        // expired. Otherwise it is kept and only checked for being due.
                        AlertV1 breakRequiredAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);
                        if (breakRequiredAlert == null || breakRequiredAlert.OriginalTimeUTC != breakWarning || breakRequiredAlert.ExpiryUTC < dtUTCNow)
                        {
                            breakRequiredAlert = null;
                            AlertV1 breakRequiredAlertNew = AlertHelper.AlertBreakRequired(breakCompletionBefore.AddYears(1), breakWarning, breakViolation, "", "");
                            // The new alert overwrites any stored alert with the same ID, and the
                            // popup is hidden so an outdated copy is not left on screen.
                            SingletonSharedData.Instance.Locked_SetAlert(breakRequiredAlertNew);
                            this.popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                            _NextAlertCheckTime = DateTime.Now;

                            // A freshly built alert whose TimeUTC is already past is reported as
                            // due straight away.
                            if (breakRequiredAlertNew.TimeUTC <= dtUTCNow)
                            {
                                toExpire = true;
                            }
                        }
                        else if (breakRequiredAlert.TimeUTC <= dtUTCNow)
                        {
                            toExpire = true;
                        }
                    }
                }

                // The violation alert is kept up to date whenever it is unacknowledged, even
                // before the violation time. It is checked the same way as the required alert,
                // comparing OriginalTimeUTC with the persisted violation time.
                if (!breakViolationAcknowledged)
                {
                    AlertV1 breakViolationAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakViolationAlertID);
                    if (breakViolationAlert == null || breakViolationAlert.OriginalTimeUTC != breakViolation || breakViolationAlert.ExpiryUTC < dtUTCNow)
                    {
                        breakViolationAlert = null;
                        AlertV1 breakViolationAlertNew = AlertHelper.AlertBreakViolation(breakCompletionBefore.AddYears(1), breakViolation, breakViolation, "", "");
                        SingletonSharedData.Instance.Locked_SetAlert(breakViolationAlertNew);

                        this.popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now;

                        if (breakViolationAlertNew.TimeUTC <= dtUTCNow)
                        {
                            toExpire = true;
                        }
                    }
                    else if (breakViolationAlert.TimeUTC <= dtUTCNow)
                    {
                        toExpire = true;
                    }
                }
            }

            // True if any alert handled in this call was due; false otherwise, including whenever
            // break tracking is off.
            return toExpire;
        }

        /// <summary>
        /// When the profile requires GPS, keeps a GPS-required alert present while the device
        /// reports GPS disabled and removes it otherwise. Returns true while GPS is off. A null
        /// from IsGPSEnabled (state unknown) falls to the else branch and removes the alert.
        /// </summary>
        private bool CheckGPSRequired()
        {
            bool toExpire = false;
            if (RequireGPS)
            {
                bool? isGPSEnabled = DependencyService.Get<IDS_ServicesControl>().IsGPSEnabled();
                if (isGPSEnabled.HasValue && !isGPSEnabled.Value)
                {
                    toExpire = true;

                    // While the next-check time is still DateTime.MinValue, an alert left over
                    // from earlier is dropped, and hidden if it is shown, so that the alert is
                    // built fresh below.
                    if (_NextAlertCheckTime == DateTime.MinValue && SingletonSharedData.Instance.Locked_HasAlert(Constants.GPSRequiredAlertID))
                    {
                        if (AlertCurrentlyDisplayed != null && AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                        {
                            this.popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                        }

                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.GPSRequiredAlertID);
                    }

                    // The alert is created only when absent, so repeat calls while GPS stays off
                    // leave the existing alert and the next-check time alone.
                    if (!SingletonSharedData.Instance.Locked_HasAlert(Constants.GPSRequiredAlertID))
                    {
                        AlertV1 gpsRequiredAlert = AlertHelper.AlertGPSRequired();
                        SingletonSharedData.Instance.Locked_SetAlert(gpsRequiredAlert);

                        _NextAlertCheckTime = DateTime.Now;
                    }
                }
                else
                {
                    if (AlertCurrentlyDisplayed != null && AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        this.popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                    }

                    SingletonSharedData.Instance.Locked_DeleteAlert(Constants.GPSRequiredAlertID);
                }
            }

            return toExpire;
        }

        /// <summary>
        /// Reads the current profile's settings and applies them to this page: the home button, the
        /// GPS and break-alert flags read by CheckGPSRequired, CheckBreakAlert and UpdateCount, and
        /// a pass of DAL.ExpireAlerts. Does nothing once the screen is closing.
        /// </summary>
        private void DisplayProfileUI()
        {
            if (__screenClosing)
            {
                return;
            }

            // Both flags start false, so a missing WorkflowSettings or profile leaves GPS checks
            // and break alerts switched off.
            RequireGPS = false;
            UseBreakAlerts = false;

            // WorkflowSettings is read under lockVersions, the lock this code holds whenever it
            // reads the shared settings and status stack.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    TProfileSettings profile = SingletonSharedData.Instance.WorkflowSettings.LoginSetings
                                                .ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));

                    // An unknown profile name is reported to the user and the method returns
                    // early, so imageHome keeps its earlier visibility.
                    if (profile == null)
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert("Profile [" + SingletonSharedData.Instance.Locked_Get(SDString.Profile) + "] does not exist", 0);
                        return;
                    }

                    this.profileShowHomeButton = profile.HomeButton;

                    if (profile.RequireGPS)
                    {
                        RequireGPS = true;
                    }

                    if (profile.UseBreakAlerts)
                    {
                        UseBreakAlerts = true;
                    }

                    // Expired alerts are cleared whenever the profile is applied; the user sees a
                    // short notice only when at least one was removed.
                    int iExp = DAL.ExpireAlerts();
                    if (iExp > 0)
                    {
                        DependencyService.Get<IDS_SYREVIA>().ShortAlert($"Expired {iExp} alerts", 0);
                    }
                }
            }

            this.imageHome.IsVisible = this.profileShowHomeButton;
        }

        /// <summary>
        /// Callbacks handed to StatusStackHelper.ValidateFirstAndDoActionAgainstList from a list
        /// tap. When validation fails, the profile is applied again and the action buttons are
        /// redrawn with no clicked action.
        /// </summary>
        private void ActionResValidationFailed(object sender, EventArgs e)
        {
            DisplayProfileUI();
            ShowAvailableStatusStackActions(false);
        }

        private void ActionResReloadList(object sender, EventArgs e)
        {
            ReloadList();
        }

        /// <summary>
        /// When the action opens another screen, timer and transition clicks are blocked and list
        /// refresh is suspended until ReloadListAndEnableDataRefresh lifts it.
        /// </summary>
        private void ActionResStartedScreen(object sender, EventArgs e)
        {
            PreventTimerAndScreenTransitionButtonClicks = true;
            DisableListDataRefresh = true;
        }

        /// <summary>
        /// Counterpart to ActionResStartedScreen. It clears DisableListDataRefresh first, because
        /// ReloadList returns early while that flag is set.
        /// </summary>
        private void ReloadListAndEnableDataRefresh()
        {
            if (__screenClosing)
            {
                return;
            }
            DisableListDataRefresh = false;
            ReloadList();
        }

        private void ReloadList()
        {
            if (DisableListDataRefresh)
            {
                return;
            }

            // A list whose ItemsSource has not been bound yet is skipped.
            if (this.ListView_list_things.ItemsSource != null)
            {
                LoadType1AdapterItems();
            }
        }

        /// <summary>
        /// Rebuilds viewModel.Items from the data layer. It saves the selection as entity IDs,
        /// loads Things, turns them into rows, filters, sorts and inserts group headers. It then
        /// restores the selection and refreshes the action buttons and the status line. Selections
        /// are saved by EntityId rather than by index because header positions and row order can
        /// change between loads.
        /// </summary>
        private void LoadType1AdapterItems()
        {
            if (__screenClosing)
            {
                return;
            }

            if (DisableListDataRefresh)
            {
                return;
            }

            List<string> selIDs = new List<string>();
            // In single-select mode only the row at _SelectedItemIndex is saved; in multi-select
            // mode every row with IsSelected is saved. Nothing is saved when
            // RememberSelectedListItems is off, so the rebuilt list starts with no selection.
            if (RememberSelectedListItems)
            {
                if (!passed_multiSelect)
                {
                    if (_SelectedItemIndex != -1 && viewModel.Items != null)
                    {
                        ListItem_ThingType1 eSel = viewModel.Items.ElementAt(_SelectedItemIndex);
                        if (!String.IsNullOrEmpty(eSel.EntityId))
                        {
                            if (selIDs.IndexOf(eSel.EntityId) == -1)
                            {
                                selIDs.Add(eSel.EntityId);
                            }
                        }
                    }
                }
                else
                {
                    foreach (ListItem_ThingType1 item in viewModel.Items)
                    {
                        if (item.IsSelected)
                        {
                            selIDs.Add(item.EntityId);
                        }
                    }
                }
            }
            // The saved indices refer to the old list, so they are cleared before it is rebuilt.
            _SelectedItemIndex = -1;
            SelectedIndices.Clear();

            if (things != null)
            {
                things = null;
            }

            things = new List<Thing>();

            // An explicit list of entity IDs takes priority over the type and status filters; IDs
            // with no database record are skipped.
            if (passed_entityIDs != null && passed_entityIDs.Length > 0)
            {
                foreach (string id in passed_entityIDs)
                {
                    DBThing dbt = DAL.GetDBThingFromDB(id);
                    if (dbt != null)
                    {
                        things.Add(new Thing(dbt));
                    }
                }
            }
            else
            {
                List<DBThing> dbThings = DAL.GetThingsInDB(passed_jmTypesFilter, passed_notJMTypesFilter, passed_jmStatusesFilter, passed_notJMStatusesFilter).ToList();

                foreach (DBThing dbth in dbThings)
                {
                    things.Add(new Thing(dbth));
                }
            }

            // If none of the requested IDs was found, the page closes itself with a cancel result
            // instead of showing an empty list. __screenClosing and the click block are set first
            // so timers and taps stop acting on the page. Without a close handler the page has no
            // way to leave, so an exception is thrown.
            if (passed_entityIDs != null && passed_entityIDs.Length > 0 && things.Count == 0)
            {
                if (OnJM5FormClose != null)
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ListPage:LoadType1AdapterItems(): closing due to no Things length");
                    __screenClosing = true;
                    PreventTimerAndScreenTransitionButtonClicks = true;
                    OnJM5FormClose(this, new JM5FormResultEventArgs()
                    {
                        FromProcess = JM5StartArgs.ThisProcess,
                        BackFlowType = JM5StartArgs.CancelFlowType,
                        ResultIsOK = false
                    });
                    return;
                }
                else
                {
                    throw new ApplicationException("SharedListPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
                }
            }

            List<ListItem_ThingType1> list = new List<ListItem_ThingType1>();
            foreach (Thing th in things)
            {
                JToken localDataToCheck = null;

                // Chooses whether the row path is read from the Thing's local data or from its
                // main data.
                if (passed_rowPathIsLocalData)
                {
                    localDataToCheck = th.LocalData;
                }
                else
                {
                    localDataToCheck = th.Data;
                }

                string listNavPath = "";
                string propNavPath = "";
                bool typeStatusLocal = false;
                bool propertiesLocal = false;

                // In array mode one row is made per element at passed_rowPath, using 1-based
                // indices. For example, a count of 3 for row path P gives rows P[1], P[2] and
                // P[3], and overridden nav paths get the same index appended.
                if (passed_rowPathIsArray)
                {
                    int count = TCoreRoutines.Count(localDataToCheck, passed_rowPath);
                    for (int i = 0; i < count; i++)
                    {
                        // Paths supplied by the caller override the per-type paths from
                        // ThingSettings. Otherwise MainListNavAndPaths_For fills them in, and they
                        // stay empty with false flags when ThingSettings is null.
                        if (passed_overridePathAndIsLocal)
                        {
                            listNavPath = passed_typeStatusNavPath + String.Format("[{0}]", i + 1);
                            propNavPath = passed_propertiesNavPath + String.Format("[{0}]", i + 1);
                            typeStatusLocal = passed_typeStatusAreLocal;
                            propertiesLocal = passed_propertiesAreLocal;
                        }
                        else
                        {
                            lock (SingletonSharedData.Instance.lockVersions)
                            {
                                    if (SingletonSharedData.Instance.ThingSettings != null)
                                    {
                                        SingletonSharedData.Instance.ThingSettings.MainListNavAndPaths_For(th.JMType,
                                                                                            ref listNavPath,
                                                                                            ref propNavPath,
                                                                                            ref typeStatusLocal,
                                                                                            ref propertiesLocal);
                                    }
                            }
                        }

                        ListItem_ThingType1 item = new ListItem_ThingType1(
                                        th,
                                        passed_rowPath + String.Format("[{0}]", i + 1),
                                        listNavPath,
                                        propNavPath,
                                        typeStatusLocal,
                                        propertiesLocal,
                                        this.listType1RowBGColour,
                                        this.listType1RowSelectedBGColour);

                        // The type and status filters are applied again, this time to the type and
                        // status each row reports. This means a Thing loaded by ID can still be
                        // left out here.
                        if (Thing.Matches(item.JMType, item.JMStatus,
                                            passed_jmTypesFilter, passed_notJMTypesFilter, passed_jmStatusesFilter, passed_notJMStatusesFilter))
                        {
                            list.Add(item);
                        }
                    }
                }
                else
                {
                    // Non-array mode makes exactly one row per Thing, using passed_rowPath
                    // unchanged.
                    if (passed_overridePathAndIsLocal)
                    {
                        listNavPath = passed_typeStatusNavPath;
                        propNavPath = passed_propertiesNavPath;
                        typeStatusLocal = passed_typeStatusAreLocal;
                        propertiesLocal = passed_propertiesAreLocal;
                    }
                    else
                    {
                        lock (SingletonSharedData.Instance.lockVersions)
                        {
                            if (SingletonSharedData.Instance.ThingSettings != null)
                            {
                                SingletonSharedData.Instance.ThingSettings.MainListNavAndPaths_For(th.JMType,
                                                                                    ref listNavPath,
                                                                                    ref propNavPath,
                                                                                    ref typeStatusLocal,
                                                                                    ref propertiesLocal);
                            }
                        }
                    }

                    ListItem_ThingType1 item = new ListItem_ThingType1(
                                                        th,
                                                        this.passed_rowPath,
                                                        listNavPath,
                                                        propNavPath,
                                                        typeStatusLocal,
                                                        propertiesLocal,
                                                        listType1RowBGColour,
                                                        listType1RowSelectedBGColour);

                    if (Thing.Matches(item.JMType, item.JMStatus,
                                        passed_jmTypesFilter, passed_notJMTypesFilter, passed_jmStatusesFilter, passed_notJMStatusesFilter))
                    {
                        list.Add(item);
                    }
                }
            }

            // A header is inserted wherever GroupID differs from the previous row, so grouping
            // relies on the sort placing rows of one group next to each other. A group split into
            // two runs would get two headers.
            list.Sort();
            ListItem_ThingType1.GetGroupedList(list);

            viewModel.Items.Clear();

            // A starting value that differs from ordinary group IDs, so the first row opens a
            // group and gets a header. Example: group IDs A, A, B give the rows header A, A, A,
            // header B, B, with HeadersCount 2.
            string lastGroupID = "!@#$%^&*()";
            viewModel.HeadersCount = 0;
            foreach (ListItem_ThingType1 lit in list)
            {
                if (lit.GroupID != lastGroupID)
                {
                    lastGroupID = lit.GroupID;
                    // UpdateCount subtracts HeadersCount from the item count to get the number of
                    // data rows.
                    viewModel.HeadersCount++;

                    {
                        ListItem_ThingType1 item = new ListItem_ThingType1(lit.GroupText, this.listType1HeaderBGColour);
                        viewModel.Items.Add(item);
                    }
                }

                viewModel.Items.Add(lit);
            }

            // Single-select mode re-selects the first row whose EntityId matches the saved ID. If
            // that row is no longer listed, nothing is selected and _SelectedItemIndex stays -1.
            if (selIDs.Count > 0)
            {
                if (!passed_multiSelect)
                {
                    if (viewModel.Items != null)
                    {
                        int index = 0;
                        int selIndex = -1;
                        while (selIndex == -1 && index < viewModel.Items.Count)
                        {
                            if (viewModel.Items.ElementAt(index).EntityId == selIDs[0])
                            {
                                selIndex = index;
                                viewModel.Items[index].IsSelected = true;
                                _SelectedItemIndex = index;
                            }
                            else
                            {
                                index++;
                            }
                        }
                    }
                }
                else
                {
                    if (viewModel.Items != null)
                    {
                        // Multi-select mode marks every row whose ID was saved and rebuilds
                        // SelectedIndices from the new positions; _SelectedItemIndex is not used
                        // in this mode.
                        for (int i = 0; i < viewModel.Items.Count; i++)
                        {
                            if (selIDs.IndexOf(viewModel.Items[i].EntityId) != -1)
                            {
                                viewModel.Items[i].IsSelected = true;
                                SelectedIndices.Add(i);
                            }
                        }
                    }
                    _SelectedItemIndex = -1;
                }
            }

            ShowAvailableStatusStackActions(false);
            UpdateCount();
        }

        /// <summary>
        /// Writes the status line: a row count, or the selection count in multi-select mode,
        /// followed by the time left until the break violation when break alerts are on.
        /// </summary>
        private void UpdateCount()
        {
            string breakInfo = "";

            if (UseBreakAlerts)
            {
                string breakProc = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                string breakViolationString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + breakProc);

                if (!String.IsNullOrEmpty(breakViolationString))
                {
                    DateTime breakViolation = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakViolationString), DateTimeKind.Utc);
                    DateTime utcNow = DateTime.UtcNow;
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0);
                    // Nothing is shown once the violation time has passed. Example: a violation at
                    // 15:45 UTC with now at 13:20 UTC gives 02:25, so the line ends with 'BR:
                    // 02:25'.
                    if (utcNow >= breakViolation)
                    {
                        breakViolationString = "";
                    }
                    else
                    {
                        ts = breakViolation.Subtract(utcNow);
                        breakViolationString = ts.ToString("hh\\:mm");
                    }
                }
                else
                {
                    breakViolationString = "";
                }

                // The break part goes on its own line after the count.
                breakInfo = String.IsNullOrEmpty(breakViolationString) ? "" : "\r\nBR: " + breakViolationString;
            }

            string total = "";
            if (viewModel != null && viewModel.Items != null)
            {
                // Single-select mode counts items minus headers: 7 items with 2 headers gives
                // 'total: 5'. Multi-select mode counts non-header rows directly and switches to 'x
                // of y selected' once any row is selected, for example '2 of 5 selected'.
                if (!passed_multiSelect)
                {
                    total = String.Format("total: {0}", viewModel.Items.Count - viewModel.HeadersCount);
                }
                else
                {
                    int count = 0;
                    int selCount = 0;
                    for (int i = 0; i < viewModel.Items.Count; i++)
                    {
                        if (!viewModel.Items[i].IsHeader)
                        {
                            count++;
                            if (viewModel.Items[i].IsSelected)
                            {
                                selCount++;
                            }
                        }
                    }

                    if (selCount > 0)
                    {
                        total = String.Format("{0} of {1} selected", selCount, count);
                    }
                    else
                    {
                        total = String.Format("total: {0}", count);
                    }
                }
            }
            else
            {
                total = "no data";
            }

            this.lblBottomStatus.Text = total + breakInfo;
        }

        /// <summary>
        /// The tap index is captured at once and handled on a worker after 100 ms; ListItemTap then
        /// moves the UI work back to the main thread. The closing check after the delay stops taps
        /// from acting on a page that began closing in the meantime.
        /// </summary>
        private void ListView_list_things_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            int idxTapped = e.ItemIndex;
            Task.Run(async () =>
            {
                await Task.Delay(100); // 100ms delay
                if (__screenClosing)
                {
                    return;
                }

                ListItemTap(idxTapped);
            });
        }

        /// <summary>
        /// Handles a tap by position. In single-select mode a data row becomes the only selection,
        /// and if the status stack defines a click action for its type and status, that action is
        /// validated and run for the row. In multi-select mode a data row toggles its selection,
        /// and two taps on a header within 500 ms toggle every row under that header.
        /// </summary>
        private void ListItemTap(int idxTapped)
        {
            if (__screenClosing)
            {
                return;
            }

            if (viewModel == null)
            {
                return;
            }

            if (idxTapped == -1)
            {
                return;
            }

            DateTime dtNow = DateTime.Now;

            Device.BeginInvokeOnMainThread(() =>
            {
                // The list may have been rebuilt since the tap, so the index is checked again on
                // the main thread, and an out-of-range tap is logged and ignored.
                if (idxTapped >= viewModel.Items.Count)
                {
                    DAL.LogError("SharedListpage:ItemTapped()", $"Tapped {idxTapped} but count is {viewModel.Items.Count}", LogTo.Normal);
                    return;
                }

                ListItem_ThingType1 eTapped = viewModel.Items.ElementAt(idxTapped);
                if (!passed_multiSelect)
                {
                    // Header rows cannot be selected in single-select mode.
                    if (eTapped.IsHeader)
                    {
                        return;
                    }

                    _SelectedItemIndex = idxTapped;

                    JMPathItem pathItem = new JMPathItem(eTapped.RowPath,
                                                            eTapped.TypeStatusNavPath, eTapped.PropertiesNavPath,
                                                            eTapped.TypeStatusAreLocal, eTapped.PropertiesAreLocal);
                    TStatusStackAction fwa = null;
                    // The click action is looked up and passed through DeepCopy while lockVersions
                    // is held, because the status stack is shared state.
                    lock (SingletonSharedData.Instance.lockVersions)
                    {
                        fwa = TStatusStackAction.DeepCopy(SingletonSharedData.Instance.StatusStack.ListItemClickAction_For(eTapped.JMType, eTapped.JMStatus, false));
                    }

                    for (int i = 0; i < viewModel.Items.Count; i++)
                    {
                        viewModel.Items.ElementAt(i).IsSelected = (i == _SelectedItemIndex);
                    }

                    // Action buttons are shown for the selected row only when a click action
                    // exists.
                    ShowAvailableStatusStackActions(fwa != null);

                    if (fwa != null)
                    {
                        // The row's Thing is read again from the database by EntityId, and its
                        // type and status are resolved through the row's path item before the
                        // action item is built.
                        DBThing dbThing = DAL.GetDBThingFromDB(eTapped.EntityId);
                        Thing thing = null;
                        if (dbThing != null)
                        {
                            thing = new Thing(dbThing);
                        }

                        string jmType = "";
                        string jmStatus = "";
                        ThingHelper.GetJMTypeAndStatus(ref thing, pathItem, out jmType, out jmStatus);

                        List<ThingToValidateAndActionItem> itemsToAction = new List<ThingToValidateAndActionItem>();
                        List<UIDSTrackedControl> trackedControls = null;
                        itemsToAction.Add(new ThingToValidateAndActionItem(ref thing, ref fwa, pathItem, 1, 1, false,
                                                                        "SharedListpage:ItemTapped()", jmType, jmStatus, fwa.name, "", "", ""));

                        // Validation and the action run through StatusStackHelper with this page's
                        // handlers. The ActionRes callbacks above react to validation failure, a
                        // list reload and a screen start.
                        StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, ReceivedJM5Closed,
                                                                        ActionResValidationFailed, ActionResReloadList, ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut,
                                                                        ref trackedControls, itemsToAction);
                    }
                }
                else
                {
                    if (eTapped == null || eTapped.IsHeader)
                    {
                        if (eTapped != null && eTapped.IsHeader)
                        {
                            // The first header tap only records the time; a second tap within 500
                            // ms counts as a double tap. After a double tap HeaderClickTime is
                            // cleared, so a third tap starts a new pair.
                            if (!HeaderClickTime.HasValue || HeaderClickTime.Value.AddMilliseconds(500) < dtNow)
                            {
                                HeaderClickTime = dtNow;
                            }
                            else
                            {
                                HeaderClickTime = null;

                                int idx = idxTapped + 1;
                                int selCount = 0;
                                bool done = false;
                                List<int> idxsToSelect = new List<int>();

                                // Collects the rows from just after the header up to the next
                                // header or the end of the list, counting how many are already
                                // selected.
                                while (!done && idx < viewModel.Items.Count)
                                {
                                    if (viewModel.Items.ElementAt(idx).IsHeader)
                                    {
                                        done = true;
                                    }
                                    else
                                    {
                                        idxsToSelect.Add(idx);

                                        if (SelectedIndices.IndexOf(idx) != -1)
                                        {
                                            selCount++;
                                        }
                                    }
                                    idx++;
                                }

                                if (idxsToSelect.Count > 0)
                                {
                                    foreach (int i in idxsToSelect)
                                    {
                                        ListItem_ThingType1 lit = viewModel.Items.ElementAt(i);
                                        // If every row in the group is already selected, the whole
                                        // group is deselected; otherwise all of it is selected.
                                        // Example: a header at 4 with rows 5 to 7 and only row 6
                                        // selected gives selCount 1 of 3, so rows 5, 6 and 7
                                        // become selected.
                                        if (idxsToSelect.Count == selCount)
                                        {
                                            lit.IsSelected = false;
                                            if (SelectedIndices.IndexOf(i) != -1)
                                            {
                                                SelectedIndices.Remove(i);
                                            }
                                        }
                                        else
                                        {
                                            lit.IsSelected = true;
                                            if (SelectedIndices.IndexOf(i) == -1)
                                            {
                                                SelectedIndices.Add(i);
                                            }
                                        }
                                    }
                                }

                                UpdateCount();
                                ShowAvailableStatusStackActions(false);
                            }
                        }
                    }
                    else
                    {
                        // Tapping a data row cancels any pending header double tap, then toggles
                        // that row both in SelectedIndices and on the item itself.
                        HeaderClickTime = null;
                        if (SelectedIndices.IndexOf(idxTapped) != -1)
                        {
                            SelectedIndices.Remove(idxTapped);
                            eTapped.IsSelected = false;
                        }
                        else
                        {
                            SelectedIndices.Add(idxTapped);
                            eTapped.IsSelected = true;
                        }

                        UpdateCount();
                        ShowAvailableStatusStackActions(false);
                    }
                }
            });
        }
    }
}
