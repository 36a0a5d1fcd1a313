/*
 * Static helpers for camera and permission handling. One method checks whether any installed
 * activity can handle an image-capture intent. Three arrays group permission names for callers
 * that request them together.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Debugger = System.Diagnostics.Debugger;

namespace CalvoVia.Droid.Helpers {
	public static class PermissionsHelper {


		public static bool IsThereAnAppToTakePictures(Activity activity) {
			var intent = new Intent(Android.Provider.MediaStore.ActionImageCapture);
			// MatchDefaultOnly limits the results to activities that accept the default category.
			// A null list and an empty list both make the method return false.
			var availablePictureApps = activity.PackageManager.QueryIntentActivities(intent, PackageInfoFlags.MatchDefaultOnly);
			return availablePictureApps != null && availablePictureApps.Count > 0;
		}
		public static readonly string[] AllPermissionsThatCanGroup = {
			Android.Manifest.Permission.AccessCoarseLocation,
			Android.Manifest.Permission.AccessFineLocation,
			Android.Manifest.Permission.WriteExternalStorage,
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.Camera,
			Android.Manifest.Permission.ReadPhoneState
		};
		/// <summary>
		/// AccessBackgroundLocation appears here on its own and again in LocationPermissions, but
		/// it is not in AllPermissionsThatCanGroup.
		/// </summary>
		public static readonly string[] BackgroundLocationPermission = {
			Android.Manifest.Permission.AccessBackgroundLocation
		};
		public static readonly string[] LocationPermissions = {
			Android.Manifest.Permission.AccessCoarseLocation,
			Android.Manifest.Permission.AccessFineLocation,
			Android.Manifest.Permission.AccessBackgroundLocation
		};
	}
}
