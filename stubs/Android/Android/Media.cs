// Stands in for Android.Media.MediaPlayer (Mono.Android): plays a raw resource by reporting its name to the host.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        private readonly string resourceName;
        private bool released;

        private MediaPlayer(string resourceName)
        {
            this.resourceName = resourceName;
        }

        public event EventHandler Completion;

        // Null when the id names no raw resource of the app, as on Android.
        public static MediaPlayer Create(Context context, int resid)
        {
            var name = RawResourceName(resid);
            return name == null ? null : new MediaPlayer(name);
        }

        // The sound reaches the host whole at once, so playback completes as it starts.
        public void Start()
        {
            if (released)
            {
                throw new InvalidOperationException("MediaPlayer was released");
            }
            HostBridge.AddSound(resourceName);
            AndroidEnvironment.CallIntoApp(() => Completion?.Invoke(this, EventArgs.Empty));
        }

        public void Release()
        {
            released = true;
        }

        // Looks the id up in the app's Resource.Raw class, named by its [assembly: ResourceDesigner(..., IsApplication = true)].
        private static string RawResourceName(int resid)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var designer = assembly.GetCustomAttributes<ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
                var raw = designer == null ? null : assembly.GetType(designer.FullName + "+Raw");
                var field = raw?.GetFields(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resid);
                if (field != null)
                {
                    return field.Name;
                }
            }
            return null;
        }
    }
}
