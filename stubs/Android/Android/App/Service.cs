// Stands in for Android.App.Service (Mono.Android) and the system's service handling: started and bound services run in this process, by Android's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.App
{
    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual void OnDestroy()
        {
        }

        private int foregroundNotificationId;

        // The service runs in the foreground: its notification stays in the status bar while it does.
        public void StartForeground(int id, Notification notification)
        {
            foregroundNotificationId = id;
            ((NotificationManager)SystemServices.Get(NotificationService)).NotifyForeground(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
            {
                ((NotificationManager)SystemServices.Get(NotificationService)).Cancel("foreground", foregroundNotificationId);
            }
        }

        // The service stops being started; it is destroyed once no client is bound either.
        public void StopSelf()
        {
            ServiceHost.StopSelf(this);
        }
    }
}

namespace Android.App.Job
{
    public abstract class JobService : Service
    {
    }
}

namespace Android.App
{
    // The system's side of services: one instance per service class, created on the first start or bind,
    // destroyed when it is neither started nor bound.
    internal static class ServiceHost
    {
        private sealed class Running
        {
            public Service Instance;
            public bool Started;
            public int LastStartId;
            public IBinder Binder;
            public bool BinderAsked;
            public Intent BindIntent;
            public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, Running> RunningServices = new Dictionary<Type, Running>();

        internal static ComponentName Start(Intent intent)
        {
            var type = Resolve(intent);
            if (type == null)
            {
                return null;
            }
            var running = GetOrCreate(type);
            int startId;
            lock (Sync)
            {
                running.Started = true;
                startId = ++running.LastStartId;
            }
            AndroidEnvironment.CallIntoApp(() => running.Instance.OnStartCommand(intent, 0, startId));
            return Component(type);
        }

        // Binding creates the service when needed (the app always binds with Bind.AutoCreate); the client hears of it unless the service hands out no binder.
        internal static bool Bind(Intent intent, IServiceConnection connection, Bind flags)
        {
            var type = Resolve(intent);
            if (type == null)
            {
                return false;
            }
            var running = GetOrCreate(type);
            bool askBinder;
            lock (Sync)
            {
                running.Connections.Add(connection);
                askBinder = !running.BinderAsked;
                running.BinderAsked = true;
                running.BindIntent = intent;
            }
            // OnBind runs once per service here, whatever intent later clients bind with; Android
            // calls it once for each intent that differs by Intent.FilterEquals and keeps a binder
            // for each.
            if (askBinder)
            {
                running.Binder = AndroidEnvironment.CallIntoApp(() => running.Instance.OnBind(intent));
            }
            if (running.Binder != null)
            {
                AndroidEnvironment.CallIntoApp(() => connection.OnServiceConnected(Component(type), running.Binder));
            }
            return true;
        }

        internal static void Unbind(IServiceConnection connection)
        {
            Running running;
            bool lastClient;
            lock (Sync)
            {
                running = RunningServices.Values.FirstOrDefault(r => r.Connections.Contains(connection));
                if (running == null)
                {
                    throw new ArgumentException("Service not registered: " + connection);
                }
                running.Connections.Remove(connection);
                lastClient = running.Connections.Count == 0;
            }
            if (lastClient)
            {
                // The result of OnUnbind is dropped, so returning true never leads to a later
                // OnRebind as it does in Android.
                AndroidEnvironment.CallIntoApp(() => running.Instance.OnUnbind(running.BindIntent));
                lock (Sync)
                {
                    running.Binder = null;
                    running.BinderAsked = false;
                }
                DestroyIfIdle(running);
            }
        }

        internal static void StopSelf(Service service)
        {
            Running running;
            lock (Sync)
            {
                running = RunningServices.Values.FirstOrDefault(r => r.Instance == service);
                if (running == null)
                {
                    return;
                }
                running.Started = false;
            }
            DestroyIfIdle(running);
        }

        internal static void StopAll()
        {
            List<Running> all;
            lock (Sync)
            {
                all = RunningServices.Values.ToList();
                RunningServices.Clear();
            }
            foreach (var running in all)
            {
                AndroidEnvironment.CallIntoApp(() => running.Instance.OnDestroy());
            }
        }

        // What runs, for the host: class name, whether started, how many clients are bound.
        internal static IReadOnlyList<HostService> Describe()
        {
            lock (Sync)
            {
                return RunningServices.Select(r => new HostService(r.Key.FullName, r.Value.Started, r.Value.Connections.Count)).ToList();
            }
        }

        private static void DestroyIfIdle(Running running)
        {
            lock (Sync)
            {
                if (running.Started || running.Connections.Count > 0 || !RunningServices.Remove(running.Instance.GetType()))
                {
                    return;
                }
            }
            AndroidEnvironment.CallIntoApp(() => running.Instance.OnDestroy());
        }

        private static Running GetOrCreate(Type type)
        {
            Running running;
            lock (Sync)
            {
                if (RunningServices.TryGetValue(type, out running))
                {
                    return running;
                }
                running = new Running { Instance = (Service)Activator.CreateInstance(type) };
                RunningServices.Add(type, running);
            }
            AndroidEnvironment.CallIntoApp(() => running.Instance.OnCreate());
            return running;
        }

        // Only an explicit intent for a service class that carries [Service] (is in the manifest) reaches a service.
        private static Type Resolve(Intent intent)
        {
            var type = intent.Component;
            // An intent with no component gets only this warning and null from Start or false from
            // Bind, whereas Android, from API level 21, throws IllegalArgumentException for an
            // implicit service intent.
            if (type == null || !typeof(Service).IsAssignableFrom(type) || type.IsAbstract || type.GetCustomAttribute<ServiceAttribute>() == null)
            {
                Log.Warn("ActivityManager", "Unable to start service " + intent + ": not found");
                return null;
            }
            return type;
        }

        private static ComponentName Component(Type type) => new ComponentName(HostBridge.PackageName, type.FullName);
    }
}
