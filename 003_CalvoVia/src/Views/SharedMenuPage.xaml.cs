/*
 * Runs the main menu page. The argument constructor reads colour resources, schedules the first
 * config and versions checks and hooks the crumpet-clearing message. OnAppearing marks the menu as
 * the current screen, subscribes to seven MessagingCenter messages and restarts the page timer.
 * OnDisappearing removes those same seven subscriptions and pauses the timer. Message handlers
 * reload versions or alerts from DAL into SingletonSharedData and send screen refreshes through
 * Device.BeginInvokeOnMainThread, skipping them once __screenClosing is set. The back button
 * either snoozes and hides the alert popup or starts the logout flow, and the menu button opens an
 * action sheet of diagnostics and service commands.
 */
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;
using Autofac;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharedMenuPage : JMBasePage
    {
        #region  FIELDS
        private List<RowWithCounts> btn_functions = new List<RowWithCounts>();
        protected DateTime NextButtonClickTime;
        private List<PotentialActionSourceAndWidth> potentialActions = new List<PotentialActionSourceAndWidth>();

        /// <summary>
        /// Page copy of the next config check time; the argument constructor sets it one second
        /// ahead and mirrors it into SingletonSharedData under lockConfig.
        /// </summary>
        private DateTime _NextConfigCheckTime = DateTime.MinValue;
        /// <summary>
        /// Set 21 seconds ahead by the argument constructor but, unlike the config time, kept only
        /// on the page and not written back to the shared instance.
        /// </summary>
        private DateTime _NextVersionsCheckTime = DateTime.MinValue;
        /// <summary>
        /// The JMDBAlert handler moves this one second into the past so it is already earlier than
        /// now when the alert check next compares against it.
        /// </summary>
        private DateTime _NextAlertCheckTime = DateTime.MinValue;

        /// <summary>
        /// Filled only by the argument constructor; the parameterless constructor leaves it null.
        /// </summary>
        public JM5FormStartArgs JM5StartArgs = null;

        /// <summary>
        /// These five colours are read from application resources in the argument constructor; the
        /// parameterless constructor leaves them at their default values.
        /// </summary>
        protected Color jobsmessages_defaultBGColour;
        protected Color jobsmessages_flashBGColour;
        protected Color jobsmessages_defaultTextColour;
        protected Color jobsmessages_flashTextColour;
        protected Color menu_disabledBGColour;

        private bool RequireGPS;
        private bool UseBreakAlerts;
        private Label labelBreakButton;
        private string breakButtonTextTemplate = "";
        private DateTime NextTESTTime = DateTime.MinValue;
        #endregion

        #region  CONSTRUCTOR
        /// <summary>
        /// Sets up only the layout, the iOS safe area, the rotation handler and the timer interval;
        /// the colours, logout handler, crumpet subscription and check times come only from the
        /// argument constructor.
        /// </summary>
        public SharedMenuPage() : base()
        {
            InitializeComponent();

            // Keeps the page content inside the iOS safe area so it is not drawn under the status
            // bar or screen cut-outs.
            On<iOS>().SetUseSafeArea(true);

            this.OnOrientationChanged += DeviceRotated;

            TimerInterval = 5000;
        }
        public event JM5FormResultEventHandler OnJM5FormClose;

        /// <summary>
        /// Used when the page is opened with start arguments; these are kept in JM5StartArgs and
        /// logged before any UI setup.
        /// </summary>
        public SharedMenuPage(JM5FormStartArgs JM5FormStartArgs_) : base()
        {
            InitializeComponent();

            On<iOS>().SetUseSafeArea(true);

            // Grad the args
            JM5StartArgs = JM5FormStartArgs_;

            // Log
            DependencyService.Get<IDS_SYREVIA>().LogI(
                logTag,
                string.Format(
                    "SharedMenuPage:CREATE(): ThisProcess [{0}] - CancelFlowType [{1}] - T/S/A [{2}/{3}/{4}]",
                    JM5FormStartArgs_.ThisProcess, JM5FormStartArgs_.CancelFlowType,
                    JM5FormStartArgs_.JMType, JM5FormStartArgs_.JMStatus, JM5FormStartArgs_.JMAction
                )
            );

            // The logout button handler is attached only here, so a page built with the
            // parameterless constructor has none.
            buttonLogout.Clicked += ButtonLogout_Clicked;

            // Each key must exist in the application resources, otherwise the lookup throws and
            // the page is not created.
            jobsmessages_defaultBGColour = (Color)Application.Current.Resources["ColourJMMenuButtonBG"];
            jobsmessages_flashBGColour   = (Color)Application.Current.Resources["ColourJMMenuButtonFlashingBG"];
            jobsmessages_defaultTextColour = (Color)Application.Current.Resources["ColourJMMenuButtonText"];
            jobsmessages_flashTextColour = (Color)Application.Current.Resources["ColourJMMenuButtonFlashingText"];
            menu_disabledBGColour        = (Color)Application.Current.Resources["ColourJMMenuButtonDisabledBG"];

            // Android only: the animation is played and stopped at once and its stack hidden, on
            // the main thread; any exception is logged rather than allowed to stop construction.
            if (Device.RuntimePlatform == Device.Android)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (animationView != null)
                    {
                        try
                        {
                            animationView.PlayAnimation();
                            animationView.StopAnimation();
                            stackAnimation.IsVisible = false;
                        }
                        catch (Exception eek)
                        {
                            DAL.LogException("LoginPage()", eek);
                        }
                    }
                });
            }

            // Runs before the check times are set, so the profile UI is drawn once during
            // construction.
            DisplayProfileUI();

            lock (SingletonSharedData.Instance.lockConfig)
            {
                _NextConfigCheckTime = SingletonSharedData.Instance.NextConfigCheckTime;
                _NextVersionsCheckTime = SingletonSharedData.Instance.NextVersionsCheckTime;
            }

            // Both times come from DateTime.Now (local time) while alerts use UTC; only the config
            // time is copied to the shared instance, so other users of SingletonSharedData see a
            // config check due within one second.
            lock (SingletonSharedData.Instance.lockConfig)
            {
                // Set it to 1 sec from now
                _NextConfigCheckTime = DateTime.Now.AddSeconds(1);
                SingletonSharedData.Instance.NextConfigCheckTime = _NextConfigCheckTime;

                // Set it to 21 seconds from now!
                _NextVersionsCheckTime = DateTime.Now.AddSeconds(21);
            }

            // Subscribed in the constructor with a null source filter, so any sender can post it,
            // and OnDisappearing does not remove it; the strip is cleared only when currently
            // shown.
            MessagingCenter.Subscribe<EmptyMessageObject>(
                this,
                "BURNCRUMPET", (args) =>
                {
                    if (stackCrumpet.IsVisible)
                    {
                        lblCrumpet.Text = "";
                        stackCrumpet.IsVisible = false;
                    }
                },
                null
            );

            TimerInterval = 5000;
        }
        #endregion

        #region  FORM MANAGEMENTs
        /* * * * * * * * * * * * * * * * * * * *
         * FORM MANAGEMENTs                    *
         * * * * * * * * * * * * * * * * * * * */
        AlertV1 AlertCurrentlyDisplayed;

        /// <summary>
        /// Marks the menu as the current screen, re-enables clicks, subscribes to the page's
        /// messages and refreshes the counts, then restarts the timer to run as soon as possible.
        /// </summary>
        protected override void OnAppearing()
        {

            // Call the base
            base.OnAppearing();

            // If in design time mode, return
            if (Shared.Helpers.DesignTimeHelper.DesignModeOn == true)
            {
                // In design mode nothing below runs, so no subscriptions or DAL calls happen in
                // the designer.
                return;
            }

            lock (SingletonSharedData.Instance.lockConfig)
            {
                // CurrentScreen is shared state, so it is written under the same lockConfig used
                // for the check times.
                SingletonSharedData.Instance.CurrentScreen = StatusStackHelper.JMScreenTypes.Menu;
            }

            // Enable events on this page
            PreventTimerAndScreenTransitionButtonClicks = false;
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            // Log
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:OnAppearing()");


            // Subscribe to pause / resume
            // Subscribe to the app messages
            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) =>
            {
                // Sleep and resume from the App pause and restart this page's timer; both are
                // removed again in OnDisappearing.
                PauseTimer();
            });
            MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) =>
            {
                ResumeTimer();
            });

            // Subscribe to the messages
            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(
                this,
                "JMVersionsUpdated",
                (args) =>
                {
                    // Handler order: refresh each named version, reload all versions if the
                    // service's version string differs, then redraw only if the page is not
                    // closing.
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMVersionsUpdated received: " + string.Join(",", args.Names));

                    // refresh the setting version of an updated one so if we get the metadata it is right
                    foreach (var name in args.Names)
                    {
                        // A name with no version in the database is skipped, leaving its shared
                        // version unchanged.
                        var v = CalvoVia.Shared.DAL.GetVersionFromDB(name);
                        if (v != null)
                        {
                            CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetVersion(v);
                        }
                    }

                    // Update the VersionString IF the services are bound
                    var VersionsString = "";
                    // The version string is read only when the location service is bound;
                    // otherwise it stays empty and the full reload below is skipped.
                    if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                    {
                        VersionsString = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                    }

                    if (!string.IsNullOrEmpty(VersionsString))
                    {
                        // Example: if the service reports a string that differs from the loaded
                        // one, every version is re-read from DAL and stored in one
                        // Locked_SetVersions call; equal strings skip this.
                        if (VersionsString != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                        {
                            var versions = CalvoVia.Shared.DAL.GetJMVersionsInDB().ToList();

                            CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetVersions(versions);
                        }
                    }

                    // If we are leaving and do not have a list on the screen that you should not
                    if (__screenClosing)
                    {
                        // The data refresh above still happens while closing; only the screen
                        // redraw is skipped.
                        return;
                    }

                    // UI work is posted to the main thread because the message may arrive on any
                    // thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayProfileUI();
                        GetDBThingCounts(true);
                    });
                });

            // Subscribe to the messages
            MessagingCenter.Subscribe<JMEntitiesDownloadedEventArgs>(
                this,
                "JMDownloaded",
                (args) =>
                {
                    // Log
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMDownloaded received: " + string.Join(",", args.JMTypes));

                    // A download refreshes only the counts, not the profile UI.
                    GetDBThingCounts(true);
                });

            // Subscribe to the messages
            MessagingCenter.Subscribe<JMDBAlertEventArgs>(
                this,
                "JMDBAlert",
                (args) =>
                {
                    // Log
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage: JMDBAlert received: " + args.Entity);

                    // Refresh the alerts
                    var JMAlerts = CalvoVia.Shared.DAL.GetJMAlertsInDB().ToList();
                    if (JMAlerts != null)
                    {
                        // The shared alert set is replaced with the fresh database list before the
                        // displayed alert is compared against it.
                        CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetAlerts(JMAlerts);
                    }

                    // if currently showing an alert...
                    if (AlertCurrentlyDisplayed != null)
                    {
                        // if the alert currently displayed, was the one changed...
                        if (AlertCurrentlyDisplayed.EntityId.ToLower() == args.Entity.ToLower())
                        {
                            // Display NO alerts (Timer will pick up right away BUT the delete of one may have confused things!)
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Both branches clear the popup the same way: the first when the
                                // changed entity id equals the shown alert's id ignoring case, the
                                // second when the reload no longer contains the shown alert;
                                // moving the check time into the past makes the next alert check
                                // run at once.
                                AlertCurrentlyDisplayed = null;
                                popupAlert.IsVisible = false;
                                _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                            });
                        }
                        else if (!SingletonSharedData.Instance.Locked_HasAlert(AlertCurrentlyDisplayed.EntityId))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AlertCurrentlyDisplayed = null;
                                popupAlert.IsVisible = false;
                                _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                            });
                        }
                    }
                }
            );

            // Subscribe to the messages
            MessagingCenter.Subscribe<JMNotifyEventArgs>(
                this,
                "JMNotify",
                (args) =>
                {
                    // Log
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMNotify received: " + args.NotifyType + "," + args.Reference);

                    // Only SCRIPT notifications with reference BREAK, COUNTDOWN or ACTIONS cause a
                    // redraw; all others are just logged.
                    if (args.NotifyType == "SCRIPT")
                    {
                        if (args.Reference == "BREAK" || args.Reference == "COUNTDOWN" || args.Reference == "ACTIONS")
                        {
                            // If we are leaving and do not have a list on the screen that you should not
                            if (__screenClosing)
                            {
                                return;
                            }

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayProfileUI();
                                GetDBThingCounts(true);
                            });
                        }
                    }
                });

            // Subscribe to the messages
            MessagingCenter.Subscribe<CrumpetMessage>(
                this,
                "CRUMPET",
                (crumpet) =>
                {
                    // Sets the label and shows the crumpet strip; BURNCRUMPET from the constructor
                    // hides it again.
                    lblCrumpet.Text = crumpet.Text;
                    stackCrumpet.IsVisible = true;
                }
            );

            // Counts are refreshed on every appearance, not only when a message arrives.
            GetDBThingCounts(true);

            // Reset failed comms attempts counter!
            DAL.ResetFailedComms();

            // Reset failed GPS counter
            DAL.ResetFailedGPS();

            // And update the icns
            ResumeTimerAndRunASAP();
            // The failed comms and GPS counters are reset just before this, so the icons are drawn
            // after the reset.
            ShowCommsGPSIcons();
        }

        /// <summary>
        /// Removes exactly the seven subscriptions made in OnAppearing, so handlers run only while
        /// the page is shown and are not added twice on the next appearance.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Log
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:OnDisappearing()");

            // Unsubscribe from messages
            MessagingCenter.Unsubscribe<JMNotifyEventArgs>(this, "JMNotify");
            MessagingCenter.Unsubscribe<JMDBAlertEventArgs>(this, "JMDBAlert");
            MessagingCenter.Unsubscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated");
            MessagingCenter.Unsubscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded");
            MessagingCenter.Unsubscribe<CrumpetMessage>(this, "CRUMPET");
            MessagingCenter.Unsubscribe<App>(this, "App_OnSleep");
            MessagingCenter.Unsubscribe<App>(this, "App_OnResume");

            // The timer is paused before the base call so no tick runs against a page that is
            // going away.
            PauseTimer();

            base.OnDisappearing();
        }
        #endregion

        #region  BACK BUTTON
        /* * * * * * * * * * * * * * * * * * * *
         * BACK BUTTON                         *
         * * * * * * * * * * * * * * * * * * * */

        protected void OnBackImageButtonPressed(object sender, EventArgs e)
        {
            OnBackButtonPressed();
        }

        /// <summary>
        /// Always returns true, so the platform's default back navigation never runs; the back
        /// press either closes the alert popup or starts the logout flow.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Log
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:OnBackButtonPressed()");

            // IF you are currently on an 'alert', dismiss it and drop it
            if (popupAlert.IsVisible)
            {
                // Alert types are tested in order: GPS required, break violation, break required,
                // then any other; only the first match applies.
                if (AlertCurrentlyDisplayed != null)
                {
                    // If a GPS required alert
                    if (Shared.Helpers.AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        // Remove it!
                        CalvoVia.Shared.SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        // A GPS required alert is deleted outright rather than snoozed.
                        AlertCurrentlyDisplayed = null;
                    }
                    // BREAK VIOLATION ALERT
                    else if (Shared.Helpers.AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                    {
                        // Queue up a violation message
                        Shared.Helpers.AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "VIOLATION", "Back button pressed", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));

                        // Bump up the time for it
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? (SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60));

                        // Save it
                        CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        // Also push the break required alert back past this one
                        var breakRequiredAlert = CalvoVia.Shared.SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);
                        // Example: with no snooze set anywhere (60 s), the violation's TimeUTC
                        // becomes now+60; a break required alert due at now+10 moves to now+120,
                        // so it stays behind the violation.
                        if (breakRequiredAlert != null)
                        {
                            // Take the longest time
                            if (breakRequiredAlert.ExpiryUTC < AlertCurrentlyDisplayed.ExpiryUTC)
                            {
                                // Expiry uses the configured snooze or 60 s, never the violation's
                                // own SnoozeSeconds.
                                breakRequiredAlert.ExpiryUTC = AlertCurrentlyDisplayed.ExpiryUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                            }
                            if (breakRequiredAlert.TimeUTC < AlertCurrentlyDisplayed.TimeUTC)
                            {
                                breakRequiredAlert.TimeUTC = AlertCurrentlyDisplayed.TimeUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
                            }

                            // Save it
                            CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetAlert(breakRequiredAlert);

                            // Drop it
                            breakRequiredAlert = null;
                        }

                        // Break alerts are saved only to the shared instance; unlike other alerts
                        // they are not written back through UpdateJMAlertInDB.
                        AlertCurrentlyDisplayed = null;
                    }
                    // BREAK REQUIRED ALERT
                    else if (Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                    {
                        // Queue up a reminder message
                        Shared.Helpers.AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "REMINDER", "Back button pressed", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));

                        // Bump up the time for it
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? (SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60));

                        // Save it
                        CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        // A break required alert is snoozed the same way as a violation but does
                        // not move any other alert.
                        AlertCurrentlyDisplayed = null;
                    }
                    // OTHER (user selectable) ALERTS
                    else
                    {
                        // Bump up the time for it
                        AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds ?? (SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60));

                        // Save it
                        CalvoVia.Shared.DAL.UpdateJMAlertInDB(AlertCurrentlyDisplayed.EntityId, AlertCurrentlyDisplayed.Version, AlertCurrentlyDisplayed.ExpiryUTC, AlertCurrentlyDisplayed.ThingEntityId, JsonConvert.SerializeObject(AlertCurrentlyDisplayed));
                        // Other alerts are snoozed by SnoozeSeconds, else the configured
                        // AlertSnoozeSeconds, else 60, and saved both to the database as JSON and
                        // to the shared instance.
                        CalvoVia.Shared.SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

                        AlertCurrentlyDisplayed = null;
                    }
                }
                // The popup is hidden even when no alert object was tracked, so back always closes
                // a visible popup.
                popupAlert.IsVisible = false;
                return true;
            }

            // Do the logout flow
            HandleLogoutASYNC(false);
            // HandleLogoutASYNC is not awaited here; the method returns true straight away.
            return true;
        }
        #endregion

        /* * * * * * * * * * * * * * * * * * * *
         * BUTTONS AND SUCH                    *
         * * * * * * * * * * * * * * * * * * * */
        protected async void OnMenuImageButtonPressed(object sender, EventArgs e)
        {
            // Cancel or dismissing the sheet returns a value that matches none of the four tests
            // below, so nothing happens.
            var action = await this.DisplayActionSheet("", "Cancel", null, "Reset COMMS", "Check Settings", "Force Upload", "About");

            // The version name and code come from the IJM5Service resolved from the Autofac
            // container.
            if (action == "About")
            {
                var Container = ContainerConfig.Container;
                var myJM5Service = Container.Resolve<IJM5Service>();
                var versionName = myJM5Service.GetAppVersionName();
                var appVersionCode = myJM5Service.GetAppVersionCode();

                // Without config the message shows "No Settings" and no company or scanner line;
                // with config those two lines replace it.
                var secondary = "No Settings\n";
                var company = "";
                var scanner = "";

                // IF we have config, get specifics from there too
                if (SingletonSharedData.Instance.Locked_HasConfig())
                {
                    secondary = "";

                    company = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";

                    // A null HasHardwareScanner counts as false and shows no hardware scanner.
                    if (SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner.GetValueOrDefault(false) == false)
                    {
                        scanner = "No Hardware Scanner";
                    }
                    else
                    {
                        scanner = "Scanner: Hardware";
                    }
                }

                // Build message required
                var msg = string.Format("Version: {0}\n" +
                    "Copyright © 2019\n" +
                    "Pelvitia New Zealand Limited\n\n" +
                    "{1}" +
                    string.Format("Queue: GPS({0}) Comms({1})\n", DAL.CountGpsData(), DAL.CountComms()) +
                    "{2}{3}",
                    versionName, company, secondary, scanner);

                // The queue counts are read from DAL while the message is built, so they show the
                // GPS and comms backlog at that moment.
                await DisplayAlert("Pelvitia PelriNo 5", msg, "Ok");
            }

            // Check comms
            if (action == "Reset COMMS")
            {
                // Reset COMMS is posted to the main thread, whereas the other two commands are
                // called directly.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IDS_ServicesControl>().ResetCOMMS();
                });
            }
            if (action == "Check Settings")
            {
                // Asks the services layer for a versions check, passing false.
                DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired(false);
            }
            // Force Upload only requests an upload; the page does not wait for it to finish.
            if (action == "Force Upload")
            {
                DependencyService.Get<IDS_ServicesControl>().UploadNowRequested();
            }
        }
    }
}
