/*
 * Ties the device's location updates and the COMMS looper to the lifetime of one Android service.
 * OnCreate fetches the LocationManager that every later callback uses, and OnStartCommand either
 * shuts everything down or goes foreground, asks for fixes and turns COMMS on. Both location
 * providers feed the one OnLocationChanged, which keeps only newer fixes under lockLocation and
 * spaces stored rows by the configured interval. A bound client reaches the instance through
 * LocationServiceBinder, which LocationServiceConnection keeps and announces through
 * ServiceConnected.
 */
using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using CalvoVia.Shared;
using Xamarin.Forms;

namespace CalvoVia.Services
{
    // The foreground service that keeps the app's background work going while the app runs: it runs the COMMS thread
    // (SingletonCOMMSLooper) and listens to the device's location, keeping the last fix for the app and a GpsData row
    // of each fix for upload. DS_ServicesControl_Android starts it (CalvoVia.action.START_SERVICE), binds it, and
    // stops it (CalvoVia.action.STOP_SERVICE).
    [Service(Exported = false)]
    public class LocationService : Service, ILocationListener
    {
        public const string ActionStartService = "CalvoVia.action.START_SERVICE";
        public const string ActionStopService = "CalvoVia.action.STOP_SERVICE";
        /// <summary>
        /// The id of the ongoing notification passed to StartForeground; Android rejects a
        /// foreground notification id of zero.
        /// </summary>
        private const int ServiceRunningNotificationId = 10000;
        private static readonly string logTag = "SYREVIA";

        private LocationServiceBinder binder;
        private LocationManager locationManager;
        private bool configChanged;
        /// <summary>
        /// Starts at the smallest date, so the first fix that passes the configuration check is
        /// always stored.
        /// </summary>
        private DateTime lastStoredUtc = DateTime.MinValue;

        private double lastLatitude;
        private double lastLongitude;
        /// <summary>
        /// The epoch start lets any real fix count as newer; until one arrives, GetLastLocation
        /// returns 0, 0 and this time.
        /// </summary>
        private DateTime lastUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Guards the three last-fix fields together, so a reader never gets the latitude of one
        /// fix and the time of another.
        /// </summary>
        private readonly object lockLocation = new object();

        public override void OnCreate()
        {
            base.OnCreate();
            // OnCreate runs before OnStartCommand and OnBind, so locationManager is set before any
            // of them use it.
            locationManager = (LocationManager)GetSystemService(Context.LocationService);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A null intent, which Android sends when it restarts a sticky service, is taken as a
            // start.
            if (intent != null && intent.Action == ActionStopService)
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "LocationService stopping");
                // Stops fixes first, then turns COMMS off, removes the notification and ends the
                // service; NotSticky keeps Android from restarting it.
                locationManager.RemoveUpdates(this);
                SingletonCOMMSLooper.Instance.Locked_TurnOff();
                StopForeground(true);
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "LocationService starting");
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            // The channel is created on every start; creating one that already exists with the
            // same values does nothing, and Low importance keeps it silent.
            notificationManager.CreateNotificationChannel(new NotificationChannel(SYREVIA.Core.Shared.Constants.ANDROID_NOTIFICATION_CHANNEL_ID, "PelriNo 5", NotificationImportance.Low));
            var notification = new Notification.Builder(this, SYREVIA.Core.Shared.Constants.ANDROID_NOTIFICATION_CHANNEL_ID)
                .SetSmallIcon(ApplicationInfo.Icon)
                .SetContentTitle("PelriNo 5")
                .SetContentText("Jobs, messages and location")
                .SetOngoing(true)
                .Build();
            StartForeground(ServiceRunningNotificationId, notification);

            RequestLocationUpdates();
            // The maximum date as the stop time leaves COMMS on with no end.
            SingletonCOMMSLooper.Instance.Locked_TurnOn(DateTime.MaxValue);
            // Sticky lets Android restart the service after killing it, and the restart comes back
            // through the start path above.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            // Each bind gets a new binder that only wraps this instance.
            binder = new LocationServiceBinder(this);
            return binder;
        }

        public override void OnDestroy()
        {
            // Unlike the stop action, which only turns COMMS off, destruction ends the COMMS
            // thread itself.
            locationManager.RemoveUpdates(this);
            SingletonCOMMSLooper.Instance.DestroyCommsThread();
            binder = null;
            base.OnDestroy();
        }

        // Set when the configuration changed: the COMMS thread reloads it, and the location requests take its GPS settings.
        public bool ConfigChanged
        {
            get { return configChanged; }
            set
            {
                configChanged = value;
                // Setting false only stores the flag; setting true also tells the looper and
                // re-requests fixes, which replaces the earlier requests with the new configured
                // times and distances.
                if (value)
                {
                    SingletonCOMMSLooper.Instance.Locked_ConfigChanged();
                    RequestLocationUpdates();
                }
            }
        }

        public string VersionsString
        {
            get { return SingletonCOMMSLooper.Instance.Locked_VersionsString; }
        }

        public void DownloadNowRequested()
        {
            SingletonCOMMSLooper.Instance.Locked_DownloadNowRequested();
        }

        public void UploadNowRequested()
        {
            SingletonCOMMSLooper.Instance.Locked_UploadNowRequested();
        }

        public void VersionsCheckRequired()
        {
            SingletonCOMMSLooper.Instance.Locked_VersionsCheckRequired();
        }

        // A fresh COMMS thread (and fresh web clients) that carries on where the old one stopped.
        public void ResetCOMMS()
        {
            // The stop time is read before the thread is destroyed, so the new thread keeps the
            // same end.
            var stopTime = SingletonCOMMSLooper.Instance.Locked_StopTime;
            SingletonCOMMSLooper.Instance.DestroyCommsThread();
            SingletonCOMMSLooper.Instance.Locked_TurnOn(stopTime);
        }

        public void GetLastLocation(ref double loc_lat, ref double loc_long, ref DateTime loc_utc)
        {
            lock (lockLocation)
            {
                // The values are copied out under the lock, so the three ref outputs always come
                // from one fix.
                loc_lat = lastLatitude;
                loc_long = lastLongitude;
                loc_utc = lastUtc;
            }
        }

        public bool? IsGPSEnabled()
        {
            // True when either the GPS or the network provider is on.
            return locationManager.IsProviderEnabled(LocationManager.GpsProvider) || locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
        }

        public void OnLocationChanged(Location location)
        {
            // Location.Time counts milliseconds since the Unix epoch in UTC; for example, 1000
            // gives 00:00:01 on 1 January 1970.
            var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(location.Time);
            lock (lockLocation)
            {
                // Both providers feed this method, so a fix whose time is not later than the last
                // one (such as a late network fix after a GPS fix) is dropped entirely.
                if (utc <= lastUtc)
                {
                    return;
                }
                lastLatitude = location.Latitude;
                lastLongitude = location.Longitude;
                lastUtc = utc;
            }
            // Runs after lockLocation is released, so that lock is never held together with the
            // shared data's locks.
            SingletonSharedData.Instance.Locked_StoreLocation(location.Latitude, location.Longitude, utc);

            // Tracking: the configuration says whether fixes go to the server, and how often at most.
            if (!SingletonSharedData.Instance.Locked_HasConfig() || !(SingletonSharedData.Instance.Locked_Get(SDBool.UseGps) ?? false))
            {
                return;
            }
            int minimumTimeFromLastUpdate;
            lock (SingletonSharedData.Instance.lockConfig)
            {
                minimumTimeFromLastUpdate = SingletonSharedData.Instance.JM5Configuration.MinimumTimeFromLastUpdate;
            }
            // For example, with 30000 ms and a last stored row at 10:00:00, a fix at 10:00:20 is
            // skipped and one at 10:00:30 is stored.
            if (utc < lastStoredUtc.AddMilliseconds(minimumTimeFromLastUpdate))
            {
                return;
            }
            lastStoredUtc = utc;
            // Each row starts with no upload tries.
            DAL.AddToDB(new GpsData() { Latitude = location.Latitude, Longitude = location.Longitude, Accuracy = location.Accuracy, UTCTime = utc, Tries = 0 });
        }

        // GPS and network fixes, as often as the configuration allows (defaults before there is one).
        private void RequestLocationUpdates()
        {
            // The defaults are a fix at most every 60 s and at least 10 m apart, for each
            // provider.
            long gpsTime = 60000, networkTime = 60000;
            float gpsDistance = 10, networkDistance = 10;
            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                lock (SingletonSharedData.Instance.lockConfig)
                {
                    gpsTime = SingletonSharedData.Instance.JM5Configuration.MinimumGpsTimeMillis;
                    gpsDistance = SingletonSharedData.Instance.JM5Configuration.MinimumGpsDistance;
                    networkTime = SingletonSharedData.Instance.JM5Configuration.MinimumNetworkTimeMillis;
                    networkDistance = SingletonSharedData.Instance.JM5Configuration.MinimumNetworkDistance;
                }
            }
            // The two requests feed the same listener, this service.
            locationManager.RequestLocationUpdates(LocationManager.GpsProvider, gpsTime, gpsDistance, this);
            locationManager.RequestLocationUpdates(LocationManager.NetworkProvider, networkTime, networkDistance, this);
        }
    }

    // What a client of the bound LocationService holds: the service itself.
    public class LocationServiceBinder : Binder
    {
        public LocationServiceBinder(LocationService service)
        {
            Service = service;
        }

        public LocationService Service { get; private set; }
    }

    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }

    // The client's side of the binding to LocationService: Binder is set once the service is connected.
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public LocationServiceConnection(LocationServiceBinder binder)
        {
            // With a null binder, Binder stays null until the service connects.
            if (binder != null)
            {
                Binder = binder;
            }
        }

        /// <summary>
        /// The empty delegate lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public LocationServiceBinder Binder { get; set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            var serviceBinder = service as LocationServiceBinder;
            // A binder of any other type is ignored, and no event is raised.
            if (serviceBinder != null)
            {
                Binder = serviceBinder;
                ServiceConnected(this, new ServiceConnectedEventArgs() { Binder = service });
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Clears Binder when the service goes away, so users must check it for null before
            // reaching the service.
            Binder = null;
        }
    }
}
