// Stands in for Android.Runtime (Mono.Android): the unhandled-exception hook, and the attributes and resource-id manager that generated code names.
using System;
using System.Threading;

namespace Android.Runtime
{
    public static class AndroidEnvironment
    {
        [ThreadStatic]
        private static int callbackDepth;

        // Raised when an exception leaves the app's code in a call the system made (a lifecycle method, a listener, a service); the app then crashes.
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        // Runs one call from the system into the app: an exception that leaves it is raised once, at the outermost call, and goes on.
        internal static void CallIntoApp(Action call)
        {
            callbackDepth++;
            try
            {
                call();
            }
            catch (Exception exception) when (callbackDepth == 1)
            {
                UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(exception));
                throw;
            }
            finally
            {
                callbackDepth--;
            }
        }

        internal static void Raise(Exception exception)
        {
            UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(exception));
        }

        internal static T CallIntoApp<T>(Func<T> call)
        {
            T result = default;
            CallIntoApp(() => { result = call(); });
            return result;
        }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    // Names the app's generated Resource class; MediaPlayer finds the raw resources through it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        // Android rewrites library resource ids at start; here every id is the constant the Resource class holds, so nothing changes.
        public static void UpdateIdValues()
        {
        }
    }
}
