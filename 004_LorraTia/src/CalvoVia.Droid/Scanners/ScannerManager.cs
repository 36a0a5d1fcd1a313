/*
 * Owns the device's hardware barcode scanner and sends each decoded barcode to the single scan
 * hook registered by the current screen. CreateScanners tries the Panasonic Toughpad API first.
 * Only if that throws does it start asynchronous creation of a Honeywell AIDC manager, whose
 * callback builds, configures and claims a reader. Both scanner families feed the Shared_ methods,
 * and the status methods among them do nothing until CreateScanners has set isRunning. OnResume
 * and OnPause swap the hook under lockHooking and claim or release the Honeywell reader;
 * DestroyScanners tears everything down.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Com.Honeywell.Aidc;

using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Droid.Scanners.Honeywell;
using CalvoVia.Droid.Scanners.Panasonic;
using CalvoVia.Scanners;
using Java.Util;
using Com.Panasonic.Toughpad.Android.Api.Barcode;
using Com.Panasonic.Toughpad.Android.Api;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CalvoVia.Droid.Scanners {
	public class ScannerManager : Java.Lang.Object, BarcodeReader.IBarcodeListener,
		IToughpadApiListener, IBarcodeListener,
		ScannerAbstractCallbacks {

		//Active DataCollection Components which run for background event processing.
		private AidcManager BarcodeManager { get; set; }
		public BarcodeReader HoneywellBarcodeReader { get; set; }
		/// <summary>
		/// This field is static, so the alert service resolved in CreateScanners is shared by every
		/// instance. Shared_ScannerException needs it to be resolved first.
		/// </summary>
		private static IJM5Service jm5IoCService;
		private bool isRunning;
		/// <summary>
		/// This static guard stays set while a Honeywell creation is pending or done, so
		/// CreateScanners requests only one AidcManager. DestroyScanners clears it so that a later
		/// create can try again.
		/// </summary>
		private static CreatedCallback aidccb;
		/// <summary>
		/// This is the only receiver of barcodes; while it is null, every scan is dropped.
		/// </summary>
		private ScanHookInterface scanHookInterface;
		private bool hasHoneywellScanner;
		private bool hasPanasonicScanner;
		private bool hasEMDKScanner;
		/// <summary>
		/// Serialises OnPause and OnResume so that swapping the hook and claiming or releasing the
		/// reader happen as one step.
		/// </summary>
		public object lockHooking = new Object();
		public void CreateScanners() {
			jm5IoCService = ContainerConfig.Container.Resolve<IJM5Service>();
			
			isRunning = true;
			bool scannerFound = false;

			//Panasonic scanners can appear like Honeywell/Zebra scanners, so need to try and initialise in first!
			if (!scannerFound && !hasPanasonicScanner) {
				try {
					ToughpadApi.Initialize(Android.App.Application.Context, this);
					// Initialize returning without an exception counts as found, even before any
					// reader connects. Readers are set up later in OnApiConnected.
					scannerFound = true;
					hasPanasonicScanner = true;
				} catch (Exception exc) {
					// A message containing "could not connect" skips logging, while any other
					// failure is first written to the Android debug log. In both cases Honeywell
					// is tried next.
					if (exc.Message.ToLower().Contains("could not connect")) {
						DestroyPansonicScanner();
					} else {
						Android.Util.Log.Debug("JM4", DateTime.Now.ToString("d/M H:mm ") + "ScannerManager. " + exc.Message);
						DestroyPansonicScanner();
					}
				}
			}
			if (!scannerFound) {
				// A non-null callback means creation was already requested, so repeated calls do
				// not start a second manager.
				if(aidccb == null) {
					aidccb = new CreatedCallback(Honeywell_OnCreated);
					// Creation is asynchronous, so the reader exists only after
					// Honeywell_OnCreated runs.
					AidcManager.Create(Android.App.Application.Context, aidccb);
				}
			}
		}

		public void DestroyPansonicScanner() {
			// The flag makes repeated calls do nothing. Errors from Destroy are swallowed, so the
			// flag is always cleared.
			if (hasPanasonicScanner) {
				try {
					ToughpadApi.Destroy();
				} catch {
				}
				hasPanasonicScanner = false;
			}
		}

		public void DestroyScanners() {

			// Kill the current scan hook
			scanHookInterface = null;

			// The listener is removed before Close so that events from the closing reader no
			// longer reach this object. If either call throws, the reader reference is kept.
			if (HoneywellBarcodeReader != null) {
				try {
					try {
						HoneywellBarcodeReader.RemoveBarcodeListener(this);
						HoneywellBarcodeReader.Close();
						HoneywellBarcodeReader = null;
					} catch {
					}
				} catch {
				}
			}
			if (BarcodeManager != null) {
				BarcodeManager.Close();
			}
			if(aidccb != null) {
				// Clearing the static callback lets a later CreateScanners request a new
				// AidcManager.
				aidccb = null;
			}
			DestroyPansonicScanner();
		}

		/// <summary>
		/// Event has been received once Honeywell Scanner manager is enabled and ready to use.
		/// </summary>
		public void Honeywell_OnCreated(AidcManager barcodeManager) {
			// This is set before the try, so it stays true even if configuring the reader throws.
			// OnPause and OnResume also check the reader for null.
			hasHoneywellScanner = true;
			try {
				BarcodeManager = barcodeManager;
				HoneywellBarcodeReader = barcodeManager.CreateBarcodeReader();
				
				//Not using Low battery mode as it seems to preferentially use a camera scanner instead of laser scanner!
				HoneywellBarcodeReader.SetProperty("TRIG_CONTROL_MODE", "autoControl");

				var properties = new Dictionary<string, Java.Lang.Object> {
					// Set Symbologies On/Off
					{"DEC_CODE128_ENABLED", true},
					{"DEC_GS1_128_ENABLED", true},
					{"DEC_QR_ENABLED", true},
					{"DEC_CODE39_ENABLED", true},
					{"DEC_DATAMATRIX_ENABLED", true},
					{"DEC_PDF417_ENABLED", true},
					{"DEC_CODABAR_ENABLED", true},

					// Windowed Decoding Mode
					{"DEC_WINDOW_MODE", true},
					
					// Bad Read Response
					{"NTF_BAD_READ_ENABLED", true},
				};

				HoneywellBarcodeReader.SetProperties(properties);

				// This object is the listener, so decodes arrive at OnBarcodeEvent and go through
				// Shared_OnBarcode.
				HoneywellBarcodeReader.AddBarcodeListener(this);

				// The config is changed and saved under lockConfig, so other writers that hold
				// that lock cannot interleave with the update.
				if (SingletonSharedData.Instance.Locked_HasConfig()) {
					lock (SingletonSharedData.Instance.lockConfig) {
						SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner = true;
						DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
					}
				}
				// Claim the scanner after everything is configured otherwise beep/reset results!
				HoneywellBarcodeReader.Claim();
			} catch {
			}

		}

		public BarcodeReader Honeywell_getBarcodeObject() {
			return HoneywellBarcodeReader;
		}

		#region BarcodeReader.IBarcodeListener


		/// <summary>
		/// Barcode retrieved event.
		/// This event will be fired upon every successful barcode decode that occurs.
		/// Implementation of Barcode Read Event on implemented interface.
		/// </summary>
		/// <param name="p0"></param>
		void BarcodeReader.IBarcodeListener.OnBarcodeEvent(BarcodeReadEvent p0) {
			// Honeywell reads pass playSound as false, while Panasonic reads pass true.
			Shared_OnBarcode(p0.BarcodeData, false);
		}
		/// <summary>
		/// Barcode read failed event
		/// This event will be fired when a read fails to decode
		/// Implementation of Barcode Read Failure Event on implemented interface.
		/// </summary>
		/// <param name="p0"></param>
		void BarcodeReader.IBarcodeListener.OnFailureEvent(BarcodeFailureEvent p0) {
			DAL.LogWarning("Honeywell OnFailureEvent", p0.ToString());
		}

		#endregion


		#region Panasonic
		/// <summary>
		/// Runs after ToughpadApi.Initialize once the API connects. It follows
		/// PanasonicApiListener, but this object is the barcode listener and setup errors are
		/// caught and shown to the user.
		/// </summary>
		void IToughpadApiListener.OnApiConnected(int p0) {
			Shared_ScannerConnected("Panasonic API: " + p0.ToString());

			System.Collections.Generic.IList<IBarcodeReader> readers = BarcodeReaderManager.BarcodeReaders;

			if (!readers.Any()) {
				Shared_ScannerDebug("no readers");
				return;
			}

			try {
				var firstReader = readers.First();
				firstReader.Enable(10000);
				firstReader.AddBarcodeListener(this);
				firstReader.HardwareTriggerEnabled = true;

				Shared_ScannerConnected(string.Join(",", readers.Select(r => r.DeviceName)));

				// This is set again because reaching this line means a reader was enabled and is
				// listened to.
				hasPanasonicScanner = true;

				var sb = firstReader.DeviceFirmwareVersion + "\n";
				sb = sb + firstReader.DeviceSerialNumber + "\n";
				sb = sb + firstReader.IsHardwareTriggerAvailable + "\n";
				sb = sb + firstReader.IsExternal + "\n";
				switch (firstReader.BarcodeType) {
					case BarcodeType.Camera: sb += "Camera\n"; break;
					case BarcodeType.OneD: sb += "1D\n"; break;
					case BarcodeType.TwoD: sb += "2D\n"; break;
				}
			} catch (Exception e) {
				// The third argument is shown to the user as a long alert through jm5IoCService.
				Shared_ScannerException("Scanner Exception (locked by another app?)", e, "Scanner Api Connected with error (locked by another app?)");
			}
		}

		void IToughpadApiListener.OnApiDisconnected() {
			Shared_ScannerDisconnected("Panasonic API");
		}

		void IBarcodeListener.OnRead(IBarcodeReader p0, BarcodeData p1) {
			Shared_OnBarcode(p1.TextData, true);
		}

		#endregion

		#region CalvoVia.Scanners.ScannerAbstractCallbacks
		void ScannerAbstractCallbacks.OnBarcode(string barcode, bool playOKBeep) {
			Shared_OnBarcode(barcode, playOKBeep);
		}

		void ScannerAbstractCallbacks.OnScannerAvailable() {
			if(!isRunning) {
				return;
			}
		}
		void ScannerAbstractCallbacks.OnScannerConnected(string info) {
			Shared_ScannerConnected(info);
		}
		void ScannerAbstractCallbacks.OnScannerDisconnected(string info) {
			Shared_ScannerDisconnected(info);
		}
		void ScannerAbstractCallbacks.OnScannerDebug(string info) {
			Shared_ScannerDebug(info);
		}
		void ScannerAbstractCallbacks.OnScannerException(string title, Exception exc, string messageForUser) {
			Shared_ScannerException(title, exc, messageForUser);
		}

		#endregion

		#region Shared Barcode Methods
		/// <summary>
		/// Marks the saved configuration as having a hardware scanner and then logs the reader
		/// info. Any failure is logged rather than thrown.
		/// </summary>
		void Shared_ScannerConnected(string info) {
			if (!isRunning) {
				return;
			}
			try {
				if (SingletonSharedData.Instance.Locked_HasConfig()) {
					lock (SingletonSharedData.Instance.lockConfig) {
						SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner = true;
						DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
					}
				}
				DAL.LogInformation("Scanner Connected", info);
			} catch (Exception ex) {
				DAL.LogException("Scanner Connected (" + info + ")", ex);
			}
		}

		void Shared_ScannerDisconnected(string info) {
			if (!isRunning) {
				return;
			}
			DAL.LogInformation("Scanner Disconnected", info);
		}

		void Shared_ScannerDebug(string info) {
			if (!isRunning) {
				return;
			}
			DAL.LogInformation("Scanner Debug", info);
		}

		void Shared_ScannerException(string title, Exception exc, string messageForUser) {
			if (!isRunning) {
				return;
			}
			DAL.LogException(title, exc);
			if (!string.IsNullOrEmpty(messageForUser)) {
				// An alert is shown only when a user message is given.
				jm5IoCService.LongAlert(messageForUser);
			}
		}

		/// <summary>
		/// This is not gated by isRunning; delivery depends only on a hook being attached.
		/// </summary>
		void Shared_OnBarcode(string barcode_, bool playSound_) {
			if (scanHookInterface != null) {
				scanHookInterface.OnBarcode(barcode_, playSound_);
			}
		}
		#endregion

		#region Hooking
		public void OnPause(ScanHookInterface scanHookInterface_) {
			lock (lockHooking) {
				// Only the screen that owns the hook can detach it and release the reader. For
				// example, if screen A pauses after screen B has already resumed, B's hook stays
				// in place.
				if (scanHookInterface == scanHookInterface_) {
					scanHookInterface = null;

					if ((hasHoneywellScanner) && (HoneywellBarcodeReader != null)) {
						HoneywellBarcodeReader.Release();
					}
				}
			}
		}
		/// <summary>
		/// This always replaces the current hook and then reclaims the Honeywell reader. If the
		/// claim fails, a warning is logged and the hook stays attached.
		/// </summary>
		public void OnResume(ScanHookInterface scanHookInterface_) {
			lock (lockHooking) {
				scanHookInterface = scanHookInterface_;

				if ((hasHoneywellScanner) && (HoneywellBarcodeReader != null)) {
					try { 
						HoneywellBarcodeReader.Claim();
					} catch (Exception ex) {
						DAL.LogWarning("ScannerManager:OnPause", "Failed to claim reader\n" + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Behaves exactly like OnPause; isMain is ignored.
		/// </summary>
		public void OnDestroyingActivity(ScanHookInterface scanHookInterface_, bool isMain = false) {
			OnPause(scanHookInterface_);
		}

		public bool HasScanner() {
			// This becomes true once either scanner family is detected. Honeywell counts as soon
			// as its manager is created, even if reader setup failed.
			return (hasEMDKScanner || hasPanasonicScanner || hasHoneywellScanner);
		}
		#endregion
	}
}
