// Stand-in for Xamarin.Forms MessagingCenter, DependencyService and Device (Xamarin.Forms.Core): messages
// delivered to subscribers on the sender's thread, platform services found by registration or by the
// [assembly: Dependency] attributes of the loaded assemblies, and Device's main-thread calls and timers,
// which run on the host's UI loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class MessagingCenter
    {
        sealed class Subscription
        {
            /// <summary>
            /// Subscribers are held by strong references, so one that never unsubscribes stays in
            /// this list and stays reachable; Xamarin.Forms holds its subscribers through weak
            /// references.
            /// </summary>
            public object Subscriber;
            public string Message;
            public Type SenderType;
            public Type ArgsType;
            public object Source;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
            Deliver(message, typeof(TSender), typeof(TArgs), sender, args);

        public static void Send<TSender>(TSender sender, string message) where TSender : class =>
            Deliver(message, typeof(TSender), null, sender, null);

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class =>
            Add(subscriber, message, typeof(TSender), typeof(TArgs), source, (sender, args) => callback((TSender)sender, (TArgs)args));

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class =>
            Add(subscriber, message, typeof(TSender), null, source, (sender, args) => callback((TSender)sender));

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), null);

        internal static void Clear()
        {
            lock (subscriptions) subscriptions.Clear();
        }

        static void Add(object subscriber, string message, Type senderType, Type argsType, object source, Action<object, object> callback)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException("callback");
            lock (subscriptions)
                subscriptions.Add(new Subscription { Subscriber = subscriber, Message = message, SenderType = senderType, ArgsType = argsType, Source = source, Callback = callback });
        }

        static void Remove(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.SenderType == senderType && s.ArgsType == argsType);
        }

        static void Deliver(string message, Type senderType, Type argsType, object sender, object args)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            List<Subscription> matching;
            lock (subscriptions)
                matching = subscriptions.Where(s => s.Message == message && s.SenderType == senderType && s.ArgsType == argsType).ToList();
            foreach (var subscription in matching)
            {
                bool stillSubscribed;
                lock (subscriptions) stillSubscribed = subscriptions.Contains(subscription);
                if (!stillSubscribed) continue;
                if (subscription.Source != null && !ReferenceEquals(subscription.Source, sender)) continue;
                subscription.Callback(sender, args);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> types = new List<Type>();
        static readonly Dictionary<Type, Type> implementations = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> globalInstances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static void Register<T>() where T : class
        {
            lock (gate)
                if (!types.Contains(typeof(T))) types.Add(typeof(T));
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate) implementations[typeof(T)] = typeof(TImpl);
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (gate)
            {
                implementations[typeof(T)] = instance.GetType();
                globalInstances[typeof(T)] = instance;
            }
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            Type implementation;
            lock (gate)
            {
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && globalInstances.TryGetValue(typeof(T), out var existing))
                    return (T)existing;
                ScanLoadedAssemblies();
                if (!implementations.TryGetValue(typeof(T), out implementation))
                    implementation = types.FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
                if (implementation == null) return null;
            }
            var instance = (T)Activator.CreateInstance(implementation);
            if (fetchTarget == DependencyFetchTarget.GlobalInstance)
            {
                lock (gate)
                {
                    if (globalInstances.TryGetValue(typeof(T), out var raced)) return (T)raced;
                    globalInstances[typeof(T)] = instance;
                }
            }
            return instance;
        }

        internal static void Reset()
        {
            lock (gate)
            {
                types.Clear();
                implementations.Clear();
                globalInstances.Clear();
                scanned.Clear();
            }
        }

        static void ScanLoadedAssemblies()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly)) continue;
                if (assembly.IsDynamic) continue;
                foreach (var attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                    if (attribute.Implementor != null && !types.Contains(attribute.Implementor))
                        types.Add(attribute.Implementor);
            }
        }
    }

    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";
        public const string macOS = "macOS";
        public const string GTK = "GTK";
        public const string Tizen = "Tizen";
        public const string WPF = "WPF";

        /// <summary>
        /// Fixed to Android in this stub, whereas Xamarin.Forms reports the platform the app is
        /// actually running on.
        /// </summary>
        public static string RuntimePlatform => Android;

        /// <summary>
        /// Fixed to Phone here; Xamarin.Forms reports the idiom of the actual device, such as
        /// Tablet.
        /// </summary>
        public static TargetIdiom Idiom => TargetIdiom.Phone;

        public static bool IsInvokeRequired => !UiLoop.IsUiThread;

        public static void BeginInvokeOnMainThread(Action action) => UiLoop.Post(action);

        public static void StartTimer(TimeSpan interval, Func<bool> callback) => UiLoop.StartTimer(interval, callback);

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync(() =>
            {
                action();
                return true;
            });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiLoop.Post(() =>
            {
                try
                {
                    completion.SetResult(func());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            return completion.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync<Task>(funcTask).Unwrap();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();

        // Android's text sizes, in device-independent units
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            // A fixed table that ignores the element type. Xamarin.Forms instead asks the running
            // platform's services and passes them the element type and the old-sizes flag.
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());

        /// <summary>
        /// The useOldSizes flag is dropped here.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => GetNamedSize(size, targetElementType);
    }
}
