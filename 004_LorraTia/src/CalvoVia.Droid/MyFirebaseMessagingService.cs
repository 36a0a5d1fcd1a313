/*
 * Handles Firebase Cloud Messaging events for the app. Each new token is cached in a static field
 * and posted to the app server together with the device ID, push type and site ID. Each incoming
 * message becomes either a versions-check request or a download request on the bound location
 * service, and then every notification the app has shown is cancelled. SendRegistrationToAppServer
 * also accepts an empty token, in which case it uses the cached token or asks Firebase for one. An
 * extension method turns the Play Services Task into an awaitable .NET Task so that this request
 * can be awaited.
 */
using Android.App;
using Android.Util;
using Firebase.Messaging;
using System.Net;
using System.Threading.Tasks;
using CalvoVia.Shared;
using SYREVIA.Core.Shared;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Android.Gms.Tasks;
using Android.Runtime;
using CalvoVia.IoC;
using System;

namespace CalvoVia.Droid {
	/// <summary>
	/// Our custom Firebase Messaging Service used to receive push notifications about registration tokens and messages
	/// </summary>
	[Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT", "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class MyFirebaseMessagingService : FirebaseMessagingService {

		// Holds the last token seen and is shared by OnNewToken and static calls to
		// SendRegistrationToAppServer. It stays null until a token arrives or is fetched.
		public static string FirebaseToken;
		public override void OnNewToken(string newToken) {
			base.OnNewToken(newToken);
			FirebaseToken = newToken;
			Log.Debug("FirebaseIIDService", newToken);
			SendRegistrationToAppServer(newToken);
		}

		// As async void, this method cannot be awaited by callers, so every failure is caught and
		// logged here instead of being thrown back.
		public static async void SendRegistrationToAppServer(string token) {
			if (string.IsNullOrEmpty(token)) {
				try {
					// Firebase is asked only when nothing is cached, so a token already received
					// through OnNewToken is reused.
					if (string.IsNullOrEmpty(FirebaseToken)) {
						var result = await FirebaseMessaging.Instance.GetToken().ToAwaitableTask();
						FirebaseToken = result.ToString();
					}
					token = FirebaseToken;
				} catch (Exception exc_token) {
					DAL.LogException("FCM Push Registration 1", exc_token);
					// Without a token there is nothing to register, so the server call is
					// abandoned.
					return;
				}
			}

			// With no stored configuration there is no API base URI, so registration is skipped
			// without any log entry.
			var jM5Config = DAL.GetConfig();
			if (jM5Config != null) {

				// Register device push token & tenant with server
				try {
					var apiBaseUri = jM5Config.APIBaseUri;
					// Every variable segment is URL-encoded. A missing site ID is replaced by its
					// type's default through GetValueOrDefault, so a tenantid is always sent.
					var restOfUri = string.Format("v2/syrevia/registerpush/{0}?pushtype={1}&pushtoken={2}&tenantid={3}",
						WebUtility.UrlEncode(ContainerConfig.UniqueID), "gcm", WebUtility.UrlEncode(token), WebUtility.UrlEncode(SingletonSharedData.Instance.Locked_Get(SDIntQ.SiteID).GetValueOrDefault().ToString()));
					var authInfo = await SecurityCredInfo.LoadAuthInfo_Async();
					// authInfo is passed by ref so the post can mark it as re-authenticated. That
					// ReAuthed flag decides whether the credentials are saved afterwards.
					var sendToken = JM5Comms.JM5Post(apiBaseUri, restOfUri, "", "SYREVIA-FCMIntent", ref authInfo, true, 0, true);
					// If we needed to reauth with the new credentials..
					if (authInfo.ReAuthed) {
						// Save the credentials we have (locally?) - they worked against the server
						SecurityCredInfo.SaveAuthInfo(authInfo);
						// Resetting the flag after saving means a later check sees only new
						// re-authentications.
						authInfo.ReAuthed = false;
					}
					if (sendToken.Status != ResultStatus.Success) {
						// A non-success result is not thrown. Its status, error text and data are
						// logged together to every log target.
						DAL.LogError("FCM Push Registration", string.Format("CommsResult={0}\r\nText={1}\r\nData={2}", sendToken.Status, sendToken.ErrorMsg, sendToken.Data), Shared.LogTo.Everywhere);
					}
				} catch (Exception exc_registrationError) {
					DAL.LogException("FCM Push Registration", exc_registrationError);
				}
			}
        }
		public override void OnMessageReceived(RemoteMessage remoteMessage) {
			base.OnMessageReceived(remoteMessage);

			string message = "";
			string title = "";
			// Data messages carry "title" and "message" keys. TryGetValue sets the variable to
			// null when a key is absent, replacing the empty-string start value.
			if (remoteMessage.Data.Count > 0) {

				remoteMessage.Data.TryGetValue("title", out title);
				remoteMessage.Data.TryGetValue("message", out message);

			}

			// OLD - should never be used, we should now be using data messages, but just in case?
			if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(message)) {
				// This falls back to the notification payload. GetNotification returns null for
				// pure data messages, so the catch absorbs that case and both fields stay empty.
				try {
					// Get Notification and Title
					message = remoteMessage.GetNotification().Body;
					title = remoteMessage.GetNotification().Title;
				} catch (Exception exc) {
					DAL.LogException("FCM OnMesageReceived()", exc);
				}
			}
			// This runs even when both fields are still empty, and that case takes the download
			// branch in SendNotification.
			SendNotification(title, message);
		}

		public void SendNotification(string title, string message) {

			try {
				// Both sides are lower-cased, so the comparison ignores case. A match on either
				// the title or the message is enough to request a versions check.
				if (
					(!string.IsNullOrEmpty(title) && (title.ToLower() == SYREVIA.Core.Shared.Constants.PUSHTitle_VersionsCheck.ToLower()))
					|| (!string.IsNullOrEmpty(message) && (message.ToLower() == SYREVIA.Core.Shared.Constants.PUSHAlertSubstring_VersionsCheck.ToLower()))
					) {
					Log.Info("SYREVIA:MyGcmListenerService", "Version Check requested");
					// Each branch acts only when the services control exists and its location
					// service is bound. Otherwise the request is dropped, but notifications are
					// still cancelled.
					if (DS_ServicesControl_Android.Current != null) {
						if (DS_ServicesControl_Android.Current.LocationServiceIsBound()) {
							DS_ServicesControl_Android.Current.LocationService.VersionsCheckRequired();
						}
					}
				} else {
					if (DS_ServicesControl_Android.Current != null) {
						if (DS_ServicesControl_Android.Current.LocationServiceIsBound()) {
							DS_ServicesControl_Android.Current.LocationService.DownloadNowRequested();
						}
					}
				}

				var notificationManager = (NotificationManager)GetSystemService(NotificationService);
				// This clears every notification the app has shown, whichever branch ran.
				notificationManager.CancelAll();

			} catch (System.Exception ex) {
				Log.Error("JM5GCM", ex.Message);
			}
		}		

	}

	public static class MyFirebaseHelper {
		/// <summary>
		/// Bridges the callback-based Play Services Task to an awaitable Task. The listener
		/// completes the TaskCompletionSource exactly once, with cancellation, a result or an
		/// exception.
		/// </summary>
		public static Task<Java.Lang.Object> ToAwaitableTask(this Android.Gms.Tasks.Task task) {
			var taskCompletionSource = new TaskCompletionSource<Java.Lang.Object>();
			var googleCompletionListener = new FirebaseTaskCompleteListener(taskCompletionSource);

			task.AddOnCompleteListener(googleCompletionListener);

			return taskCompletionSource.Task;
		}
		private class FirebaseTaskCompleteListener : Java.Lang.Object, IOnCompleteListener {
			private readonly TaskCompletionSource<Java.Lang.Object> taskCompletionSource;
			public FirebaseTaskCompleteListener(TaskCompletionSource<Java.Lang.Object> tcs) {
				taskCompletionSource = tcs;
			}

			public void OnComplete(Android.Gms.Tasks.Task task) {
				// Cancellation is tested first because a cancelled task is also not successful and
				// would otherwise be reported as an exception.
				if (task.IsCanceled) {
					taskCompletionSource.SetCanceled();
				} else if (task.IsSuccessful) {
					taskCompletionSource.SetResult(task.Result);
				} else {
					taskCompletionSource.SetException(task.Exception);
				}
			}
		}
	}
}
