/*
 * Thin static wrappers that pass a tag and a message to the Android log at info, warning or error
 * level.
 */
using Android.Runtime;
using Android.Util;
using CalvoVia.Droid.Helpers;

namespace CalvoVia.Droid.Helpers {
    public static class Logger {
        public static void LogI(string logTag, string text) => Android.Util.Log.Info(logTag, text);
        public static void LogW(string logTag, string text) => Android.Util.Log.Warn(logTag, text);
        public static void LogE(string logTag, string text) => Android.Util.Log.Error(logTag, text);
    }
}
