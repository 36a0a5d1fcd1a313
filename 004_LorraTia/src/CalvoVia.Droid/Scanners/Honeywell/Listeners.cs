/*
 * Adapts a .NET delegate to the Honeywell AIDC creation callback. This lets AidcManager.Create
 * hand the new manager straight to a managed method such as ScannerManager.Honeywell_OnCreated.
 */
using System;
using Com.Honeywell.Aidc;
using Java.Lang;
using Java.Util;
using Android.Util;
using Android.Runtime;

namespace CalvoVia.Droid.Scanners.Honeywell {
	public class CreatedCallback : Java.Lang.Object, AidcManager.ICreatedCallback {
		private System.Action<AidcManager> _OnCreated;
		public CreatedCallback(System.Action<AidcManager> onCreated) {
			_OnCreated = onCreated;
		}
		public void OnCreated(AidcManager barcodeManager) {
			_OnCreated(barcodeManager);
		}
	}
}
