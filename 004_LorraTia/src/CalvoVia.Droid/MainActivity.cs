/*
 * Hosts the Xamarin.Forms app on Android and ties its lifecycle to barcode scanners, runtime
 * permissions and crash reporting. OnCreate initialises the platform libraries and loads the Forms
 * App. OnStart rebuilds the ScannerManager that OnPause, OnResume and OnDestroy then forward
 * lifecycle events to. OnStart also starts a permission chain: CheckAllPermissions shows a dialog
 * and requests permissions, and OnRequestPermissionsResult calls it again after each successful
 * grant until the grouped permissions, background location and the battery optimisation exemption
 * have each been checked. OnResume sends a crash report left on disk by the exception handlers,
 * and scanned barcodes are rebroadcast through MessagingCenter.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.Content;
using CalvoVia.Droid.Helpers;
using CalvoVia.Droid.Scanners;
using CalvoVia.Scanners;
using CalvoVia.Shared;
using Java.Lang;
using Newtonsoft.Json;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Android;
using Platform = ZXing.Net.Mobile.Forms.Android.Platform;
using static CalvoVia.Droid.Constants;
using CalvoVia.IoC;

namespace CalvoVia.Droid
{
    /// <summary>
    /// With SingleTop, an intent aimed at a running instance on top of the stack goes to
    /// OnNewIntent instead of creating a new one. The listed ConfigurationChanges are delivered to
    /// OnConfigurationChanged rather than recreating the activity. The class also receives scanner
    /// callbacks through ScanHookInterface.
    /// </summary>
    [Activity(Label = "PelriNo 5", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.FontScale)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity, ScanHookInterface
    {
        private static string logTag = "SYREVIA";
        /// <summary>
        /// Signature for the optional callback ShowAlert runs when its OK button is pressed.
        /// </summary>
        public delegate void Continuation();
        /// <summary>
        /// Holds the permissions or background dialog while it is shown. Each dialog's OK handler
        /// clears it before requesting permissions.
        /// </summary>
        private Android.App.AlertDialog _permissionsDialog = null;
        /// <summary>
        /// Created anew in every OnStart, and replaced there, so OnPause and OnResume rely on
        /// OnStart having run first.
        /// </summary>
        private ScannerManager scannerManager;

        protected override void OnCreate(Bundle bundle)
        {
            // Runs before base.OnCreate, so the bootstrapping is done before any Forms or platform
            // initialisation below.
            Bootstrapper.Run();
            base.OnCreate(bundle);

            Xamarin.Essentials.Platform.Init(this, bundle);

            if (Intent != null)
            {
                if (Intent.Extras != null)
                {
                    // Only logs the launch extras; a key whose value is not a string is logged
                    // with a null value.
                    foreach (var key in Intent.Extras.KeySet())
                    {
                        var value = Intent.Extras.GetString(key);

                        Logger.LogI(logTag, string.Format("MainActivity.OnCreate(): Key: {0} Value: {1}", key, value));
                    }
                }
            }

            // Platform here is the ZXing Forms alias declared in the usings, not
            // Xamarin.Essentials.Platform.
            Platform.Init();
            Xamarin.Forms.Forms.Init(this, bundle);

            // Registered before LoadApplication, so these services can already be resolved while
            // the App is being constructed.
            DependencyService.Register<IDS_ServicesControl>();
            DependencyService.Register<IDS_SYREVIA>();

            LoadApplication(new App());

            Logger.LogI(logTag, "MainActivity:OnCreate()");

            // A launcher tap can start a second MainActivity on top of an existing task. When this
            // instance is not the task root and was started by a MAIN/LAUNCHER intent, it closes
            // itself. It returns before the exception handlers below are attached.
            if (!IsTaskRoot)
            {
                var intent = Intent;
                var intentAction = intent.Action;
                if (intent.HasCategory(Android.Content.Intent.CategoryLauncher) && intentAction != null
                                               && intentAction.Equals(Android.Content.Intent.ActionMain, StringComparison.OrdinalIgnoreCase))
                {
                    System.Console.WriteLine("\nIn APP.Droid.MainActivity.OnCreate() - Finishing Activity and returning since a second MainActivity has been created.\n");
                    Logger.LogI(logTag, "MainActivity.OnCreate(): Finishing Activity and returning since a second MainActivity has been created");
                    Finish();
                    return;
                }
            }

            // To catch unhandled exceptions.

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHelper.CurrentDomainOnUnhandledException;
            // All three hooks persist the failure instead of reporting it at once; OnResume later
            // picks up the saved file and queues it.
            TaskScheduler.UnobservedTaskException += UnhandledExceptionHelper.TaskSchedulerOnUnobservedTaskException;
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledException;
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Does not change any state; it only logs the extras of an intent delivered to the
            // running instance.
            if (intent != null)
            {
                if (intent.Extras != null)
                {
                    foreach (var key in intent.Extras.KeySet())
                    {
                        var value = intent.Extras.GetString(key);

                        Logger.LogI(logTag, string.Format("MainActivity.OnNewIntent(): Key: {0} Value: {1}", key, value));
                    }
                }
            }
        }

        // Just discovered that if I don't override this event, the frames will restart when the configuration changes (orientation was changed).
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // Because of the ConfigurationChanges flags, this runs instead of a restart. Each such
            // change also sends a warning to the server log.
            base.OnConfigurationChanged(newConfig);

            DAL.LogWarning("OnConfigurationChanged", "Caught configuration change", LogTo.Server);
        }

        protected override void OnStart()
        {
            Logger.LogI(logTag, "MainActivity:OnStart()");

            base.OnStart();

            // Destroys any scanners that are out there.

            if (scannerManager != null)
            {
                // Old scanners are torn down before new ones are made, so only one set exists
                // across repeated stop/start cycles.
                scannerManager.DestroyScanners();
                scannerManager = null;
            }

            scannerManager = new ScannerManager();
            scannerManager.CreateScanners();

            // Runs on every start, so a permission that was revoked while the app was in the
            // background is requested again.
            CheckAllPermissions();
        }

        public override void OnBackPressed()
        {
            Logger.LogI(logTag, "MainActivity:OnBackPressed()");

            base.OnBackPressed();
        }

        protected override void OnPause()
        {
            Logger.LogI(logTag, "MainActivity:OnPause()");

            // Let the scanner manager know.

            scannerManager.OnPause(this);

            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();

            Logger.LogI(logTag, "MainActivity:OnResume()");

            // Let the scanner manager know.

            scannerManager.OnResume(this);

            try
            {
                // The crash file is read only when both storage permissions are held; otherwise,
                // or if reading fails, the file is kept for a later resume.
                if ((CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted) &&
            (CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted) && File.Exists(UnhandledExceptionHelper.ExceptionFilename()))
                {
                    var exceptionInfo = File.ReadAllText(UnhandledExceptionHelper.ExceptionFilename());

                    // Crashes whose text has any of these three markers are dropped. The file is
                    // still deleted below, so each saved crash is handled at most once.
                    if (!exceptionInfo.Contains("TaskSchedulerOnUnobservedTaskException") && !exceptionInfo.Contains("HttpWebRequest") && !exceptionInfo.Contains("finalizer thread"))
                    {
                        // UTC ticks, e.g. 638000000000000000 for a moment in 2022, sent together
                        // with the raw exception text as one JSON object.
                        var timestamp = DateTime.Now.ToUniversalTime().Ticks;

                        var attachment = new { TimestampUTC = timestamp, ExceptionInfo = exceptionInfo };
                        var json = "";

                        json = JsonConvert.SerializeObject(attachment);

                        DAL.AddToQueue("crash", json, "");
                    }

                    File.Delete(UnhandledExceptionHelper.ExceptionFilename());
                }
            }
            catch
            {
                // Do nothing as this might occur if no permissions.
            }
        }

        protected override void OnDestroy()
        {
            Logger.LogI(logTag, "MainActivity:OnDestroy()");

            // Null-conditional, so this call is skipped if no scanner manager was ever created.
            scannerManager?.OnDestroyingActivity(this, false);

            base.OnDestroy();
        }

        private void CheckAllPermissions()
        {
            // Set false if any grouped permission is denied; it then stops every later step until
            // a full grant arrives.
            var permissionsGood = true;
            var shouldRequestBackgroundLocationPermission = false;

            if (!PermissionsHelper.IsThereAnAppToTakePictures(this))
            {
                Logger.LogW(logTag, "MainActivity:CheckAllPermissions(): There are no apps registered for taking photos");
                ShowAlert(this, "No camera app", "There are no apps registered for taking photos");
            }

            // Checks each grouped permission and logs every one that is denied, rather than
            // stopping at the first.
            for (var i = 0; i < PermissionsHelper.AllPermissionsThatCanGroup.Length; i++)
            {
                if (ContextCompat.CheckSelfPermission(this, PermissionsHelper.AllPermissionsThatCanGroup[i]) == Permission.Denied)
                {
                    Logger.LogW(logTag, string.Format("MainActivity: No Permission for {0}", PermissionsHelper.AllPermissionsThatCanGroup[i]));
                    permissionsGood = false;
                }
            }

            // Checking for background location permission because that needs to be done separately now in Android > Q.
            if ((permissionsGood) && ((int)Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.Q))
            {
                shouldRequestBackgroundLocationPermission = true;

                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessBackgroundLocation) == Permission.Denied)
                {
                    Logger.LogW(logTag, string.Format("MainActivity: No Permission for {0}", Android.Manifest.Permission.AccessBackgroundLocation));

                    shouldRequestBackgroundLocationPermission = false;
                }
            }
            else
            {
                shouldRequestBackgroundLocationPermission = true;
            }

            // At most one step runs per call. For example, on Android Q with the grouped
            // permissions granted but background location denied, the second dialog is shown. Once
            // it is granted, the recheck from OnRequestPermissionsResult falls through to the
            // battery check.
            if (!permissionsGood)
            {
                _permissionsDialog = new Android.App.AlertDialog.Builder(this)
                    .SetNegativeButton("OK", (sender, args) =>
                    {
                        _permissionsDialog = null;
                        // The request is only sent after the user closes the non-cancelable
                        // explanation dialog, so the dialog always comes first.
                        RequestPermissions(PermissionsHelper.AllPermissionsThatCanGroup, RequestCode_PermissionOnStart);
                    })
                    .SetCancelable(false)
                    .SetTitle("Permissions")
                    .SetMessage((int)Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.N ? Android.Text.Html.FromHtml("PelriNo requires the following permissions<br><b>Location</b> - for actions<br><b>Storage</b> - for saving photos and signatures<br><b>Camera</b> - for photos and scanning<br><b>Phone State</b> - for network id<br><b>Run in background</b> - for jobs/messages", Android.Text.FromHtmlOptions.ModeCompact) : Android.Text.Html.FromHtml("PelriNo requires the following permissions<br><b>Location</b> - for actions<br><b>Storage</b> - for saving photos and signatures<br><b>Camera</b> - for photos and scanning<br><b>Phone State</b> - for network id<br><b>Run in background</b> - for jobs/messages"))
                    .Show();
            }
            else if (!shouldRequestBackgroundLocationPermission)
            {
                _permissionsDialog = new Android.App.AlertDialog.Builder(this)
                    .SetNegativeButton("OK", (sender, args) =>
                    {
                        _permissionsDialog = null;
                        RequestPermissions(PermissionsHelper.BackgroundLocationPermission, RequestCode_BackgroundLocationPermissionOnStart);
                    })
                    .SetCancelable(false)
                    .SetTitle("Background")
                    .SetMessage((int)Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.N ? Android.Text.Html.FromHtml("PelriNo requires background location<br>permission for jobs/messages<br>", Android.Text.FromHtmlOptions.ModeCompact) : Android.Text.Html.FromHtml("PelriNo requires background location<br>permission for jobs/messages<br>"))
                    .Show();
            }
            else if ((int)Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.M)
            {
                // Reached only when every permission is held. If the package is still under
                // battery optimisation, the system screen that asks to exempt it is opened.
                var pm = (PowerManager)Android.App.Application.Context.GetSystemService(Context.PowerService);

                if (!pm.IsIgnoringBatteryOptimizations(Android.App.Application.Context.PackageName))
                {
                    Intent intent = new Intent();
                    intent.SetAction(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                    intent.SetData(Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                    StartActivityForResult(intent, RequestCode_IgnoreBatteryOptimizations);
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // The result is first passed to Xamarin.Essentials, the base class and
            // PermissionsHandler, so their own pending requests are completed whatever the request
            // code.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (RequestCode_PermissionOnStart == requestCode)
            {
                Logger.LogI(logTag, "Received response for all permissions request.");

                // Check verifyPermissions to see if all permissions are granted.

                if (verifyPermissions(grantResults))
                {
                    // A full grant moves the chain on: CheckAllPermissions now passes this step
                    // and goes to the next one.
                    CheckAllPermissions();
                }
                else
                {
                    Logger.LogW(logTag, "Permissions were NOT granted.");
                    // A refusal ends the chain until the next OnStart calls CheckAllPermissions
                    // again.
                    ShowAlert(this, "Permisions", "Permissions were not granted");
                }
            }

            if (RequestCode_BackgroundLocationPermissionOnStart == requestCode)
            {
                Logger.LogI(logTag, "Received response for location permissions request.");

                // Check verifyPermissions to see if the background location permission are granted.

                if (verifyPermissions(grantResults))
                {
                    CheckAllPermissions();
                }
                else
                {
                    Logger.LogW(logTag, "Background Location Permissions were NOT granted.");
                    ShowAlert(this, "Permisions", "Background Location Permissions were not granted");
                }
            }

            if (RequestCode_IgnoreBatteryOptimizations == requestCode)
            {
                // The outcome is read from the PowerManager rather than from grantResults and is
                // only logged locally.
                var pm = (PowerManager)Android.App.Application.Context.GetSystemService(Context.PowerService);

                if (!pm.IsIgnoringBatteryOptimizations(Android.App.Application.Context.PackageName))
                {
                    Logger.LogW(logTag, "Battery Optimization was NOT disabled.");
                    DAL.LogWarning("Android:OnRequestPermissionsResult", "User did not disable battery optimization for PelriNo 5", LogTo.Local);
                }
                else
                {
                    Logger.LogW(logTag, "Battery Optimization was disabled.");
                    DAL.LogInformation("Android:OnRequestPermissionsResult", "User disabled battery optimization for PelriNo 5", LogTo.Local);
                }
            }

            // Runs after every permission result, so media and bootstrapped services are set up
            // again once a grant may have changed what they can access.
            CrossMedia.Current.Initialize();
            Bootstrapper.Refetch();

            // A unique-ID error recorded during Refetch is written to the local log.
            if (!string.IsNullOrEmpty(ContainerConfig.LastUniqueIDError))
            {
                DAL.LogError("UniqueID", ContainerConfig.LastUniqueIDError, LogTo.Local);
            }
        }

        /// <summary>
        /// Returns true only if the array is non-empty and every entry is Granted. For example,
        /// [Granted, Denied] gives false, and an empty array also gives false.
        /// </summary>
        private bool verifyPermissions(Permission[] grantResults)
        {
            // At least one result must be checked.
            if (grantResults.Length < 1)
            {
                return false;
            }

            // Verify that each required permission has been granted, otherwise return false.
            foreach (var result in grantResults)
            {
                if (result != Permission.Granted)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the AppCompat dialog with a single neutral OK button. The callback, if given, runs
        /// when OK is pressed and not when the dialog is dismissed any other way.
        /// </summary>
        private void ShowAlert(Activity activity, string title, string message, Continuation callback = null)
        {
            new AndroidX.AppCompat.App.AlertDialog.Builder(activity)
                    .SetNeutralButton("OK", (sender, args) =>
                    {
                        if (callback != null)
                        {
                            callback();
                        }
                    })
                    .SetMessage(message)
                    .SetTitle(title)
                    .Show();
        }

        /// <summary>
        /// Wraps the Java-side throwable as the inner exception of a new exception named after this
        /// handler, so the saved log shows which hook caught it.
        /// </summary>
        private void AndroidEnvironmentOnUnhandledException(object sender, Android.Runtime.RaiseThrowableEventArgs e)
        {
            // We'll save a log note now so we can send it when we are on a foreground thread.

            UnhandledExceptionHelper.ToLogUnhandledException(new System.Exception("AndroidEnvironmentOnUnhandledException", e.Exception));
        }

        /// <summary>
        /// Explicit interface implementation, called by the scanners. Forms subscribers must
        /// subscribe with message "ONBARCODESCANNED" and sender type BasicBarcodeEventData, because
        /// MessagingCenter matches on both.
        /// </summary>
        void ScanHookInterface.OnBarcode(string barcode, bool playOKBeep)
        {
            var scanHookInterfacePayload = new Tuple<string, bool>(barcode, playOKBeep);

            MessagingCenter.Send(new BasicBarcodeEventData(barcode, playOKBeep), "ONBARCODESCANNED");
        }
    }
}
