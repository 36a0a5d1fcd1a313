// Stands in for Android.Util.Log (Mono.Android): logcat lines, written to standard error.
using System;

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write('D', tag, msg);

        public static int Info(string tag, string msg) => Write('I', tag, msg);

        public static int Warn(string tag, string msg) => Write('W', tag, msg);

        public static int Error(string tag, string msg) => Write('E', tag, msg);

        private static int Write(char priority, string tag, string msg)
        {
            var line = string.Format("{0}/{1}: {2}", priority, tag, msg);
            Console.Error.WriteLine(line);
            // Returns the formatted line's character count; Android returns the bytes written to
            // the log.
            return line.Length;
        }
    }
}
