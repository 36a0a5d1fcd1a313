/*
 * Declares the device calls that each platform implements and shared code reaches through
 * DependencyService. These cover logging, identifiers, version and OS facts, connectivity, short
 * and long alerts, vibration, sound, image resizing and storage paths.
 */
namespace CalvoVia
{
    // the platform's device services, as the pages get them from DependencyService (DS_SYREVIA_Android on Android)
    public interface IDS_SYREVIA
    {
        void LogI(string logTag, string text);
        void LogW(string logTag, string text);
        void LogE(string logTag, string text);
        string UniqueID();
        string DeviceID();
        string GetAppVersionName();
        int GetAppVersionCode();
        string GetOsVersion();
        bool IsConnected(string testuri, out string debugInfo);
        /// <summary>
        /// preDelay defaults to 0, so callers may leave it out.
        /// </summary>
        void LongAlert(string message, double preDelay = 0);
        void ShortAlert(string message, double preDelay = 0);
        void LongVibrate();
        void PlaySound(string s);
        /// <summary>
        /// Takes and returns raw image bytes; width and height are floats.
        /// </summary>
        byte[] ResizeImage(byte[] imageData, float width, float height);
        string BaseUrl();
        string LibraryPath();
        string PicturesPath();
        void EnsureDirectoryForPictures();
    }
}
