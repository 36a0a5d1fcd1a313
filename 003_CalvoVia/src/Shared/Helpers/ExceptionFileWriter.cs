using System;
using System.IO;
using System.Threading;

namespace CalvoVia.Shared.Helpers
{
    public static class ExceptionFileWriter
    {
        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "unhandled-exception.txt");

        public static void ToLogUnhandledException(this Exception exception)
        {
            try
            {
                var prettyExceptionMessage =
                    $"Time: {DateTime.Now}\r\nError: Unhandled Exception\r\n{exception.ToString()}";

                // WriteAllText replaces the file each time, so it only ever holds the latest
                // unhandled exception, stamped with local time.
                File.WriteAllText(FilePath, prettyExceptionMessage);

                Thread.Sleep(500);
            }
            catch (Exception)
            {
                // Just incase it fails to write. we dont want to start up a new exception
                // from within this one. 
            }
        }
    }
}
