using CalvoVia.Shared;

namespace SYREVIA.Core.Shared.JMErrorReporting
{
    // reports a message of the app (level "ERROR", "WARN" or anything else for information) with the source that
    // raised it: it goes into DAL's log, both the upload queue to the server and the local debug log
    public static class JMErrorReporter
    {
        public static void ReportMessage(string level, string message, string source)
        {
            string level_ = (level ?? "").ToUpper();

            if (level_ == "ERROR")
            {
                DAL.LogError(source, message, LogTo.Both);
            }
            else if (level_ == "WARN" || level_ == "WARNING")
            {
                DAL.LogWarning(source, message, LogTo.Both);
            }
            else
            {
                DAL.LogInformation(source, message, LogTo.Both);
            }
        }
    }
}
