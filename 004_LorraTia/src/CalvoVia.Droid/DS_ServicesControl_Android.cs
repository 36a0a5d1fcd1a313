/*
 * Android implementation of the services-control interface, registered with the Xamarin.Forms
 * DependencyService. It starts, binds and stops a foreground location service, forwards app
 * requests to that service, checks Google Play Services, and judges whether the location,
 * permission and battery settings allow tracking. The connection field is created by StartServices
 * on a background task and cleared by StopLocationService. The forwarding methods reach the
 * service through the static Current instance and do nothing while the service is unbound, so
 * StartServices must have run and its binding must have completed first. IsGPSEnabled caches
 * permission and battery results, rechecks them on timers, and logs facts only when a cached value
 * changes.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Android.Content;
using Android.OS;
using CalvoVia.Services;
using CalvoVia.Shared;
using CalvoVia.Droid.Helpers;
using AndroidX.Core.Content;
using static CalvoVia.Shared.SingletonSharedData;
using Android.Gms.Common;

[assembly: Dependency(typeof(CalvoVia.Droid.DS_ServicesControl_Android))]
namespace CalvoVia.Droid
{
    /// <summary>
    /// Each construction replaces the static Current instance, so the forwarding methods always act
    /// on the most recently created object.
    /// </summary>
    public class DS_ServicesControl_Android : IDS_ServicesControl
    {
        /// <summary>
        /// Built by StartLocationService and then reused by StartServices as the BindService
        /// intent, so StartLocationService must run before binding.
        /// </summary>
        private Intent startLocationServiceIntent;
        private Intent stopLocationServiceIntent;

        /// <summary>
        /// Stays null until the StartServices task runs, and is set back to null by
        /// StopLocationService after unbinding.
        /// </summary>
        protected LocationServiceConnection locationServiceConnection;

        private static DS_ServicesControl_Android _current = null;
        private static readonly String logTag = "SYREVIA";
        /// <summary>
        /// In the shown code this flag only changes the text of the StartServices log line.
        /// </summary>
        private bool _TrackingAuthed=false;

        public static DS_ServicesControl_Android Current { get { return _current; } }

        /// <summary>
        /// True only when the connection, its Binder and the Binder's Service are all non-null. Any
        /// exception while reading them yields false rather than propagating.
        /// </summary>
        public bool LocationServiceIsBound()
        {
            bool result = false;
            try
            {
                result = (locationServiceConnection != null && locationServiceConnection.Binder != null && locationServiceConnection.Binder.Service != null);
            }
            catch 
            { 
            }
            return result;
        }

        /// <summary>
        /// Throws when the Binder is null, and would fail on a null connection too, which is why
        /// every caller tests LocationServiceIsBound first.
        /// </summary>
        public CalvoVia.Services.LocationService LocationService
        {
            get
            {
                if (locationServiceConnection.Binder == null)
                {
                    throw new Exception("Service not bound yet");
                }

                // Note that we use the ServiceConnection to get the Binder, and the Binder to get the Service here
                return locationServiceConnection.Binder.Service;
            }
        }

        /// <summary>
        /// Passed to GetErrorDialog as the request code, so the result of the resolution activity
        /// can be matched when it returns.
        /// </summary>
        const int REQUEST_CODE_RESOLUTION = 3; // request code of starting resolution on fail

        public event EventHandler<ServiceConnectedEventArgs> LocationServiceConnected = delegate { };
        public event EventHandler<EventArgs> LocationServiceDisconnected = delegate { };

        /// <summary>
        /// Cached outcomes of the last checks in IsGPSEnabled. A null nullable value means unknown
        /// or not applicable, and the final verdict treats that as acceptable.
        /// </summary>
        bool LastKnownGPSAccuracyWasFine = false;
        bool? LastKnownIgnoreBatteryOptimization = null;
        bool? LastKnownAllowBackgroundLocation = null;

        /// <summary>
        /// Both check times start at construction time, so the first IsGPSEnabled call runs the
        /// permission and battery checks at once.
        /// </summary>
        DateTime NextGPSPermissionsCheck = DateTime.UtcNow;
        DateTime NextBatteryOptimizationCheck = DateTime.UtcNow;

        public DS_ServicesControl_Android()
        {
            _current = this;
        }

        public void TrackingAuthed(bool authed_)
        {
            this._TrackingAuthed = authed_;
        }

        /// <summary>
        /// Returns before binding completes. The work runs on a new task, and readiness is
        /// signalled later by the LocationServiceConnected event and a MessagingCenter message.
        /// </summary>
        public void StartServices()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Calling StartService " + (this._TrackingAuthed ? "(track)" : "(don't track)"));

            var t = new Task(() =>
            {
                StartLocationService();

                // A fresh connection is created on every start, and the handler is attached before
                // BindService so the connected callback cannot be missed.
                locationServiceConnection = new LocationServiceConnection(null);
                locationServiceConnection.ServiceConnected += (object sender, ServiceConnectedEventArgs e) =>
                {
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Service Connected");
                    this.LocationServiceConnected(this, e);
                    // The MessagingCenter message lets Forms code that holds no reference to this
                    // instance react to the connection.
                    MessagingCenter.Send<EmptyMessageObject>(new EmptyMessageObject(), "LocationServiceConnected");
                };

                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Calling service binding");
                // Bind.AutoCreate creates the service if it is not already running, so binding
                // works even if the start request has not taken effect yet.
                Android.App.Application.Context.BindService(startLocationServiceIntent, locationServiceConnection, Bind.AutoCreate);
            });
            t.Start();
        }

        public void StopServices()
        {
            StopLocationService();
        }

        public void ShowLocationSettings()
        {
            // NewTask is added because the activity is started from the application context rather
            // than from an activity.
            Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Sets the service's ConfigChanged flag when bound; while unbound, or on any exception,
        /// the call silently does nothing.
        /// </summary>
        public void ConfigChanged(bool value)
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    DS_ServicesControl_Android.Current.LocationService.ConfigChanged = value;
                }
            }
            catch
            {
            }
        }

        public void DownloadNowRequested()
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    DS_ServicesControl_Android.Current.LocationService.DownloadNowRequested();
                }
            }
            catch
            {
            }
        }

        public void UploadNowRequested()
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    DS_ServicesControl_Android.Current.LocationService.UploadNowRequested();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When force is set and configuration exists, CustomerCode is overwritten with "FORCED"
        /// before the check runs. ConfigChanged is always raised first, so the service sees the
        /// configuration as changed.
        /// </summary>
        public void VersionsCheckRequired(bool force = false)
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    if (force && SingletonSharedData.Instance.Locked_HasConfig())
                    {
                        SingletonSharedData.Instance.Locked_Set(SDString.CustomerCode, "FORCED");
                    }
                    DS_ServicesControl_Android.Current.LocationService.ConfigChanged = true;
                    DS_ServicesControl_Android.Current.LocationService.VersionsCheckRequired();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an empty string when the service is unbound or reading the value fails.
        /// </summary>
        public string VersionsString()
        {
            string result = "";
            try
            {
                if (LocationServiceIsBound())
                {
                    result = DS_ServicesControl_Android.Current.LocationService.VersionsString;
                }
            }
            catch 
            { 
            }
            return result;
        }

        /// <summary>
        /// Resends the currently held Firebase token to the app server; failures are only logged
        /// with their message and stack trace.
        /// </summary>
        public void RegistrationService()
        {
            try
            {
                MyFirebaseMessagingService.SendRegistrationToAppServer(MyFirebaseMessagingService.FirebaseToken);
            }
            catch (Exception err)
            {
                DependencyService.Get<IDS_SYREVIA>().LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "Failed to resend registration: " + err.Message + " " + err.StackTrace);
            }
        }

        public bool CheckPlayServicesAvailable()
        {
            // The as-cast gives null when the Forms context is not a MainActivity; that null is
            // passed on, and any error it causes is swallowed by the catch below.
            Android.App.Activity activity = Xamarin.Forms.Forms.Context as MainActivity;

            return CheckPlayServicesAvailable_activity(activity);
        }

        /// <summary>
        /// Returns false whenever Play Services is not Success, whether or not a dialog was shown.
        /// The dialog appears only for errors the user can resolve.
        /// </summary>
        private bool CheckPlayServicesAvailable_activity(Android.App.Activity activity)
        {
            var resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context);
            if (resultCode != ConnectionResult.Success)
            {
                try
                {
                    if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                        GoogleApiAvailability.Instance.GetErrorDialog(activity, resultCode, REQUEST_CODE_RESOLUTION).Show();
                }
                catch
                {
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// From API 26 (Oreo) it uses StartForegroundService because ordinary background service
        /// starts are restricted there. The service is then expected to call StartForeground
        /// promptly.
        /// </summary>
        public void StartLocationService()
        {
            startLocationServiceIntent = new Intent(Android.App.Application.Context, typeof(CalvoVia.Services.LocationService));
            startLocationServiceIntent.SetAction("CalvoVia.action.START_SERVICE");

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                ContextCompat.StartForegroundService(Android.App.Application.Context, startLocationServiceIntent);
            }
            else
            {
                Android.App.Application.Context.StartService(startLocationServiceIntent);
            }
        }

        /// <summary>
        /// Runs on a task and acts only when the service is bound; if it is not bound, no stop
        /// intent is sent either. It unbinds first, then sends a STOP_SERVICE action through the
        /// same start path so the service stops itself.
        /// </summary>
        public void StopLocationService()
        {
            var t = new Task(() =>
            {
                if (LocationServiceIsBound())
                {
                    try
                    {
                        DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Calling UnbindService");
                        Android.App.Application.Context.UnbindService(locationServiceConnection);
                    }
                    catch (Exception err)
                    {
                        DependencyService.Get<IDS_SYREVIA>().LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "Calling UnbindService: " + err.ToString());
                    }

                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Calling StopForeground/StopSelf");
                    stopLocationServiceIntent = new Intent(Android.App.Application.Context, typeof(CalvoVia.Services.LocationService));
                    stopLocationServiceIntent.SetAction("CalvoVia.action.STOP_SERVICE");
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        // The stop request goes through StartForegroundService on API 26+ just as
                        // the start did; the service distinguishes the two by the intent action.
                        ContextCompat.StartForegroundService(Android.App.Application.Context, stopLocationServiceIntent);
                    }
                    else
                    {
                        Android.App.Application.Context.StartService(stopLocationServiceIntent);
                    }
                    // After this, LocationServiceIsBound is false, so the forwarding methods
                    // become no-ops until StartServices runs again.
                    locationServiceConnection = null;
                }
            });
            t.Start();
        }

        /// <summary>
        /// When unbound, only loc_utc is changed, to the Unix epoch, and the latitude and longitude
        /// keep the caller's values. Callers can treat the epoch as having no fix.
        /// </summary>
        public void GetLastLocation(ref double loc_lat, ref double loc_long, ref DateTime loc_utc)
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    DS_ServicesControl_Android.Current.LocationService.GetLastLocation(ref loc_lat, ref loc_long, ref loc_utc);
                }
                else
                {
                    loc_utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Returns null when unbound or when an exception occurs, and returns the service's answer
        /// when that is not true. Otherwise it returns true only if fine location is granted,
        /// background location is allowed or not applicable, and battery optimization is ignored or
        /// unknown.
        /// </summary>
        public bool? IsGPSEnabled()
        {
            bool? result = null;
            try
            {
                try
                {
                    if (LocationServiceIsBound())
                    {
                        result = DS_ServicesControl_Android.Current.LocationService.IsGPSEnabled();
                        if (result == true) //Location enabled check ok
                        { //Now for fine grain check
                            //GPS Location
                            var i = 0;
                            // Starting from the cached values lets checks skipped by their timers
                            // reuse the last results.
                            bool gpsAccuracyFine = LastKnownGPSAccuracyWasFine;
                            bool? allowBackgroundLocationState = LastKnownAllowBackgroundLocation;
                            bool? ignoreBatteryOptimization = LastKnownIgnoreBatteryOptimization;
                            // A cached denial resets its check time to now, so denied states are
                            // rechecked on every call instead of waiting 3 or 15 minutes. This
                            // lets the result turn true soon after the user grants the setting.
                            if (allowBackgroundLocationState != null && allowBackgroundLocationState == false) { NextGPSPermissionsCheck = DateTime.UtcNow; }
                            if (ignoreBatteryOptimization != null && ignoreBatteryOptimization == false) { NextBatteryOptimizationCheck = DateTime.UtcNow; }
                            // Runtime permissions and the battery-optimization query start at API
                            // 23, so below that the cached values are used unchanged.
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                            {
                                if (DateTime.UtcNow >= NextGPSPermissionsCheck)
                                {
                                    // Example: a check at 10:00 sets the next check to 10:03, and
                                    // a call at 10:01 reuses the cached values unless the last
                                    // background result was a denial.
                                    NextGPSPermissionsCheck = DateTime.UtcNow.AddMinutes(3);

                                    // Meaning depends on the order of
                                    // PermissionsHelper.LocationPermissions: index 0 is ignored, 1
                                    // is fine location and 2 is background location. With fewer
                                    // than three entries, the background state keeps its cached
                                    // value.
                                    for (i = 0; i < PermissionsHelper.LocationPermissions.Length; i++)
                                    {
                                        bool result_value = (ContextCompat.CheckSelfPermission(Android.App.Application.Context, PermissionsHelper.LocationPermissions[i]) == Android.Content.PM.Permission.Granted);
                                        if (i == 0)
                                        {
                                            //Do nothing, this is just completeness
                                        }
                                        else if (i == 1) // i=[1] Fine location permission
                                        {
                                            gpsAccuracyFine = result_value;
                                        }
                                        else if (i == 2) // i=[2] Background Location permission (Android 10 and later only)
                                        {
                                            allowBackgroundLocationState = result_value;
                                            // Before API 29 there is no separate background
                                            // permission, so a denial becomes null, which the
                                            // final test counts as acceptable.
                                            if (result_value == false && Build.VERSION.SdkInt < BuildVersionCodes.Q)
                                            {
                                                allowBackgroundLocationState = null; //This permisison isn't expected prior to API 29
                                            }
                                        }
                                    }
                                }
                                if (DateTime.UtcNow >= NextBatteryOptimizationCheck)
                                {
                                    NextBatteryOptimizationCheck = DateTime.UtcNow.AddMinutes(15);
                                    // IsIgnoringBatteryOptimizations is queried for this package;
                                    // true means the app is exempt from the system's battery
                                    // optimizations.
                                    if (!((PowerManager)Android.App.Application.Context.GetSystemService(Android.App.Job.JobService.PowerService)).IsIgnoringBatteryOptimizations(Android.App.Application.Context.PackageName))
                                    {
                                        ignoreBatteryOptimization = false;
                                    }
                                    else
                                    {
                                        ignoreBatteryOptimization = true;
                                    }
                                }
                            }

                            // If any of the three values differs from the cache, the cache is
                            // updated and facts are logged. The accuracy fact is queued whenever
                            // any of the three changes, even if accuracy itself did not.
                            if (LastKnownGPSAccuracyWasFine != gpsAccuracyFine || LastKnownIgnoreBatteryOptimization != ignoreBatteryOptimization || LastKnownAllowBackgroundLocation != allowBackgroundLocationState)
                            {
                                //Save location factoids..
                                LastKnownGPSAccuracyWasFine = gpsAccuracyFine;
                                DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_LocationAccuracy, (LastKnownGPSAccuracyWasFine ? "FullAccuracy" : "ReducedAccuracy"));
                                // Battery and background facts are queued only for the value that
                                // actually changed, and an empty fact value is used when the new
                                // state is null.
                                if (LastKnownIgnoreBatteryOptimization != ignoreBatteryOptimization)
                                {
                                    LastKnownIgnoreBatteryOptimization = ignoreBatteryOptimization;
                                    if (LastKnownIgnoreBatteryOptimization == false)
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_IgnoreBatteryOptimization, "False");
                                        Logger.LogW(logTag, "Battery Optimization was NOT disabled.");
                                        DAL.LogWarning("IDS_ServicesControl_Android:IsGPSEnabled()", "User did not disable battery optimization for PelriNo 5");
                                    }
                                    else if (LastKnownIgnoreBatteryOptimization == true)
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_IgnoreBatteryOptimization, "True");
                                        Logger.LogI(logTag, "Battery Optimization was disabled.");
                                        DAL.LogInformation("IDS_ServicesControl_Android:IsGPSEnabled()", "User disabled battery optimization for PelriNo 5");
                                    }
                                    else
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_IgnoreBatteryOptimization, "");
                                    }
                                }
                                if (LastKnownAllowBackgroundLocation != allowBackgroundLocationState)
                                {
                                    LastKnownAllowBackgroundLocation = allowBackgroundLocationState;
                                    if (LastKnownAllowBackgroundLocation == false)
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_LocationSetting, "None");
                                        Logger.LogW(logTag, "Background Location Always was NOT allowed.");
                                        DAL.LogWarning("IDS_ServicesControl_Android:IsGPSEnabled()", "User did not allow Always Background Location for PelriNo 5");
                                    }
                                    else if (LastKnownAllowBackgroundLocation == true)
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_LocationSetting, "AuthorizedAlways");
                                        Logger.LogI(logTag, "Background Location Always was allowed.");
                                        DAL.LogInformation("IDS_ServicesControl_Android:IsGPSEnabled()", "User allowed Always Background Location for PelriNo 5");
                                    }
                                    else
                                    {
                                        DAL.LogFactToQueue(SYREVIA.Core.Shared.Constants.Fact_LocationSetting, "");
                                    }
                                }
                                // Example: fine granted, background null (denied on API 28),
                                // battery exempt gives true. Fine granted but background false on
                                // API 30 gives false.
                                if (LastKnownGPSAccuracyWasFine && (LastKnownAllowBackgroundLocation == null || LastKnownAllowBackgroundLocation == true) && (LastKnownIgnoreBatteryOptimization == null || LastKnownIgnoreBatteryOptimization == true))
                                {
                                    result = true; //All OK to go
                                }
                                else
                                {
                                    result = false; //Dialog needed
                                }

                                // LOCATION_SETTINGS_NAG is stored as the inverse of the result,
                                // but only when values changed and configuration exists.
                                if (SingletonSharedData.Instance.Locked_HasConfig())
                                {
                                    SingletonSharedData.Instance.Locked_SetDBValue("LOCATION_SETTINGS_NAG", (result == true ? "false" : "true"));
                                }
                            }
                            else
                            {
                                // Same verdict rule as above, applied to the unchanged cache
                                // without logging anything.
                                if (LastKnownGPSAccuracyWasFine && (LastKnownAllowBackgroundLocation == null || LastKnownAllowBackgroundLocation == true) && (LastKnownIgnoreBatteryOptimization == null || LastKnownIgnoreBatteryOptimization == true))
                                {
                                    result = true; //All OK to go
                                }
                                else
                                {
                                    result = false; //Dialog needed
                                }
                            }
                        }
                    }
                }
                catch 
                { 
                    // The inner catch forces an unknown result; the outer catch leaves the result
                    // as it was.
                    result = null;
                }

            }
            catch (Exception)
            {

            }
            return result;

        }

        public void ResetCOMMS()
        {
            try
            {
                if (LocationServiceIsBound())
                {
                    // Forwards a reset request to the service, with the same bound check and
                    // silent failure as the other forwarding methods.
                    DS_ServicesControl_Android.Current.LocationService.ResetCOMMS();
                }
            }
            catch
            { }
        }

        public void Shutdown()
        {
            // The cast throws when the Forms context is not an Activity, and nothing here catches
            // it. FinishAffinity finishes this activity and those beneath it in the current task
            // that share its affinity.
            Android.App.Activity mContext = (Android.App.Activity)Xamarin.Forms.Forms.Context;
            mContext.FinishAffinity();
        }
    }
}
