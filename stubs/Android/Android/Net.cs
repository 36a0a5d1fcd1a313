// Stands in for Android.Net (Mono.Android): Uri, and ConnectivityManager/NetworkInfo, which report this machine's network interfaces.
using System.Linq;
using System.Net.NetworkInformation;
using Android.App;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        // The machine's first interface that is up (the loopback one last, it serves the server stand-in); null while the host has the device offline.
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                if (!HostBridge.NetworkAvailable)
                {
                    return null;
                }
                var active = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        || (n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down))
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    .FirstOrDefault();
                return active == null ? null : new NetworkInfo(active.Name, active.NetworkInterfaceType.ToString());
            }
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        private readonly string interfaceName;
        private readonly string interfaceType;

        internal NetworkInfo(string interfaceName, string interfaceType)
        {
            this.interfaceName = interfaceName;
            this.interfaceType = interfaceType;
        }

        public bool IsConnected => true;

        public override string ToString()
        {
            return string.Format("[type: {0}, state: CONNECTED, extra: {1}]", interfaceType, interfaceName);
        }
    }
}
