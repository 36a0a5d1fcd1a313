/*
 * Supplies Android implementations of device services that shared Xamarin.Forms code reaches
 * through the dependency registration below: logging, toasts, sounds, vibration, notifications,
 * connectivity, image resizing, storage paths and device facts. The most involved path is
 * identification: UniqueID caches a value in _UniqueID and, while that still holds the waiting
 * marker or fails validation, calls GetBestUniqueIdentifier again. That method tries a chain of
 * identifier sources, passing each through validateuniqueNumber, and records failures in
 * _LastUniqueIDError for LastUniqueIDError to expose. PlaySound and PlaySoundForAlert share
 * activePlayers, which keeps each MediaPlayer referenced until its playback completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Media;

[assembly: Dependency(typeof(CalvoVia.Droid.DS_SYREVIA_Android))]
namespace CalvoVia.Droid
{
    /// <summary>
    /// Each instance keeps its own cached identifier and list of players, so callers that want one
    /// identifier per app run need to reuse a single instance.
    /// </summary>
    public class DS_SYREVIA_Android : IDS_SYREVIA, CalvoVia.IoC.IJM5Service
    {
        /// <summary>
        /// Holds every MediaPlayer started by PlaySound until its Completion handler removes it,
        /// which keeps a playing sound referenced for as long as it plays.
        /// </summary>
        public List<MediaPlayer> activePlayers = new List<MediaPlayer>();

        /// <summary>
        /// Cleared at the start of every GetBestUniqueIdentifier call, and set only on the
        /// pre-Android 10 path, to the messages of the sources that failed or to the text of an
        /// unexpected exception.
        /// </summary>
        private string _LastUniqueIDError = "";
        private string _UniqueID = WAITINGFORPERMISSION_DEVICEID; //Removed static in case of rotation weirdness - just want to ensure COMMS Module is only created once per App instance (Unless device ID changes)
        /// <summary>
        /// Marker that makes UniqueID call GetBestUniqueIdentifier again; it is both the starting
        /// value and what the pre-Android 10 path returns when no source produced a usable
        /// identifier.
        /// </summary>
        static string WAITINGFORPERMISSION_DEVICEID = "WAITINGFORPERMISSION";
        static string DEFAULT_DEVICEID = "0123456789ABCDEF"; //From an example where no permissions given in a testing emulator
        static string UNKNOWN_DEVICEID = "UNKNOWN";
        /// <summary>
        /// LogI, LogW and LogE pass the tag and text straight to the Android log at info, warning
        /// and error level.
        /// </summary>
        public void LogI(string logTag, string text)
        {
            Android.Util.Log.Info(logTag, text);
        }

        public void LogW(string logTag, string text)
        {
            Android.Util.Log.Warn(logTag, text);
        }

        public void LogE(string logTag, string text)
        {
            Android.Util.Log.Error(logTag, text);
        }

        /// <summary>
        /// Three cases: the waiting marker triggers a fresh lookup; a cached value that
        /// validateuniqueNumber now rejects is looked up again; an empty result from either falls
        /// back to DeviceID, which is returned without validation. Because the pre-Android 10
        /// lookup can return the marker itself, later calls keep retrying until permission allows a
        /// real value.
        /// </summary>
        public string UniqueID()
        {
            if (_UniqueID == WAITINGFORPERMISSION_DEVICEID)
            {
                _UniqueID = GetBestUniqueIdentifier();
            }
            else if (!string.IsNullOrEmpty(_UniqueID))
            {
                if (validateuniqueNumber(_UniqueID) == "")
                {
                    _UniqueID = GetBestUniqueIdentifier(); //Unique ID wasn't valid, try again
                }
            }
            if (string.IsNullOrEmpty(_UniqueID))
            {
                _UniqueID = DeviceID();
            }
            return _UniqueID;
        }

        /// <summary>
        /// Returns the raw build serial, with no validation, so callers of UniqueID can receive a
        /// value that validateuniqueNumber would reject.
        /// </summary>
        public string DeviceID()
        {
            return Android.OS.Build.Serial;
        }

        /// <summary>
        /// GetAppVersionName and GetAppVersionCode read this app's own package info with no extra
        /// flags.
        /// </summary>
        public string GetAppVersionName()
        {
            return Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName;
        }

        public int GetAppVersionCode()
        {
            return Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionCode;
        }

        #region determine unique identifier
        /// <summary>
        /// Returns the cleaned identifier, or an empty string as a rejection. Plus signs become
        /// underscores and slashes, backslashes, dots and percent signs are removed before the
        /// checks, so "ab+cd.ef/g" becomes "ab_cdefg" (8 characters, kept) while "12.34/56" becomes
        /// "123456" and is rejected because it has fewer than 7 characters.
        /// </summary>
        private string validateuniqueNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            s = s.Replace("+", "_");
            s = s.Replace("/", "");
            s = s.Replace("\\", "");
            s = s.Replace(".", "");
            s = s.Replace("%", "");

            //Testing the all 0 sim number
            if (string.IsNullOrEmpty(s.Replace("0", ""))) { return ""; }
            //Testing the DE00 device ID
            if (s.ToUpper() == DEFAULT_DEVICEID) { return ""; }
            //Testing the unknown device ID
            if (s.ToUpper() == UNKNOWN_DEVICEID) { return ""; }

            //Test the string is a fair length
            if (s.Length < 7) { return ""; }

            return s;
        }

        /// <summary>
        /// On Android 10 and later the result is never empty: it tries the secure Android ID, then
        /// the build serial, then a composite of build fields, ending with an "UNKNOWN_" ticks
        /// value. Earlier versions try telephony sources in order and return the waiting marker
        /// when none works.
        /// </summary>
        private string GetBestUniqueIdentifier()
        {
            string result = "";
            _LastUniqueIDError = "";
            string lastError = "";
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q) //Android 10 (Q) restrict CPU serial/etc for user error..
            {
                try
                {
                    result = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
                    result = validateuniqueNumber(result);
                }
                catch (Exception err)
                {
                    // Each failing source appends "[source]: message", separated by CRLF, so
                    // several failures can be read together.
                    lastError += (string.IsNullOrEmpty(lastError) ? "" : "\r\n") + "[androidId]: " + err.Message;
                    result = "";
                }
                if (string.IsNullOrEmpty(result))
                {
                    result = DeviceID();
                    result = validateuniqueNumber(result);
                }
                if (string.IsNullOrEmpty(result))
                {
                    // Builds "board_brand_model_manufacturer"; null fields become empty, so a
                    // device with only a board and model yields something like "X__Y_".
                    result = string.Join('_', 
                        string.IsNullOrEmpty(Android.OS.Build.Board) ? "" : Android.OS.Build.Board,
                        string.IsNullOrEmpty(Android.OS.Build.Brand) ? "" : Android.OS.Build.Brand,
                        string.IsNullOrEmpty(Android.OS.Build.Model) ? "" : Android.OS.Build.Model,
                        string.IsNullOrEmpty(Android.OS.Build.Manufacturer) ? "" : Android.OS.Build.Manufacturer);
                    // Caps the composite at 60 characters.
                    if (!string.IsNullOrEmpty(result) && result.Length>60) { result=result.Substring(0, 60); }
                    // A result made only of underscores means every build field was empty; the
                    // ticks value then makes the identifier differ between lookups, so it does not
                    // stay the same across calls.
                    if (string.IsNullOrEmpty(result) || string.IsNullOrEmpty(result.Replace("_", ""))) { result = "UNKNOWN_" + Convert.ToString(DateTime.Now.Ticks); }
                }
            }
            else
            { //This is what happens prior to Android 10.. needed for Zebra TC21 and BUDI G750 - We choose this because the SKE has valid values
                try
                {
                    // A GetSystemService failure here is caught by the outer handler, which stores
                    // the full exception text and returns the waiting marker.
                    Android.Telephony.TelephonyManager manager = (Android.Telephony.TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
                    if (manager != null)
                    {
                        LogI("SYREVIA", manager.ToString());
                        // Sources are tried in order MEID, IMEI, DeviceId, phone number; each runs
                        // only if everything before it produced nothing valid, and each has its
                        // own catch so one refusal does not stop the rest.
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                result = manager.Meid;
                                result = validateuniqueNumber(result);
                            }
                            catch (Exception err)
                            {
                                lastError += (string.IsNullOrEmpty(lastError) ? "" : "\r\n") + "[manager.Meid]: " + err.Message;
                                result = "";
                            }
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                result = manager.Imei;
                                result = validateuniqueNumber(result);
                            }
                            catch (Exception err)
                            {
                                lastError += (string.IsNullOrEmpty(lastError) ? "" : "\r\n") + "[manager.Imei]: " + err.Message;
                                result = "";
                            }
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                result = manager.DeviceId;
                                result = validateuniqueNumber(result);
                            }
                            catch (Exception err)
                            {
                                lastError += (string.IsNullOrEmpty(lastError) ? "" : "\r\n") + "[manager.DeviceId]: " + err.Message;
                                result = "";
                            }
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                result = manager.Line1Number;
                                result = validateuniqueNumber(result);
                                if (!string.IsNullOrEmpty(result))
                                {
                                    // The phone number is not used as is; its MD5 hash is used
                                    // instead, giving a 32-character hex identifier.
                                    result = CreateMD5(result);
                                }
                            }
                            catch (Exception err)
                            {
                                lastError += (string.IsNullOrEmpty(lastError) ? "" : "\r\n") + "[manager.Line1Number]: " + err.Message;
                                result = "";
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    _LastUniqueIDError = err.ToString();
                    result = WAITINGFORPERMISSION_DEVICEID;
                }
                // No source succeeded without an exception: return the marker so UniqueID tries
                // again later, and keep the collected messages for LastUniqueIDError.
                if (string.IsNullOrEmpty(result))
                {
                    result = WAITINGFORPERMISSION_DEVICEID;
                    _LastUniqueIDError = lastError;
                }
            }
            return result;
        }

        public string GetOsVersion()
        {
            return Android.OS.Build.VERSION.Release;
        }


        /// <summary>
        /// Encodes the input as ASCII, hashes it, and writes each of the 16 hash bytes as two
        /// uppercase hex digits, giving 32 characters.
        /// </summary>
        private string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        #endregion

        #region ping

        /// <summary>
        /// Answers only from the active network's state; debugInfo is that network's description,
        /// or empty when there is no active network, in which case the result is false.
        /// </summary>
        public bool IsConnected(string testuri, out string debugInfo)
        {
            debugInfo = "";
            Android.Net.NetworkInfo activeConnection = ((Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;
            if (activeConnection != null)
            {
                debugInfo = activeConnection.ToString();
            }
            return (activeConnection != null && activeConnection.IsConnected);
        }
        #endregion

        /// <summary>
        /// LongAlert and ShortAlert show a toast on the application context with the long or short
        /// platform duration.
        /// </summary>
        public void LongAlert(string message, double preDelay = 0)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Long).Show();
        }

        public void ShortAlert(string message, double preDelay = 0)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show();
        }

        /// <summary>
        /// A new player is made for every call, so sounds can overlap. The Completion handler
        /// releases, forgets and disposes the player, and is attached before Start.
        /// </summary>
        public void PlaySound(string s)
        {
            MediaPlayer mp = MediaPlayer.Create(Android.App.Application.Context, SoundByName(s));
            activePlayers.Add(mp);
            mp.Completion += (sender, eventargs) =>
            {
                mp.Release();
                activePlayers.Remove(mp);
                mp.Dispose();
            };
            mp.Start();
        }

        /// <summary>
        /// Matching ignores case, so "ScanOK" finds the scanok resource; "newmsg" and "newmessage"
        /// share one resource, any unknown name plays scanok, and a null name throws at ToLower.
        /// </summary>
        private static int SoundByName(string s)
        {
            switch (s.ToLower())
            {
                #region sounds
                case "barcodemismatch": { return Resource.Raw.barcodemismatch; }
                case "scanok": { return Resource.Raw.scanok; }
                case "scanfail": { return Resource.Raw.scanfail; }
                case "scanedit": { return Resource.Raw.scanedit; }
                case "scandelete": { return Resource.Raw.scandelete; }
                case "newjob": { return Resource.Raw.newjob; }
                case "newjob2": { return Resource.Raw.newjob2; }
                case "updatedjob": { return Resource.Raw.updatedjob; }
                case "newmsg": { return Resource.Raw.newmessage; }
                case "newmessage": { return Resource.Raw.newmessage; }
                case "deallocatejob": { return Resource.Raw.deallocatejob; }
                case "deletejob": { return Resource.Raw.deletejob; }
                case "start": { return Resource.Raw.start; }
                case "alert1": { return Resource.Raw.alert1; }
                case "alert2": { return Resource.Raw.alert2; }
                case "alert3": { return Resource.Raw.alert3; }
                case "alert4": { return Resource.Raw.alert4; }
                case "alert5": { return Resource.Raw.alert5; }
                case "alert6": { return Resource.Raw.alert6; }
                default: { return Resource.Raw.scanok; }
                    #endregion
            }
        }

        /// <summary>
        /// Scales to exactly the requested size, so the aspect ratio is not kept; fractional sizes
        /// are truncated by the int casts, scaling is unfiltered, and the result is re-encoded as
        /// JPEG at quality 100.
        /// </summary>
        public byte[] ResizeImage(byte[] imageData, float width, float height)
        {
            // Load the bitmap
            Android.Graphics.Bitmap originalImage = Android.Graphics.BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            Android.Graphics.Bitmap resizedImage = Android.Graphics.Bitmap.CreateScaledBitmap(originalImage, (int)width, (int)height, false);
            using (var ms = new System.IO.MemoryStream())
            {
                resizedImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 100, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A file URL pointing at the app's packaged assets folder.
        /// </summary>
        public string BaseUrl()
        {
            return "file:///android_asset/";
        }

        public string LibraryPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// PicturesPath and EnsureDirectoryForPictures must use the same subfolder name, since one
        /// reports the folder the other creates.
        /// </summary>
        public string PicturesPath()
        {
            string appName = "CalvoViaPhotos";
            return System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).Path, appName);
        }

        public void EnsureDirectoryForPictures()
        {
            string appName = "CalvoViaPhotos";
            Java.IO.File file = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), appName);
            if (!file.Exists())
            {
                // Mkdirs also creates any missing parent folders.
                file.Mkdirs();
            }
        }

        /// <summary>
        /// Two passes over the file: the first reads only the dimensions into options, the second
        /// decodes pixels at the sample size computed from them, so a large image is never fully
        /// loaded.
        /// </summary>
        private static Android.Graphics.Bitmap DecodeSampledBitmapFromFile(string path, int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions
            Android.Graphics.BitmapFactory.Options options = new Android.Graphics.BitmapFactory.Options();
            options.InJustDecodeBounds = true;
            Android.Graphics.BitmapFactory.DecodeFile(path, options);

            // Calculate inSampleSize
            options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            return Android.Graphics.BitmapFactory.DecodeFile(path, options);
        }

        /// <summary>
        /// Finds the largest power of two that keeps both halved dimensions at or above the
        /// request. For 4000x3000 with a request of 1000x750: halves are 2000 and 1500; 1 passes, 2
        /// passes (1000, 750), 4 fails (500, 375), so the result is 2 and the decode is 2000x1500,
        /// larger than requested in both directions. An image already within the request gets 1.
        /// </summary>
        private static int CalculateInSampleSize(Android.Graphics.BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = height / 2;
                int halfWidth = width / 2;

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) >= reqHeight && (halfWidth / inSampleSize) >= reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return inSampleSize;
        }

        /// <summary>
        /// Empty after a successful lookup; only meaningful after UniqueID has triggered
        /// GetBestUniqueIdentifier.
        /// </summary>
        public string LastUniqueIDError
        {
            get { return _LastUniqueIDError; }
        }

        public SYREVIA.Core.Shared.PlatformDeviceType DeviceType()
        {
            return SYREVIA.Core.Shared.PlatformDeviceType.Android;
        }

        // What support wants to know of the device, as facts for the server.
        public IEnumerable<KeyValuePair<string, string>> GetDeviceFacts()
        {
            // The iterator is lazy: each fact, including the version and build fields, is read
            // when the caller enumerates, and there are seven pairs.
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_Platform, DeviceType().ToString());
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_OS_Version, GetOsVersion());
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_SYREVIA_Version, GetAppVersionName());
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_AndroidBoard, Android.OS.Build.Board);
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_AndroidBrand, Android.OS.Build.Brand);
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_AndroidModel, Android.OS.Build.Model);
            yield return new KeyValuePair<string, string>(SYREVIA.Core.Shared.Constants.Fact_AndroidManufacturer, Android.OS.Build.Manufacturer);
        }

        // True while one of the app's activities is on screen.
        public bool IsInForeground()
        {
            // GetMyMemoryState fills processInfo with this process's state; only an importance of
            // exactly Foreground counts, so a visible but not focused process returns false.
            var processInfo = new ActivityManager.RunningAppProcessInfo();
            ActivityManager.GetMyMemoryState(processInfo);
            return processInfo.Importance == Importance.Foreground;
        }

        // In the background the alert's sound plays and a notification says what it is about (in the foreground the page
        // on screen shows the alert itself). True when it played.
        public bool PlaySoundForAlert(string alertName, string title, string text, string soundName)
        {
            if (IsInForeground())
            {
                return false;
            }
            // Creating a channel with an ID that already exists does not make a new one, so
            // calling this on every alert is allowed.
            var notificationManager = (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(new NotificationChannel(SYREVIA.Core.Shared.Constants.ANDROID_NOTIFICATION_CHANNEL_ID, "PelriNo 5", NotificationImportance.High));
            // The notification is tagged with alertName and fixed ID 0, so a second alert with the
            // same name replaces the first instead of adding another.
            notificationManager.Notify(alertName, 0, new Notification.Builder(Android.App.Application.Context, SYREVIA.Core.Shared.Constants.ANDROID_NOTIFICATION_CHANNEL_ID)
                .SetSmallIcon(Android.App.Application.Context.ApplicationInfo.Icon)
                .SetContentTitle(title)
                .SetContentText(text)
                .Build());
            PlaySound(soundName);
            return true;
        }

        public void LongVibrate()
        {
            // Vibrates once for 1000 milliseconds at the device's default strength.
            var vibrator = (Android.OS.Vibrator)Android.App.Application.Context.GetSystemService(Context.VibratorService);
            vibrator.Vibrate(Android.OS.VibrationEffect.CreateOneShot(1000, Android.OS.VibrationEffect.DefaultAmplitude));
        }
    }
}
