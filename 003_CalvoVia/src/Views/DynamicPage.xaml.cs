/*
 * A Xamarin.Forms page that shows one entity and the status-stack actions available for it. The
 * second constructor reads the start arguments into navigation-path fields and MainPathItem, binds
 * named XAML controls to fields, and then loads the entity and its actions. OnAppearing marks this
 * as the current screen, resets the click throttles, subscribes to MessagingCenter messages and
 * resumes the timer. Those messages cover app sleep and resume, barcodes, version, alert and
 * entity updates, script notifications and crumpet banners. OnDisappearing removes those
 * subscriptions and pauses the timer. When a deallocation requires it, the page reports its close
 * to the owner through OnJM5FormClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CalvoVia.Helpers;
using CalvoVia.Shared;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SignaturePad.Forms;
using SignaturePad;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DynamicPage : JMBasePage
    {
        /// <summary>
        /// Tag passed as the first argument to each log call in this file through the IDS_SYREVIA
        /// dependency service.
        /// </summary>
        private static string logTag = "DynamicPage";

        // avoid duplicate unanswered button clicks after Transit flag set - see DelayButtonClick method
        protected DateTime NextButtonClickTime = DateTime.Now;

        // avoid too-rapid minor button clicks like Refresh
        protected DateTime NextMinorClickTime = DateTime.Now;

        /// <summary>
        /// Set only by the second constructor, so it stays null on the parameterless path. Its
        /// Values entries supply the entity id, the navigation paths and the two local flags, and
        /// its ThisProcess is echoed back as FromProcess when the page closes itself.
        /// </summary>
        public JM5FormStartArgs JM5StartArgs;

        /// <summary>
        /// Starts as UseMenu. The constructor replaces it with the shared workflow setting, but
        /// maps UseMenuWithZipZap back to UseMenu, so that value is never kept here.
        /// </summary>
        private SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle ActionMenuButtonStyle = SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.UseMenu;
        private bool buttonMetricsDone = false,
                     buildingActionButtons = false,
                     waitingActionButtonWidthConfirmation = false;
        private int
            TopButtonRowWidth,
            TopButtonRowWidthWithMenu,
            OtherButtonRowWidth,
            ButtonsUsed;
        private bool buttonsRTL = true;
        private List<UIDSTrackedControl> TrackedControls = new List<UIDSTrackedControl>();
        private List<PotentialActionSourceAndWidth> potentialActions = new List<PotentialActionSourceAndWidth>();
        /// <summary>
        /// MinValue lies in the past, so any comparison against DateTime.Now treats the first alert
        /// check as already due. The JMDBAlert handler restores that state by setting it one second
        /// back after hiding an alert.
        /// </summary>
        private DateTime _NextAlertCheckTime = DateTime.MinValue;
        private bool FirstShow = true;

        /// <summary>
        /// Read from the "entityid" start argument. The JMDBEntityAlert handler compares incoming
        /// entity ids against it with exact, case-sensitive equality to decide whether an update
        /// concerns this page.
        /// </summary>
        private string entityId; // typically this will be the PUJob id
        /// <summary>
        /// Both paths come from start arguments. If the first is null or empty, both fall back to
        /// "details" and "details.sections".
        /// </summary>
        private string RelativeNavPath_1, RelativeNavPath_2;
        /// <summary>
        /// True when both paths came from the start arguments. False when the constructor fell back
        /// to the "details" defaults.
        /// </summary>
        private bool IsLocal_NavPath1, IsLocal_NavPath2;

        private string passed_rowPath, passed_typeStatusNavPath, passed_propertiesNavPath;
        private bool passed_typeStatusAreLocal, passed_propertiesAreLocal;
        /// <summary>
        /// Built in the constructor from the row path, the two navigation paths and their two local
        /// flags, in that argument order.
        /// </summary>
        private JMPathItem MainPathItem;

        private ScrollView scrollView_details_groups;
        private StackLayout layoutInScrollView;
        private StackLayout linearLayout_dynamic_bottomstatusbar;
        private StackLayout relativeLayout_signature_sig;
        private StackLayout linearLayoutSigContainer;
        private SignaturePadView signaturePadView;
        private CalvoVia.Shared.Thing thing;
        private TDynamicScreen dynamicScreen;
        private bool RequireGPS;
        private bool UseBreakAlerts;
        /// <summary>
        /// The alert popup being shown, or null. The JMDBAlert handler clears it and hides
        /// popupAlert when an alert arrives for the same entity, or when shared data no longer
        /// holds its entity id.
        /// </summary>
        private AlertV1 AlertCurrentlyDisplayed = null;
        private bool profileShowHomeButton = false;
        /// <summary>
        /// Static, so one array is shared by every DynamicPage instance rather than held per page.
        /// </summary>
        private static ToolbarItem[] menuActions = null;

        //==================================================================================================
        // control layout stuff

        public event CalvoVia.Shared.JM5FormResultEventHandler OnJM5FormClose;

        #region field properties 

        #endregion
        //==================================================================================================
        // border, lines

        SKBitmap saveBitmap;
        SKBitmap bgBitmap;
        Dictionary<long, FingerPaintPolyline> inProgressPolylines = new Dictionary<long, FingerPaintPolyline>();
        List<FingerPaintPolyline> completedPolylines = new List<FingerPaintPolyline>();

        /// <summary>
        /// Stroke style with round caps and joins, so line ends and corners are drawn rounded
        /// instead of square or mitred.
        /// </summary>
        SKPaint paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        int pdBGXPos = 0, pdBGYPos = 0;

        /// <summary>
        /// In design mode this returns straight after building the XAML, so no orientation handler
        /// is attached and TimerInterval keeps its base value. No start arguments are read here.
        /// </summary>
        public DynamicPage()
        {
            InitializeComponent();

            // Asks iOS to keep content inside the safe area. The call has no effect on other
            // platforms.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            if (Shared.Helpers.DesignTimeHelper.DesignModeOn)
            {
                return;
            }

            OnOrientationChanged += DeviceRotated;

            TimerInterval = 5000;

        }

        /// <summary>
        /// Steps run in order, so each later call can use the fields set before it. The arguments
        /// are parsed first, then MainPathItem is built, then the XAML controls are aliased. After
        /// that come button metrics, profile UI, entity loading and the available actions.
        /// </summary>
        public DynamicPage(CalvoVia.Shared.JM5FormStartArgs JM5FormStartArgs_)
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            OnOrientationChanged += DeviceRotated;

            JM5StartArgs = JM5FormStartArgs_;
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:CREATE(): ThisProcess [" + JM5FormStartArgs_.ThisProcess.ToString() + "] - CancelFlowType [" + JM5FormStartArgs_.CancelFlowType.ToString() + "] - T/S/A [" + JM5FormStartArgs_.JMType + "/" + JM5FormStartArgs_.JMStatus + "/" + JM5FormStartArgs_.JMAction + "]");

            #region set menu button style
            // WorkflowSettings is null-checked and read under the shared lockVersions, so another
            // thread holding that lock cannot swap it between the check and the read.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    ActionMenuButtonStyle = SingletonSharedData.Instance.WorkflowSettings.ActionMenuButtonStyle;
                    if (ActionMenuButtonStyle == SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.UseMenuWithZipZap)
                    {
                        ActionMenuButtonStyle = SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.UseMenu;
                    }
                }
            }
            #endregion

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "DynamicScreenActivity OnCreate called");

            #region set data in local variable

            // A null value casts to a null string without error. Each value must be a string or
            // null, or the cast throws InvalidCastException.
            entityId = (string)JM5StartArgs.Values["entityid"];

            RelativeNavPath_1 = (string)JM5StartArgs.Values["relativenavpath1"];
            IsLocal_NavPath1 = true;
            RelativeNavPath_2 = (string)JM5StartArgs.Values["relativenavpath2"];
            IsLocal_NavPath2 = true;
            // Example: an empty "relativenavpath1" gives paths "details" and "details.sections",
            // both non-local. Any second path that was passed is discarded.
            if (string.IsNullOrEmpty(RelativeNavPath_1))
            {
                RelativeNavPath_1 = "details";
                IsLocal_NavPath1 = false;
                RelativeNavPath_2 = "details.sections";
                IsLocal_NavPath2 = false;
            }

            passed_rowPath = (string)JM5StartArgs.Values["rowpath"];
            passed_typeStatusNavPath = (string)JM5StartArgs.Values["typestatusnavpath"];
            passed_propertiesNavPath = (string)JM5StartArgs.Values["propertiesnavpath"];
            // Both flags must be stored as "True" or "False" strings, in any letter case. Any
            // other text, or null, makes bool.Parse throw, and the page fails to construct.
            passed_typeStatusAreLocal = bool.Parse((string)JM5StartArgs.Values["typestatusarelocal"]);
            passed_propertiesAreLocal = bool.Parse((string)JM5StartArgs.Values["propertiesarelocal"]);

            // decide main stuff from args
            MainPathItem = new JMPathItem(passed_rowPath, passed_typeStatusNavPath, passed_propertiesNavPath, passed_typeStatusAreLocal, passed_propertiesAreLocal);

            #endregion

            #region set varnames from COntroldId class

            // Binds controls named in the XAML to the field names used elsewhere in the class.
            // InitializeComponent has already run, so they are not null here.
            scrollView_details_groups = scrollviewDynamicGroups;
            layoutInScrollView = layoutDynamicInScrollView;
            linearLayout_dynamic_bottomstatusbar = layoutDynamicBottomStatusBar;

            linearLayoutSigContainer = layoutSignatureContainer;
            relativeLayout_signature_sig = layoutSignatureSig;

            #endregion

            // Runs after the aliases above and after ActionMenuButtonStyle is settled. The entity
            // is loaded before its actions are shown with the false argument.
            CreateActionPanelMetrics();

            DisplayProfileUI();

            LoadEntityAndDisplayDetails();
            ShowAvailableStatusStackActions(false);

            // Made once per instance in the constructor, unlike the other subscriptions.
            // OnDisappearing does not remove it. It clears and hides the crumpet banner only when
            // the banner is visible.
            MessagingCenter.Subscribe<EmptyMessageObject>(this, "BURNCRUMPET", (args) =>
            {
                if (stackCrumpet.IsVisible == true)
                {
                    lblCrumpet.Text = "";
                    stackCrumpet.IsVisible = false;
                }
            });

            // Same 5000 interval that the parameterless constructor sets.
            TimerInterval = 5000;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (CalvoVia.Shared.Helpers.DesignTimeHelper.DesignModeOn)
            {
                return;
            }

            #region mark as current screen and standard set-up
            // CurrentScreen is written under lockConfig, so code that reads it under the same lock
            // sees Dynamic once this page is showing.
            lock (SingletonSharedData.Instance.lockConfig)
            {
                SingletonSharedData.Instance.CurrentScreen
                    = CalvoVia.Shared.StatusStackHelper.JMScreenTypes.Dynamic;
            }
            // Clears the flag set when the page closes itself, so buttons and timer work resume.
            // Main button clicks are then held back for 10 ms and minor clicks such as Refresh for
            // 250 ms from this moment.
            PreventTimerAndScreenTransitionButtonClicks = false;
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10); // 400 too much
            NextMinorClickTime = DateTime.Now.AddMilliseconds(250);
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:OnAppearing()");

            // The timer is paused while the app sleeps and resumed when it wakes, as long as the
            // page is showing.
            MessagingCenter.Subscribe<App>(
                this, "App_OnSleep", (sender) =>
                {
                    PauseTimer();
                });
            MessagingCenter.Subscribe<App>(
                this, "App_OnResume", (sender) =>
                {
                    ResumeTimer();
                });

            MessagingCenter.Subscribe<EmptyMessageObject>(
                this, "LocationServiceConnected", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage: LocationServiceConnected received");
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<BasicBarcodeEventData>(
                this, "ONBARCODESCANNED", (bcdata) =>
                {
                    // Any exception from OnBarcode is logged and swallowed here, so a bad scan
                    // cannot propagate into MessagingCenter's sender.
                    try
                    {
                        OnBarcode(bcdata.bc, bcdata.beep);
                    }
                    catch (Exception e)
                    {
                        DependencyService.Get<IDS_SYREVIA>().LogE(logTag, "DynamicPage: Subscribed OnBarcode Error: " + e.Message);
                    }
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(
                this, "JMVersionsUpdated", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage: JMVersionsUpdated received: " + String.Join(",", args.Names));

                    // Each named version is reloaded from the database into shared data. Names
                    // with no database row are skipped and keep their current value.
                    foreach (string vName in args.Names)
                    {
                        JMVersion dbv = DAL.GetVersionFromDB(vName);
                        if (dbv != null)
                        {
                            SingletonSharedData.Instance.Locked_SetVersion(dbv);
                        }
                    }

                    // sometimes coming back from logging can find there are DBAlerts
                    string versionString = "";
                    // An empty string is kept when the location service is not bound. An empty
                    // string never triggers the full reload below.
                    if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                    {
                        versionString = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                    }
                    // All versions are reloaded only when the service reports a non-empty version
                    // string that differs from the one already loaded. Example: service "7"
                    // against loaded "6" reloads everything, while an equal string does nothing
                    // more.
                    if (!String.IsNullOrEmpty(versionString) && versionString != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                    {
                        List<JMVersion> versionDTOs = DAL.GetJMVersionsInDB().ToList();
                        SingletonSharedData.Instance.Locked_SetVersions(versionDTOs);
                    }

                    // Set once the page has started closing itself. After that, the database work
                    // above still runs but no UI refresh is queued.
                    if (__screenClosing)
                        return;

                    // The message may arrive on a background thread, so the profile UI is rebuilt
                    // through the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayProfileUI();
                    });
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<JMDBAlertEventArgs>(
                this, "JMDBAlert", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage: JMDBAlert received: " + args.Entity);

                    // The alert list in shared data is replaced only when the database query
                    // returns a list.
                    List<JMAlert> alerts = DAL.GetJMAlertsInDB().ToList();
                    if (alerts != null)
                    {
                        SingletonSharedData.Instance.Locked_SetAlerts(alerts);
                    }

                    if (AlertCurrentlyDisplayed != null)
                    {
                        // Both ids are lowered first, so "ABC" matches "abc". When the ids differ,
                        // the popup is hidden only if shared data no longer holds an alert for the
                        // displayed entity.
                        if (AlertCurrentlyDisplayed.EntityId.ToLower() == args.Entity.ToLower())
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AlertCurrentlyDisplayed = null;
                                popupAlert.IsVisible = false;
                                _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                            });
                        }
                        else
                        {
                            // current alert no longer exists?
                            if (!SingletonSharedData.Instance.Locked_HasAlert(AlertCurrentlyDisplayed.EntityId))
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    AlertCurrentlyDisplayed = null;
                                    popupAlert.IsVisible = false;
                                    // reset check timer and wait until next
                                    _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                                });
                            }
                        }
                    }
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<JMEntitiesDownloadedEventArgs>(
                this, "JMDownloaded", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage: JMDownloaded received: " + String.Join(",", args.JMTypes));
                });

            MessagingCenter.Subscribe<JMDBEntityAlertEventArgs>(
                this, "JMDBEntityAlert", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, $"DynamicPage: JMDBEntityAlert received [{args.Entity}. {args.JMType}, {args.JMStatus}]");


                    string entity = args.Entity;
                    string jmType = args.JMType;
                    string jmStatus = args.JMStatus;

                    // Only messages for this page's non-empty entity id reach the first branch.
                    // Any other entity produces, at most, a deallocation notice.
                    if (!String.IsNullOrEmpty(entityId) && entity == entityId)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // A null thing counts as status "" here, so the first DEALLOCATED
                            // message is still treated as a change into deallocation.
                            string original_thing_status = thing == null ? "" : thing.JMStatus;
                            string _type = "";
                            // "PUJOB" maps to "job" and "B2C" to "message". Any other type is
                            // shown as "item".
                            if (jmType == "PUJOB")
                                _type = "job";
                            else if (jmType == "B2C")
                                _type = "message";
                            else
                                _type = "item";

                            // Only a change into DEALLOCATED takes this branch. A repeat
                            // DEALLOCATED for an entity already deallocated falls to the "Update
                            // received" path instead.
                            if (original_thing_status != "DEALLOCATED" && jmStatus == "DEALLOCATED")
                            {
                                DisplayAlert("Deallocate received", String.Format("This {0} has been deallocated", _type), "OK");

                                // With STAY the page reloads and shows its reduced actions. Any
                                // other handling closes the page and passes that handling back as
                                // BackFlowType, with ResultIsOK false.
                                if (dynamicScreen.DeallocationHandling == StatusStackBackFlowType.STAY)
                                {
                                    LoadEntityAndDisplayDetails();
                                    ShowAvailableStatusStackActions(false);
                                }
                                else
                                {
                                    if (OnJM5FormClose != null)
                                    {
                                        // UWP note 11/7/18; suspect throttling issues with OnDisappearing - delayed new page being shown
                                        DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:JMDBEntityAlert(): closing due to DeallocationHandling");
                                        // Both flags are set before the event is raised, so later
                                        // message handlers skip UI refreshes and buttons and timer
                                        // work stay blocked while the owner changes page.
                                        __screenClosing = true;
                                        PreventTimerAndScreenTransitionButtonClicks = true;
                                        // The owner must subscribe to OnJM5FormClose before a
                                        // deallocation arrives. Without a handler, the main-thread
                                        // callback throws ApplicationException instead.
                                        OnJM5FormClose(this, new JM5FormResultEventArgs()
                                        {
                                            FromProcess = JM5StartArgs.ThisProcess,
                                            BackFlowType = dynamicScreen.DeallocationHandling,
                                            ResultIsOK = false
                                        });
                                    }
                                    else
                                        throw new System.ApplicationException("DynamicPage:JMDBEntityAlert: OnJM5FormClose not assigned");
                                }
                            }
                            else
                            {
                                DisplayAlert("Update received", String.Format("This {0} has been updated", _type), "OK");

                                LoadEntityAndDisplayDetails();
                                ShowAvailableStatusStackActions(false);
                            }

                        }); 
                    }
                    else
                    {
                        string _type = "";
                        if (jmType == "PUJOB")
                            _type = "job";
                        else if (jmType == "B2C")
                            _type = "message";
                        else
                            _type = "item";

                        // For other entities only deallocations are announced, and updates are
                        // ignored.
                        if (jmStatus == "DEALLOCATED")
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // The "n" completes the article only for items. "item" gives "An
                                // item has been deallocated", and "job" gives "A job has been
                                // deallocated".
                                DisplayAlert("Deallocate received", String.Format("A{0} {1} has been deallocated", _type == "item" ? "n" : "", _type), "OK");
                            });
                        }
                    }
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<JMNotifyEventArgs>(
                this, "JMNotify", (args) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMNotify received: " + args.NotifyType + "," + args.Reference);

                    // Only SCRIPT notifications with reference BREAK, COUNTDOWN or ACTIONS refresh
                    // the page. All other notifications are just logged.
                    if (args.NotifyType == "SCRIPT")
                    {
                        if (
                            args.Reference == "BREAK"
                            || args.Reference == "COUNTDOWN"
                            || args.Reference == "ACTIONS"
                            )
                        {
                            if (__screenClosing)
                                return;

                            // Refreshes the profile UI and the action buttons together, because
                            // either part can change with these script references.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayProfileUI();
                                ShowAvailableStatusStackActions(false);
                            });
                        }
                    }
                });

            // unsubscribe in OnDisappearing
            MessagingCenter.Subscribe<CrumpetMessage>(
                this, "CRUMPET", (crumpet) =>
                {
                    // Shows the banner with the new text. The BURNCRUMPET subscription from the
                    // constructor clears and hides it again.
                    lblCrumpet.Text = crumpet.Text;
                    stackCrumpet.IsVisible = true;
                });

            ShowCommsGPSIcons();

            // Runs last, after every subscription is in place.
            ResumeTimerAndRunASAP();
        }

        /// <summary>
        /// Removes all ten subscriptions made in OnAppearing, so while hidden the page handles only
        /// BURNCRUMPET. The timer is paused before the base call.
        /// </summary>
        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "DynamicPage:OnDisappearing()");

            // unsubscribes?
            MessagingCenter.Unsubscribe<EmptyMessageObject>(this, "LocationServiceConnected");
            MessagingCenter.Unsubscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED");
            MessagingCenter.Unsubscribe<JMNotifyEventArgs>(this, "JMNotify");
            MessagingCenter.Unsubscribe<JMDBAlertEventArgs>(this, "JMDBAlert");
            MessagingCenter.Unsubscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated");
            MessagingCenter.Unsubscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded");
            MessagingCenter.Unsubscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert");
            MessagingCenter.Unsubscribe<CrumpetMessage>(this, "CRUMPET");
            MessagingCenter.Unsubscribe<App>(this, "App_OnSleep");
            MessagingCenter.Unsubscribe<App>(this, "App_OnResume");

            PauseTimer();

            base.OnDisappearing();
        }

        #endregion
    }
}
