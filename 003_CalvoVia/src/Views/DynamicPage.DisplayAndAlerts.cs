using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json.Linq;
using ZXing.QrCode;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;
using SYREVIA;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using SYREVIA.ScriptLibrary;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.IoC;
using static SYREVIA.Core.Shared.Constants;
using static SYREVIA.ScriptLibrary.TCoreRoutines;

namespace CalvoVia.Views
{
    public partial class DynamicPage : JMBasePage
    {
        private void CreateActionPanelMetrics()
        {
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

            Label label0 = new Label()
            {
                Text = "Loading"
            };
            stackTopLayout.Children.Add(label0);
            // The LayoutChanged handler below measures only when the first child of
            // stackWrapLayout is a StackLayout whose first child is a Label. These placeholders
            // set up that shape.
            StackLayout linear1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            stackWrapLayout.Children.Add(linear1);
            Label TVHolder = new Label()
            {
                Text = "Calculating Buttons"
            };
            linear1.Children.Add(TVHolder);

            // Each call to this method attaches one more handler. The buttonMetricsDone and
            // TopButtonRowWidth checks keep the measuring to a single pass.
            stackWrapLayout.LayoutChanged += (sender, e) => {
                if (base.pageOrientation == PageOrientation.Unknown)
                {
                    // Width stays -1 until the first layout pass, so orientation can only be
                    // worked out once a real size exists.
                    if (Width != -1)
                    {
                        DeduceOrientation();
                    }
                }

                // Adding or removing action buttons changes this layout and fires this handler
                // again. While buttons are being built, the handler returns at once so it does not
                // re-enter itself.
                if (this.buildingActionButtons == true)
                {
                    return;
                }
                if (this.buttonMetricsDone == false) {
                    // this gets called several times over the life of an activity because as buttons appear or disappear the doparamsfooter layout changes
                    // but we only need to calculate these values once the first time an entity instance loads with action buttons

                    Device.BeginInvokeOnMainThread(delegate {
                        // The delegate runs later on the main thread, so the state is checked
                        // again here. Several queued delegates can reach this point, and only the
                        // first one with TopButtonRowWidth still 0 records the metrics. Example: a
                        // stackWrapLayout width of 400 gives TopButtonRowWidth 352 and
                        // TopButtonRowWidthWithMenu 320.
                        if (TopButtonRowWidth == 0 &&
                        stackWrapLayout.Children.Count > 0 &&
                        stackWrapLayout.Children[0] is StackLayout)
                        {
                            // we have calculated this TopButtonRowWidth for single row top action buttons. Floating buttons are floated down to the second row if space is short there
                            // Fist we need to estimate how much width is still available for single row top action buttons. We ignore the height restrictions
                            // about how many rows we can have above the list. We will just try to get as many buttons up there as possible. Height, if required will be used later

                            StackLayout lin = (StackLayout)stackWrapLayout.Children[0];

                            // that lin has one child (a blank label that fills in the width), unless the toolbar is creating extra moveable children (that eat into our available width)
                            if (lin.Children.Count > 0 &&
                                (lin.Children[0] is Label))
                            {
                                // save the amount of width in the bottom stack that is left after the label is created
                                // which is total width of the stackWrapLayout less the width of the bottom stack plus the width of the blank label
                                TopButtonRowWidth = Convert.ToInt32(this.stackWrapLayout.Width) - 48;
                                TopButtonRowWidthWithMenu = TopButtonRowWidth - 32; // this is our width less the width of the menu item, which may be there or not 
                                // by the time we come to process the buttons

                                // we only need to calculate this the first time
                                OtherButtonRowWidth = Convert.ToInt32(lin.Width);

                                // The flag is set before the buttons are built. Building them
                                // raises LayoutChanged again, and those calls must not measure a
                                // second time.
                                this.buttonMetricsDone = true;
                                // now build the buttons for real
                                        ShowAvailableStatusStackActions(false);

                            }
                        }
                        });
                }

            };
        }

        /// <summary>
        /// Each icon's StyleId holds the message its tap handler shows. Without configuration, both
        /// "No" icons are shown and the location update is skipped.
        /// </summary>
        private void ShowCommsGPSIcons()
        {
            IJM5Service JM5Service = IoC.ContainerConfig.Container.Resolve<IJM5Service>();

            string imageCommsErrMessage = "";
            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                imageCommsErrMessage = "No configuration";
                this.imageCommsNo.StyleId = imageCommsErrMessage;
                this.imageCommsNo.IsVisible = true;
                this.imageCommsYes.StyleId = imageCommsErrMessage;
                this.imageCommsYes.IsVisible = false;
                this.imageGPSNo.StyleId = imageCommsErrMessage;
                this.imageGPSNo.IsVisible = true;
                this.imageGPSYes.StyleId = imageCommsErrMessage;
                this.imageGPSYes.IsVisible = false;
                return;
            }

            string msg = "";
            if (JM5Service.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out msg))
            {
                this.imageCommsNo.StyleId = "";
                this.imageCommsYes.IsVisible = true;
                this.imageCommsYes.StyleId = msg; // to record the success message 
                this.imageCommsNo.IsVisible = false;
            }
            else
            {
                imageCommsErrMessage = "No connection. " + msg;
                this.imageCommsNo.StyleId = imageCommsErrMessage;
                this.imageCommsNo.IsVisible = true;
                this.imageCommsNo.StyleId = imageCommsErrMessage;
                this.imageCommsYes.IsVisible = false;
            }

            // always update on this button pressed
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            // A location counts as recent when it is under 5 minutes (300 seconds) old.
            if (SingletonSharedData.Instance.Locked_LocationIsRecent((int)TimeSpan.FromMinutes(5).TotalSeconds))
            {
                this.imageGPSNo.StyleId = "";
                this.imageGPSYes.IsVisible = true;
                this.imageGPSYes.StyleId = "";
                this.imageGPSNo.IsVisible = false;
            }
            else
            {
                imageCommsErrMessage = "GPS is older than 5 minutes";
                this.imageGPSNo.StyleId = imageCommsErrMessage;
                this.imageGPSNo.IsVisible = true;
                this.imageGPSYes.StyleId = imageCommsErrMessage;
                this.imageGPSYes.IsVisible = false;
            }



        }

        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {

            // StyleId carries the status text set by ShowCommsGPSIcons. An empty text shows no
            // alert.
            string msg = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(msg))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(msg);
            }

            // The refresh is posted after the alert, so the alert shows the status from before
            // this tap.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            string msg = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(msg))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(msg);
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate
            {
                ShowCommsGPSIcons();
            });
        }

        protected void OnHomeImageButtonPressed(object sender, EventArgs e)
        {
            if (this.OnJM5FormClose != null)
            {
                // This flag stops a second close while a close or screen transition is already
                // under way.
                if (PreventTimerAndScreenTransitionButtonClicks)
                {
                    return;
                }
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:OnHomeButtonPressed(): closing");
                this.__screenClosing = true;
                // Both flags are set before the close event is raised, so taps and timers that
                // arrive during the close are ignored.
                PreventTimerAndScreenTransitionButtonClicks = true;
                this.OnJM5FormClose(this, new JM5FormResultEventArgs()
                {
                    FromProcess = this.JM5StartArgs.ThisProcess,
                    BackFlowType = StatusStackBackFlowType.Cancel, // just shuts the dynamic page
                    ResultIsOK = false
                });
            }
            else
            {
                // The page cannot close without a listener, so a missing handler throws.
                throw new System.ApplicationException("DynamicPage:OnHomeImageButtonPressed(): OnJM5FormClose not assigned");
            }
        }

        void DisplayProfileUI()
        {
            if (__screenClosing)
            {
                return;
            }
            // see if we can show a home button depending on the profile - do these things to avoid complex locking headaches in the loops below
            RequireGPS = false;
            UseBreakAlerts = false;
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    if (SingletonSharedData.Instance.Locked_Get(SDBool.LoggedIn) == true)
                    {
                        TProfileSettings profile = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                        if (profile != null)
                        {
                            this.profileShowHomeButton = profile.HomeButton;
                            if (profile.RequireGPS)
                            {
                                RequireGPS = true;
                            }
                            if (profile.UseBreakAlerts)
                            {
                                UseBreakAlerts = true;
                            }
                            // Expired alerts are cleared only when a profile was found, and this
                            // happens while the lock is still held.
                            int count = DAL.ExpireAlerts();
                            if (count > 0)
                            {
                                DependencyService.Get<IDS_SYREVIA>().ShortAlert(string.Format("Expired {0} alerts", count));
                            }
                        }
                    }
                }
            }
        }
        bool CheckImportantBlockingAlerts()
        {
            // The GPS check runs only when no break alert blocks. On a pass where a break alert
            // blocks, the GPS alert is neither created nor removed.
            bool blockingAlert = CheckBreakAlert();
            if (!blockingAlert)
            {
                blockingAlert = CheckGPSRequired();
            }
            return blockingAlert;
        }

        /// <summary>
        /// If either break alert exists, both are deleted. The popup is closed only when it is
        /// showing one of them.
        /// </summary>
        void CheckAndRemoveBreakAlerts()
        {
            if (SingletonSharedData.Instance.Locked_HasAlert(BreakRequiredAlertID) || SingletonSharedData.Instance.Locked_HasAlert(BreakViolationAlertID))
            {
                SingletonSharedData.Instance.Locked_DeleteAlert(BreakRequiredAlertID);
                SingletonSharedData.Instance.Locked_DeleteAlert(BreakViolationAlertID);
                if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                {
                    this.popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;
                    // Hiding the popup and resetting the check time lets the alert handler show
                    // the next pending alert straight away.
                    _NextAlertCheckTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Returns true when an unacknowledged break warning or violation has reached its time.
        /// While doing so it keeps the stored alerts in line with the persisted BREAK*_id
        /// variables.
        /// </summary>
        bool CheckBreakAlert()
        {
            // checks the alert for break requirements
            // returns true if UI for the screen should not display
            bool blockingAlert = false;
            string id = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            // With no IDs value the per-id keys cannot be built, so any leftover break alerts are
            // removed and nothing blocks.
            if (string.IsNullOrEmpty(id))
            {
                CheckAndRemoveBreakAlerts();
                return blockingAlert;
            }

            string idSetting = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + id);
            DateTime breakTimeBeforeUTC = DateTime.SpecifyKind(DateTimeFromScriptFormat(idSetting), DateTimeKind.Utc);
            // Dates before 2000 count as "no break scheduled". When break alerts are off, or no
            // break is scheduled, all break state for this id is reset and both alerts are
            // removed.
            if (!UseBreakAlerts || breakTimeBeforeUTC < new DateTime(2000, 1, 1))
            {
                // The persisted variables are reset only when a completion time was stored. The
                // acknowledgement flags go back to "false" so the next scheduled break is
                // announced again.
                if (!string.IsNullOrEmpty(idSetting))
                {
                    // clear alert settings and remove alerts
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKWARNINGTIME_UTC_" + id, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + id, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + id, "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + id, "false", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + id, "false", false);
                }
                CheckAndRemoveBreakAlerts();
                return blockingAlert;
            }

            // may need to create alert ? and block UI
            string violationTimeString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + id);
            string warningTimeString = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKWARNINGTIME_UTC_" + id);

            DateTime violationTimeUTC = DateTime.SpecifyKind(DateTimeFromScriptFormat(violationTimeString), DateTimeKind.Utc);
            DateTime warningTimeUTC = DateTime.SpecifyKind(DateTimeFromScriptFormat(warningTimeString), DateTimeKind.Utc);
            DateTime currentUTC = DateTime.UtcNow;
            bool violationAcknowledged = AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + id));
            bool warningAcknowledged = AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKACKNOWLEDGED_" + id));
            if (violationAcknowledged) // if we breached the limit, acknowledging the violation is enough to cease and desist the warning
            {
                warningAcknowledged = true;
            }


            if (warningAcknowledged)
            {
                if (SingletonSharedData.Instance.Locked_HasAlert(BreakRequiredAlertID))
                {
                    SingletonSharedData.Instance.Locked_DeleteAlert(BreakRequiredAlertID);
                    if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        this.popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now;
                    }
                }
            }

            if (violationAcknowledged)
            {
                if (SingletonSharedData.Instance.Locked_HasAlert(BreakViolationAlertID))
                {
                    SingletonSharedData.Instance.Locked_DeleteAlert(BreakViolationAlertID);
                    if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                    {
                        this.popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now;
                    }
                }
            }
            if (!warningAcknowledged)
            {
                // After the violation time has passed, the "break required" alert no longer
                // applies. Only the violation alert below is kept.
                if (violationTimeUTC < currentUTC)
                {
                    // break time is behind so do not show alert (continue to check for violation)
                    if (SingletonSharedData.Instance.Locked_HasAlert(BreakRequiredAlertID))
                    {
                        SingletonSharedData.Instance.Locked_DeleteAlert(BreakRequiredAlertID);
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
                    AlertV1 breakAlert = SingletonSharedData.Instance.Locked_GetAlert(BreakRequiredAlertID);
                    // The stored alert is replaced when it is missing, when its OriginalTimeUTC no
                    // longer matches the persisted warning time (the break was rescheduled), or
                    // when it has expired.
                    if (breakAlert == null || breakAlert.OriginalTimeUTC != warningTimeUTC || breakAlert.ExpiryUTC < currentUTC)
                    {
                        breakAlert = null;
                        // The alert expires one year after the break completion time, so it stays
                        // in place until acknowledged or cleared.
                        AlertV1 alert = AlertHelper.AlertBreakRequired(breakTimeBeforeUTC.AddYears(1), warningTimeUTC, violationTimeUTC, "", "");
                        SingletonSharedData.Instance.Locked_SetAlert(alert);
                        // we may now be displaying this alert out of date, so destroy it
                        this.popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        // also populate the alert handler with a fresh nextalert time to force the handler to rebase itself
                        _NextAlertCheckTime = DateTime.Now;

                        // The UI blocks only once the alert's time has been reached. A warning
                        // scheduled in the future is stored but does not block yet.
                        if (alert.TimeUTC <= currentUTC)
                        {
                            blockingAlert = true;
                        }
                    }
                    else
                    {
                        if (breakAlert.TimeUTC <= currentUTC)
                        {
                            blockingAlert = true;
                        }
                    }
                }
            }
            // This block runs whether or not the warning was acknowledged. An unacknowledged
            // violation can block the UI by itself.
            if (!violationAcknowledged)
            {
                AlertV1 violationAlert = SingletonSharedData.Instance.Locked_GetAlert(BreakViolationAlertID);
                if (violationAlert == null || violationAlert.OriginalTimeUTC != violationTimeUTC || violationAlert.ExpiryUTC < currentUTC)
                {
                    violationAlert = null;
                    // The violation time is passed as both of the alert's times. The comparison
                    // above on OriginalTimeUTC depends on this.
                    AlertV1 alert = AlertHelper.AlertBreakViolation(breakTimeBeforeUTC.AddYears(1), violationTimeUTC, violationTimeUTC, "", "");
                    // we may now be displaying this alert out of date, so destroy it
                    SingletonSharedData.Instance.Locked_SetAlert(alert);
                    this.popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;
                    // also populate the alert handler with a fresh nextalert time to force the handler to rebase itself
                    _NextAlertCheckTime = DateTime.Now;
                    if (alert.TimeUTC <= currentUTC)
                    {
                        blockingAlert = true;
                    }
                }
                else
                {
                    if (violationAlert.TimeUTC <= currentUTC)
                    {
                        blockingAlert = true;
                    }
                }
            }
            return blockingAlert;
        }

        bool CheckGPSRequired()
        {
            // checks the alert for gps requirements
            // Returns true if the UI for the screen should not display.
            // The blocking GPS rule triggers if:
            // - The profile dictates it
            // - And the device does not have GPS enabled
            bool blockingAlert = false;
            if (RequireGPS)
            {
                // A null result (state unknown) is not equal to false. It therefore goes to the
                // else branch, which removes the GPS alert and does not block.
                bool? enabled = DependencyService.Get<IDS_ServicesControl>().IsGPSEnabled();
                if (enabled == false)
                {
                    blockingAlert = true;
                    // A minimum _NextAlertCheckTime is treated as a rebase. Any existing GPS alert
                    // is dropped here so that a fresh one is created just below.
                    if (_NextAlertCheckTime == DateTime.MinValue)
                    {
                        // rebase
                        if (SingletonSharedData.Instance.Locked_HasAlert(GPSRequiredAlertID))
                        {
                            if (AlertCurrentlyDisplayed != null && AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                            {
                                this.popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                            }
                            SingletonSharedData.Instance.Locked_DeleteAlert(GPSRequiredAlertID);
                        }
                    }
                    if (!SingletonSharedData.Instance.Locked_HasAlert(GPSRequiredAlertID))
                    {
                        AlertV1 alert = AlertHelper.AlertGPSRequired();
                        SingletonSharedData.Instance.Locked_SetAlert(alert);
                        // Resetting the check time makes the alert handler pick up the new alert
                        // at once.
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
                    SingletonSharedData.Instance.Locked_DeleteAlert(GPSRequiredAlertID); // this guarantees a fresh gps required alert when the GPS is turned off
                }
            }
            return blockingAlert;
        }

        public void LoadEntityAndDisplayDetails()
        {
            if (__screenClosing)
            {
                return;
            }

            // load the active job or primary activity
            this.thing = null;

            // look for an passed entity id 
            if (!string.IsNullOrEmpty(this.entityId))
            {
                DBThing dbt = DAL.GetDBThingFromDB(this.entityId);
                if (dbt != null)
                {
                    this.thing = new Thing(dbt);
                }
            }

            // if no active job is found then get rid of this screen nicely
            if (this.thing == null && !string.IsNullOrEmpty(this.entityId))
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "DynamicScreenActivity: finishing affinity");
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:LoadEntityAndDisplayDetails(): closing due to no Thing");
                this.__screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;
                this.OnJM5FormClose(this, new JM5FormResultEventArgs()
                {
                    FromProcess = this.JM5StartArgs.ThisProcess,
                    BackFlowType = StatusStackBackFlowType.None, // just shuts the dynamic page
                    ResultIsOK = false
                });
                return;
            }

            // Only the first call builds the screen. Later calls, such as a return from a sub
            // workflow, only reload thing.
            if (!FirstShow)
            {
                // copes with sub workflow return
                return;
            }

            FirstShow = false;
            linearLayout_dynamic_bottomstatusbar.IsVisible = false;

            bool showhome = profileShowHomeButton;


            this.dynamicScreen = null;
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.DynamicScreens != null)
                {
                    this.dynamicScreen = (TDynamicScreen)SingletonSharedData.Instance.DynamicScreens.FindScreen((string)this.JM5StartArgs.Values["screen"]);
                    if (this.dynamicScreen != null && this.dynamicScreen.HomeButtonOverride != null) { showhome = ((bool)this.dynamicScreen.HomeButtonOverride); }
                }
            }

            // The code below indexes Pages[0] directly, so a missing screen or a page count other
            // than exactly one closes the page.
            if (this.thing == null && !string.IsNullOrEmpty(this.entityId) || this.dynamicScreen == null || this.dynamicScreen.Pages == null || 1 != this.dynamicScreen.Pages.Count)
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "DynamicPage: closing due to no screen");
                this.__screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;
                this.OnJM5FormClose(this, new JM5FormResultEventArgs()
                {
                    FromProcess = this.JM5StartArgs.ThisProcess,
                    BackFlowType = StatusStackBackFlowType.None, // just shuts the dynamic page
                    ResultIsOK = false
                });
                return;
            }

            // only do the home buttons if there is a screen, to avoid displaying an empty screen
            // make this button visible unless the profile flags otherwise
            this.imageHome.IsVisible = showhome;
            this.linearLayout_dynamic_bottomstatusbar.IsVisible = showhome;



            this.TrackedControls.Clear();
            if (this.dynamicScreen.ScriptDisplay != null && this.dynamicScreen.ScriptDisplay.Count() > 0)
            {

                // The flag is set before the display script runs so that the script can tell this
                // is the first show.
                SingletonSharedData.Instance.globalVariableCache["SCREENFIRSTSHOW"] = "true";
                StatusStackHelper.ApplyScript(ref this.thing, this.dynamicScreen.ScriptDisplay.ToList(), this.MainPathItem, 1, 1, false, "LoadEntityAndDisplayDetails():ScriptDisplay(first)", ref this.TrackedControls, false);
            }


            if (this.layoutInScrollView.Children.Count > 0)
            {
                this.layoutInScrollView.Children.Clear();
            }

            int screenPageIndex = 0;

            // we always have one page in this version of screens
            if (this.linearLayoutSigContainer.Children.Count > 0)
            {
                this.linearLayoutSigContainer.Children.Clear();
            }

            if (this.dynamicScreen.Pages[screenPageIndex].ShowSignature == false)
            {
                this.relativeLayout_signature_sig.IsVisible = false;
            }
            else
            {
                // A new signature pad is created on each first show. Its container was cleared
                // just above.
                signaturePadView = new SignaturePad.Forms.SignaturePadView()
                {
                    StrokeWidth = 2,
                    StrokeColor = Color.Blue,
                    BackgroundColor = Color.White,
                    CaptionText = ""
                };
                this.linearLayoutSigContainer.Children.Add(signaturePadView);
            }

            // A screen made of a single WebView control is shown as HTML. The HTML comes from the
            // first label lookup, or from the first editable when that lookup is empty.
            if (this.dynamicScreen.Pages.Count == 1 &&
                this.dynamicScreen.Pages[0].Controls.Count == 1 &&
                this.dynamicScreen.Pages[screenPageIndex].Controls[0].ControlType == ScreenControlType.WebView
                )
            {
                this.layoutDynamicMain.IsVisible = false;
                this.layoutPhotoDraw.IsVisible = false;

                // The handler is removed before it is added so that repeated loads never attach it
                // twice.
                this.webViewDynamic.Navigating -= this.WebViewDynamic_Navigating;
                this.webViewDynamic.Navigating += this.WebViewDynamic_Navigating;

                this.stackWebView.IsVisible = true;
                TScreenControl ctrl = this.dynamicScreen.Pages[0].Controls[0];
                string lookup = ctrl.Labels.Count > 0 ? StatusStackHelper.SimpleLookupValue(this.thing, this.MainPathItem, ctrl.Labels[0].SourceType, ctrl.Labels[0].Value) : "";
                if (string.IsNullOrEmpty(lookup))
                {
                    lookup = ctrl.Editables.Count > 0 ? StatusStackHelper.SimpleLookupValue(this.thing, this.MainPathItem, ctrl.Editables[0].SourceType, ctrl.Editables[0].Value) : "";
                }

                HtmlWebViewSource source = new HtmlWebViewSource()
                {
                    Html = lookup,
                    BaseUrl = DependencyService.Get<IDS_SYREVIA>().BaseUrl(),
                };
                this.webViewDynamic.Source = source;
                // The screen definition's control list is emptied, so Recurse_CreateControls below
                // adds nothing for this page.
                this.dynamicScreen.Pages[screenPageIndex].Controls.Clear();
            }
            else if (!this.dynamicScreen.Pages[screenPageIndex].ShowPhotoDraw)
            {
                this.stackWebView.IsVisible = false;
                this.layoutPhotoDraw.IsVisible = false;
                this.layoutDynamicMain.IsVisible = true;
            }
            else
            {
                this.stackWebView.IsVisible = false;
                this.layoutDynamicMain.IsVisible = false;
                this.layoutPhotoDraw.IsVisible = true;
                // Photo draw mode also empties the control list, so no dynamic controls are
                // created.
                this.dynamicScreen.Pages[screenPageIndex].Controls.Clear();

            }

            // add all content..
            Recurse_CreateControls(this.layoutInScrollView, new JMPathItem(this.MainPathItem), this.dynamicScreen.Pages[screenPageIndex].Controls, null);
        }

        private void WebViewDynamic_Navigating(object sender, WebNavigatingEventArgs e)
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, e.Url);
        }

        void Recurse_CreateControls(StackLayout layoutContainer, JMPathItem parentPathItem, List<TScreenControl> screenControlsList, UIDSTaggedControl_Group group)
        {
            for (int i = 0; i < screenControlsList.Count; i++)
            {
                TScreenControl scrCtrl = screenControlsList[i];
                // A control with no multiple source is created once, with instance index 1.
                if (scrCtrl.MultipleSourceType == PathAndIsLocalDataSourceType.Undefined)
                {
                    // just plain old instance control
                    Recurse_CreateControls(layoutContainer, parentPathItem, scrCtrl, group, false, 1);

                }
                else
                {
                    // multiple instances of a controls, expressed as a json array (usually this would be an enumerator)
                    // if not enum, it could also be a primitive array of integers or strings
                    string resultPath = "";
                    bool isLocalData = false;
                    StatusStackHelper.SimpleLookupPathPair(this.thing, parentPathItem, scrCtrl.MultipleSourceType, scrCtrl.MultiplePath, out isLocalData, out resultPath);

                    // now prepare to iterate
                    int iterateCount = 0;
                    // An empty result path leaves the count at 0, so no instances are created.
                    if (!string.IsNullOrEmpty(resultPath))
                    {
                        if (isLocalData)
                        {
                            iterateCount = TCoreRoutines.Count(this.thing.LocalData, resultPath);
                        }
                        else
                        {
                            iterateCount = TCoreRoutines.Count(this.thing.Data, resultPath);
                        }
                    }
                    // A count of -1 from TCoreRoutines.Count is treated as no instances.
                    if (iterateCount == -1) iterateCount = 0;

                    // Array indices are 1-based. Example: resultPath "Lines" with a count of 3
                    // gives the paths Lines[1], Lines[2] and Lines[3].
                    for (int arrayIndex = 1; arrayIndex <= iterateCount; arrayIndex++)
                    {
                        // make a new path item for the child
                        JMPathItem iterateParent = new JMPathItem(parentPathItem);
                        iterateParent.propertiesAreLocal = isLocalData;
                        iterateParent.propertiesPath = resultPath + string.Format("[{0}]", arrayIndex);

                        // add the child things
                        Recurse_CreateControls(layoutContainer, iterateParent, scrCtrl, group, true, arrayIndex);
                    }

                }

            }
        }
    }
}
