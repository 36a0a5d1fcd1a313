/*
 * Runs the main menu's configured rows: it counts matching records for each row, handles taps on a
 * row, and reacts when a form opened from the menu closes. Row settings come from the active
 * profile in SingletonSharedData and are always read under lockVersions. btn_functions is indexed
 * by row position, so it must line up with MainScreenRows.
 * PreventTimerAndScreenTransitionButtonClicks and NextButtonClickTime gate taps while a screen
 * transition is running. A tap flows through Btn_MenuRow_Click, then optional script validation,
 * then Btn_MenuRow_After_Validation, and the closing form reports back through ReceivedJM5Closed.
 * The comms and GPS icons store their tooltip text in StyleId.
 */
using Autofac;
using SYREVIA.Core.Shared.Models;
using CalvoVia.IoC;
using CalvoVia.Shared;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace CalvoVia.Views
{
    public partial class SharedMenuPage : JMBasePage
    {
        /// <summary>
        /// Refreshes the record count shown on each LeftRightLittleBig row. A pass under the lock
        /// stores the new counts in btn_functions. A second pass, queued on the UI thread, copies
        /// them into the labels. Passing force as true rewrites the labels even when no count
        /// changed, but only if at least one row qualifies.
        /// </summary>
        private void GetDBThingCounts(bool force = false)
        {
            // Stays false when no count changed, so the UI thread is not disturbed on most timer
            // ticks.
            bool updates = false;
            try
            {
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.WorkflowSettings != null)
                    {
                        TProfileSettings thisprofilesettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                        if (thisprofilesettings != null)
                        {
                            // i counts every row, not only the counted ones, so btn_functions[i]
                            // always matches MainScreenRows[i]. For example, with rows [LeftRight,
                            // Other, LeftRight], slots 0 and 2 are used and slot 1 is skipped.
                            int i = 0;
                            foreach (TMainScreenRow row in thisprofilesettings.ProfileMainScreenSettings.MainScreenRows)
                            {
                                if (row.Style == MainScreenRowStyle.LeftRightLittleBig)
                                {
                                    if (btn_functions[i].Row != null)
                                    {
                                        // Keeps the previous count so the comparison below can
                                        // detect a change.
                                        btn_functions[i].OldCount = btn_functions[i].CurrentCount;
                                        btn_functions[i].CurrentCount = DAL.CountDBThings(
                                            row.JMTypes,
                                            row.NotJMTypes,
                                            row.JMStatuses,
                                            row.NotJMStatuses
                                            );

                                        if (force || btn_functions[i].OldCount != btn_functions[i].CurrentCount)
                                        {
                                            updates = true;
                                        }
                                    }
                                }
                                // Advances for every row, including the skipped ones, to keep the
                                // index aligned with the row position.
                                i = i + 1;
                            }
                        }
                    }
                }

                if (updates)
                {
                    // Label text must be set on the main thread. The profile is looked up again
                    // here because the settings may have been replaced between the two passes.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lock (SingletonSharedData.Instance.lockVersions)
                        {
                            if (SingletonSharedData.Instance.WorkflowSettings != null)
                            {
                                TProfileSettings thisprofilesettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                                if (thisprofilesettings != null)
                                {

                                    int i = 0;
                                    foreach (TMainScreenRow row in thisprofilesettings.ProfileMainScreenSettings.MainScreenRows)
                                    {
                                        if (row.Style == MainScreenRowStyle.LeftRightLittleBig)
                                        {
                                            if (btn_functions[i].Row != null)
                                            {
                                                btn_functions[i].Row.Label1.Text = Convert.ToString(btn_functions[i].CurrentCount);
                                            }
                                        }
                                        i = i + 1;
                                    }
                                }
                            }
                        }
                    });
                }
                    
            }
            catch (Exception exc)
            {
                // Failures are logged and swallowed, so a bad count query never stops the caller's
                // timer loop.
                Shared.DAL.LogException("SharedMenu: GetDBThingCounts()", exc);
            }
        }

        /// <summary>
        /// Handles a tap on a menu row. After the guards, it copies the row's click action, its
        /// status-stack action and its parameters out of the settings while holding the lock. It
        /// then runs the action's validation script where one applies, and finally continues in
        /// Btn_MenuRow_After_Validation.
        /// </summary>
        private async void Btn_MenuRow_Click(object sender, EventArgs e)
        {
            if (PreventTimerAndScreenTransitionButtonClicks) { return; }
            // CanClick checks NextButtonClickTime. Pushing that time 3 seconds ahead right away
            // stops double taps from opening two screens.
            if (!CanClick(ref NextButtonClickTime)) { return; }
            NextButtonClickTime = DateTime.Now.AddSeconds(3.0);

            if (CheckImportantBlockingAlerts())
            {
                // Setting the next alert check to now, instead of opening the row, moves the
                // blocking alert forward.
                _NextAlertCheckTime = DateTime.Now;
                return;
            }
            
            // The row index comes from the tapped StackLayout's StyleId, so each row layout must
            // carry its row position as numeric text.
            int idx = Convert.ToInt32(((StackLayout)sender).StyleId);
                        
            Dictionary<string, object> values = new Dictionary<string, object>();

            MainScreenRowClickAction clickAction = default(MainScreenRowClickAction);
            TStatusStackAction action = null;

            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    TProfileSettings thisprofilesettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                    if (thisprofilesettings != null)
                    {
                        // An index past the end of the row list leaves values empty and
                        // clickAction at its default.
                        if (thisprofilesettings.ProfileMainScreenSettings.MainScreenRows.Count > idx)
                        {
                            clickAction = thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ClickAction;

                            if (thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].Action != null)
                            {
                                // The action is deep copied, so later script changes to it do not
                                // alter the shared profile settings.
                                action = TStatusStackAction.DeepCopy(thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].Action);
                            }

                            switch (thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ClickAction)
                            {
                                case MainScreenRowClickAction.OpenForm:
                                    {
                                        // These keys are the parameters that SharedListPage
                                        // receives through JM5FormStartArgs. The path and
                                        // local-data keys are set to empty or false, so the list
                                        // works directly from the row's type and status filters.
                                        values.Add("profile", thisprofilesettings.Profile);
                                        values.Add("mainscreenrowindex", idx);
                                        values.Add("heading", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].Text);
                                        values.Add("jmtypes", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].JMTypes);
                                        values.Add("notjmtypes", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].NotJMTypes);
                                        values.Add("jmstatuses", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].JMStatuses);
                                        values.Add("notjmstatuses", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].NotJMStatuses);
                                        values.Add("rowpath", "");
                                        values.Add("rowpathisarray", false);
                                        values.Add("rowpathislocaldata", false);
                                        values.Add("overridepathandislocal", false);
                                        values.Add("typestatusnavpath", "");
                                        values.Add("propertiesnavpath", "");
                                        values.Add("typestatusarelocal", false);
                                        values.Add("propertiesarelocal", false);
                                        values.Add("multiselect", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ListMultiSelect);
                                        values.Add("selectusescanner", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ListUseScanner);
                                        values.Add("selectbarcodemask", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ListBarcodeMask);
                                        values.Add("selectbarcodepaths", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].ListBarcodePaths);
                                    }
                                    break;
                                case MainScreenRowClickAction.OpenBreakForm:
                                    {
                                        // The break form and the top-thing action only get the
                                        // profile, the row index and the heading.
                                        values.Add("profile", thisprofilesettings.Profile);
                                        values.Add("mainscreenrowindex", idx);
                                        values.Add("heading", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].Text);
                                    }
                                    break;
                                case MainScreenRowClickAction.ActionTopFirstThing:
                                    {
                                        values.Add("profile", thisprofilesettings.Profile);
                                        values.Add("mainscreenrowindex", idx);
                                        values.Add("heading", thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[idx].Text);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }


            // Validation runs with no thing and an empty path item, because a menu tap has no
            // selected record.
            Thing thing = null;
            JMPathItem jmpathitem_ = new JMPathItem();

            // ActionTopFirstThing rows skip validation here, because HandleActionFromTopOrHidden
            // validates through ValidateFirstAndDoActionAgainstList. Rows without an action are
            // never validated.
            if (action != null && clickAction != MainScreenRowClickAction.ActionTopFirstThing &&
                !StatusStackHelper.MeetsValidation(thing, jmpathitem_, action.ScriptValidation, 1, 1, false, "SharedMenuPage.Btn_MenuRow_Click:MeetsValidation()"))
            {
                List<UIDSTrackedControl> BackgroundControlsFoundDuringScriptRun = new List<UIDSTrackedControl>();
                string validationTitle = Shared.SingletonSharedData.Instance.GVC("VALIDATION_TITLE", "");
                string validationMessage = Shared.SingletonSharedData.Instance.GVC("VALIDATION_MESSAGE", "");
                // The VALIDATION_STYLE setting chooses between a Yes/No prompt that lets the user
                // continue anyway and a plain OK notice that always stops. Empty title and message
                // settings fall back to "Validation" and "Incorrect values".
                if (Shared.SingletonSharedData.Instance.GVC("VALIDATION_STYLE", "").ToUpper() == "YESNO")
                {
                    // The Yes/No dialog is queued and not awaited, so this method reaches its
                    // final line before the user answers. "Yes" proceeds as if validation had
                    // passed, and "No" only redraws the menu.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                         string value = string.IsNullOrEmpty(validationTitle) ? "Validation" : validationTitle;
                         string value2 = string.IsNullOrEmpty(validationMessage) ? "Incorrect values" : validationMessage;
                         if (await DisplayAlert(value, value2, "Yes", "No"))
                        {
                            Btn_MenuRow_After_Validation(action, values, clickAction);
                        }
                        else
                        {
                            DisplayProfileUI();
                        }
                    });
                }
                else
                {
                    await DisplayAlert(string.IsNullOrEmpty(validationTitle) ? "Validation" : validationTitle, string.IsNullOrEmpty(validationMessage) ? "Incorrect values" : validationMessage, "OK");
                    DisplayProfileUI();
                }
            }
            else
            {
                Btn_MenuRow_After_Validation(action, values, clickAction);
            }
            // Shortens the tap lockout to 1 second. For ActionTopFirstThing this overwrites the 3
            // seconds just set by Btn_MenuRow_After_Validation. For the form cases, that method's
            // 3-second write usually comes later, once PushAsync completes.
            NextButtonClickTime = DateTime.Now.AddSeconds(1.0);
        }

        /// <summary>
        /// Carries out the row's click action once validation has passed or been skipped. It is
        /// async void and called without await, so callers continue as soon as it first awaits.
        /// </summary>
        private async void Btn_MenuRow_After_Validation(TStatusStackAction action, Dictionary<string, object> values, MainScreenRowClickAction clickAction)
        {
            JM5FormStartArgs openSharedListPageArgs;
            switch (clickAction)
            {
                case MainScreenRowClickAction.OpenForm:
                    // Blocks timer work and further taps while the new page is on top.
                    // JM5ReceivedClose_DoRefresh clears this flag again once the close has been
                    // handled.
                    PreventTimerAndScreenTransitionButtonClicks = true;
                    // The List process starts with ReturnAndReload back-flow, and the row
                    // parameters travel in values.
                    openSharedListPageArgs = new JM5FormStartArgs(JMProcess.List, "", "", "", StatusStackBackFlowType.ReturnAndReload, "", values);
                    var listPage = new SharedListPage(openSharedListPageArgs);
                    // The close handler is attached before the push, so the menu hears the result
                    // even if the page closes quickly.
                    listPage.OnJM5FormClose += ReceivedJM5Closed;
                    await Navigation.PushAsync(listPage);
                    break;
                case MainScreenRowClickAction.OpenBreakForm:
                    PreventTimerAndScreenTransitionButtonClicks = true;
                    var breakPage = new BreakPage();
                    breakPage.OnJM5FormClose += ReceivedJM5Closed;
                    await Navigation.PushAsync(breakPage);
                    break;
                case MainScreenRowClickAction.ActionTopFirstThing:
                    // Runs the copied action directly, without opening a list.
                    HandleActionFromTopOrHidden(action);
                    break;
            }
            NextButtonClickTime = DateTime.Now.AddSeconds(3.0);
        }

        /// <summary>
        /// Receives the result of any form started from this menu. A logout questionnaire is
        /// handled here. Every other result is passed to the shared status-stack handler together
        /// with this page's callbacks.
        /// </summary>
        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            if (e.JMAction == SYREVIA.Core.Shared.Constants.LOGOUTQUESTIONNAIREACTION_NAME)
            {
                // Pops the top page of the application's main navigation stack. Logout only
                // proceeds if the questionnaire result is OK.
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync(); // hide the questionnaire

                if (e.ResultIsOK)
                {
                    HandleLogoutASYNC(true);
                }
            }
            else
            {
                // The menu has no current record, so a null thing and an empty path item are
                // passed by ref to the shared handler.
                Thing thing_ = null;
                JMPathItem jmpathitem_ = new JMPathItem();
                StatusStackHelper.Shared_ReceivedJM5Closed(sender, e, (ContentPage)this, StatusStackHelper.JMScreenTypes.Menu, JM5StartArgs, this.OnJM5FormClose,
                    new JM5FormPhotoDrawReceivedEventHandler(this.HandlePhotoDrawResponse),
                    new JM5FormResultGetHiddenActionEventHandler(JM5FormResultGetHiddenAction),
                    new JM5FormCloseReceivedDoRefreshEventHandler(JM5ReceivedClose_DoRefresh),
                    new JM5FormCloseReceivedWillBackOutEventHandler(JM5ReceivedClose_ScreenWillBackOut),
                    new JM5FormGetSingleMainThingEventHandler(this.JM5FormGetSingleMainThing),
                    new JM5FormGetMultipleSelectedThingsEventHandler(this.JM5FormGetMultipleSelectedThings),
                    ref potentialActions, ref thing_, ref jmpathitem_, false, logTag, "SharedMenuPage:ReceivedJM5Closed(): ");
            }
        }

        private void HandlePhotoDrawResponse(object sender)
        {
            // NOT USED
        }

        /// <summary>
        /// Supplies the shared handler with the single record to act on. mainThing must not be
        /// null, because its EntityId is read.
        /// </summary>
        private void JM5FormGetSingleMainThing(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            ThingItems.Add(new ThingWithPath(mainThing.EntityId, mainThing, mainPathItem));
        }

        /// <summary>
        /// Leaves ThingItems unchanged, so the shared handler gets no multi-selection from the
        /// menu.
        /// </summary>
        private void JM5FormGetMultipleSelectedThings(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
        }

        /// <summary>
        /// Resolves an action name from a closed form into an action to run. Alert-button names are
        /// resolved through the stored alert. Any other name is looked up among the profile's
        /// ActionTopFirstThing rows. action is null when nothing matches.
        /// </summary>
        private void JM5FormResultGetHiddenAction(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing_, ref bool overrideThing)
        {
            action = null;
            if (!string.IsNullOrEmpty(JMAction) && JMAction.StartsWith(SYREVIA.Core.Shared.Constants.JM5ALERTACTION_NAME))
            {
                /*  Format: JM5ALERT|CLICKACTION|ALERTENTITYID  */
                overrideThing = true;
                // Needs at least three '|' separated parts. For example, with parts [prefix,
                // "Accept", "A1"], the method looks for a button named "Accept" on alert "A1".
                string[] parts = JMAction.Split('|');
                string actionName = parts[1];
                string alertEntityId = parts[2];
                AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(alertEntityId);
                if (alert != null)
                {
                    // The buttons are checked in order 1, 2, 3, and the first button whose action
                    // name matches wins.
                    if (alert.Button1 != null && alert.Button1.Action != null && alert.Button1.Action.name == actionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button1.Action);
                    }
                    else if (alert.Button2 != null && alert.Button2.Action != null && alert.Button2.Action.name == actionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button2.Action);
                    }
                    else if (alert.Button3 != null && alert.Button3.Action != null && alert.Button3.Action.name == actionName)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button3.Action);
                    }
                }

                // action can only be non-null here when alert was found. The alert's linked
                // record, when it has one and exists in the database, becomes the thing to act on.
                if (action != null && !string.IsNullOrEmpty(alert.ThingEntityId))
                {
                    var thingdb = DAL.GetDBThingFromDB(alert.ThingEntityId);
                    if (thingdb != null)
                    {
                        thing_ = new Thing(thingdb);
                    }
                }
            }
            else
            {
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.WorkflowSettings != null)
                    {
                        TProfileSettings thisprofilesettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                        if (thisprofilesettings != null)
                        {
                            // The loop stops at the first ActionTopFirstThing row whose action
                            // name equals JMAction. Unlike the alert branch, it returns the row's
                            // own action object rather than a copy, and it leaves overrideThing
                            // unchanged.
                            for (int i = 0; action == null && i < thisprofilesettings.ProfileMainScreenSettings.MainScreenRows.Count; i++)
                            {
                                if (thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[i].ClickAction == MainScreenRowClickAction.ActionTopFirstThing &&
                                    thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[i].Action != null &&
                                    thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[i].Action.name == JMAction)
                                {
                                    action = thisprofilesettings.ProfileMainScreenSettings.MainScreenRows[i].Action;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the shared handler decides the menu itself is being left. It marks the page
        /// as closing, blocks taps and timer work, and stops animations.
        /// </summary>
        private void JM5ReceivedClose_ScreenWillBackOut(object sender)
        {
            __screenClosing = true;
            PreventTimerAndScreenTransitionButtonClicks = true;
            StopAllAnimations("SharedMenuPage:JM5ReceivedClose_ScreenWillBackOut");
        }

        /// <summary>
        /// Called when a form has closed and the menu stays. It re-enables taps and then queues a
        /// redraw on the UI thread.
        /// </summary>
        private void JM5ReceivedClose_DoRefresh(object sender)
        {
            PreventTimerAndScreenTransitionButtonClicks = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayProfileUI();
                // force is true so the labels are rewritten even if no count changed, because
                // DisplayProfileUI runs just before it in the same queued block.
                GetDBThingCounts(true);
                DAL.ResetFailedComms();
                DAL.ResetFailedGPS();
            });
            // Runs after the UI work is only queued, so the timer may fire before the redraw
            // completes.
            ResumeTimerAndRunASAP();
        }

        private async void OnAlertYesNoClicked(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Chooses which comms and GPS icons are visible and stores the matching tooltip text in
        /// each icon's StyleId. The press handlers show that text.
        /// </summary>
        private void ShowCommsGPSIcons()
        {
            var service = ContainerConfig.Container.Resolve<IJM5Service>();

            string tt;
            // Without configuration, both "No" icons show and the check ends before any connection
            // or location query.
            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                tt = "No configuration";
                imageCommsNo.StyleId = tt;
                imageCommsNo.IsVisible = true;
                imageCommsYes.StyleId = tt;
                imageCommsYes.IsVisible = false;
                imageGPSNo.StyleId = tt;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = tt;
                imageGPSYes.IsVisible = false;
                return;
            }

            string secondsAgo;
            // IsConnected also returns a description of how long ago contact was made. That text
            // becomes the tooltip of whichever comms icon is shown.
            if (service.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out secondsAgo))
            {
                imageCommsNo.StyleId = "";
                imageCommsYes.IsVisible = true;
                imageCommsYes.StyleId = secondsAgo;
                imageCommsNo.IsVisible = false;
            }
            else
            {
                tt = "No connection. " + secondsAgo;
                imageCommsNo.StyleId = tt;
                imageCommsNo.IsVisible = true;
                imageCommsNo.StyleId = tt;
                imageCommsYes.IsVisible = false;
            }

            // Asks for a fresh location before the freshness check, which counts a location as
            // recent if it is at most 300 seconds, or 5 minutes, old.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();
            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300))
            {
                imageGPSNo.StyleId = "";
                imageGPSYes.IsVisible = true;
                // The GPS "Yes" icon gets an empty StyleId, so pressing it shows no message.
                imageGPSYes.StyleId = "";
                imageGPSNo.IsVisible = false;
            }
            else
            {
                tt = "GPS is older than 5 minutes";
                imageGPSNo.StyleId = tt;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = tt;
                imageGPSYes.IsVisible = false;
            }
        }

        /// <summary>
        /// Shows the pressed icon's stored tooltip as a short alert, then queues a refresh of the
        /// icons. The message therefore describes the state from before this press.
        /// </summary>
        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {
            string message = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(message))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(message);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        /// <summary>
        /// Works the same way as the comms handler, and it refreshes both the comms and the GPS
        /// icons.
        /// </summary>
        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            string message = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(message))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(message);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        /// <summary>
        /// Callback used by ValidateFirstAndDoActionAgainstList when validation fails. It only
        /// redraws the menu.
        /// </summary>
        private void ActionResValidationFailed(object sender, EventArgs e)
        {
            DisplayProfileUI();
        }

        /// <summary>
        /// Callback used when the action asks for the list to reload. On the menu this means a
        /// redraw.
        /// </summary>
        private void ActionResReloadList(object sender, EventArgs e)
        {
            DisplayProfileUI();
        }

        private void ActionResStartedScreen(object sender, EventArgs e)
        {
            // we have started the process on top of us so don't do anymore 
            StopAllAnimations("SharedMenuPage:ActionResStartedScreen");
            // Stays set until JM5ReceivedClose_DoRefresh clears it after the started screen
            // closes.
            PreventTimerAndScreenTransitionButtonClicks = true;
        }

        /// <summary>
        /// Runs an action from a top-thing row or from an alert without first choosing a record.
        /// The action is wrapped as one item with no thing and handed to the shared
        /// validate-then-act routine, which reports back through this page's callbacks.
        /// </summary>
        private void HandleActionFromTopOrHidden(TStatusStackAction action_)
        {
            try
            {
                Thing originalThing_ = null;
                JMPathItem jmpathitem_ = new JMPathItem();

                List<ThingToValidateAndActionItem> thingtoactonitems = new List<ThingToValidateAndActionItem>();
                // The item carries a null thing, an empty path, and position 1 of 1. It also
                // carries the page's own start type, status and action, so the shared routine has
                // context for the menu.
                thingtoactonitems.Add(new ThingToValidateAndActionItem(ref originalThing_, ref action_, jmpathitem_, 1, 1, false, "SharedMenuPage:HandleActionFromTopOrHidden()", "", "", action_.name, JM5StartArgs.JMType, JM5StartArgs.JMStatus, JM5StartArgs.JMAction));
                List<UIDSTrackedControl> BackgroundControlsFoundDuringScriptRun = null;
                StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, this.OnJM5FormClose,
                    new JM5FormResultEventHandler(this.ReceivedJM5Closed),
                    new EventHandler(this.ActionResValidationFailed), new EventHandler(this.ActionResReloadList),
                    new EventHandler(this.ActionResStartedScreen),
                    new JM5FormCloseReceivedWillBackOutEventHandler(this.JM5ReceivedClose_ScreenWillBackOut),
                    ref BackgroundControlsFoundDuringScriptRun, thingtoactonitems);
            }
            catch (Exception excMethod)
            {
                // Errors are logged and shown to the user in an alert queued on the UI thread,
                // instead of being rethrown from the click path.
                Shared.DAL.LogException("SharedMenuPage:HandleActionFromTopOrHidden()", excMethod);
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("", "Error: " + excMethod.Message, "OK");
                });
            }
        }

    }
}
