/*
 * Two Java-callable listeners for the Panasonic Toughpad barcode API. PanasonicBarcodeListener
 * forwards each decoded text to whichever scan hook is attached at that moment. When the API
 * connects, PanasonicApiListener enables the first reader, attaches that barcode listener and
 * turns on the hardware trigger. It reports each step through ScannerAbstractCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Panasonic.Toughpad.Android.Api.Barcode;
using Com.Panasonic.Toughpad.Android.Api;
using Java.Lang;
using Java.Util;
using Android.Util;


using CalvoVia.Scanners;

namespace CalvoVia.Droid.Scanners.Panasonic {
	public class PanasonicBarcodeListener : Java.Lang.Object, IBarcodeListener {
		ScanHookInterface scanHookInterface = null;
		public PanasonicBarcodeListener() {
			
		}

		public void OnRead(IBarcodeReader p0, BarcodeData p1) {
			if (scanHookInterface != null) {
				// Reads are forwarded with playOKBeep set to true. Reads that arrive while no hook
				// is attached are discarded.
				scanHookInterface.OnBarcode(p1.TextData, true);
			}
		}

		public void Hook(ScanHookInterface scanHookInterface_) {
			scanHookInterface = scanHookInterface_;
		}
		/// <summary>
		/// The hook is detached only if the caller owns it, so a late Unhook from an old owner
		/// cannot clear a newer hook.
		/// </summary>
		public void Unhook(ScanHookInterface scanHookInterface_) {
			if (scanHookInterface == scanHookInterface_) {
				scanHookInterface = null;
			}
		}
	}

	public class PanasonicApiListener : Java.Lang.Object, IToughpadApiListener {

		PanasonicBarcodeListener barcodeListener;
		ScannerAbstractCallbacks scannerAbstractCallbacks;
		public PanasonicApiListener(PanasonicBarcodeListener barcodeListener, ScannerAbstractCallbacks scannerAbstractCallbacks_) {
			scannerAbstractCallbacks = scannerAbstractCallbacks_;
			this.barcodeListener = barcodeListener;
		}

		public void OnApiConnected(int p0) {
			scannerAbstractCallbacks.OnScannerDebug("panasonic api connected");

			System.Collections.Generic.IList<IBarcodeReader> readers = BarcodeReaderManager.BarcodeReaders;
			
			// With no readers, only a debug message is sent; nothing is enabled and no connection
			// is reported.
			if(!readers.Any()) {
				scannerAbstractCallbacks.OnScannerDebug("no readers");
				return;
			}

			// Only the first reader is enabled and listened to, although the names of all readers
			// are reported as connected.
			var firstReader = readers.First();
			firstReader.Enable(10000);
			firstReader.AddBarcodeListener(barcodeListener);
			firstReader.HardwareTriggerEnabled = true;

			scannerAbstractCallbacks.OnScannerConnected(string.Join(",", readers.Select(r => r.DeviceName)));

			var sb = firstReader.DeviceFirmwareVersion + "\n";
			sb = sb + firstReader.DeviceSerialNumber + "\n";
			sb = sb + firstReader.IsHardwareTriggerAvailable + "\n";
			sb = sb + firstReader.IsExternal + "\n";
			switch (firstReader.BarcodeType) {
				case BarcodeType.Camera: sb += "Camera\n"; break;
				case BarcodeType.OneD: sb += "1D\n"; break;
				case BarcodeType.TwoD: sb += "2D\n"; break;
			}
		}

		public void OnApiDisconnected() {
			scannerAbstractCallbacks.OnScannerDisconnected("");
		}
	}
}
