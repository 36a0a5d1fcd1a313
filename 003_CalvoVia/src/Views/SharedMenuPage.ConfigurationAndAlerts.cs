/*
 * Downloads the device configuration, keeps the break and GPS alerts up to date, and builds the
 * menu rows for the signed-in profile. SilentlyDownloadSettingsIfNew schedules the next check and
 * tests connectivity. StartTryLoadConfiguration locks the menu and shows the animation, then
 * DownloadConfig_Async fetches, checks and applies the configuration on a background task. It ends
 * in OnConfigDownloadSuccess, OnConfigDownloadFailure or OnConfigDownloadSilentlyEnd, and each of
 * these goes back to the main thread to hide the animation and unlock the menu. After a successful
 * download, CheckImportantBlockingAlerts runs the break check and then the GPS check. Those checks
 * read the RequireGPS and UseBreakAlerts flags that DisplayProfileUI sets, and they share
 * popupAlert, AlertCurrentlyDisplayed and _NextAlertCheckTime with the rest of the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autofac;
using SYREVIA.ScriptLibrary;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CalvoVia.Views
{
	public partial class SharedMenuPage : JMBasePage
    {
        /// <summary>
        /// Entry point for the periodic configuration check. The download only starts when the API
        /// base URI answers the connectivity test; otherwise only the retry time is changed.
        /// </summary>
        public async void SilentlyDownloadSettingsIfNew()
        {
            // Both parts stay empty when no configuration exists yet. If the connectivity test
            // still passes, DownloadConfig_Async rejects the empty URL as invalid and reports a
            // failure alert.
            string configURL = "";
            string endPortion = "";

            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                configURL = SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri);
                // The current version hash is URL-encoded and sent with the device id. A
                // NotModified reply is handled in DownloadConfig_Async as a quiet finish with no
                // alert.
                endPortion = $"v2/syrevia/get?deviceId={DependencyService.Get<IDS_SYREVIA>().UniqueID()}&hash={WebUtility.UrlEncode(SingletonSharedData.Instance.Locked_Get(SDString.VersionHash))}";
            }


            lock (SingletonSharedData.Instance.lockConfig)
            {
                // The next check time is pushed an hour ahead before the connectivity test, so a
                // check that is in progress is not repeated. Only the offline branch below
                // shortens it.
                SingletonSharedData.Instance.NextConfigCheckTime = DateTime.Now.AddHours(1);
            }

            IJM5Service jM5Service = ContainerConfig.Container.Resolve<IJM5Service>();
            string strErrorCode = "";
            if (jM5Service.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out strErrorCode))
            {
                StartTryLoadConfiguration(configURL, endPortion);
            }
            else
            {
                lock (SingletonSharedData.Instance.lockConfig)
                {
                    // When offline, the retry is brought forward to one minute instead of waiting
                    // the full hour set above.
                    SingletonSharedData.Instance.NextConfigCheckTime = DateTime.Now.AddMinutes(1);
                }
            }
        }

        /// <summary>
        /// Posts to the main thread because the download handlers call it from the background task.
        /// An exception from StopAnimation is logged under dbgTitle, and stackAnimation is still
        /// hidden because that line is outside the try block.
        /// </summary>
        private void StopAllAnimations(string dbgTitle)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				try
				{
					if (animationView != null)
					{
						animationView.StopAnimation();
					}
				}
				catch (Exception e)
				{
					DAL.LogException(dbgTitle, e);
				}
				stackAnimation.IsVisible = false;
			});
		}
		/// <summary>
		/// Runs on the main thread. It disables the scroll layout so menu rows cannot be tapped
		/// during a download. Each of the three outcome handlers enables it again, so any new exit
		/// path from DownloadConfig_Async must call one of them.
		/// </summary>
		private void StartTryLoadConfiguration(string configUrl,string endportion)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				layout_scroll_sharedmenu.IsEnabled = false;
				try
				{
					stackAnimation.IsVisible = true;
					if (animationView != null)
					{
						animationView.PlayAnimation();
					}
				}
				catch (Exception ee)
				{
					DAL.LogException("SharedMenuPage:StartTryLoadConfiguration", ee);
				}
				// Called from the main thread, but DownloadConfig_Async does its network and
				// parsing work inside Task.Run, so the UI is not held up.
				DownloadConfig_Async(configUrl, endportion);
			});
		}

		/// <summary>
		/// Handles the result after the new configuration has been applied. It restarts the
		/// background services and re-checks the blocking alerts, because the applied configuration
		/// may change the profile's break or GPS rules.
		/// </summary>
		private void OnConfigDownloadSuccess()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				StopAllAnimations("LoginPage:OnConfigDownloadSuccess");
				lblBottomStatus.Text = "";
				layout_scroll_sharedmenu.IsEnabled = true;
					
					DependencyService.Get<IDS_ServicesControl>().StartServices();
					// The configuration-changed, download and upload requests are sent only when
					// the location service reports that it is bound. StartServices runs either
					// way.
					if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
					{
						DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);
						DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired(false);
						DependencyService.Get<IDS_ServicesControl>().DownloadNowRequested();
						DependencyService.Get<IDS_ServicesControl>().UploadNowRequested();
					}
					CheckImportantBlockingAlerts();
			});
		}
		/// <summary>
		/// Unlocks the menu like the other outcome handlers, and also shows the mapped error text s
		/// as a long alert.
		/// </summary>
		private void OnConfigDownloadFailure(string s)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				StopAllAnimations("LoginPage:OnConfigDownloadFailure");
				lblBottomStatus.Text = "";
				layout_scroll_sharedmenu.IsEnabled = true;
				DependencyService.Get<IDS_SYREVIA>().LongAlert(s, 0);
			});
		}
		/// <summary>
		/// Used for a timeout or a NotModified reply. The UI is reset and no message is shown.
		/// </summary>
		private void OnConfigDownloadSilentlyEnd()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				StopAllAnimations("LoginPage:OnConfigDownloadSilentlyEnd");
				lblBottomStatus.Text = "";
				layout_scroll_sharedmenu.IsEnabled = true;
			});
		}
		/// <summary>
		/// Marshals the status label update, because this is called from inside the Task.Run body.
		/// </summary>
		private void ShowProgress(string s)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				lblBottomStatus.Text = s;
			});
		}

		/// <summary>
		/// Every exception inside the task, including the ones thrown on purpose below, ends in the
		/// catch block and becomes a single OnConfigDownloadFailure call. Normal completion ends
		/// through OnConfigDownloadSuccess or OnConfigDownloadSilentlyEnd.
		/// </summary>
		private async void DownloadConfig_Async(string configUrl,string endportion)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (!configUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !configUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ApplicationException("That is not a valid URL");
                    }
                    ShowProgress("Connecting...");

						// creditIgnore only fills the ref parameter; it is not read after the
						// call.
						SecurityCredInfo creditIgnore = new SecurityCredInfo();
						CommsResult res = JM5Comms.JM5Get(configUrl, endportion, logTag, ref creditIgnore, false, 5000, false);
						if (res.Status == ResultStatus.OKStatusCode)
						{
							SYREVIA.Core.Shared.Models.DeviceConfig dc = null;
							// A JSON parse error is wrapped so the user sees the site message
							// followed by the parser's own text.
							try
							{
								dc = JsonConvert.DeserializeObject<SYREVIA.Core.Shared.Models.DeviceConfig>(res.Data);
							}
							catch (Exception e2)
							{
								throw new ApplicationException("The linked site does not contain PelriNo configuration information\n\n" + e2.Message);
							}

							if (dc != null)
							{
								// Product must equal "SYREVIA" exactly, and the comparison is
								// case-sensitive. Null or empty gives the first message; any other
								// value is quoted in the second.
								if (string.IsNullOrEmpty(dc.Product))
								{
									throw new ApplicationException("The linked site is not for PelriNo 5");
								}
								else if (dc.Product != "SYREVIA")
								{
									throw new ApplicationException($"The linked site is not for PelriNo 5. \"{dc.Product}\"");
								}

								ShowProgress("Applying Configuration");

								bool bWasVersionInfoCleared;
// Applies the configuration together with the app version code as a string. The out flag is only
// used for the log line below.
SingletonSharedData.Instance.ApplyDownloadedConfiguration(dc, Convert.ToString(DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode()), false, out bWasVersionInfoCleared, false, false);

								DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:DownloadConfig_Async():" + DateTime.Now.ToString("d / M H: mm ") + "Reconfigured--");
								if (bWasVersionInfoCleared)
								{
									DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedMenuPage:DownloadConfig_Async():" + DateTime.Now.ToString("d / M H: mm ") + "Version refetch required");

								}

								OnConfigDownloadSuccess();
							}
							else
							{
								throw new ApplicationException("The linked site does not contain PelriNo configuration information");
							}
						}
						else if (res.Status == ResultStatus.Timeout)
						{
							OnConfigDownloadSilentlyEnd();
							return;
						}
						else if (res.StatusCode == HttpStatusCode.NotModified)
						{
							OnConfigDownloadSilentlyEnd();
							return;
						}
						else
						{
							// Any other failure is raised with the comms error message so the
							// catch block can turn it into a user message.
							throw new Exception(res.ErrorMsg);
						}


					}
                catch (Exception ee)
                {

                    // Messages are mapped in this order. Text containing "default"
                    // (case-sensitive) gets the linker hint added in front. The AggregateException
                    // wording "One or more errors occurred" becomes a generic message. Anything
                    // else is shown unchanged.
                    if (ee.Message.Contains("default"))
                    {
                        OnConfigDownloadFailure("Disable \"Link All Assemblies\" in the linker options\n\n" + ee.Message);
                    }
                    else if (ee.Message.ToLower().Contains("or more errors"))
                    {
                        OnConfigDownloadFailure("Failed to download configuration");
                    }
                    else
                    {
                        OnConfigDownloadFailure(ee.Message);
                    }
                }
            });
        }
		/// <summary>
		/// Returns true when either check blocks. The GPS check runs only when the break check does
		/// not block, so GPS alerts are neither added nor removed while a break alert is blocking.
		/// </summary>
		bool CheckImportantBlockingAlerts()
		{
			bool bBlocking;
			bBlocking = CheckBreakAlert();
			if (!bBlocking)
			{
				bBlocking = CheckGPSRequired();
			}
			return bBlocking;
		}

		/// <summary>
		/// Deletes both break alert IDs when either one is stored. If the popup is showing one of
		/// them, it is hidden, AlertCurrentlyDisplayed is cleared and _NextAlertCheckTime is set to
		/// now.
		/// </summary>
		void CheckAndRemoveBreakAlerts()
        {
            if (SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID) || SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID))
            {
                SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);

                if (CalvoVia.Shared.Helpers.AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || CalvoVia.Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                {
                    popupAlert.IsVisible = false;
                    AlertCurrentlyDisplayed = null;
                    _NextAlertCheckTime = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// Keeps the stored break-required and break-violation alerts in line with the persisted
        /// break times for the current IDs value. Returns true when an alert that is not
        /// acknowledged has a TimeUTC at or before now.
        /// </summary>
        bool CheckBreakAlert()
        {
            bool bBlocking = false;

            string Id = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            // All break variables are keyed by the IDs value, so without it there is nothing to
            // read. Any break alerts are removed and the method does not block.
            if (string.IsNullOrEmpty(Id))
            {
                CheckAndRemoveBreakAlerts();
                return false;

            }

            string breakCompletionBefore = SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKCOMPLETIONBEFORETIME_UTC_{Id}");
            // SpecifyKind only marks the parsed value as UTC; it does not convert it.
            DateTime dtbreakCompletionBefore = DateTime.SpecifyKind( TCoreRoutines.DateTimeFromScriptFormat(breakCompletionBefore), DateTimeKind.Utc);

            // Break alerts switched off for the profile, or a completion time earlier than 1
            // January 2000, count as no break scheduled. All five break variables are reset, with
            // both acknowledgements set to "false", but only if a completion value was stored.
            if (!UseBreakAlerts || dtbreakCompletionBefore < new DateTime(2000, 1, 1))
            {
                if (!string.IsNullOrEmpty(breakCompletionBefore))
                {
                    SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKWARNINGTIME_UTC_{Id}", "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKVIOLATIONTIME_UTC_{Id}", "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKCOMPLETIONBEFORETIME_UTC_{Id}", "", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKVIOLATIONACKNOWLEDGED_{Id}", "false", false);
                    SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKACKNOWLEDGED_{Id}", "false", false);
                }
                CheckAndRemoveBreakAlerts();
            }
            else
            {

                string breakViolation = SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKVIOLATIONTIME_UTC_{Id}");
                string breakWarning = SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKWARNINGTIME_UTC_{Id}");

                DateTime dtbreakViolation = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakViolation), DateTimeKind.Utc);
                DateTime dtbreakWarning = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakWarning), DateTimeKind.Utc);

                DateTime UTCnow = DateTime.UtcNow;

                bool bBreakViolationAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKVIOLATIONACKNOWLEDGED_{Id}"));
                bool bBreakAcknowledged = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKACKNOWLEDGED_{Id}"));
                // Acknowledging the violation also counts as acknowledging the break, so both
                // alerts are cleared in that case.
                if (bBreakViolationAcknowledged)
                {
                    bBreakAcknowledged = true;
                }

                if (bBreakAcknowledged)
                {
                    if (SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID))
                    {
                        SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                        if (CalvoVia.Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                        {
                            popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                            _NextAlertCheckTime = DateTime.Now;
                        }
                    }
                }
                if (bBreakViolationAcknowledged)
                {
                    if (SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID))
                    {
                        SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);
                        if (CalvoVia.Shared.Helpers.AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
                        {
                            popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                            _NextAlertCheckTime = DateTime.Now;
                        }
                    }
                }

                // With no acknowledgement, the required alert is kept only until the violation
                // time. For example, at 10:40 with a violation time of 10:30, the required alert
                // is deleted and only the violation alert below stays.
                if (!bBreakAcknowledged)
                {
                    if (dtbreakViolation < UTCnow)  
                    {
                        if (SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID))
                        {
                            SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                            if (CalvoVia.Shared.Helpers.AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                            {
                                popupAlert.IsVisible = false;
                                AlertCurrentlyDisplayed = null;
                                _NextAlertCheckTime = DateTime.Now;
                            }
                        }
                    }
                    else
                    {


                        SYREVIA.Core.Shared.Models.AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
                        // The alert is rebuilt when it is missing, when its OriginalTimeUTC no
                        // longer matches the stored warning time (the break was rescheduled), or
                        // when it has expired. Its expiry is set one year after the completion
                        // time.
                        if (alert == null || alert.OriginalTimeUTC != dtbreakWarning || alert.ExpiryUTC < UTCnow)
                        {
                            alert = null;
                            SYREVIA.Core.Shared.Models.AlertV1 breakWarningAlert = AlertHelper.AlertBreakRequired(dtbreakCompletionBefore.AddYears(1), dtbreakWarning, dtbreakViolation, "", "");

                            SingletonSharedData.Instance.Locked_SetAlert(breakWarningAlert);
                            
                            // The popup is hidden after a rebuild so the replaced alert is not
                            // left on screen.
                            popupAlert.IsVisible = false;
                            AlertCurrentlyDisplayed = null;
                            _NextAlertCheckTime = DateTime.Now;


                            // Blocking depends on the TimeUTC of the alert, not on when it was
                            // created, so a new alert whose time is still in the future does not
                            // block yet.
                            if (breakWarningAlert.TimeUTC <= UTCnow)
                            {
                                bBlocking = true;
                            }
                        }
                        else
                        {
                            if (alert.TimeUTC <= UTCnow)
                            {
                                bBlocking = true;
                            }
                        }
                    }
                }








                // The violation alert is maintained whenever it is not acknowledged, even before
                // the violation time. The rebuild rule is the same as above, but keyed on the
                // violation time. Either alert can set bBlocking.
                if (!bBreakViolationAcknowledged)
                { 
                    SYREVIA.Core.Shared.Models.AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(SYREVIA.Core.Shared.Constants.BreakViolationAlertID);
                    if (alert == null || alert.OriginalTimeUTC != dtbreakViolation || alert.ExpiryUTC < UTCnow)
                    {
                        alert = null;
                        SYREVIA.Core.Shared.Models.AlertV1 breakWarningAlert = AlertHelper.AlertBreakViolation(dtbreakCompletionBefore.AddYears(1), dtbreakViolation, dtbreakViolation, "", "");

                        SingletonSharedData.Instance.Locked_SetAlert(breakWarningAlert);
                        popupAlert.IsVisible = false;
                        AlertCurrentlyDisplayed = null;
                        _NextAlertCheckTime = DateTime.Now;


                        if (breakWarningAlert.TimeUTC <= UTCnow)
                        {
                            bBlocking = true;
                        }
                    }
                    else
                    {
                        if (alert.TimeUTC <= UTCnow)
                        {
                            bBlocking = true;
                        }
                    }
                }
            



            }
            return bBlocking;
        }
			/// <summary>
			/// Does nothing when RequireGPS is false, and any existing GPS alert is left as it is.
			/// An IsGPSEnabled result of null counts as enabled and goes to the else branch, which
			/// removes the alert.
			/// </summary>
			bool CheckGPSRequired()
			{
			bool bBlocking = false;
			if (RequireGPS)
			{
				bool? bvGPSEnabled = DependencyService.Get<IDS_ServicesControl>().IsGPSEnabled();
				if (bvGPSEnabled.HasValue && !bvGPSEnabled.Value)
				{
					bBlocking = true;

					// While _NextAlertCheckTime still holds DateTime.MinValue, any stored GPS
					// alert is deleted and its popup closed, so the block below recreates it
					// fresh.
					if (_NextAlertCheckTime == DateTime.MinValue)
					{
						if (SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID))
						{
							if ((!(AlertCurrentlyDisplayed == null)) && CalvoVia.Shared.Helpers.AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
							{
								popupAlert.IsVisible = false;
								AlertCurrentlyDisplayed = null;
							}
							SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID);
						}
					}

					if (!SingletonSharedData.Instance.Locked_HasAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID))
					{
						SYREVIA.Core.Shared.Models.AlertV1 alert = CalvoVia.Shared.Helpers.AlertHelper.AlertGPSRequired();
						SingletonSharedData.Instance.Locked_SetAlert(alert);

						// Setting _NextAlertCheckTime to now also ends the MinValue state tested
						// above.
						_NextAlertCheckTime = DateTime.Now;
					}
				}
				else
				{
					if ((!(AlertCurrentlyDisplayed == null)) && CalvoVia.Shared.Helpers.AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						popupAlert.IsVisible = false;
						AlertCurrentlyDisplayed = null;
					}
					SingletonSharedData.Instance.Locked_DeleteAlert(SYREVIA.Core.Shared.Constants.GPSRequiredAlertID);
				}
			}
			return bBlocking;
		}

		/// <summary>
		/// Rebuilds the menu from the current profile while holding lockVersions. RequireGPS and
		/// UseBreakAlerts are cleared first, so they are only true when this profile turns them on.
		/// If the profile is missing, the method returns early with both flags false and
		/// buttonLogout left unchanged.
		/// </summary>
		private void DisplayProfileUI()
        {
            if (__screenClosing)
            {
                return;
            }


            RequireGPS = false;
            UseBreakAlerts = false;
            lock (SingletonSharedData.Instance.lockVersions)
            {
                lblCompany.Text = SingletonSharedData.Instance.Locked_Get(SDString.CompanyName);
                lblCompany.IsVisible = !string.IsNullOrEmpty(lblCompany.Text);

                // The row list and the visible children are cleared together because the two are
                // rebuilt in step.
                btn_functions.Clear();
                if (stacklayoutFunctions.Children.Count > 0)
                {
                    stacklayoutFunctions.Children.Clear();
                }

                // When WorkflowSettings is null, no rows are built, both flags stay false and only
                // the logout button is shown.
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    SYREVIA.Core.Shared.Models.TProfileSettings profile = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
                    if (profile == null)
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert($"Profile [" + SingletonSharedData.Instance.Locked_Get(SDString.Profile) + "] does not exist");
                        return;
                    }
                    int rowI = 0;
                    // Every profile row adds exactly one entry to btn_functions, with a null
                    // placeholder for hidden rows. Because of this, the rowI stored in StyleId
                    // matches the row's position in both the profile list and btn_functions, even
                    // though hidden rows are not added to stacklayoutFunctions.
                    foreach (SYREVIA.Core.Shared.Models.TMainScreenRow row in profile.ProfileMainScreenSettings.MainScreenRows)
                    {
                        bool bVisible = true;
                        if (row.Action != null)
                        {
                            // The row's condition is evaluated with JMSCREENTYPE set to the name
                            // of the Menu screen type, so conditions can tell the menu apart from
                            // other screens.
                            if (!(StatusStackHelper.MeetsCondition(null, new JMPathItem(), row.Action.ScriptCondition, row.Action.Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(StatusStackHelper.JMScreenTypes), StatusStackHelper.JMScreenTypes.Menu) } })))
                            {
                                bVisible = false;
                            }

                        }

                        if (bVisible)
                        {
                            SharedMenuRow smr = new SharedMenuRow();


                            if (row.Style == SYREVIA.Core.Shared.Models.MainScreenRowStyle.NoneOrUnknown)
                            {
                                smr.Label1.Text = "0";
                            }
                            else
                            {
                                smr.Label1.Text = "";
                            }

                            // A Break row whose text contains {BREAKCOUNTDOWN} keeps its label and
                            // template in labelBreakButton and breakButtonTextTemplate. A Break
                            // row without the token clears both. Rows that are not Break rows
                            // leave them unchanged.
                            if (row.ClickAction == SYREVIA.Core.Shared.Models.MainScreenRowClickAction.Break)
                            {
                                if (row.Text.Contains("{BREAKCOUNTDOWN}"))
                                {
                                    labelBreakButton = smr.Label2;
                                    breakButtonTextTemplate = row.Text;
                                    labelBreakButton.Text = CredentialLineReplaces(breakButtonTextTemplate);
                                }
                                else
                                {
                                    labelBreakButton = null;
                                    breakButtonTextTemplate = "";
                                    smr.Label2.Text = row.Text;
                                }
                            }
                            else
                            {
                                smr.Label2.Text = row.Text;
                            }

                            // IconIndex values 1 to 8 select menubutton1.png to menubutton8.png.
                            // Any other value, including 0 or a negative number, uses
                            // menubutton0.png.
                            switch (row.IconIndex)
                            {
                                case 1:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton1.png");
                                    break;
                                case 2:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton2.png");
                                    break;
                                case 3:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton3.png");
                                    break;
                                case 4:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton4.png");
                                    break;
                                case 5:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton5.png");
                                    break;
                                case 6:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton6.png");
                                    break;
                                case 7:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton7.png");
                                    break;
                                case 8:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton8.png");
                                    break;
                                default:
                                    smr.Image1.Source = ImageSource.FromFile("menubutton0.png");
                                    break;
                            }



                            smr.StyleId = Convert.ToString(rowI);
                            if (bVisible)
                            {
                                var tapGestureRecognizer = new TapGestureRecognizer();
                                tapGestureRecognizer.Tapped += Btn_MenuRow_Click;
                                smr.GestureRecognizers.Add(tapGestureRecognizer);
                            }
                            else
                            {
                                smr.BackgroundColor = menu_disabledBGColour;
                            }

                            btn_functions.Add(new RowWithCounts(smr, 0, 0));

                            stacklayoutFunctions.Children.Add(smr);
                        }
                        else
                        {
                            btn_functions.Add(new RowWithCounts(null, 0, 0));
                        }


                        rowI++;

                    }


                    // Only null triggers the default line built from the ID1 unset label. An empty
                    // string is kept and gives an empty label.
                    string txtCredential1 = profile.ProfileMainScreenSettings.CredentialsLine1Code;
                    if (txtCredential1 == null)
                    {
                        txtCredential1 = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID1Settings.LabelUnsetCode + ": {ID1} - {LOGINNAME}";
                    }


                    lblCredentials1.Text = CredentialLineReplaces(txtCredential1);
                    lblCredentials2.Text = CredentialLineReplaces(profile.ProfileMainScreenSettings.CredentialsLine2Code);

                    // File expiry runs only when HousekeepingDays is above zero, and a toast is
                    // shown only when something was removed.
                    if (SingletonSharedData.Instance.WorkflowSettings.HousekeepingDays > 0)
                    {
                        int howMany = DAL.ExpireDBThings(SingletonSharedData.Instance.WorkflowSettings.HousekeepingDays);
                        if (howMany > 0)
                        {
                            DependencyService.Get<IDS_SYREVIA>().ShortAlert(string.Format("Expired {0} files", howMany));
                        }
                    }
					// Comms-out expiry runs on every profile display, whatever HousekeepingDays is
					// set to.
					int deleted = DAL.ExpireCommsOutbyQueuedUTCDate(30);
					if (deleted > 0)
						DAL.LogWarning("Housekeeping", string.Format("deleted {0} stuck messages", deleted), LogTo.Both);

					// These flags are what CheckGPSRequired and CheckBreakAlert read later.
					if (profile.RequireGPS)
                    {
                        RequireGPS = true;
                    }
                    if (profile.UseBreakAlerts)
                    {
                        UseBreakAlerts = true;
                    }
                    int expiredAlerts = DAL.ExpireAlerts();
                    if (expiredAlerts > 0)
                    {
                        DependencyService.Get<IDS_SYREVIA>().ShortAlert(string.Format("Expired {0} alerts", expiredAlerts));
                    }
                }
            }

            buttonLogout.IsVisible = true;
        }

        /// <summary>
        /// Replaces the session placeholders with their current values. Null or empty input is
        /// returned unchanged. The two countdown tokens become the remaining time as hh:mm, or
        /// empty when there is no time or it has passed.
        /// </summary>
        private string CredentialLineReplaces(string s)
        {


            if (!string.IsNullOrEmpty(s))
            {
                s = s.Replace("{ID1}", SingletonSharedData.Instance.Locked_Get(SDString.ID1)).
                    Replace("{ID2}", SingletonSharedData.Instance.Locked_Get(SDString.ID2)).
                    Replace("{ID3}", SingletonSharedData.Instance.Locked_Get(SDString.ID3)).
                    Replace("{IDS}", SingletonSharedData.Instance.Locked_Get(SDString.IDs)).
                    Replace("{LOGINNAME}", SingletonSharedData.Instance.Locked_Get(SDString.LoginName)).
                    Replace("{PROFILE}", SingletonSharedData.Instance.Locked_Get(SDString.Profile));

                if (s.Contains("{COUNTDOWN}"))
                {
                    // COUNTDOWN_UTC is parsed with DateTime.Parse, while the break times use the
                    // script date format. For example, an end of 12:30 UTC at 10:05 UTC gives
                    // "02:25".
                    string breakComplete = SingletonSharedData.Instance.GVC("COUNTDOWN_UTC", "");
                    if (!string.IsNullOrEmpty(breakComplete))
                    {
                        DateTime dtNow = DateTime.UtcNow;
                        DateTime dt2 = DateTime.SpecifyKind(DateTime.Parse(breakComplete), DateTimeKind.Utc);
                        TimeSpan ts = new TimeSpan(0, 0, 0, 0);
                        if (dtNow >= dt2)
                        {
                            breakComplete = "";
                        }
                        else
                        {
                            ts = dt2.Subtract(dtNow);
                            // The TimeSpan "hh" specifier shows only the hours part, so 26 hours
                            // remaining is shown as "02:00".
                            breakComplete = ts.ToString(@"hh\:mm");

                        }
                    }
                    else
                    {
                        breakComplete = "";
                    }

                    s = s.Replace("{COUNTDOWN}", breakComplete);
                }
                if (s.Contains("{BREAKCOUNTDOWN}"))
                {
                    string breakComplete = "";
                    string ID = SingletonSharedData.Instance.Locked_Get(SDString.IDs);

                    // The break countdown runs to the stored violation time for the current IDs
                    // value, not to the completion time.
                    breakComplete = SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKVIOLATIONTIME_UTC_{ID}");
                    if (!string.IsNullOrEmpty(breakComplete))
                    {
                        DateTime dtBreakComplete = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(breakComplete), DateTimeKind.Utc);
                        DateTime dtNow = DateTime.UtcNow;
                        TimeSpan ts = new TimeSpan(0, 0, 0, 0);
                        if (dtNow >= dtBreakComplete)
                        {
                            breakComplete = "";
                        }
                        else
                        {
                            ts = dtBreakComplete.Subtract(dtNow);
                            breakComplete = ts.ToString(@"hh\:mm");
                        }
                    }
                    else
                    {
                        breakComplete = "";
                    }
                    s = s.Replace("{BREAKCOUNTDOWN}", breakComplete);
                }
            }
            return s;
        }
    }
}
