// Stands in for the Honeywell AIDC SDK binding (Com.Honeywell.Aidc): a scanner device; a barcode the host scans reaches the listeners of each claimed reader, decoded when its symbology is enabled.
using System;
using System.Collections.Generic;
using System.Linq;
using global::Android.App;
using global::Android.Runtime;

namespace Com.Honeywell.Aidc
{
    public class AidcManager : Java.Lang.Object
    {
        private readonly List<BarcodeReader> readers = new List<BarcodeReader>();

        private AidcManager()
        {
        }

        public interface ICreatedCallback
        {
            void OnCreated(AidcManager manager);
        }

        // Connects to the device's scanner service; without a Honeywell scanner there is no service and the callback never comes.
        public static void Create(global::Android.Content.Context context, ICreatedCallback callback)
        {
            if (HostBridge.HoneywellScannerPresent)
            {
                // The callback runs here before Create returns, whereas the Honeywell SDK calls it
                // later, once the scanner service has connected.
                AndroidEnvironment.CallIntoApp(() => callback.OnCreated(new AidcManager()));
            }
        }

        public BarcodeReader CreateBarcodeReader()
        {
            var reader = new BarcodeReader();
            lock (readers)
            {
                readers.Add(reader);
            }
            return reader;
        }

        public void Close()
        {
            BarcodeReader[] open;
            lock (readers)
            {
                open = readers.ToArray();
                readers.Clear();
            }
            foreach (var reader in open)
            {
                reader.Close();
            }
        }
    }

    public class BarcodeReader : Java.Lang.Object
    {
        // The readers not closed yet, which the host's scan reaches.
        private static readonly List<BarcodeReader> OpenReaders = new List<BarcodeReader>();

        private readonly object sync = new object();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly List<IBarcodeListener> listeners = new List<IBarcodeListener>();
        private bool claimed;
        private bool closed;

        internal BarcodeReader()
        {
            lock (OpenReaders)
            {
                OpenReaders.Add(this);
            }
        }

        public interface IBarcodeListener
        {
            void OnBarcodeEvent(BarcodeReadEvent e);

            void OnFailureEvent(BarcodeFailureEvent e);
        }

        public void SetProperty(string name, string value)
        {
            lock (sync)
            {
                properties[name] = value;
            }
        }

        public void SetProperties(IDictionary<string, Java.Lang.Object> values)
        {
            lock (sync)
            {
                foreach (var pair in values)
                {
                    properties[pair.Key] = pair.Value?.Value;
                }
            }
        }

        public void AddBarcodeListener(IBarcodeListener listener)
        {
            lock (sync)
            {
                listeners.Add(listener);
            }
        }

        public void RemoveBarcodeListener(IBarcodeListener listener)
        {
            lock (sync)
            {
                listeners.Remove(listener);
            }
        }

        // Takes the scanner for this app: only a claimed reader decodes.
        public void Claim()
        {
            // Here only a closed reader refuses the claim, with InvalidOperationException; the
            // Honeywell SDK throws ScannerUnavailableException when the scanner cannot be had.
            lock (sync)
            {
                if (closed)
                {
                    throw new InvalidOperationException("The barcode reader is closed");
                }
                claimed = true;
            }
        }

        public void Release()
        {
            lock (sync)
            {
                claimed = false;
            }
        }

        public void Close()
        {
            lock (sync)
            {
                claimed = false;
                closed = true;
            }
            lock (OpenReaders)
            {
                OpenReaders.Remove(this);
            }
        }

        internal static IReadOnlyList<BarcodeReader> Open()
        {
            lock (OpenReaders)
            {
                return OpenReaders.ToList();
            }
        }

        internal bool IsClaimed
        {
            get
            {
                lock (sync)
                {
                    return claimed;
                }
            }
        }

        // The trigger is pulled over a barcode: a claimed reader decodes it when DEC_<symbology>_ENABLED is on, and reports a bad read
        // when NTF_BAD_READ_ENABLED is on. True when a listener got the data.
        internal bool Scan(string data, string symbology)
        {
            IBarcodeListener[] targets;
            bool decodes;
            bool reportsBadRead;
            lock (sync)
            {
                if (!claimed)
                {
                    return false;
                }
                targets = listeners.ToArray();
                // A symbology decodes here only after its DEC_..._ENABLED property has been set to
                // on, so a new reader decodes nothing; on a Honeywell scanner the common
                // symbologies start enabled.
                decodes = IsOn("DEC_" + symbology.ToUpperInvariant() + "_ENABLED");
                reportsBadRead = IsOn("NTF_BAD_READ_ENABLED");
            }
            foreach (var listener in targets)
            {
                if (decodes)
                {
                    AndroidEnvironment.CallIntoApp(() => listener.OnBarcodeEvent(new BarcodeReadEvent(data, symbology)));
                }
                else if (reportsBadRead)
                {
                    AndroidEnvironment.CallIntoApp(() => listener.OnFailureEvent(new BarcodeFailureEvent(symbology)));
                }
            }
            return decodes && targets.Length > 0;
        }

        private bool IsOn(string property)
        {
            return properties.TryGetValue(property, out var value)
                && (value is bool on ? on : string.Equals(value as string, "true", StringComparison.OrdinalIgnoreCase));
        }
    }

    public class BarcodeReadEvent : Java.Lang.Object
    {
        internal BarcodeReadEvent(string barcodeData, string symbology)
        {
            BarcodeData = barcodeData;
            Symbology = symbology;
        }

        public string BarcodeData { get; }

        public string Symbology { get; }
    }

    public class BarcodeFailureEvent : Java.Lang.Object
    {
        private readonly string symbology;

        internal BarcodeFailureEvent(string symbology)
        {
            this.symbology = symbology;
        }

        public override string ToString() => "Bad read: " + symbology + " is not enabled on the reader";
    }
}
