/*
 * Lets the user set up the device by scanning or typing either a short tenancy code or a
 * configuration web address, then downloads that configuration and applies it. Both buttons and
 * the barcode message feed OnBarcode, which sorts the text, rewrites old v0 addresses and hands
 * off to StartTryLoadConfiguration; that shows the animation, locks the form and starts
 * DownloadConfig_Async on a background task. A tenancy code is first turned into an address
 * through TryProvision against ProvisioningUrl, then the configuration is fetched, checked for the
 * expected product and applied. Progress, failure and success are posted back to the main thread,
 * and success or the back button ends the page by raising OnJM5FormClose, which the host must
 * assign. NextButtonClickTime and PreventScreenTransitionButtonClicks are shared by both buttons
 * to ignore repeated or late taps.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using SYREVIA.Core.Shared.Models;
using Lottie.Forms;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigurePage : ContentPage
    {
        static string logTag = "SYREVIA";

        // the provisioning service that turns a tenancy code into the configuration URL (a host may point it elsewhere)
        public static string ProvisioningUrl { get; set; } = "https://provisioning.example/provision/api/company/";

        /// <summary>
        /// Earliest moment a button tap is accepted; each accepted tap moves it 3 seconds ahead,
        /// and OnAppearing and App_OnResume set it 10 ms ahead so taps work again almost at once.
        /// </summary>
        protected DateTime NextButtonClickTime;
        /// <summary>
        /// Once set, both buttons do nothing; it is set just before OnJM5FormClose is raised and
        /// cleared again in OnAppearing, so taps made while the page is being left are dropped.
        /// </summary>
        public bool PreventScreenTransitionButtonClicks;

        /// <summary>
        /// Raised with ResultIsOK false on back and true after a successful configuration; with no
        /// handler, both paths throw instead of leaving the page.
        /// </summary>
        public event JM5FormResultEventHandler OnJM5FormClose;

        /// <summary>
        /// Subscribes to the app lifecycle messages and the banner-clear message for the page's
        /// whole lifetime and wires both buttons; the per-appearance messages are subscribed in
        /// OnAppearing instead.
        /// </summary>
        public ConfigurePage()
        {
            InitializeComponent();

            // Keeps the layout inside the iOS safe area so notches and status bars don't cover the
            // controls.
            On<iOS>().SetUseSafeArea(true);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:ConfigurePage()");

            MessagingCenter.Subscribe<App>(this, "App_OnStart", (sender) => {
                App_OnStart();
            });

            MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) => {
                App_OnResume();
            });

            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) => {
                App_OnSleep();
            });

            if (Device.RuntimePlatform == Device.iOS)
            {
                btnGo.Text = UIHelper.ButtonSpacePadKludgeForiOS(btnGo.Text);
            }

            btnScan.Clicked += this.BtnScanClicked;
            btnGo.Clicked += this.BtnGoClicked;
            // Shows the warning only when DAL.CountDBThings reports more than zero.
            lblWarning.IsVisible = DAL.CountDBThings() > 0;

            if (Device.RuntimePlatform == Device.Android)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (animationView != null)
                    {
                        try
                        {
                            // check animation json and change "ao" under "fonts" list 
                            // from 0 android to 1  //Android Has Issue  Using Lottie.Forms 
                            // and resave... also add a NOOP ie "nm":"AnimationFix"
                            animationView.PlayAnimation();
                            animationView.StopAnimation();
                            // Hides the animation area until a configuration load shows it again.
                            stackAnimation.IsVisible = false;
                        }
                        catch (Exception e)
                        {
                            DAL.LogException("LoginPage()", e);
                        }
                    }
                });
            }

            // Registered here rather than in OnAppearing, so the banner is cleared even when the
            // clear message arrives while the page is hidden.
            MessagingCenter.Subscribe<EmptyMessageObject>(this, "BURNCRUMPET", (args) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (stackCrumpet.IsVisible)
                    {
                        lblCrumpet.Text = "";
                        stackCrumpet.IsVisible = false;
                    }
                });
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // In design mode nothing else runs, so no message subscriptions are made.
            if (DesignTimeHelper.DesignModeOn)
            {
                return;
            }

            PreventScreenTransitionButtonClicks = false;
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:OnAppearing()");

            // Subscribed on each appearance and removed in OnDisappearing, so banner text and
            // barcodes are only handled while this page is visible.
            MessagingCenter.Subscribe<CrumpetMessage>(this, "CRUMPET", (crumpet) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblCrumpet.Text = crumpet.Text;
                    stackCrumpet.IsVisible = true;
                });
            });

            // Barcodes from a hardware scanner arrive here as messages and go through the same
            // OnBarcode path as camera scans and typed text.
            MessagingCenter.Subscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED", (bcdata) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // prevent invalid BasicBarcodeEventData
                    try
                    {
                        OnBarcode(bcdata.bc, bcdata.beep);
                    }
                    catch (Exception xcp)
                    {
                        DependencyService.Get<IDS_SYREVIA>().LogE(logTag, "ConfigurePage: Subscribed OnBarcode Error: " + xcp.Message);
                    }
                });
            });
        }

        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:OnDisappearing()");
            MessagingCenter.Unsubscribe<BasicBarcodeEventData>(this, "ONBARCODESCANNED");
            MessagingCenter.Unsubscribe<CrumpetMessage>(this, "CRUMPET");
            base.OnDisappearing();
        }

        protected void OnBackImageButtonPressed(object sender, System.EventArgs e)
        {
            OnBackButtonPressed();
        }

        /// <summary>
        /// Returning true stops the platform from handling back itself; instead the host is told to
        /// exit the application through OnJM5FormClose, with a failed result.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:OnBackButtonPressed()");
            if (OnJM5FormClose != null)
            {
                // Set before raising the event so any tap that arrives while the host is switching
                // pages is ignored.
                PreventScreenTransitionButtonClicks = true;
                OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JMProcess.Configure, BackFlowType = SYREVIA.Core.Shared.Models.StatusStackBackFlowType.ExitApplication, ResultIsOK = false }); ;
            }
            else
            {
                throw new ApplicationException("ConfigurePage:OnBackButtonPressed(): OnJM5FormClose not assigned");
            }
            return true;
        }

        protected virtual void App_OnStart()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:App_OnStart()");
        }

        protected virtual void App_OnResume()
        {
            // A resume makes taps usable again after 10 ms, even if a 3-second block was running
            // when the app went to sleep.
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:App_OnResume()");
        }

        protected virtual void App_OnSleep()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:App_OnSleep()");
        }

        /// <summary>
        /// Opens the camera scanner page; the scanned text goes to OnBarcode with the beep on.
        /// </summary>
        private void BtnScanClicked(object sender, System.EventArgs eventArgs)
        {
            if (PreventScreenTransitionButtonClicks)
            {
                return;
            }

            // NextButtonClickTime is only ever set up to about 3 seconds ahead, so being more than
            // 30 seconds ahead means the device clock went back; pulling it to now keeps the
            // button from being blocked for that long.
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
            {
                NextButtonClickTime = DateTime.Now; // reset if more than 30 seconds awayyeah
            }
            // Example: a tap at 10:00:00 sets the block to 10:00:03, a tap at 10:00:01 is dropped
            // here, and a tap at 10:00:04 goes through.
            if (DateTime.Now < NextButtonClickTime)
            {
                return;
            }
            NextButtonClickTime = DateTime.Now.AddSeconds(3);

            var scanPage = new ZXingScannerPage();
            bool myIsScanning = true;

            // The scanner can report a result more than once; stopping scanning and the
            // myIsScanning flag make sure only the first result pops the page and reaches
            // OnBarcode.
            scanPage.OnScanResult += (result) =>
            {
                scanPage.IsScanning = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (myIsScanning)
                    {
                        myIsScanning = false;
                        Navigation.PopAsync();
                        string txt = result.Text.Trim();
                        OnBarcode(txt, true);
                    }
                });
            };
            Navigation.PushAsync(scanPage);
            // Set again after the push so the 3-second window starts once the scanner page has
            // been requested.
            NextButtonClickTime = DateTime.Now.AddSeconds(3);
        }

        /// <summary>
        /// Sends the typed address or code to OnBarcode without the OK beep, using the same tap
        /// timing rules as the scan button.
        /// </summary>
        private void BtnGoClicked(object sender, System.EventArgs eventArgs)
        {
            if (PreventScreenTransitionButtonClicks)
            {
                return;
            }

            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
            {
                NextButtonClickTime = DateTime.Now; // reset if more than 30 seconds awayyeah
            }
            if (DateTime.Now < NextButtonClickTime)
            {
                return;
            }
            NextButtonClickTime = DateTime.Now.AddSeconds(3);

            OnBarcode(editConfigureURL.Text, false);
            NextButtonClickTime = DateTime.Now.AddSeconds(3);
        }

        /// <summary>
        /// Sorts the text into a tenancy code, a web address or neither, and starts the load for
        /// the first two. The text is lowercased first and that lowercased form is what gets passed
        /// on. A null barcode fails in ToLower and is shown as an alert by the catch below.
        /// </summary>
        public void OnBarcode(string barcode, bool playOKBeep)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    string s = barcode.ToLower();
                    Boolean couldBeTenancyBarcode = false;
                    Boolean couldBeValidURL = false;

                    // A tenancy code starts with 5 and has no colon, backslash or slash, so
                    // "51234" counts but "5/1" or any address does not.
                    if ((!string.IsNullOrEmpty(s)) && (s.StartsWith("5")) && (!s.Contains(":")) && (!s.Contains(@"\")) && (!s.Contains("/")))
                    {
                        couldBeTenancyBarcode = true;
                    }
                    else
                    {
                        // Only http and https addresses are accepted; anything else, including an
                        // empty string, falls through to the failure sound.
                        if ((s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) || (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        {
                            couldBeValidURL = true;
                        }
                    }

                    if (couldBeTenancyBarcode)
                    {
                        if (playOKBeep)
                        {
                            DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        }
                        StartTryLoadConfiguration(s);
                    }
                    else if (couldBeValidURL)
                    {
                        // An address ending in the v0 suffix is moved to v2: only "v0/..." is cut,
                        // so the slash before it stays, and the v2 suffix with a trailing slash is
                        // added, so the second check can no longer match.
                        if (s.EndsWith("/v0/syrevia"))
                        {
                            s = s.Substring(0, s.Length - "v0/syrevia".Length);
                            s += "v2/syrevia/";
                        }
                        // Same rewrite for the form that already ends in a slash; "…/v0/syrevia/"
                        // becomes "…/v2/syrevia/".
                        if (s.EndsWith("/v0/syrevia/"))
                        {
                            s = s.Substring(0, s.Length - "v0/syrevia/".Length);
                            s += "v2/syrevia/";
                        }
                        if (playOKBeep)
                        {
                            DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        }
                        StartTryLoadConfiguration(s);
                    }
                    else
                    {
                        // The failure sound plays even when playOKBeep is false, so typed text
                        // that is not valid is also signalled.
                        DependencyService.Get<IDS_SYREVIA>().PlaySound("scanfail");
                    }
                }
                catch (Exception e)
                {
                    // An aggregate exception's message reads "One or more errors occurred", which
                    // says nothing useful, so a fixed download-failure text is shown instead.
                    if (e.Message.ToLower().Contains("or more errors"))
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert("Failed to download configuration");
                    }
                    else
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert(e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Stops the animation and hides its area on the main thread; errors from the animation
        /// view are logged under dbgTitle, and the area is hidden even if stopping fails.
        /// </summary>
        private void StopAllAnimations(string dbgTitle)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (animationView != null)
                    {
                        animationView.StopAnimation();
                    }
                }
                catch (Exception e)
                {
                    DAL.LogException(dbgTitle, e);
                }
                stackAnimation.IsVisible = false;
            });
        }

        /// <summary>
        /// Shows the animation and disables the main form so nothing can be started twice. The
        /// download is then started without waiting for it; the form is enabled again only by
        /// OnConfigDownloadSuccess or OnConfigDownloadFailure.
        /// </summary>
        private void StartTryLoadConfiguration(string s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    stackAnimation.IsVisible = true;
                    stackMain.IsEnabled = false;
                    if (animationView != null)
                    {
                        animationView.RepeatMode = Lottie.Forms.RepeatMode.Reverse;
                        animationView.PlayAnimation();
                    }

                }
                catch (Exception e)
                {
                    DAL.LogException("ConfigurePage:StartTryLoadConfiguration", e);
                }
                // Called outside the try, so the download still starts when the animation fails.
                DownloadConfig_Async(s);
            });
        }

        /// <summary>
        /// Restores the form and starts the background services. If the location service is bound,
        /// it is told that the configuration changed, that no version check is needed, and that it
        /// should download now. Then the host is told the page finished with a good result.
        /// </summary>
        private void OnConfigDownloadSuccess()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAllAnimations("ConfigurePage:OnConfigDownloadSuccess");
                lblProgress.Text = "";
                lblProgress.IsVisible = false;
                stackMain.IsEnabled = true;

                // control services
                DependencyService.Get<IDS_ServicesControl>().StartServices();
                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                {
                    DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);
                    DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired(false);
                    DependencyService.Get<IDS_ServicesControl>().DownloadNowRequested();
                }

                // go to
                if (OnJM5FormClose != null)
                {
                    PreventScreenTransitionButtonClicks = true;
                    OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JMProcess.Configure, BackFlowType = SYREVIA.Core.Shared.Models.StatusStackBackFlowType.ExitApplication, ResultIsOK = true }); ;
                }
                else
                {
                    // This throw runs in the queued main-thread action, not inside
                    // DownloadConfig_Async's catch.
                    throw new ApplicationException("no OnJM5FormClose() event");
                }
            });
        }

        /// <summary>
        /// Restores the form and logs the message, then shows it to the user as a long alert; the
        /// page stays open so the user can try again.
        /// </summary>
        private void OnConfigDownloadFailure(string s)
        {
            Device.BeginInvokeOnMainThread(()=>
            { 
                StopAllAnimations("ConfigurePage:OnConfigDownloadFailure");
                lblProgress.Text = "";
                lblProgress.IsVisible = false;
                stackMain.IsEnabled = true;
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, s);
                DependencyService.Get<IDS_SYREVIA>().LongAlert(s);
            });
        }

        /// <summary>
        /// Can be called from the background download task because the label update is posted to
        /// the main thread.
        /// </summary>
        private void ShowProgress(string s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblProgress.Text = s;
                lblProgress.IsVisible = true;
            });
        }

        /// <summary>
        /// Runs the whole download on a worker task. Every result reaches the user through
        /// OnConfigDownloadSuccess or OnConfigDownloadFailure, because each exception thrown inside
        /// the task is caught and turned into a failure message.
        /// </summary>
        private async void DownloadConfig_Async(string fullUrl)
        {
            await Task.Run(() =>
            {
                try
                {
                    string s = fullUrl;

                    // Same tenancy-code test as in OnBarcode; a tenancy code is looked up first,
                    // and an address goes straight on.
                    if ((!string.IsNullOrEmpty(s)) && (s.StartsWith("5")) && (!s.Contains(":")) && (!s.Contains(@"\")) && (!s.Contains("/")))
                    {
                        string provisionLookupResult = "";
                        // The first lookup returns false only on a timeout, so a timed-out lookup
                        // is tried once more with final set, where a timeout throws; any other
                        // error throws on the first try.
                        if (TryProvision(ProvisioningUrl, s, false, out provisionLookupResult))
                        {
                            fullUrl = provisionLookupResult;
                            // The address returned by the lookup gets the same v0 to v2 rewrite as
                            // a scanned address.
                            if (fullUrl.EndsWith("/v0/syrevia"))
                            {
                                fullUrl = fullUrl.Substring(0, fullUrl.Length - "v0/syrevia".Length);
                                fullUrl += "v2/syrevia/";
                            }
                            if (fullUrl.EndsWith("/v0/syrevia/"))
                            {
                                fullUrl = fullUrl.Substring(0, fullUrl.Length - "v0/syrevia/".Length);
                                fullUrl += "v2/syrevia/";
                            }
                        }
                        else if (TryProvision(ProvisioningUrl, s, true, out provisionLookupResult))
                        {
                            fullUrl = provisionLookupResult;
                            if (fullUrl.EndsWith("/v0/syrevia"))
                            {
                                fullUrl = fullUrl.Substring(0, fullUrl.Length - "v0/syrevia".Length);
                                fullUrl += "v2/syrevia/";
                            }
                            if (fullUrl.EndsWith("/v0/syrevia/"))
                            {
                                fullUrl = fullUrl.Substring(0, fullUrl.Length - "v0/syrevia/".Length);
                                fullUrl += "v2/syrevia/";
                            }
                        }
                    }


                    // if still not resolved fail
                    if (!fullUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !fullUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ApplicationException("That is not a valid URL");
                    }

                    ShowProgress("Connecting...");
                    SecurityCredInfo securityCredInfo = new SecurityCredInfo();
                    // SecurityCredInfo is passed by ref, so the call may fill it, but it is not
                    // read here afterwards.
                    var response = JM5Comms.JM5Get(fullUrl, "", logTag, ref securityCredInfo);

                    if (response.Status == ResultStatus.OKStatusCode)
                    {
                        DeviceConfig deviceConfig = null;
                        try
                        {
                            // A body that is not valid JSON, or does not fit DeviceConfig, is
                            // reported with the parser's own message added.
                            deviceConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceConfig>(response.Data);
                        }
                        catch (Exception deserEx)
                        {
                            throw new ApplicationException("The linked site does not contain PelriNo configuration information" + "\n\n" + deserEx.Message);
                        }

                        if (deviceConfig != null)
                        {
                            // Only configurations whose Product exactly matches the expected
                            // product string are applied; an empty value and a different value get
                            // separate messages.
                            if (string.IsNullOrEmpty(deviceConfig.Product))
                            {
                                throw new ApplicationException("The linked site is not for PelriNo 5" );
                            }
                            else if (deviceConfig.Product != "SYREVIA")
                            {
                                throw new ApplicationException(string.Format("The linked site is not for PelriNo 5. \"{0}\"", deviceConfig.Product));
                            }
                            else {
                                ShowProgress("Applying Configuration");
                                bool versionsFetchRequired = false;
                                // The app's version code is passed as a string. The out flag only
                                // adds a log line here; the services are told not to check
                                // versions in OnConfigDownloadSuccess anyway.
                                SingletonSharedData.Instance.ApplyDownloadedConfiguration(deviceConfig, Convert.ToString(DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode()), false, out versionsFetchRequired, true, true);
                                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ConfigurePage:DownloadConfig_Async():" + DateTime.Now.ToString("d / M H: mm ") + "Reconfigured--");
                                if (versionsFetchRequired)
                                {
                                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:DownloadConfig_Async():" + DateTime.Now.ToString("d / M H: mm ") + "Version refetch required");
                                }
                                OnConfigDownloadSuccess();
                            }
                        }
                        else
                        {
                            throw new ApplicationException("The linked site does not contain PelriNo configuration information");
                        }
                    }
                    else
                    {
                        // A timeout gets a short fixed message; any other non-OK status shows the
                        // communication layer's error text.
                        if (response.Status == ResultStatus.Timeout)
                        {
                            throw new Exception("Timed out");
                        }
                        else
                        {
                            throw new Exception(response.ErrorMsg);
                        }
                    }
                }
                catch(Exception e)
                {
                    // Messages are checked in order: one containing "default" gets a
                    // linker-options hint before it, an aggregate one gets the fixed
                    // download-failure text, and any other is shown as it is.
                    if (e.Message.Contains("default"))
                    { 
                        OnConfigDownloadFailure("Disable \"Link All Assemblies\" in the linker options" + "\n\n" + e.Message);
                    }
                    else if (e.Message.ToLower().Contains("or more errors"))
                    {
                        OnConfigDownloadFailure("Failed to download configuration");
                    }
                    else { 
                        OnConfigDownloadFailure(e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Asks the provisioning service for the configuration address of a tenancy code by
        /// requesting api_ followed by the code, for example ProvisioningUrl plus "51234". It
        /// returns true with the "url" field of a JSON reply. It returns false, leaving url as the
        /// code itself, only on a timeout when final_ is false; every other failure throws.
        /// </summary>
        private bool TryProvision(string api_, string s, Boolean final_, out string url)
        {
            Boolean isValid = false;
            url = s;

            ShowProgress(final_ ? "Contacting final provisioning server..." : "Contacting provisioning server...");
            SecurityCredInfo securityCredInfo = new SecurityCredInfo();
            var lookupReply = JM5Comms.JM5Get(api_ + s, "", logTag, ref securityCredInfo);
            if (lookupReply.Status == ResultStatus.OKStatusCode)
            {
                // A reply beginning with "{" is taken as JSON; any other body is an error, with
                // "not found" in it meaning the code is unknown.
                if (lookupReply.Data.StartsWith("{"))
                {
                    Newtonsoft.Json.Linq.JToken jsnData = Newtonsoft.Json.Linq.JToken.Parse(lookupReply.Data);
                    url = (string)jsnData["url"];
                    isValid = true;
                }
                else
                {
                    if (lookupReply.Data.Contains("not found"))
                    {
                        throw new Exception("Company not found");
                    }
                    else
                    {
                        throw new Exception("lookup configuration was not in correct format");
                    }
                }
            }
            else if (lookupReply.Status == ResultStatus.Timeout)
            {
                // A first-try timeout is not an error, so the caller can retry; on the final try
                // it throws.
                if (final_)
                {
                    throw new Exception("Timed out looking up configuration");
                }
            }
            else
            {
                // The provisioning base address is cut out of the error text before it is shown to
                // the user.
                throw new Exception(lookupReply.ErrorMsg.Replace(api_, ""));
            }
            return isValid;
        }
    }
}
