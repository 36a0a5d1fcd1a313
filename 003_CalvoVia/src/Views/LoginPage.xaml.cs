using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.CodeDom.Compiler;
using Autofac;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.IoC;
using CalvoVia.ViewModels;
using System.Linq;
using SYREVIA.Core.Shared.Models;

namespace CalvoVia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginPage : JMBasePage
	{
    #region Properties of Interrogations and Jammers
    /// <summary>
    /// OnAppearing resets this to 10 ms after each appearance, so a click right after the page
    /// shows is not held back.
    /// </summary>
    protected DateTime NextButtonClickTime;
    // This flag is on while were setting values from the vm. For manual chipuser changes, wer want to clear ID2 and ID3.
    public bool SettingIDValues = false;
    //Candidates are set in 2 places: First when were resetting the UI when the page is created, 
    //and second after a sweep when we autoselect the IDs only if it hasnt already been done
    public bool keepIDCandidates = false;
    #endregion


    protected bool firstAppearance = true;
        /// <summary>
        /// Filled from shared data either in the constructor (when the app was already logged in)
        /// or on the first OnAppearing. keepIDCandidates stops later appearances from overwriting
        /// them.
        /// </summary>
        public string ID1Candidate = "";
        public string ID2Candidate = "";
        public string ID3Candidate = "";

        // Used to keep the pickers and ID strings in sync
        // The item lists have a fake top item. When a pick list is refreshed that top fake item is added
        // When a pickern chosen that has The id with a fake top item have to be ignored
        // When the item list is refreshed after a chip login, in which case we dont want a fake top item
        bool id1PickListHasFakeTopValue = false;
        bool id2PickListHasFakeTopValue = false;
        bool id3PickListHasFakeTopValue = false;
        List<string> ID1SpinCodes = new List<string>();
        List<string> ID1SpinTexts = new List<string>();
        List<string> ID2SpinCodes = new List<string>();
        List<string> ID2SpinTexts = new List<string>();
        List<string> ID3SpinCodes = new List<string>();
        List<string> ID3SpinTexts = new List<string>();
        string profileValidating = "";

        /// <summary>
        /// Must be assigned before the user can go back, because OnBackButtonPressed throws an
        /// ApplicationException when it is null.
        /// </summary>
        public event JM5FormResultEventHandler OnJM5FormClose;

        Image _imgCompanyLogo1;
        Lottie.Forms.AnimationView forRefOnly_animationView;  // this would have been used if lottie didnt support binding


        public LoginPage()
        {
            // Must run first, because every following line uses controls that the XAML creates.
            InitializeComponent();

            // for all phones
            On<iOS>().SetUseSafeArea(true);

            // In design mode nothing below runs, so the designer never subscribes to messages,
            // resolves services or changes shared data.
            if (DesignTimeHelper.DesignModeOn) { return; }

            forRefOnly_animationView = animationView;




            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "MainPage:MainPage()");

            // These subscriptions are made once, here, and OnDisappearing does not remove them, so
            // app lifecycle messages still reach the page while it is hidden.
            MessagingCenter.Subscribe<App>(this, "App_OnStart", (App sender) =>
            {
                App_OnStart();
            });
            MessagingCenter.Subscribe<App>(this, "App_OnResume", (App sender) =>
            {
                App_OnResume();
            });
            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (App sender) =>
            {
                App_OnSleep();
            });

            #region Entry IDx stuff
            // StyleId "1" to "3" tells the one shared handler which ID a control belongs to.
            ID1Entry.StyleId = "1";
            ID1Entry.TextChanged += IDxEntry_TextChanged;
            ID1Entry.Completed += IDxEntry_Completed;

            ID2Entry.StyleId = "2";
            ID2Entry.TextChanged += IDxEntry_TextChanged;
            ID2Entry.Completed += IDxEntry_Completed;

            ID3Entry.StyleId = "3";
            ID3Entry.TextChanged += IDxEntry_TextChanged;
            ID3Entry.Completed += IDxEntry_Completed;
            #endregion

            #region Picker IDx stuff
            // The pickers use the same "1" to "3" StyleId tagging as the entries, so one handler
            // serves all three.
            ID1PickList.StyleId = "1";
            ID1PickList.SelectedIndexChanged += IDxPickList_SelectedIndexChanged;

            ID2PickList.StyleId = "2";
            ID2PickList.SelectedIndexChanged += IDxPickList_SelectedIndexChanged;

            ID3PickList.StyleId = "3";
            ID3PickList.SelectedIndexChanged += IDxPickList_SelectedIndexChanged;
            #endregion

            #region Bottom Buttons
            buttonLogout.Clicked += buttonLogout_Click;
            buttonShutdown.Clicked += buttonShutdown_Click;

            profileButton1.Clicked += ProfileButton_Clicked;
            profileButton2.Clicked += ProfileButton_Clicked;

            buttonUpgrade.Clicked += ButtonUpgrade_Clicked;
            #endregion

            // In order to get the idx stuff up right away we hide all the views
            // then when the background tasks return they show themselves only if

            ID1Container.IsVisible = false;
            ID2Container.IsVisible = false;
            ID3Container.IsVisible = false;

            profileButtonsContainer.IsVisible = false;
            stackLogout.IsVisible = false;
            buttonShutdown.IsVisible = false;



            if (Device.RuntimePlatform == Device.Android)      // needed for Android. Cant have the Look do a clean start
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (animationView != null)
                        {
                            animationView.PlayAnimation();
                            animationView.StopAnimation();  // merely inserted to kill the startup.json animation. This method was on View01 and caused a problem becoz the other jsons lost their imagery
                        }

                        stackAnimation.IsVisible = false;   // need to be able to hide this on first appearance as it makes the split layout imagery annoying
                    }
                    catch (Exception exc)
                    {
                        DAL.LogException("LoginPage()", exc);
                    }
                });
            }

            // Problem is we want to preserve the global ID values until we have them back from the server in the appear
            // Otherwise the picklist switches to top blank and then switches back again. The User can see the flicker
            // So we keep it, but load the picklists from the global
            // set candidates and prevent login page clearing settings

            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                if (SingletonSharedData.Instance.Locked_Get(SDBool.LoggedIn) == true)
                {

                    // The IDs are read before the clearing below. Reversing the order would leave
                    // every candidate empty.
                    ID1Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID1);
                    ID2Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID2);
                    ID3Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID3);

                    // Set so that OnAppearing keeps these candidates instead of replacing them
                    // with the ID values that were just cleared.
                    keepIDCandidates = true;

                    // Things SHOULD be neat and tidy but clicking the white tile can leave things a bit messy
                    // So we have to clean this out here to make it coherent
                    SingletonSharedData.Instance.Locked_Set(SDString.ID1, "");
                    SingletonSharedData.Instance.Locked_Set(SDString.LoginName, "");
                    SingletonSharedData.Instance.Locked_Set(SDString.ID2, "");
                    SingletonSharedData.Instance.Locked_Set(SDString.ID3, "");
                    SingletonSharedData.Instance.Locked_Set(SDString.IDs, "");
                    SingletonSharedData.Instance.Locked_Set(SDBool.LoggedIn, false);

                    // Saved under lockConfig so the cleared, logged-out state is persisted
                    // together.
                    lock (SingletonSharedData.Instance.lockConfig)
                    {
                        DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
                    }

                    DAL.LogWarning("Was Logged In", "We created the Login screen but we were already logged in. App updated or terminated?", LogTo.Both);

                    // ConfigChanged is sent only when the location service is bound. When it is
                    // not, nothing is notified here.
                    if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                    {
                        DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);// to ensure GPS is segregated
                    }
                }
            }



            // Subscribed in the constructor and never removed, unlike "CRUMPET", which is added in
            // OnAppearing and removed in OnDisappearing. A hide can therefore arrive while the
            // page is not showing.
            MessagingCenter.Subscribe<EmptyMessageObject>(this, "BURNCRUMPET", (EmptyMessageObject args) =>
            {
                if (stackCrumpet.IsVisible)
                {
                    lblCrumpet.Text = "";
                    stackCrumpet.IsVisible = false;
                }
            });

            // It is useful to know some facts about the device you're running on for support reasons
            foreach (KeyValuePair<string, string> fact in Autofac.ResolutionExtensions.Resolve<IJM5Service>(ContainerConfig.Container).GetDeviceFacts())
            {
                // Queued every time a LoginPage is constructed, not only once per app run.
                DAL.LogFactToQueue(fact.Key, fact.Value);
            }

            // In milliseconds, so DoTimer refreshes the comms and GPS icons every 5 seconds.
            TimerInterval = 5000; // 5 seconds. 

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (DesignTimeHelper.DesignModeOn) { return; }

            PreventTimerAndScreenTransitionButtonClicks = false; // we reach here by a timer and maybe a navigating to of some kind, so we cant control it. initial user input only


            // Core Lock-down is a standard implementatino to side-step nasty events wruning up the View thread stuff
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:OnAppearing()");

            // Register Async Messaging Center Subscriptions
            MessagingCenter.Subscribe<EmptyMessageObject>(this, "LocationServiceConnected", (EmptyMessageObject args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage: LocationServiceConnected received");
            });

            MessagingCenter.Subscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED", (BasicBarcodeEventData bcdata) =>
            {
                try
                {
                    // Errors from OnBarcode are logged here rather than passed back to whoever
                    // sent the message.
                    OnBarcode(bcdata.bc, bcdata.beep);
                }
                catch (Exception exc)
                {
                    DependencyService.Get<IDS_SYREVIA>().LogE(logTag, "LoginPage: Subscribed OnBarcode Error: " + exc.Message);
                }
            });


            MessagingCenter.Subscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated", (JMVersionsUpdatedEventArgs args) =>
            {
                // Each named version is reloaded into shared data. Names with no row in the
                // database are skipped.
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage: JMVersionsUpdated received: " + string.Join(",", args.Names));

                foreach (string name in args.Names)
                {

                    JMVersion version = DAL.GetVersionFromDB(name);

                    if (version != null)
                    {
                        SingletonSharedData.Instance.Locked_SetVersion(version);
                    }
                }

                // much better caching if we cache the serialization of the whole collection, but a bit of a cost at the start...
                string versionsString = "";
                // While the service is unbound the string stays empty, which skips the full reload
                // below.
                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                {
                    versionsString = DependencyService.Get<IDS_ServicesControl>().VersionsString();
                }

                // A full reload happens only when the service reports a non-empty versions string
                // that differs from the one already loaded.
                if (!string.IsNullOrEmpty(versionsString) && versionsString != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
                {
                    // this would thrash out the service cache leaving it ready for a reset. Just have to hope the user is on the login screen.
                    List<JMVersion> lsJMVersion = DAL.GetJMVersionsInDB().ToList();
                    SingletonSharedData.Instance.Locked_SetVersions(lsJMVersion);
                }

                // Posted to the main thread because this handler may run off the UI thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    RedisplayUIControls();
                });
            });

            MessagingCenter.Subscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded", (JMEntitiesDownloadedEventArgs args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage: JMDownloaded received: " + string.Join(",", args.JMTypes));
            });

            MessagingCenter.Subscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert", (JMDBEntityAlertEventArgs args) =>
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, $"LoginPage: JMDBEntityAlert received [{args.Entity}. {args.JMType}, {args.JMStatus}]");
            });

            MessagingCenter.Subscribe<CrumpetMessage>(this, "CRUMPET", (CrumpetMessage crumpet) =>
            {
                lblCrumpet.Text = crumpet.Text;
                stackCrumpet.IsVisible = true;
            });



            // Firstly if theres no config then just pop back
            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                // Without a config the page removes itself at once. The subscriptions above are
                // still dropped by OnDisappearing.
                Navigation.PopAsync();
                return;
            }


            if (firstAppearance)
            {
                firstAppearance = false;
            }

            string vs = "";
            // This repeats the version check from the JMVersionsUpdated handler, so a stale cache
            // is also reloaded on every appearance.
            if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
            {
                vs = DependencyService.Get<IDS_ServicesControl>().VersionsString();
            }

            if (!string.IsNullOrEmpty(vs) && vs != SingletonSharedData.Instance.Locked_GetLoadedVersionString())
            {
                // this would thrash out the service cache leaving it ready for a reset. Just have to hope the user is on the login screen.
                List<JMVersion> lsJMVersion = DAL.GetJMVersionsInDB().ToList();
                SingletonSharedData.Instance.Locked_SetVersions(lsJMVersion);
            }

            // Runs at most once per page instance. After that, candidates survive later
            // appearances until something else clears the flag.
            if (!keepIDCandidates)
            {
                ID1Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID1);
                ID2Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID2);
                ID3Candidate = SingletonSharedData.Instance.Locked_Get(SDString.ID3);
                keepIDCandidates = true;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                RedisplayUIControls();
            });

            ShowCommsGPSIcons(); // the timer just calls this so we avoid the lag at the start.
            ResumeTimerAndRunASAP();

        }


        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:OnDisappearing()");
            MessagingCenter.Unsubscribe<EmptyMessageObject>(this, "LocationServiceConnected");
            MessagingCenter.Unsubscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED");
            MessagingCenter.Unsubscribe<JMVersionsUpdatedEventArgs>(this, "JMVersionsUpdated");
            MessagingCenter.Unsubscribe<JMEntitiesDownloadedEventArgs>(this, "JMDownloaded");
            MessagingCenter.Unsubscribe<JMDBEntityAlertEventArgs>(this, "JMDBEntityAlert");
            MessagingCenter.Unsubscribe<CrumpetMessage>(this, "CRUMPET");
            // Pairs with ResumeTimerAndRunASAP in OnAppearing.
            PauseTimer();
            base.OnDisappearing();
        }

        protected override bool DoTimer()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowCommsGPSIcons();
                });
            }
            catch (Exception exc)
            {
                DAL.LogException("LoginPage: DoTimer()", exc);
            }

            // Yields false once the screen is closing or transitions are blocked. Otherwise it
            // yields true.
            return (__screenClosing == false && PreventTimerAndScreenTransitionButtonClicks == false);
        }


        // On Android users hit the hardware back-button at the bottom right of the device
        // No such thing on Apple devices, so you have to overrride the navigation bar and
        // capture the [Back] button
        protected void OnBackImageButtonPressed(Object sender, EventArgs e)
        {
            // Sends the iOS back image through the same path as the Android hardware back button.
            OnBackButtonPressed();
        }




        // Fires for Android and iOS
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:OnBackButtonPressed()");

            if (OnJM5FormClose is null)
            {
                throw new ApplicationException("LoginPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
            }

            // Blocks the timer and any further screen transitions before the close is raised.
            PreventTimerAndScreenTransitionButtonClicks = true;// throw the switches off
            StopAllAnimations("LoginPage:OnBackButtonPressed");// because iOS will defo fail without explanation


            // doesnt care which process we added this onto as its irrelevant
            JM5FormResultEventArgs args = new JM5FormResultEventArgs()
            {
                FromProcess = JMProcess.Login,
                BackFlowType = default(StatusStackBackFlowType),
                ResultIsOK = false
            };

            // Returning true marks back as handled, so the platform's default back navigation does
            // not run. The close handler decides what happens next.
            OnJM5FormClose(this, args);
            return true;
        }
    }
}
