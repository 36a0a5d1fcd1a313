// Stands in for Google Play services (Android.Gms.Common GoogleApiAvailability/ConnectionResult, Android.Gms.Tasks Task/IOnCompleteListener).
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        internal const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        private GoogleApiAvailability()
        {
        }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        // Play services are there unless the host took them away (HostBridge.PlayServicesAvailable).
        public int IsGooglePlayServicesAvailable(Context context)
        {
            return HostBridge.PlayServicesAvailable ? ConnectionResult.Success : ConnectionResult.ServiceMissing;
        }

        // A missing Play services app is one the user can install.
        public bool IsUserResolvableError(int errorCode)
        {
            return errorCode == ConnectionResult.ServiceMissing;
        }

        public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode)
        {
            return new AlertDialog.Builder(activity)
                .SetTitle("Google Play services")
                .SetMessage("Google Play services are missing (error " + errorCode + ")")
                .SetNegativeButton("OK", null)
                .Create();
        }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnCompleteListener
    {
        void OnComplete(Task task);
    }

    // The result of work done elsewhere; listeners hear of it once it is complete.
    public class Task : Java.Lang.Object
    {
        private readonly object sync = new object();
        private readonly List<IOnCompleteListener> listeners = new List<IOnCompleteListener>();
        private bool complete;

        internal Task()
        {
        }

        // The work here is never canceled and never fails.
        public bool IsCanceled => false;

        public bool IsSuccessful => complete;

        /// <summary>
        /// Null until SetResult runs, whereas Play services throws IllegalStateException when the
        /// result of an unfinished task is read.
        /// </summary>
        public Java.Lang.Object Result { get; private set; }

        public Exception Exception => null;

        public Task AddOnCompleteListener(IOnCompleteListener listener)
        {
            lock (sync)
            {
                if (!complete)
                {
                    listeners.Add(listener);
                    return this;
                }
            }
            // A listener added after completion runs here at once on the calling thread, and
            // earlier listeners run on the thread that calls SetResult; Play services posts them
            // to the main thread.
            AndroidEnvironment.CallIntoApp(() => listener.OnComplete(this));
            return this;
        }

        internal void SetResult(Java.Lang.Object result)
        {
            IOnCompleteListener[] waiting;
            lock (sync)
            {
                Result = result;
                complete = true;
                waiting = listeners.ToArray();
                listeners.Clear();
            }
            foreach (var listener in waiting)
            {
                AndroidEnvironment.CallIntoApp(() => listener.OnComplete(this));
            }
        }
    }
}
