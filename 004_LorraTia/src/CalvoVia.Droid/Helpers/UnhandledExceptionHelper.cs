using System;
using System.Threading.Tasks;
using CalvoVia.Shared.Helpers;

namespace CalvoVia.Droid.Helpers
{
    // Android's hooks for exceptions nothing caught: each is written to the exception file (ExceptionFileWriter), which
    // MainActivity queues as a "crash" message on its next resume.
    public static class UnhandledExceptionHelper
    {
        public static string ExceptionFilename()
        {
            return ExceptionFileWriter.FilePath;
        }

        public static void ToLogUnhandledException(Exception exception)
        {
            ExceptionFileWriter.ToLogUnhandledException(exception);
        }

        public static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // ExceptionObject is cast with "as", so a thrown object that is not an Exception
            // becomes a null inner exception. The outer message names the hook.
            ToLogUnhandledException(new Exception("CurrentDomainOnUnhandledException", unhandledExceptionEventArgs.ExceptionObject as Exception));
        }

        public static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            // MainActivity.OnResume looks for this outer message and drops such reports instead of
            // queueing them.
            ToLogUnhandledException(new Exception("TaskSchedulerOnUnobservedTaskException", unobservedTaskExceptionEventArgs.Exception));
        }
    }
}
