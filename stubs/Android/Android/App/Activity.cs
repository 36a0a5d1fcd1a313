// Stands in for Android.App.Activity (Mono.Android): the lifecycle methods the system (the host, through HostBridge) calls, permissions and results.
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Activity : Context
    {
        // The intent that started the activity.
        public Intent Intent { get; internal set; }

        // True for the first activity of its task.
        public bool IsTaskRoot { get; internal set; }

        // True once the activity has been asked to finish; the host then pauses, stops and destroys it.
        public bool IsFinishing { get; private set; }

        public void Finish()
        {
            IsFinishing = true;
        }

        // Finishes this activity and those below it in its task: the app has one activity.
        public void FinishAffinity()
        {
            Finish();
        }

        // Every permission is granted at once: the result comes back without asking anybody.
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var grantResults = permissions.Select(p => CheckSelfPermission(p)).ToArray();
            AndroidEnvironment.CallIntoApp(() => OnRequestPermissionsResult(requestCode, permissions, grantResults));
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            HostBridge.StartActivityForResult(this, intent, requestCode);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        // With nothing to go back to inside the activity, back finishes it.
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformResume()
        {
            OnResume();
            ActivityManager.ActivityResumed(true);
        }

        internal void PerformPause()
        {
            ActivityManager.ActivityResumed(false);
            OnPause();
        }

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();

        internal void PerformNewIntent(Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }
}
