/*
 * Declares the logging, device-fact, connectivity, alert and sound calls that platform code
 * implements. The interface holds no state, so what each member does lives in the implementation
 * resolved from the container.
 */
using System.Collections.Generic;
using SYREVIA.Core.Shared;

namespace CalvoVia.IoC
{
    // the platform's services as the shared code resolves them from ContainerConfig.Container
    public interface IJM5Service
    {
        void LogI(string logTag, string text);
        void LogW(string logTag, string text);
        void LogE(string logTag, string text);
        string UniqueID();
        int GetAppVersionCode();
        string GetAppVersionName();
        string GetOsVersion();
        PlatformDeviceType DeviceType();
        IEnumerable<KeyValuePair<string, string>> GetDeviceFacts();
        string LibraryPath();
        /// <summary>
        /// Returns the reachability result for testuri and hands back diagnostic text through
        /// debugInfo, which the C# out rule makes every implementation assign before returning.
        /// </summary>
        bool IsConnected(string testuri, out string debugInfo);
        bool IsInForeground();
        void LongAlert(string message, double preDelay = 0);
        void PlaySound(string s);
        bool PlaySoundForAlert(string alertName, string title, string text, string soundName);
    }
}
