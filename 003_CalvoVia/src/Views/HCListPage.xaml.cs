/*
 * Shows a list screen for a single entity. The screen is set up from a JM5FormStartArgs value bag
 * and kept current by app-wide MessagingCenter messages. The constructor reads the passed keys,
 * builds the main path item and resolves the item and flag paths. It then lays out the action
 * panel, the profile UI, the entity details and the list, in that order. OnAppearing subscribes to
 * barcode, version, alert, entity, notify, crumpet and sleep/resume messages and starts the timer,
 * and OnDisappearing removes those same nine subscriptions and pauses the timer. Handlers that
 * touch the UI hop to the main thread, and the shared __screenClosing flag stops late messages
 * from refreshing a page that has already asked to close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Newtonsoft.Json;

using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;

using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;

using SYREVIA.ScriptLibrary.Models;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HCListPage : JMBasePage
    {
        private object lockFocus = new object();
        /// <summary>
        /// Set in OnAppearing to 10 ms after the moment the page appears, and reset on each
        /// appearance.
        /// </summary>
        protected DateTime NextButtonClickTime;

        //=============================================================================================
        //=============================================================================================
        public  JM5FormStartArgs JM5StartArgs;

        // Derived from the passed screen data...
        private bool buttonsRTL = true;

        private bool buttonMetricsDone = false;
        private bool buildingActionButtons = false;
        private bool waitingActionButtonWidthConfirmation = false;

        private int TopButtonRowWidth;
        private int TopButtonRowWidthWithMenu;

        private int OtherButtonRowWidth;

        private decimal focusCounter;

        private Entry lastFocusedEntry;

        private int ButtonsUsed;

        private bool RequireGPS = false;
        private bool UseBreakAlerts = false;

        /// <summary>
        /// The entity currently shown. The JMDBEntityAlert handler reads its JMStatus as the old
        /// status, and treats a null thing as an empty status, so a DEALLOCATED update then counts
        /// as a new deallocation.
        /// </summary>
        private Thing thing;
        /// <summary>
        /// Taken from the "entityid" start value. Incoming entity alerts match it only by exact,
        /// case-sensitive string equality, and a null or empty id matches nothing.
        /// </summary>
        private string entityId;

        /// <summary>
        /// Its DeallocationHandling decides what a deallocation of the shown entity does:
        /// HardBackReload reloads in place, and any other value, or a null screen, closes the page.
        /// </summary>
        public THCListScreen hclistscreen;

        private bool DisableListDataRefresh = false;
        private bool RememberSelectedListItems = false;

        /// <summary>
        /// Stays at its default when WorkflowSettings is null; otherwise copied from settings, with
        /// BulkModeOnly widened to Everywhere.
        /// </summary>
        private WorkflowActionMenuButtonStyle ActionMenuButtonStyle;

        // Passed Args
        private string passed_rowPath;
        private string passed_typeStatusNavPath;
        private string passed_propertiesNavPath;
        private bool passed_typeStatusAreLocal;
        private bool passed_propertiesAreLocal;

        /// <summary>
        /// Combines the row path, the two navigation paths and their two locality flags passed in
        /// the start values.
        /// </summary>
        private JMPathItem MainPathItem;

        private string passed_HCLItems_VariableName;
        private bool passed_HCLItems_AreLocal;
        /// <summary>
        /// Resolved once in the constructor by looking up the passed variable name through GVC with
        /// an empty-string second argument; later changes to that variable are not picked up here.
        /// </summary>
        private string HCLItemsPath;

        private string passed_HCLItems_FlagsVariableName;
        private bool passed_HCLItems_FlagsAreLocal;
        /// <summary>
        /// Resolved the same way as HCLItemsPath, from the flags variable name.
        /// </summary>
        private string HCLItemsFlagsPath;

        private bool CaptureWeight;

        private bool UseBulkMode = false;

        private string heading;

        private bool profileShowHomeButton = false;

        /// <summary>
        /// The alert whose acknowledgement popup is showing. The JMDBAlert handler clears it and
        /// hides popupAlert once that alert is updated or no longer held.
        /// </summary>
        private AlertV1 AlertCurrentlyDisplayed;

        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any current time. The alert handlers move it
        /// one second into the past so that the next timer pass treats the check as due.
        /// </summary>
        private DateTime _NextAlertCheckTime = DateTime.MinValue;
        //=============================================================================================
        //=============================================================================================

        public ObservableCollection<DMScannableItem> dmScannableItemsCollection = new ObservableCollection<DMScannableItem>();

        List<PotentialActionSourceAndWidth> potentialActions = new List<PotentialActionSourceAndWidth>();

        /// <summary>
        /// Raised when the page closes itself. The handler receives the originating process, the
        /// back-flow type and ResultIsOK.
        /// </summary>
        public event JM5FormResultEventHandler OnJM5FormClose;

        /// <summary>
        /// Sets up only the UI, the orientation hook and the timer interval. JM5StartArgs and every
        /// passed path stay unset, and no entity or list is loaded.
        /// </summary>
        public HCListPage()
        {
            InitializeComponent();

            // Keeps iOS content inside the safe area, clear of the notch and status bar.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            OnOrientationChanged += DeviceRotated;

			// The same interval is set in both constructors.
			TimerInterval = 5000;
        }

        /// <summary>
        /// Each key read below must be present in Values and hold the type it is cast to. The
        /// locality flags for type/status and properties are strings passed to bool.Parse, while
        /// the HCL item flags are boxed bools. A missing key or a mismatched type throws here,
        /// before any UI is built.
        /// </summary>
        public HCListPage(JM5FormStartArgs JM5FormStartArgs_)
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            JM5StartArgs = JM5FormStartArgs_;

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage:CREATE(): ThisProcess [" + JM5FormStartArgs_.ThisProcess.ToString()
                                                   + "] - CancelFlowType [" + JM5FormStartArgs_.CancelFlowType.ToString()
                                                   + "] - T/S/A [" + JM5FormStartArgs_.JMType + "/" + JM5FormStartArgs_.JMStatus + "/" + JM5FormStartArgs_.JMAction
                                                   + "]");

            OnOrientationChanged += DeviceRotated;

            // Reading the shared workflow settings under lockVersions keeps this read in step with
            // version updates made under the same lock on other threads.
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    ActionMenuButtonStyle = SingletonSharedData.Instance.WorkflowSettings.ActionMenuButtonStyle;

                    if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.BulkModeOnly)
                        ActionMenuButtonStyle = WorkflowActionMenuButtonStyle.Everywhere;
                }
            }

            entityId = (string)JM5StartArgs.Values["entityid"];

            // Now figure out the path items, and call ReloadList
            passed_rowPath = (string)JM5StartArgs.Values["rowpath"];
            passed_typeStatusNavPath = (string)JM5StartArgs.Values["typestatusnavpath"];
            passed_propertiesNavPath = (string)JM5StartArgs.Values["propertiesnavpath"];
            // bool.Parse accepts only "true" or "false", in any case and with surrounding
            // whitespace; any other text throws FormatException.
            passed_typeStatusAreLocal = bool.Parse((string)JM5StartArgs.Values["typestatusarelocal"]);
            passed_propertiesAreLocal = bool.Parse((string)JM5StartArgs.Values["propertiesarelocal"]);

            MainPathItem = new JMPathItem(passed_rowPath, passed_typeStatusNavPath, passed_propertiesNavPath,
                                          passed_typeStatusAreLocal, passed_propertiesAreLocal);

            heading = (string)JM5StartArgs.Values["heading"];

            passed_HCLItems_VariableName = (string)JM5StartArgs.Values["hclitemsvariablename"];
            // A direct unboxing cast, so a string "true" stored under this key would throw
            // InvalidCastException.
            passed_HCLItems_AreLocal = (bool)JM5StartArgs.Values["hclitemsarelocal"];
            HCLItemsPath = SingletonSharedData.Instance.GVC(passed_HCLItems_VariableName, "");

            passed_HCLItems_FlagsVariableName = (string)JM5StartArgs.Values["hclitemsflagsvariablename"];
            passed_HCLItems_FlagsAreLocal = (bool)JM5StartArgs.Values["hclitemsflagsarelocal"];
            HCLItemsFlagsPath = SingletonSharedData.Instance.GVC(passed_HCLItems_FlagsVariableName, "");

            // These run in this order on the constructor, before OnAppearing has subscribed to any
            // message, so no update can arrive while the first load is in progress.
            CreateActionPanelMetrics();

            DisplayProfileUI();

            LoadEntityAndDisplayDetails();
            ReloadList();

            // We can't bind to the binding of the editBarcode.Text property, as the binding can only react to when the
            // edit box contents change, but it also picks up when we change it via code when processing barcode scans
            // So we've taken over the handling of the Completed event of the editBarcode.Text and use that to call
            // the OnBarcodeScanned() function.  This is easier to manage and lets us decide which events bubble
            // up to the page (ie, the TextChanged event is just ignored)
            editBarcode.Completed += (sender, e) => EditBarcode_Completed(sender, e);

			TimerInterval = 5000;
        }

		/// <summary>
		/// Returns before any subscription in design mode. Otherwise it records the current screen,
		/// re-enables button clicks, subscribes and starts the timer. Each subscription made here
		/// must have a matching Unsubscribe in OnDisappearing.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

            if (DesignTimeHelper.DesignModeOn)
                return;

            lock (SingletonSharedData.Instance.lockConfig)
            {
                // Set under lockConfig, like other writes to shared configuration.
                SingletonSharedData.Instance.CurrentScreen = StatusStackHelper.JMScreenTypes.HCList;
            }

            // Re-enables clicks that a self-close sets to disabled, in case the page appears
            // again.
            PreventTimerAndScreenTransitionButtonClicks = false;

            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage:OnAppearing()");

            // Sleep and resume only pause and resume the timer; nothing is reloaded.
            MessagingCenter.Subscribe<App>(this, "App_OnSleep", sender =>
            {
                PauseTimer();
            });

            MessagingCenter.Subscribe<App>(this, "App_OnResume", sender =>
            {
                ResumeTimer();
            });

            // Scan errors are logged and swallowed so that an exception never escapes the
            // messaging callback.
            MessagingCenter.Subscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED", bcdata =>
            {
                try
                {
                    OnBarcode(bcdata.bc, bcdata.beep);
                }
                catch (Exception e)
                {
                    DependencyService.Get<IDS_SYREVIA>().LogE(logTag, "HCListPage: Subscribed OnBarcode Error: " + e.Message);
                }
            });

            // Each named version is reloaded from the database into shared data. If the location
            // service is bound and its version string differs from the loaded one, the whole
            // version list is replaced from the database. An unbound service leaves
            // serviceVersions empty, which skips the full reload.
            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated", args =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage: JMVersionsUpdated received: " + string.Join(",", args.Names));

                foreach (string name in args.Names)
                {
                    JMVersion version = DAL.GetVersionFromDB(name);

                    if (version != null)
                        SingletonSharedData.Instance.Locked_SetVersion(version);
                }

                // Does the location service versions differ from the DB versions anymore?
                string serviceVersions = "";

                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                {
                    // What are the service versions now?
                    serviceVersions = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                }

                if (!string.IsNullOrEmpty(serviceVersions) && serviceVersions != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                {
                    // Update our in-memory copy of the versions to the database version as the location service is definitely different
                    List<JMVersion> vList = DAL.GetJMVersionsInDB().ToList();
                    SingletonSharedData.Instance.Locked_SetVersions(vList);
                }

                // Once the page has asked to close, the profile refresh is skipped.
                if (__screenClosing)
                    return;

                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayProfileUI();
                });
            });

            // Refreshes the shared alert list, then decides whether the alert in the popup is
            // still valid.
            MessagingCenter.Subscribe<JMDBAlertEventArgs>(this, "JMDBAlert", args =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage: JMDBAlert received: " + args.Entity);

                // Update our collection of alerts, so we can "disappear" the popup if it's still displaying the alert even though it's updated
                List<JMAlert> alist = DAL.GetJMAlertsInDB().ToList();

                if (alist != null)
                    SingletonSharedData.Instance.Locked_SetAlerts(alist);

                // Is the alert currently awaiting acknowledgement in our popup?
                if (AlertCurrentlyDisplayed != null)
                {
                    // The entity ids are compared case-insensitively by lowercasing both.
                    if (AlertCurrentlyDisplayed.EntityId.ToLower() == args.Entity.ToLower())
                    {
                        // Our current entity alert is no longer valid
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AlertCurrentlyDisplayed = null;
                            popupAlert.IsVisible = false;

                            // Shortcut to fire on next alert timer
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                        });
                    }
                    else
                    {
                        // Recheck the current alert, to see if its still current
                        if (!SingletonSharedData.Instance.Locked_HasAlert(AlertCurrentlyDisplayed.EntityId))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AlertCurrentlyDisplayed = null;
                                popupAlert.IsVisible = false;

                                // Shortcut to fire on next alert timer
                                _NextAlertCheckTime = DateTime.Now.AddSeconds(-1);
                            });
                        }
                    }
                }
            });

            // Only logged; downloads cause no refresh on this page.
            MessagingCenter.Subscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded", args =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage: JMDownloaded received: " + string.Join(",", args.JMTypes));
            });

            MessagingCenter.Subscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert", args =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, String.Format("HCListPage: JMDBEntityAlert received [{0}. {1}, {2}]", args.Entity, args.JMType, args.JMStatus));

                string thisEntityId = args.Entity;
                string jmType_ = args.JMType;
                string jmStatus_ = args.JMStatus;

                // Alerts for the shown entity either reload or close the page. Alerts for other
                // entities only produce a notice, and only when they are deallocations.
                if (!string.IsNullOrEmpty(entityId) && thisEntityId == entityId)
                {
                    // Already showing this entity so update it (or deallocate it if required)

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        string oldStatus = (thing == null ? "" : thing.JMStatus);
                        string sType = "";

                        // Chooses the noun for the message: "PUJOB" becomes job, "B2C" becomes
                        // message, and any other type becomes item.
                        if (jmType_ == "PUJOB")
                            sType = "job";
                        else if (jmType_ == "B2C")
                            sType = "message";
                        else
                            sType = "item";

                        // Only a transition into DEALLOCATED counts. A second DEALLOCATED alert
                        // for a thing already DEALLOCATED falls to the "Update received" branch.
                        if (oldStatus != "DEALLOCATED" && jmStatus_ == "DEALLOCATED")
                        {
                            DisplayAlert("Deallocate received", String.Format("This {0} has been deallocated", sType), "OK");

                            // Updated entity to DEALLOCATED, so use our screen's deallocation handling
                            if (hclistscreen != null && hclistscreen.DeallocationHandling == StatusStackBackFlowType.HardBackReload)
                            {
                                LoadEntityAndDisplayDetails();
                                ShowAvailableStatusStackActions(false);
                            }
                            else
                            {
                                if (OnJM5FormClose != null)
                                {
                                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListcPage:JMDBEntityAlert(): closing due to DeallocationHandling");

                                    // The flags are set before the event is raised, so
                                    // JMVersionsUpdated and JMNotify messages that arrive during
                                    // the close return early.
                                    __screenClosing = true;
                                    PreventTimerAndScreenTransitionButtonClicks = true;

                                    JM5FormResultEventArgs jmargs = new JM5FormResultEventArgs()
                                    {
                                        FromProcess = JM5StartArgs.ThisProcess,
                                        BackFlowType = (hclistscreen != null ? hclistscreen.DeallocationHandling : default(StatusStackBackFlowType)),
                                        ResultIsOK = false
                                    };

                                    OnJM5FormClose(this, jmargs);
                                }
                                else
                                {
                                    // This should only happen if the code is wrong. There's nothing sensible we can do about it as the scanned barcode
                                    // might be the item affected, so we can't say to the user - go back to the previous screen
                                    throw new ApplicationException("HCListPage:JMDBEntitAlert(): OnJM5FormClose not assigned");
                                }
                            }
                        }
                        else
                        {
                            DisplayAlert("Update received", String.Format("This {0} has been updated", sType), "OK");
                        }
                    });
                }
                else
                {
                    // Another entity: only a deallocation is reported, and nothing on this page
                    // changes.
                    if (jmStatus_ == "DEALLOCATED")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            string sType = "";

                            if (jmType_ == "PUJOB")
                                sType = "job";
                            else if (jmType_ == "B2C")
                                sType = "message";
                            else
                                sType = "item";

                            // The article is chosen from the noun: item gives "An item has been
                            // deallocated", and job gives "A job has been deallocated".
                            DisplayAlert("Deallocate received", String.Format("A{0} {1} has been deallocated", (sType == "item" ? "n" : ""), sType), "OK");
                        });
                    }
                }
            });

            MessagingCenter.Subscribe<JMNotifyEventArgs>(this, "JMNotify", args =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMNotify received: " + args.NotifyType + "," + args.Reference);

                // Only SCRIPT notifications with reference BREAK, COUNTDOWN or ACTIONS refresh the
                // profile UI and the action buttons; all others are only logged.
                if (args.NotifyType == "SCRIPT")
                {
                    if (args.Reference == "BREAK" || args.Reference == "COUNTDOWN" || args.Reference == "ACTIONS")
                    {
                        if (__screenClosing)
                            return;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayProfileUI();
                            ShowAvailableStatusStackActions(false);
                        });
                    }
                }
            });

            // Shows the message text and makes the crumpet strip visible; nothing here hides it
            // again.
            MessagingCenter.Subscribe<CrumpetMessage>(this, "CRUMPET", crumpet =>
            {
                lblCrumpet.Text = crumpet.Text;
                stackCrumpet.IsVisible = true;
            });

            // Action buttons and comms/GPS icons are refreshed on every appearance, since shared
            // state may have changed while the page was hidden.
            ShowAvailableStatusStackActions(false);
            ShowCommsGPSIcons();

            ResumeTimerAndRunASAP();
        }

        /// <summary>
        /// Removes exactly the nine subscriptions made in OnAppearing, so a returning page does not
        /// receive messages twice. It then pauses the timer so that no ticks run while the page is
        /// hidden.
        /// </summary>
        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage:OnDisappearing()");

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
    }
}
