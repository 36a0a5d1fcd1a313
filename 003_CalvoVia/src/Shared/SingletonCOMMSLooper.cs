/*
 * Runs one background worker thread that keeps this device in sync with a server while a stop time
 * lies in the future. Each cycle it reloads config-derived settings if asked, downloads versioned
 * settings, alerts and "things" one item per fetch, acknowledges each item, uploads queued
 * outbound records and GPS points, checks break alert deadlines, and expires old debug logs. Other
 * threads steer it only through the Locked_ members, which set flags under lockCommsThread or
 * lockCommsSettings; the loop turns those flags into due times. Results reach listeners as C#
 * events and, when Xamarin.Forms is initialised, as MessagingCenter messages. Call Instance, then
 * Locked_TurnOn with a future time; DestroyCommsThread ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using SYREVIA.ScriptLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using System.Threading;
using CalvoVia.Shared.Helpers;
using CalvoVia.IoC;
using Autofac;

namespace CalvoVia.Shared
{
	public sealed class SingletonCOMMSLooper
	{
		/// <summary>
		/// Tag passed to every log call and to each JM5Comms request made here.
		/// </summary>
		private static readonly string logTag = "JM5COMMS";

		/// <summary>
		/// Volatile so the double-checked Instance getter never hands another thread a reference
		/// before its assignment is visible.
		/// </summary>
		private static volatile SingletonCOMMSLooper _instance;
		private static object singletonRoot = new Object();
		/// <summary>
		/// The worker does sync work only while this is later than DateTime.Now; DateTime.MinValue
		/// means switched off. Other threads reach it through Locked_StopTime under
		/// lockCommsSettings.
		/// </summary>
		private DateTime _StopTime;

		private Thread workerThread;
		protected SingletonSharedData __SharedData_forRefCountOnly;
		/// <summary>
		/// Replaced with a fresh GUID each time CommsLooper starts and appended to log lines, so
		/// entries from different runs of the thread can be told apart.
		/// </summary>
		private string TAGID = "";

		/// <summary>
		/// Volatile so the worker sees the request from DestroyCommsThread without a lock; it is
		/// tested at every 100 ms sleep step and at each upload or download loop pass.
		/// </summary>
		private volatile bool __CancelCommsThread;

		/// <summary>
		/// Request flags written by other threads and consumed once per cycle by CommsLooper, which
		/// clears each after converting it into a due time.
		/// </summary>
		private bool _ConfigChanged;
		private bool _DownloadNowRequested;
		private bool _UploadNowRequested;
		private bool _ASAP_CheckVersions;

		/// <summary>
		/// Each event starts with an empty delegate, so it can be raised without a null check even
		/// when nobody is subscribed.
		/// </summary>
		public event System.EventHandler<JMDBEntityAlertEventArgs> JMDBEntityAlert = delegate { };
		public event System.EventHandler<JMEntitiesDownloadedEventArgs> JMDownloaded = delegate { };
		public event System.EventHandler<JMVersionsUpdatedEventArgs> JMVersionsUpdated = delegate { };
		public event System.EventHandler<JMDBAlertEventArgs> JMDBAlert = delegate { };
		public event System.EventHandler<JMNotifyEventArgs> JMNotify = delegate { };

		public object lockCommsSettings = new object();
		public object lockCommsThread = new object();

		/// <summary>
		/// Version string last read from the database, either for the server versions check or
		/// after downloaded versions were stored.
		/// </summary>
		private string _VersionsString = "";

		/// <summary>
		/// Upload and download start due at once so the first cycle syncs immediately; maintenance
		/// first runs 30 seconds after construction.
		/// </summary>
		private DateTime NextUploadTime = DateTime.MinValue;
		private DateTime NextDownloadTime = DateTime.MinValue;
		private DateTime NextMaintenanceTime = DateTime.Now.AddSeconds(30);

		/// <summary>
		/// Shared throttle for every PlaySound call on downloaded data: once a sound plays, no
		/// other plays for 5 seconds.
		/// </summary>
		private DateTime NextMediaSoundAllowed = DateTime.MinValue;

		/// <summary>
		/// Upload back-off multiplier, kept between 0 and 10; it grows by one per failing
		/// UploadData call and drops to 0 after a clean upload, a config reload or an upload-now
		/// request.
		/// </summary>
		private int UploadErrorFactor = 0;

		/// <summary>
		/// Sleep granularity in milliseconds; the wait between cycles is cut into steps of this
		/// size so cancel and stop time are noticed quickly.
		/// </summary>
		private int intervalInner = 100;
		/// <summary>
		/// Used as the next cycle length and due time after a call that actually uploaded or
		/// downloaded something, so a backlog drains fast.
		/// </summary>
		private int intervalDidSomething = 100;
		private int intervalIdle = 5000;

		/// <summary>
		/// Countdown in milliseconds consumed by the sleep loop; UploadData and HandleReceivedData
		/// may lower it mid-cycle to shorten the wait.
		/// </summary>
		private int commsOverallSleepTilNextCheck = 1000;
		/// <summary>
		/// Normal cycle length, taken from the TotalMillisecondsTmrForBackground setting (15000 ms
		/// if unset) or intervalIdle when there is no config.
		/// </summary>
		private int commsDefaultCycleMilliseconds = 1000;

		private bool? lastConnectionStatus = null;
		/// <summary>
		/// Null until the first connectivity check, which makes LogConnectionStatus report an
		/// initial state instead of a change.
		/// </summary>
		private int? lastConnectionState = null;

		/// <summary>
		/// Passed by ref to every JM5Comms call; whenever a call sets ReAuthed, the credentials are
		/// saved and the flag is cleared straight after.
		/// </summary>
		private SecurityCredInfo securityCredInfo = new SecurityCredInfo();

		/// <summary>
		/// Cached from config on each reload and read by both break-alert checks; an empty IDs
		/// string or a false flag turns those checks off.
		/// </summary>
		private bool fromconfig_UseBreakAlerts = false;
		private string fromconfig_sIDs = "";

		/// <summary>
		/// Persisted time strings for which a warning or violation sound was already handled, so
		/// the same scheduled time never triggers a sound twice.
		/// </summary>
		private string breakWarningSoundPlayedString = "";
		private string breakViolationSoundPlayedString = "";

		/// <summary>
		/// Resolved from the IoC container when the worker starts; every other method here depends
		/// on it being set first.
		/// </summary>
		private static IJM5Service jm5IoCService;
		/// <summary>
		/// Cleared on the first failed MessagingCenter.Send, after which only the C# events are
		/// raised.
		/// </summary>
		private bool hasXF = true;

		/// <summary>
		/// Starts with every request flag set so the first cycle reloads config and checks
		/// versions. If shared data holds no config yet, it loads config, stored versions and
		/// stored alerts from the database; the next config check is scheduled 15 seconds out only
		/// when a config was found.
		/// </summary>
		private SingletonCOMMSLooper()
		{
			_StopTime = DateTime.MinValue;
			_ASAP_CheckVersions = true;
			_DownloadNowRequested = false;
			_UploadNowRequested = false;
			_ConfigChanged = true;

			if (!SingletonSharedData.Instance.Locked_HasConfig())
			{
				lock (SingletonSharedData.Instance.lockConfig)
				{
					SingletonSharedData.Instance.JM5Configuration = DAL.GetConfig();
					if (SingletonSharedData.Instance.JM5Configuration != null)
					{
						SingletonSharedData.Instance.NextConfigCheckTime = DateTime.Now.AddSeconds(15);
					}
				}

				List<JMVersion> ls = DAL.GetJMVersionsInDB().ToList();

				SingletonSharedData.Instance.Locked_SetVersions(ls);

				List<JMAlert> la = DAL.GetJMAlertsInDB().ToList();

				SingletonSharedData.Instance.Locked_SetAlerts(la);
			}
		}

		/// <summary>
		/// Stops and joins the worker and releases comms clients if the instance is ever collected.
		/// </summary>
		~SingletonCOMMSLooper()
		{
			DestroyCommsThread();
		}

		public DateTime Locked_StopTime
		{
			get
			{
				DateTime z = DateTime.MinValue;

				lock (lockCommsSettings)
				{
					z = _StopTime;
				}

				return z;
			}
			set
			{

				lock (lockCommsSettings)
				{
					_StopTime = value;
				}
			}
		}

		public string Locked_VersionsString
		{
			get
			{
				lock (lockCommsThread)
				{
					return _VersionsString;
				}
			}
		}

		public bool Locked_ASAP_CheckVersions
		{
			get
			{
				bool z = false;

				lock (lockCommsThread)
				{
					z = _ASAP_CheckVersions;
				}

				return z;
			}
			set
			{
				lock (lockCommsThread)
				{
					_ASAP_CheckVersions = value;
				}
			}
		}

		
		/// <summary>
		/// Double-checked locking: the lock is taken only while no instance exists, and the second
		/// null test stops two racing callers both running the constructor, which reads from the
		/// database.
		/// </summary>
		public static SingletonCOMMSLooper Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (singletonRoot)
					{
						if (_instance == null)
						{
							_instance = new SingletonCOMMSLooper();
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// Does nothing if a worker exists. The stop time is reset to DateTime.MinValue before
		/// starting, so a fresh thread performs no sync work until Locked_TurnOn supplies a future
		/// time.
		/// </summary>
		public void CreateCommsThread()
		{
			if (workerThread == null)
			{
				__CancelCommsThread = false;

				
				lock (lockCommsSettings)
				{
					_StopTime = DateTime.MinValue;
				}

				workerThread = new Thread(CommsLooper);
				workerThread.Start();
			}
		}

		/// <summary>
		/// Join waits for the current cycle to end, which includes any HTTP call in progress. Each
		/// step sits in its own try block, so a failure while joining still lets DestroyClients
		/// run.
		/// </summary>
		public void DestroyCommsThread()
		{
			try
			{
				
				if (workerThread != null)
				{
					__CancelCommsThread = true;
					workerThread.Join();
					workerThread = null;
				}
			}
			catch
			{ }

			try
			{
				JM5Comms.DestroyClients();
			}
			catch
			{ }
		}


		/// <summary>
		/// Starts the worker if needed, then sets how long it syncs; for example, passing
		/// DateTime.Now.AddMinutes(10) keeps cycling for ten minutes. Setting _ConfigChanged forces
		/// a config and credential reload on the next cycle.
		/// </summary>
		public void Locked_TurnOn(DateTime stopTime)
		{
			if (workerThread == null)
			{
				CreateCommsThread();
			}

			lock (lockCommsSettings)
			{
				_StopTime = stopTime;
				_ConfigChanged = true;
			}
		}

		/// <summary>
		/// Only moves the stop time into the past; the thread stays alive, leaves its inner loop
		/// after the current sleep and picks up a later Locked_TurnOn.
		/// </summary>
		public void Locked_TurnOff()
		{
			lock (lockCommsSettings)
			{
				_StopTime = DateTime.MinValue;
			}
		}

		public void Locked_ConfigChanged()
		{
			lock (lockCommsThread)
			{
				_ConfigChanged = true;
			}
		}

		public void Locked_DownloadNowRequested()
		{
			lock (lockCommsThread)
			{
				_DownloadNowRequested = true;
			}
		}

		public void Locked_UploadNowRequested()
		{
			lock (lockCommsThread)
			{
				_UploadNowRequested = true;
			}
		}

		/// <summary>
		/// Also requests a download, so the version check runs on the very next cycle instead of
		/// waiting for the download due time.
		/// </summary>
		public void Locked_VersionsCheckRequired()
		{
			lock (lockCommsThread)
			{
				_ASAP_CheckVersions = true;
				_DownloadNowRequested = true;
			}
		}

		/// <summary>
		/// Removing each handler before adding it means attaching the same listener twice still
		/// leaves one subscription per event.
		/// </summary>
		public void Locked_AttachJMEntityEvents(JMEntityListener jMEntityListener)
		{
			lock (lockCommsThread)
			{
				JMDBEntityAlert -= jMEntityListener.JMDBEntityAlert;
				JMDownloaded -= jMEntityListener.JMEntitiesDownloaded;
				JMVersionsUpdated -= jMEntityListener.JMVersionsDownloaded;

				JMDBEntityAlert += jMEntityListener.JMDBEntityAlert;
				JMDownloaded += jMEntityListener.JMEntitiesDownloaded;
				JMVersionsUpdated += jMEntityListener.JMVersionsDownloaded;
			}
		}

		public void Locked_DetachJMEntityEvents(JMEntityListener jMEntityListener)
		{
			lock (lockCommsThread)
			{
				JMDBEntityAlert -= jMEntityListener.JMDBEntityAlert;
				JMDownloaded -= jMEntityListener.JMEntitiesDownloaded;
				JMVersionsUpdated -= jMEntityListener.JMVersionsDownloaded;
			}
		}


		/// <summary>
		/// Worker body. The outer loop re-reads the stop time; the inner loop runs one cycle per
		/// pass (apply requests, sync, maintenance, sleep) until cancel is set or the stop time
		/// passes.
		/// </summary>
		private void CommsLooper()
		{
			TAGID = Guid.NewGuid().ToString("N");

			// Dates and numbers formatted or parsed on this thread use the en-GB culture from here
			// on.
			Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");

			jm5IoCService = CalvoVia.IoC.ContainerConfig.Container.Resolve<IJM5Service>();

			try
			{
                // Send throws when Xamarin.Forms was never initialised, as in a background
                // service; that case is detected here and disables all later MessagingCenter use.
                Xamarin.Forms.MessagingCenter.Send(this, "Comms_OnStart");
			}
			catch (Exception)
			{
                hasXF = false;
                jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()");
            }

			// The first work pass runs at once; this value only sets the length of the sleep that
			// follows it.
			commsOverallSleepTilNextCheck = intervalIdle;

			while (!__CancelCommsThread)
			{
				DateTime stopTime = Instance.Locked_StopTime;

				while (!__CancelCommsThread && stopTime > DateTime.Now)
				{
					// Flags are tested and cleared under the same lock the Locked_ setters use, so
					// a request made during this block is not lost between test and reset.
					lock (lockCommsThread)
					{
						if (_ConfigChanged)
						{
							SingletonSharedData.Instance.JM5Configuration = DAL.GetConfig();
							// Blocks the worker until stored credentials load; a null result drops
							// the credentials, otherwise they are copied into the existing object,
							// which is created first if it was null.
							var sci = SecurityCredInfo.LoadAuthInfo_Async().Result;
							if (sci == null)
							{
								securityCredInfo = null;
							}
							else
							{
								(securityCredInfo ?? (securityCredInfo = new SecurityCredInfo())).CopyFrom(sci);
							}
							_ConfigChanged = false;

							// Reset before recomputing, so after logout or a missing profile both
							// break checks stay off.
							fromconfig_sIDs = "";
							fromconfig_UseBreakAlerts = false;

							if (SingletonSharedData.Instance.Locked_HasConfig())
							{
								if ((SingletonSharedData.Instance.Locked_Get(SDBool.LoggedIn) ?? false))
								{
									fromconfig_sIDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs);

									var profileSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));

									if (profileSettings != null)
									{
										fromconfig_UseBreakAlerts = profileSettings.UseBreakAlerts;
									}
								}
								commsDefaultCycleMilliseconds = Convert.ToInt32(SingletonSharedData.Instance.Locked_Get(SDLongQ.TotalMillisecondsTmrForBackground) ?? 15000);
							}
							else
							{
								commsDefaultCycleMilliseconds = intervalIdle;
							}

							UploadErrorFactor = 0;
						}

						// A due time one second in the past makes UploadData run this cycle, and
						// clearing the back-off removes any error delay.
						if (_UploadNowRequested)
						{
							UploadErrorFactor = 0;

							NextUploadTime = DateTime.Now.AddSeconds(-1);

							_UploadNowRequested = false;
						}

						if (_DownloadNowRequested)
						{
							NextDownloadTime = DateTime.Now.AddSeconds(-1);

							_DownloadNowRequested = false;
						}

						// This flag stays set until DownloadData gets OK or NotModified from the
						// versions call, so until then a download is forced on every cycle.
						if (_ASAP_CheckVersions)
						{
							NextDownloadTime = DateTime.Now.AddSeconds(-1);

							_DownloadNowRequested = false;
						}
					}


					// Network work needs both a config and an API base URI. Download runs before
					// upload, and the break checks read values that downloads may have changed.
					if (SingletonSharedData.Instance.Locked_HasConfig() && !String.IsNullOrEmpty(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri)))
					{
						DownloadData();

						UploadData();

						CheckBreakAlerts();

						CheckBreakScreenDeadline();
					}


					CheckMaintenance();


					// Sleeps in 100 ms steps. With a 15000 ms countdown that is up to 150 steps,
					// but if UploadData lowered it to 100 only one step runs; cancel or a passed
					// stop time ends the wait early.
					while (!__CancelCommsThread && (stopTime > DateTime.Now && commsOverallSleepTilNextCheck > 0))
					{
						Thread.Sleep(intervalInner);
						commsOverallSleepTilNextCheck -= intervalInner;
					}

					stopTime = Instance.Locked_StopTime;

					// Restores the normal cycle length, undoing any lowering made during this
					// cycle.
					commsOverallSleepTilNextCheck = commsDefaultCycleMilliseconds;
				}
			}
		}

		/// <summary>
		/// If the due time is more than 30 minutes ahead, as after the clock is set back, it is
		/// treated as due now. Expiry runs at most once a minute.
		/// </summary>
		private void CheckMaintenance()
		{
			if (DateTime.Now.AddMinutes(30) < NextMaintenanceTime)
			{
				NextMaintenanceTime = DateTime.Now;
			}

			if (DateTime.Now < NextMaintenanceTime)
			{
				return;
			}

			DAL.ExpireDebugLogbyQueuedUTCDate(10, 100);

			NextMaintenanceTime = DateTime.Now.AddMinutes(1);
		}

		/// <summary>
		/// Plays background break sounds from persisted times keyed by the cached IDs. The warning
		/// sound plays when now lies between the warning and violation times; the violation sound
		/// plays once the violation time has passed. Example: warning 10:00, violation 10:15 UTC; a
		/// cycle at 10:05 plays the warning, and one at 10:16 plays only the violation, since the
		/// warning window is over.
		/// </summary>
		private void CheckBreakAlerts()
		{

			if (!fromconfig_UseBreakAlerts)
			{
				return;
			}

			if (String.IsNullOrEmpty(fromconfig_sIDs))
			{
				return;
			}

			var scriptBreakCompletionBeforeTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + fromconfig_sIDs);
			var breakCompletionBeforeTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(scriptBreakCompletionBeforeTime), DateTimeKind.Utc);

			// Only a parsed completion time later than 1 January 2000 counts as a scheduled break.
			if (fromconfig_UseBreakAlerts && breakCompletionBeforeTime > new DateTime(2000, 1, 1))
			{
				bool screenIsBreak = false;
				lock (SingletonSharedData.Instance.lockConfig)
				{
					screenIsBreak = SingletonSharedData.Instance.CurrentScreen == StatusStackHelper.JMScreenTypes.Break;
				}

				// No alert while the break screen is shown and a break start is stored.
				if (screenIsBreak && !String.IsNullOrEmpty(SingletonSharedData.Instance.Locked_GetDBValue("breakstart")))
				{
					// already on break screen and break is started
					return;
				}

				var scriptBreakViolationTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + fromconfig_sIDs);
				var scriptBreakWarningTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKWARNINGTIME_UTC_" + fromconfig_sIDs);

				// Both scheduled times were already handled, so the remaining parsing and lookups
				// are skipped.
				if (scriptBreakWarningTime == breakWarningSoundPlayedString && scriptBreakViolationTime == breakViolationSoundPlayedString)
				{
					// already played warning and violation
					return;
				}

				var breakViolationTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(scriptBreakViolationTime), DateTimeKind.Utc);
				var breakWarningTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(scriptBreakWarningTime), DateTimeKind.Utc);
				var now = DateTime.UtcNow;

				var violationAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + fromconfig_sIDs));
				var warningAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKACKNOWLEDGED_" + fromconfig_sIDs));

				// Acknowledging the violation also silences the warning.
				if (violationAcknowledged)
				{
					warningAcknowledged = true;
				}

				if (!warningAcknowledged && breakWarningSoundPlayedString != scriptBreakWarningTime)
				{
					if (breakViolationTime >= now && breakWarningTime <= now)
					{
						if (jm5IoCService.PlaySoundForAlert(Constants.PUSHAlert_BreakReminder, Constants.PUSHReplacementTitle_BreakReminder, AlertHelper.AlertBreakMessageText(breakViolationTime), Constants.BreakWarningAlertSoundName))
						{
							AlertHelper.QueueBreakMessage("breakinfo", "SOUND", "REMINDER", "Played background reminder sound", jm5IoCService.GetAppVersionCode(), jm5IoCService.GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));
						}

						// Recorded even when PlaySoundForAlert returns false, so a failed play is
						// not retried for the same warning time; the break message is queued only
						// when the sound played.
						breakWarningSoundPlayedString = scriptBreakWarningTime;
					}
				}

				if (!violationAcknowledged && breakViolationSoundPlayedString != scriptBreakViolationTime)
				{
					if (breakViolationTime <= now)
					{
						if (jm5IoCService.PlaySoundForAlert(Constants.PUSHAlert_BreakViolation, Constants.PUSHReplacementTitle_BreakViolation, AlertHelper.AlertBreakViolationMessageText(breakViolationTime), Constants.BreakViolationAlertSoundName))
						{
							AlertHelper.QueueBreakMessage("breakinfo", "SOUND", "VIOLATION", "Played background violation sound", jm5IoCService.GetAppVersionCode(), jm5IoCService.GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));
						}

						breakViolationSoundPlayedString = scriptBreakViolationTime;
					}
				}
			}

		}

		/// <summary>
		/// Shares NextMaintenanceTime with CheckMaintenance, so the two gate each other's
		/// once-a-minute run. When due with config, it plays a violation alert dated five minutes
		/// ago, plays alert1 and clears TESTFROMAPP if that variable is true, and always sets
		/// TESTFROMBG to true.
		/// </summary>
		private void CheckForAlertsTEST()
		{
			if (DateTime.Now.AddMinutes(30) < NextMaintenanceTime)
			{
				NextMaintenanceTime = DateTime.Now;
			}

			if (DateTime.Now < NextMaintenanceTime)
			{
				return;
			}

			NextMaintenanceTime = DateTime.Now.AddMinutes(1);

			if (!SingletonSharedData.Instance.Locked_HasConfig())
			{
				return;
			}

			DateTime breakViolationTime = DateTime.SpecifyKind(DateTime.Now.AddMinutes(-5), DateTimeKind.Utc);

			jm5IoCService.PlaySoundForAlert(Constants.PUSHAlert_BreakViolation, Constants.PUSHReplacementTitle_BreakViolation, AlertHelper.AlertBreakViolationMessageText(breakViolationTime), Constants.BreakViolationAlertSoundName);

			if (SingletonSharedData.Instance.Locked_HasConfig() ? TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("TESTFROMAPP")) : false)
			{
				NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
				jm5IoCService.PlaySound("alert1");

				SingletonSharedData.Instance.Locked_SetPersistedVariable("TESTFROMAPP", "false", true);
			}

			SingletonSharedData.Instance.Locked_SetPersistedVariable("TESTFROMBG", "true", true);
		}

		/// <summary>
		/// Ends a break in the background once its auto-stop time passes, but only while break
		/// alerts are on, IDs are set and a break start is stored.
		/// </summary>
		private void CheckBreakScreenDeadline()
		{
			if (!fromconfig_UseBreakAlerts)
			{
				return;
			}

			if (String.IsNullOrEmpty(fromconfig_sIDs))
			{
				return;
			}

			var scriptBreakCompletionBeforeTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + fromconfig_sIDs);

			StatusStackHelper.JMScreenTypes screenNow;
			lock (SingletonSharedData.Instance.lockConfig)
			{
				screenNow = SingletonSharedData.Instance.CurrentScreen;
			}

			if (String.IsNullOrEmpty(SingletonSharedData.Instance.Locked_GetDBValue("breakstart")))
			{
				return;
			}

			var breakAutoStop = SingletonSharedData.Instance.Locked_GetDBValue("breakautostop");

			if (!String.IsNullOrEmpty(breakAutoStop))
			{
				// Unlike the alert times, the auto-stop value is treated as local time and
				// compared with DateTime.Now.
				var breakAutoStopTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakAutoStop), DateTimeKind.Local);

				if (DateTime.Now > breakAutoStopTime)
				{
					// The break-end message is queued and both stored values are cleared before
					// the sound, so the next cycle finds no break start and cannot end the same
					// break twice.
					AlertHelper.QueueBreakMessage("breakend", "", "", "", jm5IoCService.GetAppVersionCode(), jm5IoCService.GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));
					AlertHelper.ClearBreakInfo(fromconfig_sIDs);
					SingletonSharedData.Instance.Locked_SetDBValue("breakstart", "");
					SingletonSharedData.Instance.Locked_SetDBValue("breakautostop", "");

					if (jm5IoCService.PlaySoundForAlert(Constants.PUSHAlert_BreakEnded, Constants.PUSHReplacementTitle_BreakEnded, Constants.PUSHText_BreakOver, Constants.BreakEndAlertSoundName))
					{
						AlertHelper.QueueBreakMessage("breakinfo", "SOUND", "ENDED", "Played background break over sound", jm5IoCService.GetAppVersionCode(), jm5IoCService.GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType));
					}
				}

			}


		}


		/// <summary>
		/// Due times more than 30 minutes ahead are treated as due now. The loop makes at most two
		/// passes: an optional versions check that continues to the fetch on OK or NotModified and
		/// gives up otherwise, then a single fetch that always breaks. A failed fetch leaves
		/// NextDownloadTime unchanged, so it is retried next cycle.
		/// </summary>
		private void DownloadData()
		{
			DateTime dtNow = DateTime.Now;
			if (dtNow.AddMinutes(30) < NextDownloadTime)
			{
				NextDownloadTime = DateTime.Now;
			}

			if (DateTime.Now < NextDownloadTime)
			{
				return;
			}

			try // catch outer
			{
				bool connFlag = CheckConnection();

				while (connFlag && !__CancelCommsThread)
				{
					try // catch inner
					{
						if (Locked_ASAP_CheckVersions)
						{
							// version check
							string theVersionsForServer = DAL.GetVersionStringFromDB();

							lock (lockCommsThread)
							{
								_VersionsString = theVersionsForServer;
							}

							// The tenant ID here comes from the configuration object, while upload
							// and ack URLs read SDIntQ.TenantID.
							string versionsUrl = string.Format("v2/syrevia/versions/{0}?versions={1}&app_version={2}&os_version={3}&tenantid={4}",
								WebUtility.UrlEncode(jm5IoCService.UniqueID()),
								WebUtility.UrlEncode(theVersionsForServer),
								jm5IoCService.GetAppVersionCode(),
								WebUtility.UrlEncode(jm5IoCService.GetOsVersion()),
								WebUtility.UrlEncode((SingletonSharedData.Instance.JM5Configuration.TenantID ?? 0).ToString())
								);

							CommsResult vsresult = JM5Comms.JM5Get(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), versionsUrl, logTag, ref securityCredInfo, true, 5000, true);

							if (securityCredInfo.ReAuthed)
							{
								SecurityCredInfo.SaveAuthInfo(securityCredInfo);
								securityCredInfo.ReAuthed = false;
							}

							// OK means the server reported a mismatch and NotModified means
							// versions are current; both clear the check and continue to the
							// fetch, and the fetch then returns any newer versions.
							if (vsresult.Status == ResultStatus.OKStatusCode)
							{
								Locked_ASAP_CheckVersions = false;
								jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "version mismatch detected by server (" + TAGID + ")");
								continue;
							}
							else if (vsresult.StatusCode == HttpStatusCode.NotModified)
							{
								Locked_ASAP_CheckVersions = false;
								continue;
							}
							else
							{
								break;
							}
						}


						SYREVIA.Core.Shared.Models.DataGetRequest req = null;

						lock (SingletonSharedData.Instance.lockConfig)
						{
							// Count = 1 asks for one item per fetch. Platform is the first letter
							// of the PlatformDeviceType name; the IDs and profile are sent only
							// when logged in and at least one ID is non-empty.
							req = new SYREVIA.Core.Shared.Models.DataGetRequest()
							{
								DeviceID = jm5IoCService.UniqueID(),
								TenantID = (SingletonSharedData.Instance.JM5Configuration.TenantID ?? 0),
								Platform = Enum.GetName(typeof(PlatformDeviceType), jm5IoCService.DeviceType()).Substring(0, 1),
								Count = 1
							};

							if (SingletonSharedData.Instance.JM5Configuration.LoggedIn ?? false)
							{
								if (!String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID1)
								|| !String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID2)
								|| !String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID3))
								{
									if (!String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID1))
									{
										req.ID1 = SingletonSharedData.Instance.JM5Configuration.ID1;
									}

									if (!String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID2))
									{
										req.ID2 = SingletonSharedData.Instance.JM5Configuration.ID2;
									}

									if (!String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.ID3))
									{
										req.ID3 = SingletonSharedData.Instance.JM5Configuration.ID3;
									}

									if (!String.IsNullOrEmpty(SingletonSharedData.Instance.JM5Configuration.Profile))
									{
										req.Profile = SingletonSharedData.Instance.JM5Configuration.Profile;
									}
								}
							}
						}

						string url = "v2/syrevia/fetch";

						string strGetRequestBody = JsonConvert.SerializeObject(req);

						CommsResult result = JM5Comms.JM5Post(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), url, strGetRequestBody, logTag, ref securityCredInfo, true, 5000, true);

						if (securityCredInfo.ReAuthed)
						{
							SecurityCredInfo.SaveAuthInfo(securityCredInfo);
							securityCredInfo.ReAuthed = false;
						}

						if (result.Status == ResultStatus.OKStatusCode)
						{
							string receivedtext = result.Data;

							// An empty body or "[]" means nothing is waiting, so the next fetch
							// waits MinimumDownloadTimeMillis (15000 ms if unset).
							if (String.IsNullOrEmpty(receivedtext) || receivedtext == "[]")
							{
								NextDownloadTime = DateTime.Now.AddMilliseconds(Convert.ToDouble(SingletonSharedData.Instance.Locked_Get(SDIntQ.MinimumDownloadTimeMillis) ?? 15000));

								jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "no data to DL " + TAGID);
							}
							else
							{
								jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "Downloaded " + TAGID);

								NextDownloadTime = DateTime.Now.AddMilliseconds(Convert.ToDouble(SingletonSharedData.Instance.Locked_Get(SDIntQ.MinimumDownloadTimeMillis) ?? 15000));
								// Set before the call because HandleReceivedData may move it to
								// 100 ms ahead after a successful batch.
								HandleReceivedData(receivedtext);
							}
						}
						else
						{
							jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "download error (" + TAGID + ") : " + result.ErrorMsg);
						}

						break;
					}
					catch (Exception e2)
					{
						jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "Get data: " + e2.ToString());

						break;
					}
				}
			}
			catch (Exception e)
			{
				jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + e.Message);
				DAL.LogException("DownloadData()", e);
			}
		}


		/// <summary>
		/// Due times more than 15 minutes ahead are treated as due now, which also caps any
		/// back-off delay at that length. It sends queued records oldest first, then GPS points,
		/// each capped by MaximumUploadsPerLoop (100 if unset), and finally sets the next due time
		/// from the outcome.
		/// </summary>
		private void UploadData()
		{
			DateTime dtuNow = DateTime.Now;

			if (dtuNow.AddMinutes(15) < NextUploadTime)
			{
				NextUploadTime = DateTime.Now;
			}

			if (DateTime.Now < NextUploadTime)
			{
				return;
			}


			bool hasDone = false;
			bool hasError = false;
			int lastId = -1;

			try
			{
				bool connFlag = CheckConnection();

				var maxuploads = SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumUploadsPerLoop) ?? 100;

				while (connFlag && !__CancelCommsThread)
				{
					CommsOut first = DAL.GetFirstCommsOut();

					if (first != null)
					{
						// The head of the queue is unchanged since the last pass, meaning the
						// record was not removed, so sending stops instead of resending it.
						if (lastId == first.Id)
						{
							break;
						}

						lastId = first.Id;


						try
						{
							string url = string.Format("v2/syrevia/data/{0}?type={1}&tenantid={2}&pf={3}",
								WebUtility.UrlEncode(jm5IoCService.UniqueID()),
								first.type,
								WebUtility.UrlEncode((SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID) ?? 0).ToString()),
								Enum.GetName(typeof(PlatformDeviceType), jm5IoCService.DeviceType()).Substring(0, 1));

							if (first.Tries > 0)
							{
								// Sent only after a failed try; for example Tries = 1 adds
								// tries=3.
								url += string.Format("&tries={0}", first.Tries + 2);
							}

							string strPostRequestBody = first.Data;

							// For bodies over 10240 characters a 2-second check call must succeed
							// first; if it fails uploading stops without counting an error.
							if (strPostRequestBody.Length > 10240)
							{

								string checkUrl = string.Format("v2/syrevia/check/{0}",
								WebUtility.UrlEncode(jm5IoCService.UniqueID()));

								CommsResult resfromserviceready = JM5Comms.JM5Get(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), checkUrl, logTag, ref securityCredInfo, true, 2000, true);

								if (securityCredInfo.ReAuthed)
								{
									SecurityCredInfo.SaveAuthInfo(securityCredInfo);
									securityCredInfo.ReAuthed = false;
								}

								if (resfromserviceready.Status != ResultStatus.OKStatusCode)
								{
									break;
								}
							}

							// Timeout scales with size: over 51200 characters 60 s, over 10240
							// characters 30 s, otherwise 10 s. A 20000-character body gets the
							// check call and 30 s.
							int timeout = 10000;
							if (strPostRequestBody.Length > 51200)
							{
								timeout = 60000;
							}
							else if (strPostRequestBody.Length > 10240)
							{
								timeout = 30000;
							}

							CommsResult result = JM5Comms.JM5Post(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), url, strPostRequestBody, logTag, ref securityCredInfo, true, timeout, true);

							if (securityCredInfo.ReAuthed)
							{
								SecurityCredInfo.SaveAuthInfo(securityCredInfo);
								securityCredInfo.ReAuthed = false;
							}

							// Success needs an OK status and a body of exactly "OK"; only then is
							// the record removed.
							if (result.Status == ResultStatus.OKStatusCode && "OK" == result.Data)
							{
								DAL.PopCommsOut(first.Id);

								jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + String.Format("data uploaded [{0}]: {1}", first.Id, TAGID));

								hasDone = true;
							}
							else
							{
								// Only an OK status with another body, or a 400 or 500 response,
								// can expire a record. Other failures such as timeouts stop the
								// loop without raising Tries.
								if ((result.Status == ResultStatus.OKStatusCode && "OK" != result.Data)
									||
									(result.Status == ResultStatus.NotOKStatusCode && (result.StatusCode == HttpStatusCode.BadRequest || result.StatusCode == HttpStatusCode.InternalServerError)))
								{
									int maxuploaderror = SingletonSharedData.Instance.Locked_Get(SDIntQ.ExpireUploadAfterErrorCount) ?? -1;
									int maxuploadmins = SingletonSharedData.Instance.Locked_Get(SDIntQ.ExpireUploadAfterMinutes) ?? -1;
									bool expired = false;
									// Expiry needs both settings present. With max errors 5 and
									// max minutes 60, a record tried 6 times and queued more than
									// 60 minutes before UtcNow expires.
									if (maxuploaderror > -1 && maxuploadmins > -1)
									{
										if (first.Tries > maxuploaderror)
										{
											if (first.Queued.AddMinutes(maxuploadmins) < DateTime.UtcNow)
											{
												expired = true;

												if (first.type.ToLower() == "stuck")
												{
													// am already sending a stuck message and it has failed again 
													// as this means we have genuinely run out of connectivity, we will silently delete these messages
													DAL.LogWarning("STUCK FAILED", "Failed to send stuck message - deleting", LogTo.Debug);
													jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "upload error (" + TAGID + ") : " + result.ErrorMsg);
													DAL.PopCommsOut(first.Id);
													hasDone = true;
												}
												else
												{
													// convert to alert because this upload cannot complete for some reason
													string jsonTransferToStuck = JsonConvert.SerializeObject(first);
													DAL.PopCommsOut(first.Id);
													DAL.AddToQueue("stuck", jsonTransferToStuck, "");

													jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "Converted Upload to Log: upload error (" + TAGID + ") : " + result.ErrorMsg);
												}
											}
										}
									}


									// A record that is not expired gets its try counted and stops
									// this upload round, so one failing record holds back the rest
									// of the queue.
									if (!expired)
									{
										// bad request is problems - stops crazy uploads
										hasError = true;

										DAL.TriedCommsOut(first);

										jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "upload error (" + TAGID + ") : " + result.ErrorMsg);

										break;
									}
								}
								else
								{
									hasError = true;

									jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "upload error (" + TAGID + ") : " + result.ErrorMsg);

									break;
								}
							}
						}
						catch (Exception e2)
						{
							jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "Send data: " + e2.Message);

							break;
						}


						// Expired records fall through to here, so the loop moves on to the next
						// record after one is replaced or dropped.
						maxuploads--;

						if (maxuploads <= 0)
						{
							break;
						}

					}
					else
					{
						break;
					}
				}


				// GPS points get their own cap, reset after the record loop.
				maxuploads = SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumUploadsPerLoop) ?? 100;

				// GPS If any and connection available
				while (connFlag && !__CancelCommsThread)
				{
					if (DAL.CountGpsData() == 0)
					{
						break;
					}

					GpsData gpsFirst = DAL.GetFirstGpsData();

					if (gpsFirst != null)
					{
						try
						{
							string url = string.Format("v2/syrevia/data/{0}?type=gps&tenantid={1}",
								WebUtility.UrlEncode(jm5IoCService.UniqueID()),
								WebUtility.UrlEncode((SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID) ?? 0).ToString()));

							string strPostRequestBody = JsonConvert.SerializeObject(gpsFirst);

							CommsResult result = JM5Comms.JM5Post(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), url, strPostRequestBody, logTag, ref securityCredInfo, true, 5000, true);

							if (securityCredInfo.ReAuthed)
							{
								SecurityCredInfo.SaveAuthInfo(securityCredInfo);
								securityCredInfo.ReAuthed = false;
							}

							if (result.Status == ResultStatus.OKStatusCode && result.Data == "OK")
							{
								DAL.PopGpsData(gpsFirst.Id);

								hasDone = true;
							}
							else
							{
								DAL.TriedGpsData(gpsFirst);

								jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "gps upload error (" + TAGID + ") : " + result.ErrorMsg);

								Console.WriteLine("Comms error: " + result.ErrorMsg);

								break;
							}
						}
						catch (Exception e3)
						{
							jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "Send gps: " + e3.Message);

							break;
						}
					}


					maxuploads--;

					if (maxuploads <= 0)
					{
						break;
					}
				}


			}
			catch (Exception e)
			{
				jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + e.Message);
				DAL.LogException("UploadData()", e);
				hasError = true;
			}

			// Every failing call raises the factor by one, to a maximum of 10.
			if (hasError)
			{
				if (UploadErrorFactor < 10)
				{
					UploadErrorFactor++;
				}
			}

			// After progress the next upload is 100 ms away and the current sleep is cut short;
			// the factor is reset only when nothing failed.
			if (hasDone)
			{
				if (!hasError)
				{
					UploadErrorFactor = 0;
				}

				NextUploadTime = DateTime.Now.AddMilliseconds(Convert.ToDouble(intervalDidSomething));

				commsOverallSleepTilNextCheck = Math.Min(commsOverallSleepTilNextCheck, intervalDidSomething);
			}
			else if (hasError)
			{
				// Back-off is base times 3 times factor: with the 15000 ms default and factor 2
				// that is 90000 ms, and at factor 10 it is 450000 ms.
				double extraDelayMillis = Convert.ToDouble(SingletonSharedData.Instance.Locked_Get(SDLongQ.TotalMillisecondsTmrForBackground) ?? 15000);

				if (UploadErrorFactor > 0)
				{
					extraDelayMillis = extraDelayMillis * 3 * UploadErrorFactor;
				}

				NextUploadTime = DateTime.Now.AddMilliseconds(extraDelayMillis);
			}
			else
			{
				NextUploadTime = DateTime.Now.AddMilliseconds(Convert.ToDouble(SingletonSharedData.Instance.Locked_Get(SDLongQ.TotalMillisecondsTmrForBackground) ?? 15000));
			}
		}










		/// <summary>
		/// Parses one fetch response, a single item or an array of items. Each item is applied,
		/// then acknowledged with a DELETE carrying its AckId, then reported through events.
		/// Version and downloaded-type events fire once after all items. When parsing worked and no
		/// item threw, the next fetch is set 100 ms ahead so a server backlog drains quickly.
		/// </summary>
		private void HandleReceivedData(string receivedtext)
		{
			bool isDownloadsuccessful = false;

			JsonTextReader jn = new JsonTextReader(new StringReader(receivedtext));
			// Dates stay strings so the model loaders parse them themselves.
			jn.DateParseHandling = DateParseHandling.None;

			JToken jIn = JToken.Load(jn);

			List<string> lTypesChanged = new List<string>();

			string jmEntityType = "";
			string jmEntityState = "";
			string entityId = "";
			string alertId = "";
			bool alertWouldShow = false;

			List<string> versionsUpdated = new List<string>();

			if (jIn is JArray)
			{
				isDownloadsuccessful = true;

				for (int index = 0; index < ((JArray)jIn).Count(); index++)
				{
					// The cast happens before the per-item try, so a non-object element throws out
					// of this method to DownloadData's catch.
					JObject j = (JObject)((JArray)jIn)[index];

					try
					{
						// Reset per item so the events raised below describe only this item.
						jmEntityType = "";
						jmEntityState = "";
						entityId = "";
						alertId = "";
						alertWouldShow = false;

						HandleSingleReceivedData(j, ref lTypesChanged, 
							ref jmEntityType, ref jmEntityState, ref entityId, 
							ref alertId, ref alertWouldShow,
							ref versionsUpdated);

						// Reached only when HandleSingleReceivedData returns normally, so an item
						// that throws is never acknowledged; an ack failure is only logged.
						int ackId = ((JToken)j).Value<int>("AckId");

						string urlAck = "v2/syrevia/data/{0}/{1}?tenantid={2}&utcTicks={3}";
						urlAck = string.Format("v2/syrevia/data/{0}/{1}?tenantid={2}&utcTicks={3}",
							WebUtility.UrlEncode(jm5IoCService.UniqueID()), ackId, 
							WebUtility.UrlEncode((SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID) ?? 0).ToString()),
							DateTime.Now.ToUniversalTime().Ticks);
						
						CommsResult ackresult = JM5Comms.JM5Delete(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), urlAck, logTag, ref securityCredInfo, true, 5000, true);

						if (securityCredInfo.ReAuthed)
						{
							SecurityCredInfo.SaveAuthInfo(securityCredInfo);
							securityCredInfo.ReAuthed = false;
						}

						if (ackresult.Status == ResultStatus.OKStatusCode)
						{
							jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + String.Format("ACK {0} ({1})", ackId, TAGID));
						}
						else
						{
							jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "ACK error (" + TAGID + ") : " + ackresult.ErrorMsg);
						}

						if (!String.IsNullOrEmpty(entityId))
						{
							// entityId is set only by thing handling, so version, alert, system
							// and script items raise no entity event.
							JMDBEntityAlert(this, new JMDBEntityAlertEventArgs(entityId, jmEntityType, jmEntityState));

							if (hasXF)
							{
								try
								{
									MessagingCenter.Send(new JMDBEntityAlertEventArgs(entityId, jmEntityType, jmEntityState), "JMDBEntityAlert");
								}
                                catch (Exception e0)
                                {
									hasXF = false;
									jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
								}
							}
						}

						if (!String.IsNullOrEmpty(alertId))
						{
							JMDBAlert(this, new JMDBAlertEventArgs(alertId, alertWouldShow));

							if (hasXF)
							{
								try
								{
									MessagingCenter.Send(new JMDBAlertEventArgs(alertId, alertWouldShow), "JMDBAlert");
								}
                                catch (Exception e0)
                                {
									hasXF = false;
									jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
								}
							}
						}

					}
					catch (Exception e3)
					{
						// Other items in the array are still processed, but the fast follow-up
						// fetch is skipped.
						isDownloadsuccessful = false;

						jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "HandleReceivedData: " + e3.Message);
					}
				}
			}
			else if (jIn is JObject)
			{
				isDownloadsuccessful = true;

				try
				{
					HandleSingleReceivedData((JObject)jIn, ref lTypesChanged, ref jmEntityType, ref jmEntityState, ref entityId, 
						ref alertId, ref alertWouldShow,
						ref versionsUpdated);

					int ackId = jIn.Value<int>("AckId");

					string urlAck = "v2/syrevia/data/{0}/{1}?tenantid={2}&utcTicks={3}";
					urlAck = string.Format("v2/syrevia/data/{0}/{1}?tenantid={2}&utcTicks={3}",
						WebUtility.UrlEncode(jm5IoCService.UniqueID()), ackId,
						WebUtility.UrlEncode((SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID) ?? 0).ToString()),
						DateTime.Now.ToUniversalTime().Ticks);

					CommsResult ackresult = JM5Comms.JM5Delete(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), urlAck, logTag, ref securityCredInfo, true, 5000, true);

					if (securityCredInfo.ReAuthed)
					{
						SecurityCredInfo.SaveAuthInfo(securityCredInfo);
						securityCredInfo.ReAuthed = false;
					}

					if (ackresult.Status == ResultStatus.OKStatusCode)
					{
						jm5IoCService.LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + String.Format("ACK {0} ({1})", ackId, TAGID));
					}
					else
					{
						jm5IoCService.LogW(logTag, DateTime.Now.ToString("d/M H:mm ") + "ACK error (" + TAGID + ") : " + ackresult.ErrorMsg);
					}

					if (!String.IsNullOrEmpty(entityId))
					{
						JMDBEntityAlert(this, new JMDBEntityAlertEventArgs(entityId, jmEntityType, jmEntityState));

						if (hasXF)
						{
							try
							{
								MessagingCenter.Send(new JMDBEntityAlertEventArgs(entityId, jmEntityType, jmEntityState), "JMDBEntityAlert");
							}
							catch (Exception e0)
							{
								hasXF = false;
								jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
							}
						}
					}

					if (!String.IsNullOrEmpty(alertId))
					{
						JMDBAlert(this, new JMDBAlertEventArgs(alertId, alertWouldShow));

						if (hasXF)
						{
							try
							{
								MessagingCenter.Send(new JMDBAlertEventArgs(alertId, alertWouldShow), "JMDBAlert");
							}
							catch (Exception e0)
							{
								hasXF = false;
								jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
							}
						}
					}
				}
				catch (Exception e3)
				{
					isDownloadsuccessful = false;

					jm5IoCService.LogE(logTag, DateTime.Now.ToString("d/M H:mm ") + "HandleReceivedData: " + e3.Message);
				}
			}

			// Each type appears once in these lists, however many items in the batch touched it.
			if (versionsUpdated.Count() > 0)
			{
				_VersionsString = DAL.GetVersionStringFromDB();

				JMVersionsUpdated(this, new JMVersionsUpdatedEventArgs(versionsUpdated.ToArray()));
				if (hasXF)
				{
					try
					{
						MessagingCenter.Send(new JMVersionsUpdatedEventArgs(versionsUpdated.ToArray()), "JMVersionsUpdated");
					}
                    catch (Exception e0)
                    {
						hasXF = false;
						jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
					}
				}
			}

			if (lTypesChanged.Count() > 0)
			{
				JMDownloaded(this, new JMEntitiesDownloadedEventArgs(lTypesChanged.ToArray()));
				if (hasXF)
				{
					try
					{
						MessagingCenter.Send(new JMEntitiesDownloadedEventArgs(lTypesChanged.ToArray()), "JMDownloaded");
					}
                    catch (Exception e0)
                    {
						hasXF = false;
						jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e0.ToString());
					}
				}
			}


			// A response that is neither an array nor an object leaves this false, so the normal
			// download interval applies.
			if (isDownloadsuccessful)
			{
				NextDownloadTime = DateTime.Now.AddMilliseconds(intervalDidSomething);

				commsOverallSleepTilNextCheck = Math.Min(commsOverallSleepTilNextCheck, intervalDidSomething);
			}
		}

		/// <summary>
		/// Applies one received item, chosen by its Type. Versioned settings are deserialised,
		/// stored with their version in the database and shared data, and added once to
		/// versionsUpdated. ALERT stores or removes an alert; DELETE removes a thing; SYSTEM and
		/// SCRIPT run device actions. Any other type is treated as one thing or an array of things.
		/// Results go back through the ref arguments.
		/// </summary>
		public void HandleSingleReceivedData(JObject j, ref List<string> typesChanged, ref string jmType, ref string jmStatus, ref string entityId, 
			ref string alertId, ref bool alertWouldShow,
			ref List<string> versionsUpdated)
		{
			string type = ((JToken)j).Value<string>("Type");

			// Hold versions should be in TENANT order from server, so we can update as we receive them and the device will have the max version numbers recorded at the end.
			if (type == "LISTS")
			{
				try
				{
					TSyncLists ls = j["Message"].ToObject<TSyncLists>();

					string v = ls.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(ls)
					};


					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					ls = null;

					jm5IoCService.LogI(TAGID, "Updated LISTS version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded LISTS version: " + e.ToString());
				}
			}
			else if (type == "BM")
			{
				try
				{
					SYREVIA.Core.Shared.Models.BarcodeMasks.BarcodeMasks b = j["Message"].ToObject<SYREVIA.Core.Shared.Models.BarcodeMasks.BarcodeMasks>();

					string v = b.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(b)
					};


					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					b = null;

					jm5IoCService.LogI(TAGID, "Updated BM (Barcode Masks) version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded Barcode Masks version: " + e.ToString());
				}
			}
			else if (type == "DS")
			{
				try
				{
					SYREVIA.Core.Shared.Models.DynamicScreens.TDynamicScreens ds = SYREVIA.Core.Shared.Models.DynamicScreens.TDynamicScreens.Load(j["Message"]);

					string v = ds.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(ds)
					};

					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					ds = null;

					jm5IoCService.LogI(TAGID, "Updated DS (Dynamic Screens) version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded DS (Dynamic Screens) version: " + e.ToString());
				}
			}
			else if (type == "SS")
			{
				try
				{
					SYREVIA.Core.Shared.Models.TStatusStack ss = SYREVIA.Core.Shared.Models.TStatusStack.Load(j["Message"]);

					string v = ss.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(ss)
					};

					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					ss = null;

					jm5IoCService.LogI(TAGID, "Updated SS (Status Stack) version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded SS (Status Stack) version: " + e.ToString());
				}
			}
			else if (type == "TS")
			{
				try
				{
					SYREVIA.Core.Shared.Models.TThingSettings ts = SYREVIA.Core.Shared.Models.TThingSettings.Load(j["Message"]);

					string v = ts.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(ts)
					};

					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					ts = null;

					jm5IoCService.LogI(TAGID, "Updated TS (Thing Settings) version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded TS (Thing Settings) version: " + e.ToString());
				}
			}
			else if (type == "WS")
			{
				try
				{
					SYREVIA.Core.Shared.Models.TWorkflowSettings ws = SYREVIA.Core.Shared.Models.TWorkflowSettings.Load(j["Message"]);

					string v = ws.version;

					JMVersion jMVersion = new JMVersion
					{
						Name = type,
						Version = v,
						Data = JsonConvert.SerializeObject(ws)
					};

					DAL.UpdateVersionInDB(jMVersion.Name, jMVersion.Version, jMVersion.Data);

					SingletonSharedData.Instance.Locked_SetVersion(jMVersion);

					if (versionsUpdated.IndexOf(type) == -1)
					{
						versionsUpdated.Add(type);
					}

					ws = null;

					jm5IoCService.LogI(TAGID, "Updated WS (Workflow Settings) version");
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded WS (Workflow Settings) version: " + e.ToString());
				}
			}
			else if (type == "ALERT")
			{
				try
				{
					AlertV1 al = JMSerializer.AlertFrom(j["Message"]);

					// An alert whose expiry has passed is removed rather than stored, yet its ID
					// is still reported below.
					if (al.ExpiryUTC < DateTime.UtcNow)
					{
						// lazily clean up the DB

						DAL.RemoveJMAlertFromDB(al.EntityId);
					}
					else
					{
						DAL.UpdateJMAlertInDB(al.EntityId, ((AlertBase)al).Version, al.ExpiryUTC, al.ThingEntityId, JsonConvert.SerializeObject(al));

						// Flags the alert as due to show if its time has already come.
						if (al.TimeUTC <= DateTime.UtcNow)
						{
							alertWouldShow = true;
						}
					}

					alertId = al.EntityId;

					jm5IoCService.LogI(TAGID, "Updated Alert: " + al.EntityId);
				}
				catch (Exception e)
				{
					jm5IoCService.LogE(TAGID, "Error applying downloaded Alert: " + e.ToString());
				}
			}
			else if (type == "DELETE")
			{
				Thing receivedThing = new Thing(j["Message"]);

				if(DAL.RemoveJMAlertsWithThingEntityIDFromDB(receivedThing.EntityId))
				{
					// Marker telling listeners that stored alerts changed without naming one.
					alertId = "DELETED";
				}

				DBThing dbt = DAL.GetDBThingFromDB(receivedThing.EntityId);

				if (dbt != null)
				{
					if (typesChanged.IndexOf(receivedThing.JMType).Equals(-1))
					{
						typesChanged.Add(receivedThing.JMType);
					}

					entityId = receivedThing.EntityId;
					jmType = receivedThing.JMType;
					jmStatus = receivedThing.JMStatus;

					DAL.RemoveDBThingFromDB(receivedThing.EntityId);

					string sound = "";

					if (receivedThing.CustomSound)
					{
						sound = receivedThing.Sound;
					}
					else
					{
						sound = "deletejob";
					}

					// Plays the thing's own sound or "deletejob", unless a sound played in the
					// last 5 seconds.
					if (!String.IsNullOrEmpty(sound) && DateTime.Now >= NextMediaSoundAllowed)
					{
						NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
						jm5IoCService.PlaySound(sound);
					}
				}
			}
			else if (type == "SYSTEM")
			{
				entityId = "";
				jmStatus = "";
				jmType = "";

				// A "DEBUG" action moves the debug log into the outbound queue.
				if ((string)j["Message"]["a"] == "DEBUG")
				{
					DAL.MoveDebugToQueue();
				}
			}
			else if (type == "SCRIPT")
			{
				entityId = "";
				jmStatus = "";
				jmType = "";

				// The script runs with no thing and a fixed item dictionary; the notify event
				// fires only if the script did not throw.
				TServerScript serverScript = j["Message"].ToObject<TServerScript>();

				if(serverScript != null)
				{
					if(serverScript.Script != null &&  serverScript.Script.Count() > 0)
					{
						Thing thing = null;
						Dictionary<string, string> itemDict = new Dictionary<string, string>();
						itemDict["METHOD"] = "HandleSingleReceivedData()";
						itemDict["THINGCOUNT"] = "1";
						itemDict["THINGINDEX"] = "1";
						itemDict["MULTI"] = "False";
						
						try
						{
							JMDeviceScripter.RunScript(serverScript.Script.ToList(), ref itemDict, ref thing);

							if (!String.IsNullOrEmpty(serverScript.NotifyReference))
							{
								JMNotify(this, new JMNotifyEventArgs("SCRIPT", serverScript.NotifyReference));
								if (hasXF)
								{
									try
									{
										MessagingCenter.Send(new JMNotifyEventArgs("SCRIPT", serverScript.NotifyReference), "JMNotify");
									}
                                    catch (Exception e)
                                    {
										hasXF = false;
										jm5IoCService.LogW(logTag, "Service without Xamarin.Forms.Init()\r\n" + e.ToString());
									}
								}
							}
						}
						catch (Exception ex)
						{
							DAL.LogException("HandleSingleReceivedData()", ex);
							jm5IoCService.LogE(logTag, "HandleSingleReceivedData() - " + ex.Message);
						}
					}
				}
			}
			else
			{
				// An array of things is handled one by one, each overwriting the ref outputs, so
				// the caller sees the last thing's details.
				JToken thingToken = j["Message"];

				if (thingToken is JArray)
				{
					for (int index = 0; index < ((JArray)thingToken).Count(); index++)
					{
						JObject o = (JObject)((JArray)thingToken)[index];
						HandleSingleThing(o, ref typesChanged, ref jmType, ref jmStatus, ref entityId, ref alertId, ref alertWouldShow, ref versionsUpdated);
					}

					return;
				}


				HandleSingleThing(thingToken, ref typesChanged, ref jmType, ref jmStatus, ref entityId, ref alertId, ref alertWouldShow, ref versionsUpdated);
			}
		}

		/// <summary>
		/// Applies one thing. It is dropped with a warning when no TS settings exist yet, though
		/// the caller still acknowledges it. A DELETE status removes it; a known thing has its
		/// status merged with the stored one and its local data kept; a new thing enters with a
		/// status computed from an empty current status. The matching script runs and a throttled
		/// sound plays. Every path past the TS check reports the thing's type, ID and status.
		/// </summary>
		private void HandleSingleThing(JToken jtMessage, ref List<string> typesChanged, ref string jmType, ref string jmStatus, ref string entityId,
			ref string alertId, ref bool alertWouldShow,
			ref List<string> versionsUpdated)
		{
			Thing receivedThing = new Thing(jtMessage);

			if (!SingletonSharedData.Instance.Locked_HasVersion("TS"))
			{
				DAL.LogWarning("DATA", "Received 'Thing' (" + receivedThing.EntityId + ") but dont have ThingSettings yet. Deleting silently", LogTo.Both);
				return;
			}

			DBThing currThing = DAL.GetDBThingFromDB(receivedThing.EntityId);

			// The status test ignores case, so "delete" also removes.
			if (receivedThing.JMStatus.ToUpper() == "DELETE")
			{

				if (DAL.RemoveJMAlertsWithThingEntityIDFromDB(receivedThing.EntityId))
				{
					alertId = "DELETED";
				}

				if (currThing != null)
				{
					if (typesChanged.IndexOf(receivedThing.JMType).Equals(-1))
					{
						typesChanged.Add(receivedThing.JMType);
					}

					entityId = receivedThing.EntityId;
					jmType = receivedThing.JMType;
					jmStatus = receivedThing.JMStatus;

					DAL.RemoveDBThingFromDB(receivedThing.EntityId);

					string sound = "";

					if (receivedThing.CustomSound)
					{
						sound = receivedThing.Sound;
					}
					else
					{
						sound = SingletonSharedData.Instance.ThingSettings.Sound_For(receivedThing.JMType, ThingSettingsArrivalType.Gone);
					}

					if (!String.IsNullOrEmpty(sound) && DateTime.Now >= NextMediaSoundAllowed)
					{
						NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
						jm5IoCService.PlaySound(sound);
					}
				}
				else
				{
					string sound = "";

					if (receivedThing.CustomSound)
					{
						sound = receivedThing.Sound;
					}
					else
					{
						sound = SingletonSharedData.Instance.ThingSettings.Sound_For(receivedThing.JMType, ThingSettingsArrivalType.Gone);
					}

					if (!String.IsNullOrEmpty(sound) && DateTime.Now >= NextMediaSoundAllowed)
					{
						NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
						jm5IoCService.PlaySound(sound);
					}
				}
			}
			else if (currThing != null)
			{
				// Final status comes from ThingSettings given the stored and received statuses,
				// and the script and sound follow from it: BecameDeallocated if it is in the
				// type's deallocated list, else BecameAllocated.
				receivedThing.JMStatus = SingletonSharedData.Instance.ThingSettings.AppropriateStatus_For(receivedThing.JMType, currThing.JMStatus, receivedThing.JMStatus);

				receivedThing.UseLocalDataFromDBThing(currThing);

				List<string> lscr = SingletonSharedData.Instance.ThingSettings.Script_For(receivedThing.JMType, SingletonSharedData.Instance.ThingSettings.DeallocatedStatuses_For(receivedThing.JMType).Contains(receivedThing.JMStatus) ? ThingSettingsArrivalType.BecameDeallocated : ThingSettingsArrivalType.BecameAllocated);
				if (lscr != null && lscr.Count > 0)
				{
					Dictionary<string, string> itemDict = new Dictionary<string, string>();
					itemDict["METHOD"] = "HandleSingleReceivedData()";
					itemDict["THINGCOUNT"] = "1";
					itemDict["THINGINDEX"] = "1";
					itemDict["MULTI"] = "False";
					
					try
					{
						JMDeviceScripter.RunScript(lscr, ref itemDict, ref receivedThing);
					}
					catch (Exception ex)
					{
						DAL.LogException("HandleSingleReceivedData()", ex);
						jm5IoCService.LogE(logTag, "HandleSingleReceivedData() - " + ex.Message);
					}
				}

				// Stored after the script runs, so any changes the script made to the thing are
				// saved.
				DAL.UpdateThingInDB(receivedThing.EntityId, receivedThing);

				String sound2 = "";

				if (receivedThing.CustomSound)
				{
					sound2 = receivedThing.Sound;
				}
				else
				{
					sound2 = SingletonSharedData.Instance.ThingSettings.Sound_For(receivedThing.JMType, SingletonSharedData.Instance.ThingSettings.DeallocatedStatuses_For(receivedThing.JMType).Contains(receivedThing.JMStatus) ? ThingSettingsArrivalType.BecameDeallocated : ThingSettingsArrivalType.BecameAllocated);
				}

				if (!String.IsNullOrEmpty(sound2) && DateTime.Now >= NextMediaSoundAllowed)
				{
					NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
					jm5IoCService.PlaySound(sound2);
				}
			}
			else
			{
				receivedThing.JMStatus = SingletonSharedData.Instance.ThingSettings.AppropriateStatus_For(receivedThing.JMType, "", receivedThing.JMStatus);

				// Same choice as for a known thing, except that a thing new to the device uses
				// EnterDevice instead of BecameAllocated.
				List<string> lscr = SingletonSharedData.Instance.ThingSettings.Script_For(receivedThing.JMType, SingletonSharedData.Instance.ThingSettings.DeallocatedStatuses_For(receivedThing.JMType).Contains(receivedThing.JMStatus) ? ThingSettingsArrivalType.BecameDeallocated : ThingSettingsArrivalType.EnterDevice);
				if (lscr != null && lscr.Count > 0)
				{
					Dictionary<string, string> itemDict = new Dictionary<string, string>();
					itemDict["METHOD"] = "HandleSingleReceivedData()";
					itemDict["THINGCOUNT"] = "1";
					itemDict["THINGINDEX"] = "1";
					itemDict["MULTI"] = "False";
					
					try
					{
						JMDeviceScripter.RunScript(lscr, ref itemDict, ref receivedThing);
					}
					catch (Exception ex)
					{
						DAL.LogException("HandleSingleReceivedData()", ex);
						jm5IoCService.LogE(logTag, "HandleSingleReceivedData() - " + ex.Message);
					}
				}

				DAL.AddThingToDB(receivedThing);

				string sound3 = "";

				if (receivedThing.CustomSound)
				{
					sound3 = receivedThing.Sound;
				}
				else
				{
					sound3 = SingletonSharedData.Instance.ThingSettings.Sound_For(receivedThing.JMType, SingletonSharedData.Instance.ThingSettings.DeallocatedStatuses_For(receivedThing.JMType).Contains(receivedThing.JMStatus) ? ThingSettingsArrivalType.BecameDeallocated : ThingSettingsArrivalType.EnterDevice);
				}

				if (!String.IsNullOrEmpty(sound3) && DateTime.Now >= NextMediaSoundAllowed)
				{
					NextMediaSoundAllowed = DateTime.Now.AddSeconds(5);
					jm5IoCService.PlaySound(sound3);
				}
			}

			if (typesChanged.IndexOf(receivedThing.JMType).Equals(-1))
			{
				typesChanged.Add(receivedThing.JMType);
			}

			entityId = receivedThing.EntityId;
			jmType = receivedThing.JMType;
			jmStatus = receivedThing.JMStatus;
		}

		/// <summary>
		/// Returns false on any exception, logging the exception text as the status message.
		/// </summary>
		private bool CheckConnection()
		{
			bool retResult = false;

			try
			{
				string connectStatus = "";
				retResult = jm5IoCService.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out connectStatus);

				LogConnectionStatus(retResult, connectStatus);
			}
			catch (Exception e)
			{
				jm5IoCService.LogE(logTag, e.ToString());
				retResult = false;

				LogConnectionStatus(retResult, e.ToString());
			}

			return retResult;
		}

		/// <summary>
		/// Reports connectivity only when its state changes; the first call always reports, using
		/// the initial online or offline state. Each change is queued as a "C" state and logged,
		/// and state values 0 and 1 also add a timed comms error to shared data.
		/// </summary>
		private void LogConnectionStatus(bool isOnline, String debugMsg)
		{
			int currentState = lastConnectionState == null ? (isOnline ? SYREVIA.Core.Shared.Constants.CommsState_InitialOnline : SYREVIA.Core.Shared.Constants.CommsState_InitialOffline) : (isOnline ? SYREVIA.Core.Shared.Constants.CommsState_Online : SYREVIA.Core.Shared.Constants.CommsState_Offline);

			if (currentState != lastConnectionState)
			{
				string debugMessage = lastConnectionState == null ? (isOnline ? "ONLINE (START)" + (String.IsNullOrEmpty(debugMsg) ? "" : ": " + debugMsg) : "OFFLINE (START)" + (String.IsNullOrEmpty(debugMsg) ? "" : ": " + debugMsg)) : (isOnline ? "ONLINE (CHANGE)" + (String.IsNullOrEmpty(debugMsg) ? "" : ": " + debugMsg) : "OFFLINE (CHANGE)" + (String.IsNullOrEmpty(debugMsg) ? "" : ": " + debugMsg));

				DAL.LogStateToQueue("C", currentState);
				DAL.LogInformation("ConnectionStatus", debugMessage, LogTo.Normal);

				if (currentState == 0 || currentState == 1)
				{
					SingletonSharedData.Instance.Locked_AddCommsError(DateTime.Now, debugMessage);
				}
			}

			lastConnectionStatus = isOnline;
			lastConnectionState = currentState;
		}
	}
}
