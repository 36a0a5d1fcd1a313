using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalvoVia.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SYREVIA.ScriptLibrary;
using SYREVIA.ScriptLibrary.Models;
using ZXing.Net.Mobile.Forms;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared;
using CalvoVia.Shared.Helpers;

namespace CalvoVia.Views
{
	public partial class HCListPage : JMBasePage
	{
		/// <summary>
		/// Runs the save or validation the action requires, then any ActionPicker step, then hands
		/// one action to StatusStackHelper. Does nothing when no HC list screen definition was
		/// found. Any exception is logged and shown to the user rather than rethrown.
		/// </summary>
		private void HandleActionFromTopOrHidden(TStatusStackAction action_)
        {
			//Save
			if (hclistscreen == null)
			{
				return;
			}
			try
			{
				bool success = true;
				// Validation, which raises alerts and also saves, takes precedence. The save-only
				// path is used only for actions not in the validation list.
				if (hclistscreen.ActionsThatRequireValidation.Contains(action_.name))
				{
					success = ValidateAndSaveControls(true);
				}
				//We just save, we don't alert, but only if we're not already validating because validation can save too.
				else if (hclistscreen.ActionsThatRequireSaving != null && hclistscreen.ActionsThatRequireSaving.Contains(action_.name))
				{
					success = ValidateAndSaveControls(false);
				}
				//ActionPicker is done first actually, because the ActionPicker action might itself be a blank action where we
				//want to save, or validate, before moving to the ActionPicker action part. Otherwise we run into ordering issues.
				if (success && action_.ScriptActionPicker != null && action_.ScriptActionPicker.Count() > 0)
				{
					// The picker runs only if the first save or validation succeeded. Its choice
					// is read back by name from the ACTIONPICKER_NAME global variable.
					success = StatusStackHelper.GetActionPickerResults(thing, MainPathItem, action_.ScriptActionPicker, 1, 1, false, "HCListScreen:ActionPicker()");
					if (success)
					{
						var newActionName = SingletonSharedData.Instance.GVC("ACTIONPICKER_NAME", "");
						// The picked action replaces the original one, which is never run. The
						// picked action's own validation or save rules are then applied.
						action_ = hclistscreen.FindAction(newActionName);
						if (action_ == null)
						{
							// An unknown picked name stops here, so no action runs.
							DAL.LogError("HCListScreen:HandleActionFromTopOrHidden()", "Unable to find ActionPicker action name: " + newActionName, LogTo.Normal);
							success = false;
						}
						else
						{
							if (hclistscreen.ActionsThatRequireValidation.Contains(action_.name))
							{
								success = ValidateAndSaveControls(true);
							}
							//We just save, we don't alert, but only if we're not already validating because validation can save too.
							else if (hclistscreen.ActionsThatRequireSaving != null && hclistscreen.ActionsThatRequireSaving.Contains(action_.name))
							{
								success = ValidateAndSaveControls(false);
							}
						}
					}
				}

				if (success)
				{
					//newActionName was picked via ActionPicker.
					List<ThingToValidateAndActionItem> list = new List<ThingToValidateAndActionItem>();
					List<UIDSTrackedControl> afterActionTrackedControls = null;
					// thing and action_ are passed by ref, so the helper may replace either of
					// them.
					list.Add(new Shared.ThingToValidateAndActionItem(ref thing, ref action_, MainPathItem, 1, 1, false, "HCListScreen:HandleActionFromTopOrHidden()", "", "", action_.name, JM5StartArgs.JMType, JM5StartArgs.JMStatus, JM5StartArgs.JMAction));
					StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, new JM5FormResultEventHandler(ReceivedJM5Closed), new EventHandler(ActionResValidationFailed), new EventHandler(ActionResReloadList), new EventHandler(ActionResStartedScreen), new JM5FormCloseReceivedWillBackOutEventHandler(JM5ReceivedClose_ScreenWillBackOut), ref afterActionTrackedControls, list);
				}
			}
			catch (Exception e)
			{
				DAL.LogException("HCListScreen:HandleActionFromTopOrhidden()", e);
				// DisplayAlert is a UI call, so it is posted to the main thread.
				Device.BeginInvokeOnMainThread(() => 
				{
					DisplayAlert("", "Error: " + e.Message, "OK");
				}
				);
			}
        }

		/// <summary>
		/// Writes the rows back into the Thing at HCLItemsPath and sets HCLITEMSDIFFER. Fails on
		/// any negative actual quantity or on a path without a '.'. raiseAlerts only decides
		/// whether the user sees why. On failure the Thing is left untouched.
		/// </summary>
		private bool ValidateAndSaveControls(bool raiseAlerts)
		{
			bool success = true;

			string alertString = "";
			bool hclItemsDiffer = false;
			bool hclItemsFlagsDiffer = false;

			//First validate everything.
			foreach (var item in dmScannableItemsCollection)
			{
				// After the first failing item the remaining items are skipped, so only the first
				// problem is reported. The differ flags don't matter in that case because the
				// method returns.
				if (success)
				{
					if (item.actual.qty < 0)
					{
						alertString = "Quantity cannot be negative";
						success = false;
					}

					if (item.expected.qty != item.actual.qty)
					{
						hclItemsDiffer = true;
					}

					// Weight differences count only when weights are being captured. Otherwise a
					// weight mismatch does not make HCLITEMSDIFFER true.
					if (CaptureWeight)
					{
						if (item.expected.weight != item.actual.weight)
						{
							hclItemsFlagsDiffer = true;
						}
					}
				}
			}

			if (!success)
			{
				if (raiseAlerts)
				{
					DisplayAlert("Invalid", alertString, "OK");
				}
				return success; //End everything. Quit, and return failure.
			}

			//Even though we don't get to save to the db, we update the Thing, and then we save to the db when we head back to the previous page.
			int lastPeriod = HCLItemsPath.LastIndexOf('.');
			// The path needs a parent and a final node name. A path without any '.' cannot be
			// split and is rejected.
			if (lastPeriod == -1)
			{
				success = false;
				if (raiseAlerts)
				{
					DisplayAlert("Invalid", "Destination path is invalid", "OK");
				}
				return success;
			}

			// For example, "a.b.items" gives the parent path "a.b" and the node name "items".
			var path = HCLItemsPath.Remove(lastPeriod);
			var nodename = HCLItemsPath.Remove(0, lastPeriod + 1);
			// Round-tripping through JSON produces a JArray that does not share objects with the
			// rows on screen.
			JArray arLocal = JArray.Parse(JsonConvert.SerializeObject(dmScannableItemsCollection));

			JToken foundNode = null;
			if (passed_HCLItems_AreLocal)
			{
				foundNode = TCoreRoutines.FindNode(thing.LocalData, path);
			}
			else
			{
				foundNode = TCoreRoutines.FindNode(thing.Data, path);
			}
			// The whole child node is replaced, so rows removed from the list also disappear from
			// the Thing.
			foundNode[nodename] = arLocal;

			//Why do we bother with HCLITEMSDIFFER now?
			//Because we want to save off any changes the user made for other screens to see the post-edited list.
			//Because some action may need to know if the user did anything or not.
			SingletonSharedData.Instance.globalVariableCache["HCLITEMSDIFFER"] = TCoreRoutines.AsString(hclItemsDiffer || hclItemsFlagsDiffer);

			return success;
		}

		/// <summary>
		/// Opens the camera scanner page. The first result is fed to OnBarcode and the page is
		/// popped.
		/// </summary>
		protected void OnScanBarcodeImageButtonPressed(object sender, EventArgs e)
		{
			ZXingScannerPage scanPage = new ZXingScannerPage();
			bool myIsScanning = true;
			scanPage.OnScanResult += (result) =>
			{
            //Seems that if you navigate away from scanning too quickly after it starts, the camera on iOS fails to turn off.
            scanPage.IsScanning = false;
				Device.BeginInvokeOnMainThread(() =>
				{
					// The scanner can report further results before it stops. This flag makes only
					// the first one count, so the page is popped only once.
					if (myIsScanning)
					{
						myIsScanning = false;
						string barcodeValue = result.Text.Trim(); //Looks like iOS needs the .Trim().
						OnBarcode(barcodeValue, true);
						Navigation.PopAsync();
					}
				});
			};
			Navigation.PushAsync(scanPage);
		}

		/// <summary>
		/// Certain blocking alerts are so important they block interaction save a few things.
		/// </summary>
		/// <returns>Returns true when one of the blocking alerts is in play.</returns>
		private bool CheckImportantBlockingAlerts()
		{
			// GPS is checked only when no break alert is blocking. While a break alert blocks, the
			// GPS alert is not refreshed.
			bool importantAlert = CheckBreakAlert();
			if (!importantAlert)
			{
				importantAlert = CheckGPSRequired();
			}
			return importantAlert;
		}

		/// <summary>
		/// Removes both break alerts if either exists. If one of them is on screen, the popup is
		/// hidden and the alert check is due at once, so the timer shows the next alert on its next
		/// tick.
		/// </summary>
		private void CheckAndRemoveBreakAlerts()
		{
			if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID) ||
				SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakViolationAlertID))
			{
				SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);
				SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);

				if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) ||
					AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
				{
					popupAlert.IsVisible = false;
					AlertCurrentlyDisplayed = null;
					_NextAlertCheckTime = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Break alerts issued could block all interaction if the alert has both specified a break is required, plus it
		/// has passed the time when one acknowledged the break, plus it's passed the time when one was in violation of break.
		/// </summary>
		/// <returns>Returns true when one of the blocking break alerts is in play.</returns>
		private bool CheckBreakAlert()
		{
			bool alertFound = false;
			// All break keys are suffixed with this ID, so each logged-in ID keeps its own break
			// state.
			string strBreakID = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
			if (String.IsNullOrEmpty(strBreakID))
			{
				CheckAndRemoveBreakAlerts();
				return false; //We can only issue break alerts if someone is logged in, so if not, no break alert, do not block.
			}

			string strBreakCompleteBefore = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + strBreakID);
			//If .Kind is not set we do not return the time we meant to.
			DateTime dtBreakCompleteBefore = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(strBreakCompleteBefore), DateTimeKind.Utc);
			//If break alerts are turned off, we wipe out the alert data as if it doesn't exist.
			//< 2000 indicates not set, thus turn off.
			if (UseBreakAlerts == false || dtBreakCompleteBefore < new DateTime(2000, 1, 1))
			{
				// Stored values are cleared only when a completion time was stored. The
				// acknowledgement flags are reset to "false" rather than emptied.
				if (!String.IsNullOrEmpty(strBreakCompleteBefore))
				{
					SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKWARNINGTIME_UTC_" + strBreakID, "", false);
					SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + strBreakID, "", false);
					SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKCOMPLETIONBEFORETIME_UTC_" + strBreakID, "", false);
					SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + strBreakID, "false", false);
					SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + strBreakID, "false", false);
				}
				CheckAndRemoveBreakAlerts();
				//if we are still here, continue on our way, and no reason to block.
			}
			else
			{
				// The warning time drives the required-break alert, and the violation time drives
				// the violation alert. The completion-before time only sets their expiry.
				string strViolationTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONTIME_UTC_" + strBreakID);
				string strBreakTime = SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKWARNINGTIME_UTC_" + strBreakID);
				//If .Kind is not set we do not return the time we meant to.
				DateTime dtViolationTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(strViolationTime), DateTimeKind.Utc);
				DateTime dtBreakTime = DateTime.SpecifyKind(TCoreRoutines.DateTimeFromScriptFormat(strBreakTime), DateTimeKind.Utc);

				DateTime dtNow = DateTime.UtcNow;

				bool breakWasViolated = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + strBreakID));
				bool breakWasTaken = TCoreRoutines.AsBool(SingletonSharedData.Instance.Locked_GetPersistedVariable("BREAKACKNOWLEDGED_" + strBreakID));

				//If we violated the break, by definition a break was also taken.
				if (breakWasViolated)
				{
					breakWasTaken = true;
				}

				//Once the required break has been taken, no need to keep telling us we needed to take one,
				//remove the break alert completely so we don't keep triggering over and over when passing the time the break was required after.
				if (breakWasTaken && SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID))
				{
					SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

					if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						popupAlert.IsVisible = false;
						AlertCurrentlyDisplayed = null;
						_NextAlertCheckTime = DateTime.Now;
					}
				}
				//Once the violation has been acknowledged, no need to keep telling us we violated a break,
				//remove the break alert completely so we don't keep triggering over and over when passing the time the break was used before.
				if (breakWasViolated && SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakViolationAlertID))
				{
					SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);

					if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
					{
						popupAlert.IsVisible = false;
						AlertCurrentlyDisplayed = null;
						_NextAlertCheckTime = DateTime.Now;
					}
				}

				// The required-break alert is managed only until a break has been taken or its
				// violation time has passed.
				if (!breakWasTaken)
				{
					//Once the violation time has passed, the required break alert no longer applies.
					if (dtViolationTime < dtNow)
					{
						if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID))
						{
							SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

							if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
							{
								popupAlert.IsVisible = false;
								AlertCurrentlyDisplayed = null;
								_NextAlertCheckTime = DateTime.Now;
							}
						}
						//Continue on our way. 
					}
					else
					{
						//Is the Required Break alert still current, if so, we're good, just wait for its time to come.
						//Else issue a new required break alert.

						AlertV1 breakAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);
						// The alert is reissued when it is missing, when it was built for a
						// different warning time, or when it has expired. Reissuing hides the
						// current popup and makes the next alert check due now.
						if (breakAlert == null ||
							breakAlert.OriginalTimeUTC != dtBreakTime ||
							breakAlert.ExpiryUTC < dtNow)
						{
							breakAlert = null;
							// The expiry is one year after the completion-before time, so expiry
							// does not end the alert. It is deleted by the taken or violation-time
							// checks above.
							AlertV1 newBreakAlert = AlertHelper.AlertBreakRequired(dtBreakCompleteBefore.AddYears(1), dtBreakTime, dtViolationTime, "", "");
							SingletonSharedData.Instance.Locked_SetAlert(newBreakAlert);

							popupAlert.IsVisible = false;
							AlertCurrentlyDisplayed = null;
							_NextAlertCheckTime = DateTime.Now;

							// A newly stored alert blocks only once its time has arrived. An alert
							// for a future time is stored but does not block yet.
							if (newBreakAlert.TimeUTC <= dtNow)
							{
								//Required break is now. IsGPSRequired with no location info will be handled by the other RequireGPS code.
								alertFound = true;
							}
						}
						else
						{
							//If we were in process of showing an alert, let us know we need to be as of now.
							if (breakAlert.TimeUTC <= dtNow)
							{
								//Required break is now. IsGPSRequired with no location info will be handled by the other RequireGPS code.
								alertFound = true;
							}
						}
					}
				}

				if (!breakWasViolated)
				{
					//Check for break violation. If the violation alert is not current, issue a new one.
					//Below we do NOT remove the alert.
					AlertV1 violationAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakViolationAlertID);
					// The same reissue rule as the required-break alert: missing, built for a
					// different violation time, or expired.
					if (violationAlert == null ||
						violationAlert.OriginalTimeUTC != dtViolationTime ||
						violationAlert.ExpiryUTC < dtNow)
					{
						violationAlert = null;
						// The violation time is used as both alert times, so the alert becomes due
						// exactly at the violation time.
						AlertV1 newViolationAlert = AlertHelper.AlertBreakViolation(dtBreakCompleteBefore.AddYears(1), dtViolationTime, dtViolationTime, "", "");
						SingletonSharedData.Instance.Locked_SetAlert(newViolationAlert);

						popupAlert.IsVisible = false;
						AlertCurrentlyDisplayed = null;
						_NextAlertCheckTime = DateTime.Now;

						if (newViolationAlert.TimeUTC <= dtNow)
						{
							//Break violation is now. IsGPSRequired with no location info will be handled by the other RequireGPS code.
							alertFound = true;
						}
					}
					else
					{
						//If we were in process of showing an alert, let us know we need to be as of now.
						if (violationAlert.TimeUTC <= dtNow)
						{
							//Break situation is now. IsGPSRequired with no location info will be handled by the other RequireGPS code.
							alertFound = true;
						}
					}

				}
			}

			// True when either break alert is due now.
			return alertFound;
		}

		/// <summary>
		/// Returns true only when GPS is required and reported off. Off also ensures a GPS alert is
		/// stored. On or unknown deletes the GPS alert on every call.
		/// </summary>
		private bool CheckGPSRequired()
		{
			bool alertFound = false;
			//-------------------------------------------------------------
			//RequireGPS / Profile based GPS Alert.
			if (RequireGPS)
			{
				bool? locationAvailable = DependencyService.Get<IDS_ServicesControl>().IsGPSEnabled();
				//A null result means the GPS state is unknown, so don't block anyone.
				if (locationAvailable.HasValue && locationAvailable.Value == false)
				{
					//_NextAlertCheckTime indicates we did not show the alert yet.
					alertFound = true;
					// Before the timer's first alert check, any GPS alert stored earlier is
					// dropped and reissued below, so this page schedules its own display of it.
					if (_NextAlertCheckTime == DateTime.MinValue && SingletonSharedData.Instance.Locked_HasAlert(Constants.GPSRequiredAlertID))
					{
						//If the alert is currently displayed, hide it and remove it.
						if (AlertCurrentlyDisplayed != null && AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
						{
							this.popupAlert.IsVisible = false;
							AlertCurrentlyDisplayed = null;
						}
						SingletonSharedData.Instance.Locked_DeleteAlert(Constants.GPSRequiredAlertID);
					}
					if (!SingletonSharedData.Instance.Locked_HasAlert(Constants.GPSRequiredAlertID))
					{
						//No alert issued yet, thus get new alert and save it, which will cause an alert, and thus block all interaction.
						AlertV1 gpsAlert = AlertHelper.AlertGPSRequired();

						SingletonSharedData.Instance.Locked_SetAlert(gpsAlert);
						_NextAlertCheckTime = DateTime.Now; //alert will be displayed at top of list refresh.
					}
				}
				else
				{
					//If the alert is currently displayed, hide it and remove it.
					if (AlertCurrentlyDisplayed != null && AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						this.popupAlert.IsVisible = false;
						AlertCurrentlyDisplayed = null;
					}
					// This also runs when the GPS state is unknown (null), so an unknown state
					// never leaves a GPS alert behind.
					SingletonSharedData.Instance.Locked_DeleteAlert(Constants.GPSRequiredAlertID);
				}
			}

			return alertFound;
		}

		/// <summary>
		/// An empty entityId is allowed: the page runs with no Thing. A non-empty ID with no stored
		/// record closes the screen forward with ResultIsOK false.
		/// </summary>
		public void LoadEntityAndDisplayDetails()
		{
			thing = null;
			if (!String.IsNullOrEmpty(entityId))
			{
				DBThing dbThing = DAL.GetDBThingFromDB(entityId);
				if (dbThing != null)
				{
					thing = new Thing(dbThing);
				}
			}

			if (thing == null && !String.IsNullOrEmpty(entityId))
			{
				DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListcPage:LoadEntityAndDisplayDetails(): Closing due to no Thing");
				// Both flags are set before the close callback so that the timer and button
				// handlers stop acting on this page.
				__screenClosing = true;
				PreventTimerAndScreenTransitionButtonClicks = true;

				OnJM5FormClose(this, new JM5FormResultEventArgs()
				{
					FromProcess = JM5StartArgs.ThisProcess,
					BackFlowType = StatusStackBackFlowType.Forward,
					ResultIsOK = false
				});
				return;
			}

			hclistscreen = null;
			lock (SingletonSharedData.Instance.lockVersions)
			{
				if (SingletonSharedData.Instance.DynamicScreens != null)
				{
					bool homeButtonOverride = profileShowHomeButton;
					hclistscreen = SingletonSharedData.Instance.DynamicScreens.FindHCListScreen(((string)JM5StartArgs.Values["screen"]));
					// The screen's own setting wins over the profile's HomeButton only when it has
					// a value. profileShowHomeButton comes from DisplayProfileUI, so that must run
					// first.
					if (hclistscreen.HomeButtonOverride.HasValue)
					{
						homeButtonOverride = hclistscreen.HomeButtonOverride.GetValueOrDefault(false);
					}
					imageHome.IsVisible = homeButtonOverride;
				}
			}

			JToken jProperties = null;
			if (passed_propertiesAreLocal)
			{
				// thing is null here when entityId is empty.
				jProperties = TCoreRoutines.FindNode(thing?.LocalData, passed_propertiesNavPath);
			}
			else
			{
				jProperties = TCoreRoutines.FindNode(thing?.Data, passed_propertiesNavPath);
			}

			JToken jDetails = TCoreRoutines.FindNode(jProperties, "DETAILS");
			//Header.
			//Header title. stackHeaderTitle - (textview_header_text)
			//Header text. stackHeaderTopRow (textview_header_topleft, textview_header_topright)
			stackHeaderSection.IsVisible = true;
			stackHeaderTopRow.IsVisible = true;
			textview_header_text.IsVisible = true;
			// The top row is hidden when neither corner shows text. The heading is shown only when
			// DETAILS exists. The whole header is hidden when nothing at all was displayed.
			bool somethingDisplayed = false;
			if (jDetails != null)
			{
				if (UIHelper.DisplayOneTextField(textview_header_topleft, jDetails, "topleft"))
				{
					somethingDisplayed = true;
				}
				if (UIHelper.DisplayOneTextField(textview_header_topright, jDetails, "topright"))
				{
					somethingDisplayed = true;
				}
				if (!somethingDisplayed)
				{
					stackHeaderTopRow.IsVisible = false;
				}
				if (UIHelper.DisplayOneTextField(textview_header_text, heading))
				{
					somethingDisplayed = true;
				}
				else
				{
					textview_header_text.IsVisible = false;
				}
			}

			if (!somethingDisplayed)
			{
				stackHeaderSection.IsVisible = false;
			}
		}

		/// <summary>
		/// Both flags are reset to false first, so missing workflow settings or an unknown profile
		/// leave GPS and break alerts off. An unknown profile also skips alert expiry and leaves
		/// the home-button setting as it was.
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
				if (SingletonSharedData.Instance.WorkflowSettings != null)
				{
					TProfileSettings profileSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
					if (profileSettings == null)
					{
						DependencyService.Get<IDS_SYREVIA>().LongAlert("Profile [" + SingletonSharedData.Instance.Locked_Get(SDString.Profile) + "] does not exist");
						return;
					}

					profileShowHomeButton = profileSettings.HomeButton;

					if (profileSettings.RequireGPS)
					{
						RequireGPS = true;
					}

					if (profileSettings.UseBreakAlerts)
					{
						UseBreakAlerts = true;
					}
					// Stored alerts past their expiry are removed each time the profile UI is
					// applied.
					int expiredAlerts = DAL.ExpireAlerts();
					if (expiredAlerts > 0)
					{
						DependencyService.Get<IDS_SYREVIA>().ShortAlert(String.Format("Expired {0} alerts", expiredAlerts));
					}
				}
			}
		}

		private void ReloadListAndEnableDataRefresh()
		{
			if (__screenClosing)
			{
				return;
			}

			//This is done anytime we want to make sure the screen is refreshing, but only AFTER a candidate to add (if any) has been fully 
			//added to the data list BUT BEFORE we update the screen, so that it can see there's some added data ready to display.
			DisableListDataRefresh = false;

			//We need to refresh and redisplay the list in case data changed from an action or another process.
			ReloadList();
		}

		/// <summary>
		/// When refresh is disabled the rows stay as they are. Otherwise the list is emptied first,
		/// so an empty path or a missing node shows no rows.
		/// </summary>
		private void ReloadList()
		{
			if (DisableListDataRefresh)
			{
				return;
			}

			dmScannableItemsCollection.Clear();

			if (String.IsNullOrEmpty(HCLItemsPath))
			{
				return;
			}

			JToken foundNode = null;
			JToken foundFlagsNode = null;
			if (passed_HCLItems_AreLocal)
			{
				foundNode = TCoreRoutines.FindNode(thing.LocalData, HCLItemsPath);
			}
			else
			{
				foundNode = TCoreRoutines.FindNode(thing.Data, HCLItemsPath);
			}
			if (passed_HCLItems_FlagsAreLocal)
			{
				foundFlagsNode = TCoreRoutines.FindNode(thing.LocalData, HCLItemsFlagsPath);
			}
			else
			{
				foundFlagsNode = TCoreRoutines.FindNode(thing.Data, HCLItemsFlagsPath);
			}
			if (foundNode != null)
			{
				List<DMScannableItem> tempList = new List<DMScannableItem>();
				// The rows are built from a copy of the node, so editing them does not change the
				// Thing until ValidateAndSaveControls writes them back.
				tempList = JsonConvert.DeserializeObject<List<DMScannableItem>>(JsonConvert.SerializeObject(foundNode));

				if (foundFlagsNode != null)
				{
					// The flags change only when a flags node exists. Otherwise the values from
					// the previous load remain.
					CaptureWeight = TCoreRoutines.AsBool(TCoreRoutines.GetStringValueOrDefault(foundFlagsNode, "captureweight"));
					UseBulkMode = TCoreRoutines.AsBool(TCoreRoutines.GetStringValueOrDefault(foundFlagsNode, "usebulkmode"));
				}
				// Bulk mode applies only while every actual quantity is 0, which also holds for an
				// empty list.
				bool usingBulkMode = true;
				foreach (var item in tempList)
				{
					item.captureweight = CaptureWeight;
					if (item.actual.qty != 0)
					{
						//Once something has been scanned, we stay in scan mode.
						usingBulkMode = false;
					}
				}
				if (UseBulkMode && usingBulkMode)
				{
					//We have to be bulk mode, and we know we are starting empty, the user hasn't scanned yet. So we take the
					//expected values as the actual ones.
					foreach (var item in tempList)
					{
						item.actual.FromOther(item.expected);
					}
				}

				foreach (var item in tempList)
				{
					dmScannableItemsCollection.Add(DMScannableItem.DeepCopy(item));
				}
			}

			// ItemsSource is set only once. Later reloads refill the same collection instance.
			if (listView.ItemsSource == null)
			{
				listView.ItemsSource = dmScannableItemsCollection;
			}
		}

		/// <summary>
		/// Set just before Focus() is called again in Entry_Focused. The Focused event that call
		/// raises then returns at once instead of looping.
		/// </summary>
		private bool refocusingEntry = false;

		protected async void Entry_Focused(object sender, FocusEventArgs e)
		{
			if (refocusingEntry)
			{
				refocusingEntry = false;
				return;
			}
			//We have to fake it, Forms doesn't have built in great solution
			// otherwise when the progress thing comes up, the keyboard can be fully open, covering the progress
			// refocusing on same/other/none entry seems to get it to move, and select and do scroll into view
			await Task.Delay(50);
			// After the 50 ms delay the entry is unfocused and refocused. The second Focused event
			// is absorbed by refocusingEntry.
			Entry entry = (Entry)e.VisualElement;
			entry.Unfocus();
			refocusingEntry = true;
			entry.Focus();
		}

		private void EditBarcode_Completed(object sender, EventArgs e)
		{
			OnBarcode(editBarcode.Text, true);
		}

		private bool NeedsScanButton()
		{
			return false;
		}

		/// <summary>
		/// Rebuilds the list of actions and then the buttons on the main thread. Defined screen
		/// actions that meet their conditions come first, then ADDITEM.
		/// </summary>
		private void ShowAvailableStatusStackActions(bool disable = false)
		{
			//If we don't know how big our row is, bail for now. We'll get called back.
			if (OtherButtonRowWidth == 0)
			{
				return;
			}
			//If we have no Thing, we can display no buttons. This can happen if HCList had no entity id
			//though, so only bail if the entity id is empty.
			if (thing == null && !String.IsNullOrEmpty(entityId))
			{
				return;
			}

			potentialActions.Clear();

			List<TStatusStackAction> vs = new List<TStatusStackAction> { };

			//Dynamic Screens actions always come first, then standard actions like ADDITEM that always have to be there.
			if (hclistscreen == null)
			{
				//We have no dynamic screens to work with, so we display no screen actions.
				disable = true;
			}

			// When disabled, or when no screen definition exists, no action is offered at all, not
			// even ADDITEM.
			if (!disable)
			{
				if (hclistscreen != null)
				{
					foreach (TStatusStackAction action in hclistscreen.StandardActions)
					{
						bool conditionMet = true;
						// Without an entity, conditions are evaluated with a null Thing. Both
						// branches pass JMSCREENTYPE as the HCList name.
						if (String.IsNullOrEmpty(entityId))
						{
							//Without an entity we don't have a thing, so we can only do things which don't need it.
							if (!StatusStackHelper.MeetsCondition(null, MainPathItem, action.ScriptCondition, action.Condition, new Dictionary<string, string>
							{
								{"JMSCREENTYPE", Enum.GetName(typeof(StatusStackHelper.JMScreenTypes), StatusStackHelper.JMScreenTypes.HCList) }
							}))
							{
								conditionMet = false;
							}
						}
						else
						{
							if (!StatusStackHelper.MeetsCondition(thing, MainPathItem, action.ScriptCondition, action.Condition, new Dictionary<string, string>
							{
								{"JMSCREENTYPE", Enum.GetName(typeof(StatusStackHelper.JMScreenTypes), StatusStackHelper.JMScreenTypes.HCList) }
							}))
							{
								conditionMet = false;
							}
						}
						if (conditionMet)
						{
							// Copies are kept so that later changes to potentialActions never
							// alter the screen definition.
							vs.Add(TStatusStackAction.DeepCopy(action));
						}
					}
				}

				TStatusStackAction addItemAction = new TStatusStackAction()
				{
					ActionType = StatusStackActionType.ApplicationActionProcessIndependent,
					name = Constants.ADDITEMACTION_NAME,
					DisplayName = Constants.ADDITEMACTION_DISPLAYNAME,
				};
				vs.Add(addItemAction);

				if (NeedsScanButton())
				{
					TStatusStackAction cameraScannerAction = new TStatusStackAction()
					{
						ActionType = StatusStackActionType.ApplicationActionProcessIndependent,
						name = Constants.CAMERASCANNERACTION_NAME,
						DisplayName = Constants.CAMERASCANNERACTION_DISPLAYNAME,
					};
					vs.Add(cameraScannerAction);
				}
			}

			foreach (var item in vs)
			{
				potentialActions.Add(new PotentialActionSourceAndWidth() {
					Source = StatusStackHelper.PotentialActionSource.DynamicOrHCLPageAction,
					Action = TStatusStackAction.DeepCopy(item),
					Width=0,
				});
			}

			// Width 0 is a placeholder, replaced here by any persisted width for the action.
			SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_GetWidths(ref potentialActions);
			Device.BeginInvokeOnMainThread(() =>
			{
				//recalcButtonWidths or BuildButtons will handle these.
				buildingActionButtons = true;
				try
				{
					BuildButtons();
				}
				finally
				{
					buildingActionButtons = false;
				}
			});
		}

		/// <summary>
		/// Clears the toolbar and both button layouts before building, so repeated calls never
		/// duplicate buttons.
		/// </summary>
		private void BuildButtons()
		{
			if (__screenClosing)
			{
				return;
			}
			if (this.ToolbarItems.Count > 0)
			{
				this.ToolbarItems.Clear();
			}

			if (stackTopLayout.Children.Count > 0)
			{
				stackTopLayout.Children.Clear();
			}
			if (stackWrapLayout.Children.Count > 0)
			{
				stackWrapLayout.Children.Clear();
			}

			ButtonsUsed = 0;

			//In right panel mode the actions are reached through the menu, otherwise buttons are built in the bar.
			if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.InRightPanel)
			{
				// In right-panel mode no action becomes a button. The menu, which lists actions
				// from ButtonsUsed onward, therefore holds all of them, and its image shows only
				// when there are any.
				ButtonsUsed = 0;
				imageMenu.IsVisible = potentialActions.Count > 0;
			}
			else //WorkflowActionMenuButtonStyle.InBar)
			{
				BuildActualButtons();
			}

			//ButtonsUsed might not be sufficient info for us to have to rebuild, but it's probably worth doing anyway.
			if (ButtonsUsed > 0)
			{
				// A width recalculation is scheduled only when at least one button was placed.
				RecalcWidthsInALittleWhile();
			}
		}
    }
}
