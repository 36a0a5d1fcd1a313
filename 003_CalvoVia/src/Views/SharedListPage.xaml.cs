/*
 * A Xamarin.Forms page that shows a list of items chosen by the type, status, entity and path
 * settings in its start arguments. It also shows a profile panel, workflow action buttons and
 * alert popups. The constructor copies every start value into a field, builds the button metrics
 * and profile panel, and binds the list to the view model's Items collection. OnAppearing
 * subscribes to app, barcode, version, alert, notify and download messages, reloads the list and
 * starts the background timer. OnDisappearing removes exactly those subscriptions and pauses the
 * timer, so handlers only react while the page is visible. Message handlers can run off the UI
 * thread, so every UI change is passed to Device.BeginInvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.ViewModels;
using Lottie.Forms;
using dotMorten.Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using SYREVIA.Core.Shared.Models;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharedListPage : JMBasePage
    {
        /// <summary>
        /// Set to 10 ms after the current time each time the page appears.
        /// </summary>
        protected DateTime NextButtonClickTime;
        bool buttonsRTL = true;
        /// <summary>
        /// Stays null when the parameterless constructor is used; the other constructor stores its
        /// argument here and reads all the passed_ fields from its Values.
        /// </summary>
        public JM5FormStartArgs JM5StartArgs = null;
        /// <summary>
        /// Both start as empty strings, but the argument constructor sets them to null when the
        /// start values have no matching key.
        /// </summary>
        string passed_staticactionsjmtype = "";
        string passed_staticactionsjmstatus = "";
        bool buttonMetricsDone = false;
        bool buildingActionButtons = false;
        bool waitingActionButtonWidthConfirmation = false;
        int TopButtonRowWidth = 0;
        int TopButtonRowWidthWithMenu = 0;
        int OtherButtonRowWidth = 0;
        int ButtonsUsed = 0;
        bool RequireGPS;
        bool UseBreakAlerts;
        bool DisableListDataRefresh;
        bool RememberSelectedListItems;
        WorkflowActionMenuButtonStyle ActionMenuButtonStyle;
        string passed_profile;
        int passed_mainscreenrowindex;
        string heading;
        string[] passed_jmTypesFilter;
        string[] passed_notJMTypesFilter;
        string[] passed_jmStatusesFilter;
        string[] passed_notJMStatusesFilter;
        string[] passed_entityIDs;
        string passed_rowPath;
        bool passed_rowPathIsArray;
        bool passed_rowPathIsLocalData;
        bool passed_overridePathAndIsLocal;
        string passed_typeStatusNavPath;
        string passed_propertiesNavPath;
        bool passed_typeStatusAreLocal;
        bool passed_propertiesAreLocal;
        bool passed_multiSelect;
        bool passed_selectUseScanner;
        string passed_selectBarcodeMask;
        string[] passed_selectBarcodePaths;

        /// <summary>
        /// Only the argument constructor creates this and sets it as the BindingContext; with the
        /// parameterless constructor it stays null.
        /// </summary>
        SharedListViewModel viewModel;

        List<Thing> things = new List<Thing>();
        /// <summary>
        /// -1 means no row is selected; it is reset to -1 together with SelectedIndices before the
        /// first list load.
        /// </summary>
        int _SelectedItemIndex = -1;

        List<int> SelectedIndices = new List<int>();

        List<PotentialActionSourceAndWidth> potentialActions = new List<PotentialActionSourceAndWidth>();

        /// <summary>
        /// Read from the application's resource dictionary in the argument constructor, so those
        /// three resource keys must exist and hold Color values.
        /// </summary>
        protected Color listType1HeaderBGColour;
        protected Color listType1RowBGColour;
        protected Color listType1RowSelectedBGColour;

        //used to check an alert has been in view long enough to be considered seen - reduced when background task is triggered
        DateTime _NextAlertCheckTime = DateTime.MinValue;

        public event JM5FormResultEventHandler OnJM5FormClose;

        DateTime? HeaderClickTime = null;

        /// <summary>
        /// The alert popup now on screen; null when none is shown. The JMDBAlert handler reads it
        /// off the UI thread but only clears it inside a main-thread callback.
        /// </summary>
        AlertV1 AlertCurrentlyDisplayed = null;

        bool profileShowHomeButton = false;

        /// <summary>
        /// Creates no view model, reads no start arguments and sets no ActionMenuButtonStyle.
        /// passed_profile stays null, so OnAppearing marks the screen as SpecificList.
        /// </summary>
        public SharedListPage() : base()
        {
            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            OnOrientationChanged += DeviceRotated;

            TimerInterval = 5000;
        }

        /// <summary>
        /// Every key except entityids, staticactionsjmtype and staticactionsjmstatus is read
        /// without a ContainsKey check, so those values must be present. The casts need exact
        /// types, for example mainscreenrowindex must be a boxed int, or an InvalidCastException is
        /// thrown.
        /// </summary>
        public SharedListPage(JM5FormStartArgs JM5FormStartArgs_) : base()
        {
            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            JM5StartArgs = JM5FormStartArgs_;
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage:CREATE(): ThisProcess [" + JM5FormStartArgs_.ThisProcess + "] - CancelFlowType [" + JM5FormStartArgs_.CancelFlowType + "] - T/S/A [" + JM5FormStartArgs_.JMType + "/" + JM5FormStartArgs_.JMStatus + "/" + JM5FormStartArgs_.JMAction + "]");

            OnOrientationChanged += DeviceRotated;

            // WorkflowSettings is shared state, so it is read under the same lock object that
            // guards the versions.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    ActionMenuButtonStyle = SingletonSharedData.Instance.WorkflowSettings.ActionMenuButtonStyle;

                    // OneButtonOrDefault is treated as OneButtonShowMenu on this page. When
                    // WorkflowSettings is null the style keeps its enum default value.
                    if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.OneButtonOrDefault)
                        ActionMenuButtonStyle = WorkflowActionMenuButtonStyle.OneButtonShowMenu;
                }
            }

            viewModel = new SharedListViewModel();

            BindingContext = viewModel;

            passed_profile = (string)JM5StartArgs.Values["profile"];
            passed_mainscreenrowindex = (int)JM5StartArgs.Values["mainscreenrowindex"];
            heading = (string)JM5StartArgs.Values["heading"];
            passed_jmTypesFilter = (string[])JM5StartArgs.Values["jmtypes"];
            passed_notJMTypesFilter = (string[])JM5StartArgs.Values["notjmtypes"];
            passed_jmStatusesFilter = (string[])JM5StartArgs.Values["jmstatuses"];
            passed_notJMStatusesFilter = (string[])JM5StartArgs.Values["notjmstatuses"];
            // Missing entityids gives null rather than an empty array.
            passed_entityIDs = JM5StartArgs.Values.ContainsKey("entityids") ? (string[])JM5StartArgs.Values["entityids"] : null;
            passed_rowPath = (string)JM5StartArgs.Values["rowpath"];
            passed_rowPathIsArray = (bool)JM5StartArgs.Values["rowpathisarray"];
            passed_rowPathIsLocalData = (bool)JM5StartArgs.Values["rowpathislocaldata"];
            passed_overridePathAndIsLocal = (bool)JM5StartArgs.Values["overridepathandislocal"];
            passed_typeStatusNavPath = (string)JM5StartArgs.Values["typestatusnavpath"];
            passed_propertiesNavPath = (string)JM5StartArgs.Values["propertiesnavpath"];
            passed_typeStatusAreLocal = (bool)JM5StartArgs.Values["typestatusarelocal"];
            passed_propertiesAreLocal = (bool)JM5StartArgs.Values["propertiesarelocal"];
            passed_multiSelect = (bool)JM5StartArgs.Values["multiselect"];
            passed_selectUseScanner = (bool)JM5StartArgs.Values["selectusescanner"];
            passed_selectBarcodeMask = (string)JM5StartArgs.Values["selectbarcodemask"];
            passed_selectBarcodePaths = (string[])JM5StartArgs.Values["selectbarcodepaths"];
            passed_staticactionsjmtype = JM5StartArgs.Values.ContainsKey("staticactionsjmtype") ? (string)JM5StartArgs.Values["staticactionsjmtype"] : null;
            passed_staticactionsjmstatus = JM5StartArgs.Values.ContainsKey("staticactionsjmstatus") ? (string)JM5StartArgs.Values["staticactionsjmstatus"] : null;

            listType1HeaderBGColour = (Color)Xamarin.Forms.Application.Current.Resources["ColourListType1HeaderBG"];
            listType1RowBGColour = (Color)Xamarin.Forms.Application.Current.Resources["ColourListType1RowBG"];
            listType1RowSelectedBGColour = (Color)Xamarin.Forms.Application.Current.Resources["ColourListType1RowSelectedBG"];

            // A short one-line heading gets a line break and a space added, so it shows a second
            // line. For example "Jobs" becomes "Jobs\r\n ", while a 30-character heading or one
            // that already has "\n" is left as it is.
            if (!string.IsNullOrEmpty(heading) && heading.Length < 30 && !heading.Contains("\n"))
                heading = heading + "\r\n ";

            _SelectedItemIndex = -1;
            SelectedIndices.Clear();

            //build button metrics
            CreateActionPanelMetrics();

            //Handles any profile requirements
            //Builds the UI showing chosen profile
            DisplayProfileUI();


            //Header value
            lblHeader.Text = heading;


            // The ListView shows the view model's Items collection directly. Its own selection
            // mode is off, so taps reach ListView_list_things_ItemTapped instead of the built-in
            // selection highlight.
            ListView_list_things.ItemsSource = viewModel.Items;
            ListView_list_things.SelectionMode = ListViewSelectionMode.None;
            // Handle when an item is selected.
            ListView_list_things.ItemTapped += new EventHandler<ItemTappedEventArgs>(this.ListView_list_things_ItemTapped);

            // Same interval as the parameterless constructor.
            TimerInterval = 5000;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // In design mode the method returns before subscribing or loading, so OnDisappearing
            // later unsubscribes from messages that were never subscribed.
            if (DesignTimeHelper.DesignModeOn)
                return;

            //set which screen we are on, but only when above this level - don't want all ancillary pages to trump the current screen from first 2
            lock (SingletonSharedData.Instance.lockConfig)
            {
                // A non-empty profile with a real row index marks the screen as SpecificRow. For
                // example profile "P" with row 2 gives SpecificRow, while row -1 or an empty
                // profile gives SpecificList.
                SingletonSharedData.Instance.CurrentScreen = string.IsNullOrEmpty(passed_profile) == false && passed_mainscreenrowindex != -1 ? StatusStackHelper.JMScreenTypes.SpecificRow : StatusStackHelper.JMScreenTypes.SpecificList;
            }

            //re-enable buttons as we always return here after a new screen has been used
            PreventTimerAndScreenTransitionButtonClicks = false;
            // Button clicks are allowed again from this time on, 10 ms after the page appears.
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage:OnAppearing()");

            // Pauses the timer while the app sleeps and resumes it on resume; these two
            // subscriptions exist only while the page is visible.
            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) =>
            {
                //user not long for this page - we need to go kill the timer and give back all resources
                PauseTimer();
            });

            MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) =>
            {
                ResumeTimer();
            });

            MessagingCenter.Subscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED", (bcdata) =>
            {
                try
                {
                    // Exceptions from barcode handling are caught and logged here so they do not
                    // escape the message callback.
                    OnBarcode(bcdata.bc, bcdata.beep);
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IDS_SYREVIA>().LogE(logTag, "SharedListPage: Subscribed OnBarcode Error: " + ex.Message);
                }
            });

            // First reloads each named version from the database and stores those that are found.
            // Then it compares the version string from the bound location service with the loaded
            // one and, if they differ, replaces the whole in-memory version set from the database.
            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage: JMVersionsUpdated received: " + String.Join(",", args.Names));

                foreach (string name in args.Names)
                {
                    JMVersion v = DAL.GetVersionFromDB(name);

                    if (v != null)
                        SingletonSharedData.Instance.Locked_SetVersion(v);
                }

                //version pointers update thread will refresh versions in memory from name in S.O.
                string VersionString = "";
                // When the service is not bound, VersionString stays empty and the full reload is
                // skipped.
                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                    VersionString = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                if (!string.IsNullOrEmpty(VersionString) && VersionString != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                {
                    List<JMVersion> dbVersions = DAL.GetJMVersionsInDB().ToList();
                    SingletonSharedData.Instance.Locked_SetVersions(dbVersions);
                }

                // The shared version data is still updated when the page is closing; only the
                // profile panel refresh is skipped.
                if (__screenClosing)
                    return;

                //important we are back on the main thread
                Device.BeginInvokeOnMainThread(() =>
                {
                    //try and refresh the profile window so it does not show obsolete info if being viewed
                    DisplayProfileUI();
                });
            });

            // Rebuilds the shared alert list from the database, then hides the popup if its alert
            // is the entity named in the message or is no longer in the list. The name check
            // ignores case by lower-casing both sides.
            MessagingCenter.Subscribe<JMDBAlertEventArgs>(this, "JMDBAlert", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage: JMDBAlert received: " + args.Entity);

                //refresh out alert list
                List<JMAlert> alerts = DAL.GetJMAlertsInDB().ToList();
                if (alerts != null)
                    SingletonSharedData.Instance.Locked_SetAlerts(alerts);

                if (AlertCurrentlyDisplayed != null)
                {
                    if (AlertCurrentlyDisplayed.EntityId.ToLower() == args.Entity.ToLower())
                    {
                        //clicked one was ours! close it - as it may not have been removed from list in time for checktimer.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AlertCurrentlyDisplayed = null;
                            popupAlert.IsVisible = false;

                            // Moving the next check time 1 second into the past makes the next
                            // alert check run at once instead of waiting.
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                        });
                    }
                    else
                    {
                        if (SingletonSharedData.Instance.Locked_HasAlert(AlertCurrentlyDisplayed.EntityId) == false)
                        {
                            //alert was deleted on server - lets clean up
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AlertCurrentlyDisplayed = null;
                                popupAlert.IsVisible = false;

                                _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                            });
                        }
                    }
                }
            });

            MessagingCenter.Subscribe<JMNotifyEventArgs>(this, "JMNotify", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMNotify received: " + args.NotifyType + "," + args.Reference);

                // Only SCRIPT notifications whose reference is BREAK, COUNTDOWN or ACTIONS refresh
                // the profile panel and status actions; all other notify messages are ignored.
                if (args.NotifyType == "SCRIPT")
                {
                    if (args.Reference == "BREAK" ||
                        args.Reference == "COUNTDOWN" ||
                        args.Reference == "ACTIONS")
                    {
                        //only really want ACTIONS - but this is all we have available.

                        if (__screenClosing)
                            return;

                        //important we are on the main thread
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayProfileUI();
                            //strictly shows status menu if change happened in upload/timer thread
                            ShowAvailableStatusStackActions(false);
                        });
                    }
                }
            });

            MessagingCenter.Subscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded", (args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage: JMDownloaded received: " + string.Join(",", args.JMTypes));

                // Mode is a two-bit flag: 1 when an include-types filter is set, 2 when an
                // exclude-types filter is set. For example, with include {A,B} and exclude {B} the
                // mode is 3; a download of [B,C] does not reload (B is excluded, C is not
                // included), while [A] does.
                byte mode = 0;

                if (passed_jmTypesFilter != null && passed_jmTypesFilter.Length > 0)
                    mode++;
                if (passed_notJMTypesFilter != null && passed_notJMTypesFilter.Length > 0)
                    mode = (byte)(mode + 2);

                bool reload = false;

                // Reload becomes true if any downloaded type passes the filter. An empty JMTypes
                // list never reloads, even in mode 0.
                foreach (string jmtype in args.JMTypes)
                {
                    switch (mode)
                    {
                        case 0:
                            reload = true;
                            break;

                        case 1:
                            if (passed_jmTypesFilter.Contains(jmtype) == true)
                                reload = true;
                            break;

                        case 2:
                            if (passed_notJMTypesFilter.Contains(jmtype) == false)
                                reload = true;
                            break;

                        case 3:
                            if (passed_jmTypesFilter.Contains(jmtype) == true && passed_notJMTypesFilter.Contains(jmtype) == false)
                                reload = true;
                            break;
                    }
                }

                if (reload)
                {
                    //important we are back on the main thread
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // ReloadList and the action refresh touch the UI, so they are run on the
                        // main thread.
                        ReloadList();
                        //strictly shows status menu if change happened in upload/timer thread
                        ShowAvailableStatusStackActions(false);
                    });
                }
            });

            // The list loads on every appearance, not only the first, so returning from another
            // page shows current data.
            ReloadList();

            // Checked after ReloadList. When the page is closing, the action buttons, comms and
            // GPS icons and the timer are not started.
            if (__screenClosing)
                return;

            ShowAvailableStatusStackActions(false);

            ShowCommsGPSIcons();

            //start a timer thread to watch for jms needing to be refreshed
            ResumeTimerAndRunASAP();
        }
        /// <summary>
        /// Unsubscribes the same seven messages that OnAppearing subscribes, so a hidden page no
        /// longer reacts to scans, downloads or alerts. The timer is then paused before the base
        /// call.
        /// </summary>
        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage:OnDisappearing()");

            MessagingCenter.Unsubscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED");
            MessagingCenter.Unsubscribe<JMNotifyEventArgs>(this, "JMNotify");
            MessagingCenter.Unsubscribe<JMDBAlertEventArgs>(this, "JMDBAlert");
            MessagingCenter.Unsubscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated");
            MessagingCenter.Unsubscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded");
            MessagingCenter.Unsubscribe<App>(this, "App_OnSleep");
            MessagingCenter.Unsubscribe<App>(this, "App_OnResume");


            //Background thread can be halted now UI is closed
            PauseTimer();

            base.OnDisappearing();
        }
    }
}
