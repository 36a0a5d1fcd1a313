using System;

namespace CalvoVia.Scanners
{
    // Who takes the barcodes the device's scanner reads (MainActivity, while it is resumed).
    public interface ScanHookInterface
    {
        void OnBarcode(string barcode, bool playOKBeep);
    }

    // What a scanner's listeners tell the scanner manager.
    public interface ScannerAbstractCallbacks
    {
        /// <summary>
        /// Same signature as ScanHookInterface.OnBarcode, so the scanner manager can pass a barcode
        /// on unchanged.
        /// </summary>
        void OnBarcode(string barcode, bool playOKBeep);
        void OnScannerAvailable();
        void OnScannerConnected(string info);
        void OnScannerDisconnected(string info);
        void OnScannerDebug(string info);
        void OnScannerException(string title, Exception exc, string messageForUser);
    }
}
