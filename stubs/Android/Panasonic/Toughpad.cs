// Stands in for the Panasonic Toughpad API binding (Com.Panasonic.Toughpad.Android.Api and .Barcode): a scanner device; a barcode the host scans reaches the listeners of the enabled reader.
using System;
using System.Collections.Generic;
using global::Android.App;
using global::Android.Runtime;
using Com.Panasonic.Toughpad.Android.Api.Barcode;

namespace Com.Panasonic.Toughpad.Android.Api
{
    public interface IToughpadApiListener
    {
        void OnApiConnected(int version);

        void OnApiDisconnected();
    }

    public static class ToughpadApi
    {
        internal const int ApiVersion = 1;

        // Connects to the Toughpad service, which only a Panasonic device has; the listener hears once it is connected.
        public static void Initialize(global::Android.Content.Context context, IToughpadApiListener listener)
        {
            if (!HostBridge.PanasonicScannerPresent)
            {
                throw new InvalidOperationException("Could not connect to the Toughpad API service");
            }
            BarcodeReaderManager.Connect();
            AndroidEnvironment.CallIntoApp(() => listener.OnApiConnected(ApiVersion));
        }

        public static void Destroy()
        {
            BarcodeReaderManager.Disconnect();
        }
    }
}

namespace Com.Panasonic.Toughpad.Android.Api.Barcode
{
    public static class BarcodeType
    {
        public const int Camera = 1;
        public const int OneD = 2;
        public const int TwoD = 3;
    }

    public interface IBarcodeListener
    {
        void OnRead(IBarcodeReader reader, BarcodeData data);
    }

    public interface IBarcodeReader
    {
        string DeviceName { get; }

        string DeviceFirmwareVersion { get; }

        string DeviceSerialNumber { get; }

        bool IsHardwareTriggerAvailable { get; }

        bool IsExternal { get; }

        int BarcodeType { get; }

        bool HardwareTriggerEnabled { get; set; }

        void Enable(long timeout);

        void AddBarcodeListener(IBarcodeListener listener);
    }

    public class BarcodeData : Java.Lang.Object
    {
        internal BarcodeData(string textData, string symbology)
        {
            TextData = textData;
            Symbology = symbology;
        }

        public string TextData { get; }

        public string Symbology { get; }
    }

    public static class BarcodeReaderManager
    {
        private static readonly object Sync = new object();
        private static List<IBarcodeReader> readers = new List<IBarcodeReader>();

        // The device's built-in reader, while the API is connected.
        public static IList<IBarcodeReader> BarcodeReaders
        {
            get
            {
                lock (Sync)
                {
                    return readers.ToArray();
                }
            }
        }

        internal static void Connect()
        {
            lock (Sync)
            {
                readers = new List<IBarcodeReader> { new BuiltInReader() };
            }
        }

        internal static void Disconnect()
        {
            lock (Sync)
            {
                readers = new List<IBarcodeReader>();
            }
        }

        // Pulls the hardware trigger of each enabled reader that has it enabled. True when a listener got the data.
        internal static bool Scan(string data, string symbology)
        {
            var delivered = false;
            foreach (var reader in BarcodeReaders)
            {
                delivered |= ((BuiltInReader)reader).Scan(data, symbology);
            }
            return delivered;
        }

        private sealed class BuiltInReader : IBarcodeReader
        {
            private readonly object sync = new object();
            private readonly List<IBarcodeListener> listeners = new List<IBarcodeListener>();
            private bool enabled;
            private bool hardwareTriggerEnabled;

            public string DeviceName => "Toughpad built-in barcode reader";

            public string DeviceFirmwareVersion => "stand-in";

            /// <summary>
            /// This stub reports the host machine's name rather than a serial number read from the
            /// reader.
            /// </summary>
            public string DeviceSerialNumber => System.Environment.MachineName;

            public bool IsHardwareTriggerAvailable => true;

            public bool IsExternal => false;

            public int BarcodeType => Barcode.BarcodeType.TwoD;

            public bool HardwareTriggerEnabled
            {
                get { lock (sync) { return hardwareTriggerEnabled; } }
                set { lock (sync) { hardwareTriggerEnabled = value; } }
            }

            /// <summary>
            /// The timeout is ignored, and enabling succeeds at once, whereas the Toughpad API
            /// waits up to that many milliseconds for the reader and can fail.
            /// </summary>
            public void Enable(long timeout)
            {
                lock (sync)
                {
                    enabled = true;
                }
            }

            public void AddBarcodeListener(IBarcodeListener listener)
            {
                lock (sync)
                {
                    listeners.Add(listener);
                }
            }

            public bool Scan(string data, string symbology)
            {
                IBarcodeListener[] targets;
                lock (sync)
                {
                    if (!enabled || !hardwareTriggerEnabled)
                    {
                        return false;
                    }
                    targets = listeners.ToArray();
                }
                foreach (var listener in targets)
                {
                    AndroidEnvironment.CallIntoApp(() => listener.OnRead(this, new BarcodeData(data, symbology)));
                }
                return targets.Length > 0;
            }

            public override string ToString() => DeviceName + (enabled ? " (enabled)" : " (disabled)");
        }
    }
}
