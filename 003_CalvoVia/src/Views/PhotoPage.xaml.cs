/*
 * Shows a camera page that takes one photo through Plugin.Media, displays it and reports the
 * outcome to whoever listens on OnJM5FormClose. A tap on btnCamera passes a time-based click gate,
 * then captures a photo sized and compressed from SingletonSharedData settings. It records the
 * photo's path and a Base64 copy in SingletonSharedData, then raises the close event with
 * ResultIsOK true; a null capture or the back button raise it with false. NextButtonClickTime is
 * the shared state: OnAppearing, App_OnResume and each accepted click push it forward so that taps
 * arriving too soon are ignored. Only the constructor taking JM5FormStartArgs subscribes to app
 * lifecycle messages and attaches btnCameraClicked in code.
 */
using SYREVIA.Core.Shared.Models;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using SYREVIA.Core.Shared;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoPage : ContentPage
    {
        /// <summary>
        /// Earliest moment a camera tap is accepted; btnCameraClicked returns at once while
        /// DateTime.Now is earlier than this.
        /// </summary>
        protected DateTime NextButtonClickTime;

        public JM5FormStartArgs JM5StartArgs;

        static string logTag = "SYREVIA";

        /// <summary>
        /// Holds the photo path followed by its size in whole kilobytes, the same text shown in
        /// lblPath.
        /// </summary>
        public string FileName;

        /// <summary>
        /// The page never navigates by itself; every exit raises this with FromProcess Photomaybe
        /// and Classic back flow, differing only in ResultIsOK.
        /// </summary>
        public event JM5FormResultEventHandler OnJM5FormClose;

        public PhotoPage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
        }

        public PhotoPage(JM5FormStartArgs JM5FormStartArgs_) : this()
        {
            // Save the JM5FormStartArgs for later
            JM5StartArgs = JM5FormStartArgs_;

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:PhotoPage()");

            // These MessagingCenter subscriptions are keyed to this page instance, so lifecycle
            // messages sent by App reach the virtual App_On* handlers below.
            MessagingCenter.Subscribe<App>(this, "App_OnStart", (sender) => {
                App_OnStart();
            });
            MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) => {
                App_OnResume();
            });
            MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) => {
                App_OnSleep();
            });

            // The padding helper runs once here rather than every time the text changes.
            if (Device.RuntimePlatform == "iOS") // too slow to call each time
            {
                btnCamera.Text = UIHelper.ButtonSpacePadKludgeForiOS(btnCamera.Text);
            }

            //Connect event handler to button-pressed event:
            btnCamera.Clicked += btnCameraClicked;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A tap landing within 10 ms of the page appearing is dropped by the gate in
            // btnCameraClicked.
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:OnAppearing()");
        }

        protected override void OnDisappearing()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:OnDisappearing()");
            base.OnDisappearing();
        }


        protected void OnBackImageButtonPressed(object sender, System.EventArgs e)
        {
            OnBackButtonPressed();
        }


        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:OnBackButtonPressed()");

            if (OnJM5FormClose != null)
            {
                OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JMProcess.Photomaybe, BackFlowType = StatusStackBackFlowType.Classic, ResultIsOK = false });
                // Returning true tells Xamarin.Forms the back press was handled, so the default
                // navigation is skipped and the listener decides where to go.
                return true;
            }
            else
            {
                // With no listener there is nowhere to return to, so a back press without a
                // subscriber throws instead of being silently ignored.
                throw new ApplicationException("PhotoPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
            }
        }


        protected virtual void App_OnStart()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:App_OnStart()");
        }

        protected virtual void App_OnResume()
        {
            // Resuming re-arms the same short delay as OnAppearing.
            NextButtonClickTime = DateTime.Now.AddMilliseconds(10);

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:App_OnResume()");
        }

        protected virtual void App_OnSleep()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "PhotoPage:App_OnSleep()");
        }


        async void btnCameraClicked(object sender, EventArgs eventArgs)
        {
            // ========================================================================
            // 2020-10-01 Secure against fast or prolonged button double clicking

            // Handle likely pause-button-and-clock modification
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
            {
                // time has gone backwards ...
                NextButtonClickTime = DateTime.Now; // allow this button now
            }

            // Example: a tap at 12:00:00.4 sets the gate to 12:00:01.4, so a second tap at
            // 12:00:00.9 returns here without doing anything.
            if (DateTime.Now < NextButtonClickTime) { return; } // We have to wait

            NextButtonClickTime = DateTime.Now.AddSeconds(1); // only allowed to click once per this second
            // ========================================================================

            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                DAL.LogWarning("PHOTO", "No Camera Available", LogTo.Both);
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            // Uses the larger configured side as the square bound; with PhotoWidth 800 and
            // PhotoHeight unset this is Math.Max(800, 1024) = 1024.
            int desiredSquareXY = Math.Max(SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoWidth) ?? 1024, SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoHeight) ?? 1024);

            var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
            {
                Directory = null, // this is sandboxed locked storage by the app
                Name = SingletonSharedData.Instance.PhotoRequestedName,
                PhotoSize = PhotoSize.MaxWidthHeight,
                MaxWidthHeight = desiredSquareXY, // Photo width,
                CompressionQuality = SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoQuality) ?? 96, // Photo Quality
                AllowCropping = true // 2021-07-14 We want to allow cropping
            });

            // A null file means no photo came back, so the page closes with ResultIsOK false
            // rather than showing anything.
            if (file == null)
            {
                NextButtonClickTime = DateTime.Now.AddSeconds(1); // only allowed to click once per this second
                OnPhotoFailure("");
                return;
            }

            // Gather facts about photo
            FileInfo fi = new FileInfo(file.Path);
            // Integer division drops the remainder: a file of 1500 bytes shows as 1KB, and one
            // under 1024 bytes shows as 0KB.
            lblPath.Text = FileName = string.Format("{0} (size: {1}KB)", file.Path, fi.Length / 1024);
            SingletonSharedData.Instance.PhotoTakenFullFilename = file.Path;

            // Prepare photo to screen
            image1.Source = ImageSource.FromStream(() =>
            {
                // The delegate opens a fresh stream each time the image loads the source, rather
                // than sharing a single stream.
                var stream = file.GetStream();
                return stream;
            });

            // Store photo in a string Global Variable
            string fss = Convert.ToBase64String(File.ReadAllBytes(file.Path));
            // The whole file is held in memory as a Base64 string under the key PHOTO for later
            // screens to read.
            SingletonSharedData.Instance.globalVariableCache["PHOTO"] = fss;

            // Throw out large bitmaps
            GC.Collect();

            // The gate is set both before and after OnPhotoSuccess; OnPhotoSuccess only queues its
            // work on the main thread, so it returns quickly.
            NextButtonClickTime = DateTime.Now.AddSeconds(1); // only allowed to click once per this second

            OnPhotoSuccess();

            NextButtonClickTime = DateTime.Now.AddSeconds(1); // only allowed to click once per this second
        }


        /// <summary>
        /// Raising the event inside BeginInvokeOnMainThread lets the listener change pages on the
        /// UI thread even though it is called after an await.
        /// </summary>
        private void OnPhotoSuccess()
        {
            // Return from this page - load up the next SYREVIA Screen
            Device.BeginInvokeOnMainThread(() =>
            {
                // Return from this page - load up the next SYREVIA Screen
                if (OnJM5FormClose != null)
                {
                    OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JMProcess.Photomaybe, BackFlowType = StatusStackBackFlowType.Classic, ResultIsOK = true });
                }
                else
                {
                    throw new ApplicationException("no OnJM5FormClose() event");
                }
            });
        }

        
        /// <summary>
        /// An empty message skips the alert, as in the call from btnCameraClicked, but the page
        /// still closes with ResultIsOK false.
        /// </summary>
        private void OnPhotoFailure(string s)
        {
            if(!string.IsNullOrEmpty(s))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(s);
                });
            }

            // Return from this page - load up the next SYREVIA Screen
            OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JMProcess.Photomaybe, BackFlowType = StatusStackBackFlowType.Classic, ResultIsOK = false });
        }
    }
}
