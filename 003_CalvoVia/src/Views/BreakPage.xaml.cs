/*
 * Runs a break timer screen with three stages: buttons to start a break, a running break, and a
 * finished break. The start options come from the login profile: one plain Start button, or up to
 * three buttons for custom break lengths. DisplayProfileUI reads the profile and
 * StartBreak/StopBreak move breakDisplayStage through NotStarted, Manual or Deadline, then
 * Finished. DoTimer works out the elapsed time from the wall clock and can end a Deadline break by
 * itself. Break start and auto-stop times are kept as shared DB values. Start and end messages are
 * queued, and the page closes only through OnJM5FormClose.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using ZXing.Net.Mobile.Forms;
using Newtonsoft.Json;
using CalvoVia.IoC;
using SYREVIA.Core.Shared;

namespace CalvoVia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BreakPage : JMBasePage
	{
		static string logTag = "SYREVIA";
		/// <summary>
		/// Click debounce time checked by CanClick; each handler pushes it 10 seconds ahead while
		/// it works, then sets the real cooldown.
		/// </summary>
		protected DateTime NextButtonClickTime;
		protected DateTime NextMinorClickTime;

		public event JM5FormResultEventHandler OnJM5FormClose;

		/// <summary>
		/// Pairs of (minutes, button label), rebuilt from the profile on every DisplayProfileUI
		/// call; only the first three entries get a button.
		/// </summary>
		List<Tuple<int, string>> customBreakPeriods = new List<Tuple<int, string>>();
		/// <summary>
		/// -1 means the plain Start button; 0 to 2 map to buttonStart1 to buttonStart3.
		/// </summary>
		int customPeriodIndex = -1;
		/// <summary>
		/// DateTime.MinValue means the break has no deadline, which StartBreak uses to choose
		/// Manual over Deadline.
		/// </summary>
		DateTime customEndTime = DateTime.MinValue;

		DateTime breakStartTime = DateTime.Now;
		/// <summary>
		/// Elapsed break time, recomputed on each timer tick; StopBreak compares it against the
		/// minimum break length.
		/// </summary>
		TimeSpan CurrentTime = new TimeSpan(0, 0, 0, 0);
		private BreakDisplayStage breakDisplayStage;
		private bool useBreakAlerts;
		private bool preventEarlyBreakExit;
		/// <summary>
		/// Formats as a literal colon plus two-digit seconds, so an elapsed time of 1:02:07 gives
		/// ":07".
		/// </summary>
		public string CurrentDisplaySeconds { get => CurrentTime.ToString(@"\:ss"); }

		public BreakPage()
		{
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
			// In the designer the page stops here, before any logging, subscriptions or profile
			// reads.
			if (DesignTimeHelper.DesignModeOn)
			{
				return;
			}

            OnOrientationChanged += DeviceRotated;

			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "DynamicScreenActivity OnCreate called");

			// Unlike the other subscriptions, this one is made once per page rather than in
			// OnAppearing, and OnDisappearing does not remove it.
			MessagingCenter.Subscribe<EmptyMessageObject>(this, "BURNCRUMPET", (args) =>
			{
				if (stackCrumpet.IsVisible)
				{
					lblCrumpet.Text = "";
					stackCrumpet.IsVisible = false;
				}
			});

			DisplayProfileUI();

			TimerInterval = 500;
		}

		private void DeviceRotated(object s, PageOrientationEventArgs e)
		{
			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "BreakPage:DeviceRotated - " + e.Orientation.ToString());
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();

			lock (SingletonSharedData.Instance.lockConfig)
			{
				SingletonSharedData.Instance.CurrentScreen = StatusStackHelper.JMScreenTypes.Break;   // the COMMS thread keeps quiet about breaks while a break runs here
			}

			// Elapsed time comes from breakStartTime and not from counting ticks, so pausing
			// during sleep loses no break time; the labels catch up on the next tick.
			MessagingCenter.Subscribe<App>(this, "App_OnSleep", (sender) =>
			{
				// Handle when your app sleeps
				PauseTimer();
			});

			MessagingCenter.Subscribe<App>(this, "App_OnResume", (sender) =>
			{
				// Handle when your app resumes
				ResumeTimer();
			});

			// Script changes that affect breaks reload the profile settings; the reload is posted
			// to the main thread because it changes button visibility.
			MessagingCenter.Subscribe<JMNotifyEventArgs>(this, "JMNotify", (args) =>
			{
				DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage: JMNotify received: " + (args.NotifyType + "," + args.Reference));

				if (args.NotifyType == "SCRIPT"
				    && (args.Reference == "BREAK" || args.Reference == "COUNTDOWN" || args.Reference == "ACTIONS"))
				{
					if (__screenClosing)
					{
						return;
					}

					Device.BeginInvokeOnMainThread(() =>
					{
						DisplayProfileUI();
					});
				}
			});

			MessagingCenter.Subscribe<CrumpetMessage>(this, "CRUMPET", (crumpet) =>
			{
				lblCrumpet.Text = crumpet.Text;
				stackCrumpet.IsVisible = true;
			});


			// Restarts the timer that OnDisappearing paused, without waiting a full interval.
			ResumeTimerAndRunASAP();
		}

		protected override void OnDisappearing()
		{
			// Removes the four subscriptions made in OnAppearing, so a page that appears again
			// does not handle each message twice.
			MessagingCenter.Unsubscribe<JMNotifyEventArgs>(this, "JMNotify");
			MessagingCenter.Unsubscribe<CrumpetMessage>(this, "CRUMPET");
			MessagingCenter.Unsubscribe<App>(this, "App_OnSleep");
			MessagingCenter.Unsubscribe<App>(this, "App_OnResume");
			PauseTimer();
			base.OnDisappearing();
		}
		protected void OnBackImageButtonPressed(object sender, EventArgs e)
		{
			OnBackButtonPressed();
		}

		/// <summary>
		/// A running break (Manual or Deadline) swallows Back by returning true. Closing only
		/// happens before a break starts or after it ends. Setting
		/// PreventTimerAndScreenTransitionButtonClicks first blocks further clicks and makes
		/// DoTimer return false. If no close handler is attached, an exception is thrown.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "BreakPage:OnBackButtonPressed()");

			if (breakDisplayStage == BreakDisplayStage.NotStarted || breakDisplayStage == BreakDisplayStage.Finished)
			{
				if (PreventTimerAndScreenTransitionButtonClicks)
				{
					return true;
				}

				if (OnJM5FormClose != null)
				{
					PreventTimerAndScreenTransitionButtonClicks = true;

					OnJM5FormClose(this, new JM5FormResultEventArgs()
					{
						FromProcess = JMProcess.Break,
						BackFlowType = SYREVIA.Core.Shared.Models.StatusStackBackFlowType.ScreenstackWithoutWorkflow,
						ResultIsOK = false,
					});

					return true;
				}
				throw new ApplicationException("BreakPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
			}
			return true;
		}

		/// <summary>
		/// Resets useBreakAlerts and the period list before reading, so a missing WorkflowSettings
		/// or profile leaves alerts off and just the plain Start button. preventEarlyBreakExit is
		/// only set when a profile is found, so otherwise it keeps its last value.
		/// </summary>
		void DisplayProfileUI()
		{
			if (__screenClosing)
			{
				return;
			}

			lock (SingletonSharedData.Instance.lockVersions)
			{
				useBreakAlerts = false;
				customBreakPeriods.Clear();
				if (SingletonSharedData.Instance.WorkflowSettings != null)
				{
					var profile = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
					if (profile != null)
					{
						useBreakAlerts = profile.UseBreakAlerts;
                        if (profile.CustomBreakMinutes != null)
						{
							if (profile.CustomBreakMinutes.Length > 0)
							{
								for (int i = 0; i < profile.CustomBreakMinutes.Length; i++)
								{
									// CustomBreakPeriodTexts is read at the same index as
									// CustomBreakMinutes, so it must be at least as long.
									customBreakPeriods.Add(new Tuple<int, string>(profile.CustomBreakMinutes[i], profile.CustomBreakPeriodTexts[i]));
								}
							}
						}

						preventEarlyBreakExit = profile.PreventEarlyBreakExit;
					}
				}
			}

			// Buttons are only rebuilt before a break starts, so a reload during a running break
			// changes settings but not the visible controls. For example, two custom periods show
			// buttonStart1 and buttonStart2 and hide buttonStart3.
			if (breakDisplayStage == BreakDisplayStage.NotStarted)
			{
				if (customBreakPeriods.Count == 0)
				{
					buttonStart.IsVisible = true;
					buttonStart1.IsVisible = false;
					buttonStart2.IsVisible = false;
					buttonStart3.IsVisible = false;
					buttonStop.IsVisible = false;
					buttonReturn.IsVisible = false;
				}
				else
				{
					buttonStart.IsVisible = false;
					buttonStart1.IsVisible = false;
					buttonStart2.IsVisible = false;
					buttonStart3.IsVisible = false;
					if (customBreakPeriods.Count > 0)
					{
						buttonStart1.Text = customBreakPeriods[0].Item2;
						buttonStart1.IsVisible = true;
					}
					if (customBreakPeriods.Count > 1)
					{
						buttonStart2.Text = customBreakPeriods[1].Item2;
						buttonStart2.IsVisible = true;
					}
					if (customBreakPeriods.Count > 2)
					{
						buttonStart3.Text = customBreakPeriods[2].Item2;
						buttonStart3.IsVisible = true;
					}
				}
				buttonStop.IsVisible = false;
				buttonReturn.IsVisible = false;
			}
		}

		/// <summary>
		/// The labels are updated only when their text has changed, which avoids posting a
		/// main-thread update on every tick. Returning false once the screen is closing, or a close
		/// has begun, stops the timer.
		/// </summary>
		protected override bool DoTimer()
		{
			try
			{
				if (breakDisplayStage == BreakDisplayStage.Manual || breakDisplayStage == BreakDisplayStage.Deadline)
				{
					CurrentTime = DateTime.Now.Subtract(breakStartTime);
					var currentDisplayTime = CurrentTime.ToString(@"hh\:mm");
					if (currentDisplayTime != labelTime.Text || CurrentDisplaySeconds != labelSeconds.Text)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							labelTime.Text = currentDisplayTime;
							labelSeconds.Text = CurrentDisplaySeconds;
						});
					}
					if (breakDisplayStage == BreakDisplayStage.Deadline)
					{
						if (DateTime.Now > customEndTime)
						{
							// On DeviceTypeMS the break ends 5 seconds after the deadline rather
							// than right at it. For a 10:30:00 deadline that is after 10:30:05; on
							// other devices it is after 10:30:00.
							bool okayToEndBreak = IoC.ContainerConfig.DeviceType != SYREVIA.Core.Shared.PlatformDeviceType.DeviceTypeMS
                                || DateTime.Now > customEndTime.AddSeconds(5);

							if (okayToEndBreak)
							{
								var breakAutoStop = SingletonSharedData.Instance.Locked_GetDBValue("breakautostop");
								// The automatic finish only happens when the stored
								// "breakautostop" value is null or empty. While it holds a value,
								// the break keeps counting past the deadline.
								if (string.IsNullOrEmpty(breakAutoStop))
								{
									Device.BeginInvokeOnMainThread(() =>
									{
										breakDisplayStage = BreakDisplayStage.Finished;
										buttonStart.IsVisible = false;
										buttonStart1.IsVisible = false;
										buttonStart2.IsVisible = false;
										buttonStart3.IsVisible = false;
										buttonStop.IsVisible = false;
										buttonReturn.IsVisible = true;
										// The stage is already Finished at this point, so this
										// call goes on to raise OnJM5FormClose.
										OnBackButtonPressed();
									});
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and the method still returns below, so one failed tick
				// does not stop the timer.
				DAL.LogException("SharedListPage: DoTimer()", ex);
			}

			return !__screenClosing && !PreventTimerAndScreenTransitionButtonClicks;
		}
		protected void buttonStart_Clicked(object sender, EventArgs e)
		{
			if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
			{
				return;
			}

			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}

			NextButtonClickTime = DateTime.Now.AddSeconds(10);
			try
			{
				customPeriodIndex = -1;
				StartBreak();
			}
			finally
			{
				// After the work, the cooldown is 5 seconds if a close has started and 1 second
				// otherwise.
				NextButtonClickTime = DateTime.Now.AddSeconds((__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
						? 5 : 1);
			}
		}
		protected void buttonStartX_Clicked(object sender, EventArgs e)
		{
			if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
			{
				return;
			}

			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}

			NextButtonClickTime = DateTime.Now.AddSeconds(10);
			try
			{
				// A sender that matches none of the three buttons leaves -1, which starts a plain
				// break with no deadline.
				int i = -1;
				if (sender == buttonStart1)
				{
					i = 0;
				}
				else if (sender == buttonStart2)
				{
					i = 1;
				}
				else if (sender == buttonStart3)
				{
					i = 2;
				}

				customPeriodIndex = i;
				StartBreak();
			}
			finally
			{
				NextButtonClickTime = DateTime.Now.AddSeconds((__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
						? 5 : 1);
			}
		}
		protected void buttonStop_Clicked(object sender, EventArgs e)
		{
			if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
			{
				return;
			}

			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}

			NextButtonClickTime = DateTime.Now.AddSeconds(10);
			try
			{
				StopBreak();
			}
			finally
			{
				NextButtonClickTime = DateTime.Now.AddSeconds((__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
						? 5 : 1);
			}
		}
		protected void buttonReturn_Clicked(object sender, EventArgs e)
		{
			if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks)
			{
				return;
			}

			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}

			// Only a 2 second cooldown is set before closing, with no try/finally reset.
			NextButtonClickTime = DateTime.Now.AddSeconds(2);
			OnBackButtonPressed();
		}

		/// <summary>
		/// Each start records a fresh start time and resets both labels. It hides every start and
		/// Return button, and shows Stop unless the profile forbids leaving a break early.
		/// </summary>
		void StartBreak()
		{
			breakStartTime = DateTime.Now;

			labelTime.Text = "00:00";
			labelSeconds.Text = "00";

			int breakAlertMinimumMinutes = 0;
			
			buttonStart.IsVisible = false;
			buttonStart1.IsVisible = false;
			buttonStart2.IsVisible = false;
			buttonStart3.IsVisible = false;
			buttonReturn.IsVisible = false;
			buttonStop.IsVisible = !preventEarlyBreakExit;

			if (customPeriodIndex != -1)
			{
				// A 15-minute period started at 10:00 sets the deadline to 10:15.
				customEndTime = DateTime.Now.AddMinutes(customBreakPeriods[customPeriodIndex].Item1);
				buttonStop.Text = string.Format("Stop {0} Break", customBreakPeriods[customPeriodIndex].Item2);
				buttonStop.IsVisible = !preventEarlyBreakExit;
			}
			else
			{
				customEndTime = DateTime.MinValue;
				buttonStop.Text = "Stop Break";
				buttonStop.IsVisible = !preventEarlyBreakExit;
			}

			if (useBreakAlerts)
			{
				string IDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
				breakAlertMinimumMinutes = AlertHelper.GetBreakMinimumMinutesBeforeUnlock(IDs);

				// Example wording: 1 gives "1 minute", 30 gives "30 minutes", and 0 or less clears
				// the warning.
				labelWarning.Text = breakAlertMinimumMinutes > 0
					? string.Format("Exiting the break before {0} minute{1} may invalidate the break, and may put you at risk of violating Fatigue Management rules",
									breakAlertMinimumMinutes, breakAlertMinimumMinutes == 1 ? "" : "s")
					: "";
			}
			else
			{
				labelWarning.Text = "";
			}

			// Saves the deadline as "dd-MMM-yyyy HH:mm:ss.fff", or an empty value for a manual
			// break, and picks the stage that DoTimer acts on.
			if (customEndTime != DateTime.MinValue)
			{
				SingletonSharedData.Instance.Locked_SetDBValue("breakautostop", customEndTime.ToString("dd-MMM-yyyy HH:mm:ss.fff"));
				breakDisplayStage = BreakDisplayStage.Deadline;
			}
			else
			{
				SingletonSharedData.Instance.Locked_SetDBValue("breakautostop", "");
				breakDisplayStage = BreakDisplayStage.Manual;
			}

			AlertHelper.QueueBreakMessage("breakstart",
											"OK",
											"",
											"Unavailable",
											DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
											DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
											Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), IoC.ContainerConfig.DeviceType));

			SingletonSharedData.Instance.Locked_SetDBValue("breakstart", breakStartTime.ToString("dd-MMM-yyyy HH:mm:ss.fff"));

			// Starts ticking at once so the labels change from their reset values straight away.
			ResumeTimerAndRunASAP();
		}

		void StopBreak()
		{
			// Setting Finished first stops DoTimer from updating the labels or checking the
			// deadline for this break.
			breakDisplayStage = BreakDisplayStage.Finished;
			AlertHelper.QueueBreakMessage("breakend", "", "", "",
											DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), 
											DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
											Enum.GetName(typeof(SYREVIA.Core.Shared.PlatformDeviceType), IoC.ContainerConfig.DeviceType));
			SingletonSharedData.Instance.Locked_SetDBValue("breakstart", "");

			if (useBreakAlerts)
			{
				breakDisplayStage = BreakDisplayStage.Finished;
				var IDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
				var minBreakMins = AlertHelper.GetBreakMinimumMinutesBeforeUnlock(IDs);
				// The break info and auto-stop value are cleared only if there is no minimum or
				// the elapsed time is past it. With a 30-minute minimum, stopping at 29:59 keeps
				// them, while 30:01 clears them. Without break alerts, this method leaves
				// "breakautostop" as it was.
				if (minBreakMins == 0 || this.CurrentTime > new TimeSpan(0, 0, minBreakMins, 0))
				{
					AlertHelper.ClearBreakInfo(IDs);
					SingletonSharedData.Instance.Locked_SetDBValue("breakautostop", "");
				}
			}

				// Once finished, only Return stays visible, and it closes the page through
				// OnBackButtonPressed.
				buttonStart.IsVisible = false;
				buttonStart1.IsVisible = false;
				buttonStart2.IsVisible = false;
				buttonStart3.IsVisible = false;
				buttonStop.IsVisible = false;
				buttonReturn.IsVisible = true;
		}
	}
}
