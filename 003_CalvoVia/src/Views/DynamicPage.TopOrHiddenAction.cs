/*
 * Handles an action picked from a dynamic page's top or hidden action list, and decides whether
 * the page needs an on-screen scan button. For an action, the code validates the page's controls
 * as the action's lists require, lets an optional script action picker swap in a different action
 * and checks that one the same way, then passes the thing, path item and action to
 * StatusStackHelper with the page's result callbacks. Both routines read shared page state:
 * dynamicScreen.Pages[0], thing, MainPathItem and TrackedControls.
 */
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace CalvoVia.Views
{
	public partial class DynamicPage : JMBasePage
    {
        #region "Handling Actions"
        /// <summary>
        /// Nothing is run unless every validation step passes; a failed step skips the hand-off
        /// without any alert from this method.
        /// </summary>
        private void HandleActionFromTopOrHidden(TStatusStackAction action_)
        {
            // Clicks are ignored while the screen is closing or while timer and screen-transition
            // clicks are blocked, so an action cannot start during a transition.
            if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
            {
                return;
            }

            try
            {

                bool validationSucceeded = true;
                // The validation list wins: ValidateControls(true) is used for listed actions, and
                // the saving list, which may be null, is checked only otherwise and uses
                // ValidateControls(false); unlisted actions skip validation.
                if (dynamicScreen.Pages[0].ActionsThatRequireValidation.Contains(action_.name))
                {
                    validationSucceeded = ValidateControls(true);
                }
                else
                {
                    if (dynamicScreen.Pages[0].ActionsThatRequireSaving != null)
                    {
                        if (dynamicScreen.Pages[0].ActionsThatRequireSaving.Contains(action_.name))
                        {
                            validationSucceeded = ValidateControls(false);
                        }
                    }
                }
                if (validationSucceeded)
                {
                    // The picker runs only after the first check passed and only when it has at
                    // least one entry; its outcome is read back from shared data under
                    // ACTIONPICKER_NAME, with an empty default.
                    if (action_.ScriptActionPicker != null && action_.ScriptActionPicker.Count() > 0)
                    {
                        validationSucceeded = StatusStackHelper.GetActionPickerResults(thing, MainPathItem, action_.ScriptActionPicker, 1, 1, false, "DynamicPage:ActionPicker()");
                        if (validationSucceeded)
                        {
                            // Check what action was gathered, this changes the FormToStart!
                            string sAction = SingletonSharedData.Instance.GVC("ACTIONPICKER_NAME", "");

                            //Above this point "action_" was just a datalist, but we've gathered what operation JM wants for real
                            action_ = dynamicScreen.Pages[0].FindAction(sAction, true);
                            // If the picked name does not match an action on the first page, the
                            // failure is logged and nothing is run.
                            if (action_ == null)
                            {
                                DAL.LogError("DynamicPage:HandleActionFromTopOrHidden()", "Unable to find ActionPicker action name: " + sAction, LogTo.Both);
                                validationSucceeded = false;
                            }
                            else
                            {
                                // The replacement action can sit in different lists than the
                                // original, so the same validation rules run again for it.
                                if (dynamicScreen.Pages[0].ActionsThatRequireValidation.Contains(action_.name))
                                {
                                    validationSucceeded = ValidateControls(true);
                                }
                                else
                                {
                                    if (dynamicScreen.Pages[0].ActionsThatRequireSaving != null)
                                    {
                                        if (dynamicScreen.Pages[0].ActionsThatRequireSaving.Contains(action_.name))
                                        {
                                            validationSucceeded = ValidateControls(false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (validationSucceeded)
                {
                    // A single entry is built from the current thing and the final action, which
                    // is the picked one when a picker ran.
                    List<ThingToValidateAndActionItem> thingsToValidateAndActionList = new List<ThingToValidateAndActionItem>()
                    {
                        new ThingToValidateAndActionItem(ref thing, ref action_,
                        ((JMPathItem)MainPathItem), 1, 1, false, "DynamicScreen:HandleActionFromTopOrHidden()", "", "", action_.name,
                        JM5StartArgs.JMType, JM5StartArgs.JMStatus, JM5StartArgs.JMAction)
                    };
                    // The callbacks let StatusStackHelper report back to this page whether
                    // validation failed, the list should reload, a screen was started or the
                    // screen will back out.
                    StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, ReceivedJM5Closed, ActionResValidationFailed,
                        ActionResReloadList, ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut, ref TrackedControls, thingsToValidateAndActionList);
                }
            
            }
            catch (Exception exMethod)
            {
                // Any exception is logged and shown to the user as an alert, dispatched to the
                // main thread because this handler may not be running on it.
                DAL.LogException("DynamicScreenActivity:HandleActionFromTopOrhidden()", exMethod);
                Device.BeginInvokeOnMainThread(() => { DisplayAlert("", "Error: " + exMethod.Message, "OK"); });
            }
        }
        #endregion

        #region "OtherRoutines"
        /// <summary>
        /// Show scan button when we are a dynamic screen
        /// </summary> 
        private bool NeedsScanButton()
        {
            // Returns true only when no hardware scanner is configured and at least one eligible
            // control uses the scanner.
            bool NeedScanDialog = false;

            // Defaults to having a scanner, so without loaded configuration no scan button is
            // offered.
            bool hasScanner = true;
            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                if (SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner.GetValueOrDefault(false) == false)
                {
                    hasScanner = false;
                }
            }
            if (hasScanner == false)
            {
                // The loop stops at the first control that needs the scan dialog.
                for (int i = 0; !NeedScanDialog && i < TrackedControls.Count; i++)
                {
                    // Only controls with the Standard source type count; a scanner-using control
                    // with another source type never triggers the button.
                    if (TrackedControls[i].control.MultipleSourceType == PathAndIsLocalDataSourceType.Standard)
                    {
                        if (TrackedControls[i].control.UsesScanner == true)
                        {
                            // Five control types qualify: plain text, the web-service combo,
                            // multiline text, numeric and date-time; any other type is ignored
                            // even if it uses the scanner.
                            if (TrackedControls[i].control.ControlType == ScreenControlType.StringText)
                            {
                                NeedScanDialog = true;
                            }
                            if (TrackedControls[i].control.ControlType == ScreenControlType.Combo_AC_WithWebService)
                            {
                                NeedScanDialog = true;
                            }
                            if (TrackedControls[i].control.ControlType == ScreenControlType.StringTextMultiline)
                            {
                                NeedScanDialog = true;
                            }
                            if (TrackedControls[i].control.ControlType == ScreenControlType.NumericTextOrDisplay)
                            {
                                NeedScanDialog = true;
                            }
                            if (TrackedControls[i].control.ControlType == ScreenControlType.DateTime)
                            {
                                NeedScanDialog = true;
                            }
                        }
                    }
                }
            }
            return NeedScanDialog;

        }
        #endregion
    }
}
