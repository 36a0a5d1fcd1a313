/*
 * Shows the details page for one job and keeps it current while it is on screen. The constructor
 * takes all its settings from the start args' Values: the action type, the two relative nav paths
 * with their local flags, and the fields that build MainPathItem. It then builds the button
 * metrics, the profile UI and the job's details. OnAppearing subscribes to six MessagingCenter
 * messages and starts the timer, and OnDisappearing removes the same six and pauses the timer.
 * Handlers run on the sender's thread, so they update shared data first and post view changes to
 * the main thread, skipping them once __screenClosing is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using SYREVIA.Core.Shared.Models;

namespace CalvoVia.Views
{
    // SharedBasicDetailsPage: one job (thing) with its heading and its sections; its status stack actions on top
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharedBasicDetailsPage : JMBasePage
    {
        private static string logTag = "SYREVIA";

        protected DateTime NextButtonClickTime;
        // avoid too-rapid minor clicks (phone, SMS, map)
        protected DateTime NextMinorClickTime;

        /// <summary>
        /// Kept for the life of the page: the constructor reads its Values, and the JMDBEntityAlert
        /// handler compares its EntityID with the changed entity.
        /// </summary>
        public JM5FormStartArgs JM5StartArgs;

        bool buttonsRTL = true;
        bool buttonMetricsDone = false;
        bool buildingActionButtons = false;
        bool waitingActionButtonWidthConfirmation = false;
        int TopButtonRowWidth = 0;
        int TopButtonRowWidthWithMenu = 0;
        int OtherButtonRowWidth = 0;
        int ButtonsUsed = 0;
        bool RequireGPS;
        bool UseBreakAlerts;
        WorkflowActionMenuButtonStyle ActionMenuButtonStyle;

        // how the heading is shown (the action that opened the page)
        StatusStackActionType statusStackActionType;
        // the heading's node and the sections' array, each in Data or LocalData
        string RelativeNavPath_1;
        string RelativeNavPath_2;
        bool IsLocal_NavPath1;
        bool IsLocal_NavPath2;

        Thing thing;
        /// <summary>
        /// Built once in the constructor from the start args' row path, type-status path,
        /// properties path and their two local flags.
        /// </summary>
        JMPathItem MainPathItem;

        // the section views, for scrolling to the section that "scrollto" names
        List<GroupHeaderWithPhoneGPSAndDetail> detailLayouts = new List<GroupHeaderWithPhoneGPSAndDetail>();
        int detailScrollIndex = -1;
        bool scrollAvailable = false;

        List<PotentialActionSourceAndWidth> potentialActions = new List<PotentialActionSourceAndWidth>();

        //used to check an alert has been in view long enough to be considered seen - reduced when background task is triggered
        DateTime _NextAlertCheckTime = DateTime.MinValue;

        /// <summary>
        /// The alert currently shown in popupAlert, or null; the JMDBAlert handler clears it once
        /// that alert has been handled or has left the shared alert set.
        /// </summary>
        AlertV1 AlertCurrentlyDisplayed = null;

        bool profileShowHomeButton = false;

        public event JM5FormResultEventHandler OnJM5FormClose;

        public SharedBasicDetailsPage(JM5FormStartArgs JM5FormStartArgs_) : base()
        {
            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            JM5StartArgs = JM5FormStartArgs_;
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:CREATE(): ThisProcess [" + JM5FormStartArgs_.ThisProcess + "] - CancelFlowType [" + JM5FormStartArgs_.CancelFlowType + "] - T/S/A [" + JM5FormStartArgs_.JMType + "/" + JM5FormStartArgs_.JMStatus + "/" + JM5FormStartArgs_.JMAction + "]");

            OnOrientationChanged += DeviceRotated;

            // When WorkflowSettings is null, ActionMenuButtonStyle keeps its default value.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    ActionMenuButtonStyle = SingletonSharedData.Instance.WorkflowSettings.ActionMenuButtonStyle;
                }
            }

            // The stored value must be a boxed int, because unboxing any other type, such as a
            // long, throws InvalidCastException.
            statusStackActionType = (StatusStackActionType)(int)JM5StartArgs.Values["statusstackactiontype"];
            RelativeNavPath_1 = (string)JM5StartArgs.Values["relativenavpath1"];
            IsLocal_NavPath1 = (bool)JM5StartArgs.Values["islocalnavpath1"];
            RelativeNavPath_2 = (string)JM5StartArgs.Values["relativenavpath2"];
            IsLocal_NavPath2 = (bool)JM5StartArgs.Values["islocalnavpath2"];

            MainPathItem = new JMPathItem((string)JM5StartArgs.Values["rowpath"],
                                          (string)JM5StartArgs.Values["typestatusnavpath"], (string)JM5StartArgs.Values["propertiesnavpath"],
                                          (bool)JM5StartArgs.Values["typestatusarelocal"], (bool)JM5StartArgs.Values["propertiesarelocal"]);

            //build button metrics
            CreateActionPanelMetrics();

            //Handles any profile requirements
            DisplayProfileUI();

            // The job is loaded and shown once here; after that, only a JMDBEntityAlert naming
            // this job reloads it.
            LoadEntityAndDisplayDetails();

            // This only sets the interval; the timer is started in OnAppearing and paused in
            // OnDisappearing.
            TimerInterval = 5000;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // In design mode the method returns before any subscription, so no message handlers
            // run for the page.
            if (DesignTimeHelper.DesignModeOn)
                return;

            lock (SingletonSharedData.Instance.lockConfig)
            {
                // Runs on every appearance, including the return from another screen, so shared
                // data always names the details screen while this page shows.
                SingletonSharedData.Instance.CurrentScreen = StatusStackHelper.JMScreenTypes.Details;
            }

            //re-enable buttons as we always return here after a new screen has been used
            PreventTimerAndScreenTransitionButtonClicks = false;
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:OnAppearing()");

            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) =>
            {
                PauseTimer();
            });

            MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) =>
            {
                ResumeTimer();
            });

            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage: JMVersionsUpdated received: " + String.Join(",", args.Names));

                // Each named version is reloaded from the database into shared data, and a name
                // the database does not return is skipped.
                foreach (string name in args.Names)
                {
                    JMVersion v = DAL.GetVersionFromDB(name);

                    if (v != null)
                        SingletonSharedData.Instance.Locked_SetVersion(v);
                }

                string VersionString = "";
                // Every version is reloaded only when the location service is bound and reports a
                // version string that differs from the loaded one. For example, service X against
                // loaded Y triggers a reload, while an unbound service gives an empty string and
                // no reload.
                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                    VersionString = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                if (!string.IsNullOrEmpty(VersionString) && VersionString != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                {
                    List<JMVersion> dbVersions = DAL.GetJMVersionsInDB().ToList();
                    SingletonSharedData.Instance.Locked_SetVersions(dbVersions);
                }

                // Shared data is still updated while the page closes; only the view refresh is
                // skipped.
                if (__screenClosing)
                    return;

                // The handler may run off the UI thread, so the profile refresh is posted to the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayProfileUI();
                });
            });

            MessagingCenter.Subscribe<JMDBAlertEventArgs>(this, "JMDBAlert", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage: JMDBAlert received: " + args.Entity);

                List<JMAlert> alerts = DAL.GetJMAlertsInDB().ToList();
                if (alerts != null)
                    SingletonSharedData.Instance.Locked_SetAlerts(alerts);

                if (AlertCurrentlyDisplayed != null)
                {
                    // The id match ignores case, and the alert also closes when the shared alert
                    // set no longer holds it.
                    if (AlertCurrentlyDisplayed.EntityId.ToLower() == args.Entity.ToLower() ||
                        SingletonSharedData.Instance.Locked_HasAlert(AlertCurrentlyDisplayed.EntityId) == false)
                    {
                        //ours was dealt with or deleted on the server - close it
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AlertCurrentlyDisplayed = null;
                            popupAlert.IsVisible = false;

                            // A time one second in the past makes the next alert check due at
                            // once.
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                        });
                    }
                }
            });

            MessagingCenter.Subscribe<JMNotifyEventArgs>(this, "JMNotify", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage: JMNotify received: " + args.NotifyType + "," + args.Reference);

                // Only script notifications for BREAK, COUNTDOWN or ACTIONS refresh the profile UI
                // and the action buttons; any other notification is only logged.
                if (args.NotifyType == "SCRIPT" &&
                    (args.Reference == "BREAK" || args.Reference == "COUNTDOWN" || args.Reference == "ACTIONS"))
                {
                    if (__screenClosing)
                        return;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayProfileUI();
                        ShowAvailableStatusStackActions(false);
                    });
                }
            });

            MessagingCenter.Subscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, String.Format("SharedBasicDetailsPage: JMDBEntityAlert received [{0}. {1}, {2}]", args.Entity, args.JMType, args.JMStatus));

                //our job was changed (or deleted) by a download: show it as it is now, or close when it has gone
                if (!__screenClosing && args.Entity == JM5StartArgs.EntityID)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LoadEntityAndDisplayDetails();
                        ShowAvailableStatusStackActions(false);
                    });
                }
            });

            // The actions and comms icons are rebuilt on every appearance, before the timer
            // starts.
            ShowAvailableStatusStackActions(false);

            ShowCommsGPSIcons();

            //start a timer thread to watch for alerts
            ResumeTimerAndRunASAP();
        }

        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:OnDisappearing()");

            // Every subscription made in OnAppearing is removed here, and the next OnAppearing
            // adds them again.
            MessagingCenter.Unsubscribe<App>(this, "App_OnSleep");
            MessagingCenter.Unsubscribe<App>(this, "App_OnResume");
            MessagingCenter.Unsubscribe<JMNotifyEventArgs>(this, "JMNotify");
            MessagingCenter.Unsubscribe<JMDBAlertEventArgs>(this, "JMDBAlert");
            MessagingCenter.Unsubscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated");
            MessagingCenter.Unsubscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert");

            //Background thread can be halted now UI is closed
            PauseTimer();

            base.OnDisappearing();
        }
    }
}
