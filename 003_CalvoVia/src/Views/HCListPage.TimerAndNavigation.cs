/*
 * Runs the page's periodic tick, back-button handling, overflow action menu, rotation-driven
 * button sizing and action dispatch. DoTimer queues each tick's work onto the main thread. There
 * it refreshes the comms/GPS icons and blocking alerts, and on a throttled schedule fills the
 * alert popup from the top active alert in the shared singleton. The back button works in layers:
 * it closes the add-item popup first, then snoozes or deletes the shown alert, and only then
 * closes the form through OnJM5FormClose. The menu lists the actions that did not fit as buttons
 * and maps the chosen entry back into potentialActions for HandleActionMenuItem, which debounces
 * clicks and routes scanner, add-item and other actions.
 */
using Autofac;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Xamarin.Forms;

namespace CalvoVia.Views
{
	public partial class HCListPage : JMBasePage
	{
		/// <summary>
		/// The alert work is only queued here, so the returned value never reflects it. The result
		/// is false as soon as the screen is closing or transitions are blocked, and true
		/// otherwise.
		/// </summary>
		protected override bool DoTimer()
		{
			try
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					try
					{
					ShowCommsGPSIcons();
					CheckImportantBlockingAlerts();

					// Alert display bit
					if (_NextAlertCheckTime == DateTime.MinValue)
					{
						// On the first tick the popup check is only scheduled five seconds out,
						// and nothing is shown yet.
						_NextAlertCheckTime = DateTime.Now.AddSeconds(5);
					}
					else if (_NextAlertCheckTime < DateTime.Now)
					{
						lock (SingletonSharedData.Instance.lockConfig)
						{
							// The next check is scheduled before the popup work runs, so even if
							// that work throws, checks stay ten seconds apart.
							_NextAlertCheckTime = DateTime.Now.AddSeconds(10);

							if (popupAlert.IsVisible)
							{
								if (AlertCurrentlyDisplayed is not null)
								{
									// An expired alert is hidden here so that the block below can
									// replace it with the next top alert in the same tick.
									if (AlertCurrentlyDisplayed.ExpiryUTC < DateTime.UtcNow)
									{
										popupAlert.IsVisible = false;
									}
								}
							}
							if (!popupAlert.IsVisible)
							{
								// The popup is not filled when this page was started for the alert
								// action itself.
								if (!JM5StartArgs.JMAction.StartsWith(SYREVIA.Core.Shared.Constants.JM5ALERTACTION_NAME))
								{
									AlertCurrentlyDisplayed = null;
									// This may leave AlertCurrentlyDisplayed null when no alert is
									// active, in which case the popup stays hidden.
									AlertCurrentlyDisplayed = SingletonSharedData.Instance.Locked_GetTopActiveAlert();
									if (AlertCurrentlyDisplayed is not null)
									{
										// Each of the four label rows is shown only when its label
										// exists and has text; otherwise the row is hidden so an
										// earlier alert's row does not linger.
										if (AlertCurrentlyDisplayed.Label1 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label1.Text))
										{
											Label_Alert_1.Text = AlertCurrentlyDisplayed.Label1.Text;
											UIHelper.SetTextColorsAndTypeFace(Label_Alert_1, AlertCurrentlyDisplayed.Label1.FGCol, AlertCurrentlyDisplayed.Label1.BGCol, AlertCurrentlyDisplayed.Label1.TypeFace);
											Alert_Row_1.IsVisible = true;
										}
										else
										{
											Alert_Row_1.IsVisible = false;
										}
										if (AlertCurrentlyDisplayed.Label2 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label2.Text))
										{
											Label_Alert_2.Text = AlertCurrentlyDisplayed.Label2.Text;
											UIHelper.SetTextColorsAndTypeFace(Label_Alert_2, AlertCurrentlyDisplayed.Label2.FGCol, AlertCurrentlyDisplayed.Label2.BGCol, AlertCurrentlyDisplayed.Label2.TypeFace);
											Alert_Row_2.IsVisible = true;
										}
										else
										{
											Alert_Row_2.IsVisible = false;
										}
										if (AlertCurrentlyDisplayed.Label3 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label3.Text))
										{
											Label_Alert_3.Text = AlertCurrentlyDisplayed.Label3.Text;
											UIHelper.SetTextColorsAndTypeFace(Label_Alert_3, AlertCurrentlyDisplayed.Label3.FGCol, AlertCurrentlyDisplayed.Label3.BGCol, AlertCurrentlyDisplayed.Label3.TypeFace);
											Alert_Row_3.IsVisible = true;
										}
										else
										{
											Alert_Row_3.IsVisible = false;
										}
										if (AlertCurrentlyDisplayed.Label4 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label4.Text))
										{
											Label_Alert_4.Text = AlertCurrentlyDisplayed.Label4.Text;
											UIHelper.SetTextColorsAndTypeFace(Label_Alert_4, AlertCurrentlyDisplayed.Label4.FGCol, AlertCurrentlyDisplayed.Label4.BGCol, AlertCurrentlyDisplayed.Label4.TypeFace);
											Alert_Row_4.IsVisible = true;
										}
										else
										{
											Alert_Row_4.IsVisible = false;
										}

										// The divider and bottom margin are plain flags on the
										// alert and are applied directly as visibility.
										Alert_Divider_1.IsVisible = AlertCurrentlyDisplayed.Divider1;
										if (AlertCurrentlyDisplayed.Button1 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button1.Text))
										{
											Alert_Button_1.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button1.Text, Device.RuntimePlatform == "iOS");
											Alert_Button_1.IsVisible = true;
											// The handler is removed before it is added because
											// this block reruns on every refill, and adding it
											// each time would stack duplicate handlers on the same
											// button.
											Alert_Button_1.Clicked -= Alert_Button_Clicked;
											Alert_Button_1.Clicked += Alert_Button_Clicked;
										}
										else
										{
											Alert_Button_1.IsVisible = false;
										}
										if (AlertCurrentlyDisplayed.Button2 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Text))
										{
											Alert_Button_2.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button2.Text, Device.RuntimePlatform == "iOS");
											if (AlertCurrentlyDisplayed.Button2.Label is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Label.Text))
											{
												Label_Alert_Button_2.Text = AlertCurrentlyDisplayed.Button2.Label.Text;
												UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_2, AlertCurrentlyDisplayed.Button2.Label.FGCol, AlertCurrentlyDisplayed.Button2.Label.BGCol, AlertCurrentlyDisplayed.Button2.Label.TypeFace);
											}
											else
											{
												// The sub-label is blanked so the caption of a
												// previous alert's button does not carry over.
												Label_Alert_Button_2.Text = "";
											}
											Alert_Button_Grid_2.IsVisible = true;
											Alert_Button_2.Clicked -= Alert_Button_Clicked;
											Alert_Button_2.Clicked += Alert_Button_Clicked;
										}
										else
										{
											Alert_Button_Grid_2.IsVisible = false;
										}
										if (AlertCurrentlyDisplayed.Button3 is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Text))
										{
											Alert_Button_3.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button3.Text, Device.RuntimePlatform == "iOS");
											if (AlertCurrentlyDisplayed.Button3.Label is not null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Label.Text))
											{
												Label_Alert_Button_3.Text = AlertCurrentlyDisplayed.Button3.Label.Text;
												UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_3, AlertCurrentlyDisplayed.Button3.Label.FGCol, AlertCurrentlyDisplayed.Button3.Label.BGCol, AlertCurrentlyDisplayed.Button3.Label.TypeFace);
											}
											else
											{
												Label_Alert_Button_3.Text = "";
											}
											Alert_Button_Grid_3.IsVisible = true;
											Alert_Button_3.Clicked -= Alert_Button_Clicked;
											Alert_Button_3.Clicked += Alert_Button_Clicked;
										}
										else
										{
											Alert_Button_Grid_3.IsVisible = false;
										}

										Alert_Bottom_Margin.IsVisible = AlertCurrentlyDisplayed.BottomMargin;
										popupAlert.IsVisible = true;

										DateTime TimeNowUTC = DateTime.UtcNow;
										// RepeatDisplay is true only when the same alert id was
										// shown within the last second. For example, if it was
										// last shown at T and now is T+0.5s, RepeatDisplay is
										// true; at T+2s it is false. When no time has been stored,
										// the default of MinValue makes it false.
										bool RepeatDisplay = AlertCurrentlyDisplayed.EntityId == SingletonSharedData.Instance.Locked_Get(SDString.LastAlertIDShown) && SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown).GetValueOrDefault(DateTime.MinValue).AddSeconds(1) >= TimeNowUTC;
										SingletonSharedData.Instance.Locked_Set(SDString.LastAlertIDShown, AlertCurrentlyDisplayed.EntityId);
										SingletonSharedData.Instance.Locked_Set(SDDateTimeQ.LastAlertDateTimeShown, TimeNowUTC);

										// A repeat display shows the popup silently; the sound
										// plays only on a fresh display.
										if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.Sound) && !RepeatDisplay)
										{
											DependencyService.Get<IDS_SYREVIA>().PlaySound(AlertCurrentlyDisplayed.Sound);
										}

										// Log any to breakinfo file
										if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
										{
											if (!RepeatDisplay)
											{
												// An alert whose id equals BreakViolationAlertID is
												// logged as VIOLATION, and any other break alert as
												// REMINDER. Repeat displays are not logged again.
												AlertHelper.QueueBreakMessage("breakinfo", "SHOWED", AlertCurrentlyDisplayed.EntityId == SYREVIA.Core.Shared.Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER", AlertCurrentlyDisplayed.EntityId == SYREVIA.Core.Shared.Constants.BreakViolationAlertID ? "Showed violation alert" : "Showed reminder alert", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
											}
										}
									}
								}
							}
						}
					}
					}
					catch (Exception excMain)
					{
						// Exceptions thrown inside the queued main-thread work are caught here,
						// because the outer catch only sees failures in queuing it.
						DAL.LogException("HCListPage: DoTimer()", excMain);
					}
				});
			}
			catch (Exception exc)
			{
				DAL.LogException("HCListPage: DoTimer()",exc);
			}
			// Setting either flag, as the back button and ActionResStartedScreen do, makes the
			// tick report false.
			return !__screenClosing && !PreventTimerAndScreenTransitionButtonClicks;
		}

		protected void OnBackImageButtonPressed(object sender, EventArgs e)
		{
			OnBackButtonPressed();
		}

		/// <summary>
		/// Returning true consumes the back press. The checks run in order: add-item popup, then
		/// alert popup, then form close. The method throws if none applies and no close handler is
		/// set.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListPage:OnBackButtonPressed()");
			if (popupAddItem.IsVisible)
			{
				popupAddItem.IsVisible = false;
				return true;
			}
			if (popupAlert.IsVisible)
			{
				if (AlertCurrentlyDisplayed is not null)
				{
					if (AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						// A GPS-required alert is removed from shared data outright rather than
						// snoozed.
						SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
						AlertCurrentlyDisplayed = null;
					}
					else
					{
						if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
						{
							AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "VIOLATION", "Back button pressed", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
							// A snooze moves TimeUTC forward by the alert's own SnoozeSeconds, or
							// else by the shared AlertSnoozeSeconds, which defaults to 60. With
							// neither set, the alert comes back at now+60s.
							AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds.HasValue ? AlertCurrentlyDisplayed.SnoozeSeconds.Value : SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds).GetValueOrDefault(60));

							SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

							// The break-required alert is pushed past the violation so it does not
							// appear right after the violation is dismissed. For example, if the
							// violation's TimeUTC is now+60 and the reminder's is now+10, the
							// reminder moves to now+120 with the 60s default. Expiry is raised the
							// same way.
							AlertV1? check = SingletonSharedData.Instance.Locked_GetAlert(SYREVIA.Core.Shared.Constants.BreakRequiredAlertID);
							if (check is not null)
							{
								if (check.ExpiryUTC < AlertCurrentlyDisplayed.ExpiryUTC)
								{
									check.ExpiryUTC = AlertCurrentlyDisplayed.ExpiryUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds).GetValueOrDefault(60));
								}
								if (check.TimeUTC < AlertCurrentlyDisplayed.TimeUTC)
								{
									check.TimeUTC = AlertCurrentlyDisplayed.TimeUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds).GetValueOrDefault(60));
								}
								SingletonSharedData.Instance.Locked_SetAlert(check);
								check = null;
							}

							AlertCurrentlyDisplayed = null;
						}
						else if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
						{
							AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "REMINDER", "Back button pressed", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
							AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds.HasValue ? AlertCurrentlyDisplayed.SnoozeSeconds.Value : SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds).GetValueOrDefault(60));
							SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);
							AlertCurrentlyDisplayed = null;
						}
						else
						{
							// Update the job alert to be dismissed (eg for a while)
							AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(AlertCurrentlyDisplayed.SnoozeSeconds.HasValue ? AlertCurrentlyDisplayed.SnoozeSeconds.Value : SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds).GetValueOrDefault(60));
							// Only ordinary job alerts are also written back to the database with
							// their serialized form; break alerts are updated in shared data
							// alone.
							DAL.UpdateJMAlertInDB(AlertCurrentlyDisplayed.EntityId, AlertCurrentlyDisplayed.Version, AlertCurrentlyDisplayed.ExpiryUTC, AlertCurrentlyDisplayed.ThingEntityId, JsonConvert.SerializeObject(AlertCurrentlyDisplayed));
							SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);
							AlertCurrentlyDisplayed = null;
						}
					}
				}
				// The popup is hidden even when AlertCurrentlyDisplayed was already null.
				popupAlert.IsVisible = false;
				return true;
			}

			if (OnJM5FormClose is not null)
			{
				DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "HCListcPage:OnBackbuttonPressed()");
				// Both flags are set before the close event is raised, so later timer ticks return
				// false and button clicks are refused while the page goes away.
				__screenClosing = true;
				PreventTimerAndScreenTransitionButtonClicks = true;
				OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JM5StartArgs.ThisProcess, BackFlowType = JM5StartArgs.CancelFlowType, ResultIsOK = false });
				return true;
			}
			throw new System.ApplicationException("HCListPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
		}

		protected async void OnMenuImageButtonPressed(object sender, EventArgs e)
		{
			// The button count is captured on entry. If the buttons are rebuilt while the sheet is
			// open, the indexes shift, and the selection is then ignored below.
			int buttonsUsedOnEntry = ButtonsUsed;

			List<string> actionmenunames = new();
			if (potentialActions.Count > 0)
			{
				if (ButtonsUsed < potentialActions.Count)
				{
					// Only actions not already shown as buttons are listed. For example, with 5
					// actions and 3 buttons used, the entries come from indexes 3 and 4.
					for (int loop = ButtonsUsed; loop < potentialActions.Count; loop++)
					{
						actionmenunames.Add(potentialActions[loop].Action.DisplayName);
					}
				}
			}
			if (actionmenunames.Count == 0)
			{
				// About is offered only when there are no overflow actions.
				actionmenunames.Add("About");
			}

			// Choosing Close Menu, or dismissing the sheet, gives a value that is either null or
			// not in the list, so IndexOf returns -1 and nothing happens.
			string action = await DisplayActionSheet("", "Close Menu", null, actionmenunames.ToArray());



			// About is treated as the About box only when it is the sole entry, so an overflow
			// action with that display name is still dispatched as an action.
			if (actionmenunames.Count == 1 && action == "About")
			{

				IJM5Service service = Autofac.ResolutionExtensions.Resolve<IJM5Service>(ContainerConfig.Container);
				string AppVersion = service.GetAppVersionName();
				var AppVersionCode = service.GetAppVersionCode();
				string SettingsStatus = "No Settings\n";
				string CompanyName = "";
				string Scannerinfo = "";
				// The company and scanner lines are filled only when a configuration is loaded;
				// otherwise the text shows "No Settings".
				if (SingletonSharedData.Instance.Locked_HasConfig())
				{
					SettingsStatus = "";
					CompanyName = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";
					if (!SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner.GetValueOrDefault(false))
					{
						Scannerinfo = $"No Hardware Scanner";
					}
					else
					{
						Scannerinfo = $"Scanner: Hardware";
					}
				}
				string str = "Version: " + AppVersion + "\n" +
				$"Copyright © 2019\n" +
				$"Pelvitia New Zealand Limited\n\n" +
				$"{CompanyName}" +
				$"Queue: GPS({DAL.CountGpsData()}) Comms({DAL.CountComms()})\n" +
				$"{SettingsStatus}" +
				$"{Scannerinfo}";

				await DisplayAlert("Pelvitia PelriNo 5", str, "Ok");
			}
			else
			{
				if (buttonsUsedOnEntry == ButtonsUsed)
				{
					// Search the menu entries for the action we chose.
					int ind = actionmenunames.IndexOf(action);
					if (ind > -1)
					{
						// This converts the menu position into the 1-based index that
						// HandleActionMenuItem expects. For example, entry 0 with 3 buttons used
						// gives 4, which reads potentialActions[3].
						ind = ind + 1 + (ButtonsUsed);
						if (ind <= potentialActions.Count)
						{
							HandleActionMenuItem(ind);
						}
					}
				}
			}
		}

		private void DeviceRotated(object? s, PageOrientationEventArgs e)
		{
			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:DeviceRotated - " + e.Orientation.ToString());
			// Widths are recomputed only after the first measurement, and not while buttons are
			// being built. The buttons are rebuilt only if the full row width actually changed.
			if (buttonMetricsDone && !buildingActionButtons && OtherButtonRowWidth > 0)
			{
				int lastButtonRowWidthWithMenu = OtherButtonRowWidth;

				if (stackWrapLayout.Width > 0)
				{
					// For example, a width of 400 gives a top row of 352, 320 with the menu image,
					// and 400 for the other rows.
					TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48; // full width. take 48 off for images
					TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;
					OtherButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width); // Other rows don't have a menu image

					if (OtherButtonRowWidth != lastButtonRowWidthWithMenu)
					{
						ShowAvailableStatusStackActions(false);
					}
				}
			}
			// Landscape gives the alert popup wider side padding (128) than portrait (32).
			if (e.Orientation == PageOrientation.Landscape)
			{
				popupAlert.Padding = new Thickness(128, 0);
			}
			else
			{
				popupAlert.Padding = new Thickness(32, 0);
			}
		}

		/// <summary>
		/// Fills the panels with placeholder labels so the first layout pass can measure the
		/// available width. The LayoutChanged handler added below then records the row widths once
		/// and builds the real action buttons.
		/// </summary>
		private void CreateActionPanelMetrics()
		{
			// First clear it out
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
			Label dummylabel = new() { Text = "Loading" };
			stackTopLayout.Children.Add(dummylabel);
			StackLayout rowbuttons = new StackLayout();
			rowbuttons.Orientation = StackOrientation.Horizontal;
			stackWrapLayout.Children.Add(rowbuttons);
			Label dummylabel2 = new() { Text = "Calculating Buttons" };
			rowbuttons.Children.Add(dummylabel2);


			stackWrapLayout.LayoutChanged += (object sender, EventArgs e) =>
			{
				// The orientation is worked out from the page width the first time a width is
				// known.
				if (pageOrientation == PageOrientation.Unknown)
				{
					if (Width != -1)
					{
						DeduceOrientation();
					}
				}

				if (buildingActionButtons)
				{
					return;
				}

				if (!buttonMetricsDone)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						// Measurement happens only while the widths are still zero and the first
						// row still holds the placeholder Label. This ensures the widths come from
						// the placeholder row and not from real buttons.
						if (TopButtonRowWidth == 0)
						{
							if (stackWrapLayout.Children.Count > 0)
							{
								if (stackWrapLayout.Children[0] is StackLayout)
								{
									StackLayout sl = (StackLayout)stackWrapLayout.Children[0];
									if (sl.Children.Count > 0)
									{
										if (sl.Children[0] is Label lbl)
										{
											// we were added
											TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48; // full width. take 48 off for images
											TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;
											OtherButtonRowWidth = Convert.ToInt32(sl.Width);

											// The flag is set before the buttons are built so
											// later layout passes skip this measurement.
											buttonMetricsDone = true;
											ShowAvailableStatusStackActions(false);
										}
									}
								}
							}
						}
					});
				}
			};

		}

		/// <summary>
		/// actionIndex is 1-based into potentialActions. An index out of range is caught below,
		/// logged and shown to the user as an error.
		/// </summary>
		private void HandleActionMenuItem(int actionIndex)
		{
			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}
			// The one-second debounce is set before the work and reset after it, so the next click
			// is allowed one second after handling ends.
			NextButtonClickTime = DateTime.Now.AddSeconds(1);

			if (__screenClosing)
			{
				// Do not process the click. The screen is going away.
				return;
			}
			if (CheckImportantBlockingAlerts())
			{
				// When a blocking alert is pending, the click is dropped and the next timer tick
				// is made to run its alert check straight away.
				_NextAlertCheckTime = DateTime.Now;
				return;
			}
			TStatusStackAction? touchedAction = null;
			try
			{
				if (hclistscreen is null)
				{
					return;
				}
				touchedAction = potentialActions[actionIndex - 1].Action;
			}
			catch (Exception excMethod)
			{
				DAL.LogException("HCListPage:HandleActionMenuItem()", excMethod);
				Device.BeginInvokeOnMainThread(() =>
				{
					DisplayAlert("", "Error: " + excMethod.Message, "OK");
				});
			}
			if (touchedAction is not null)
			{
				if (touchedAction.name == SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_NAME)
				{
					ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();

					// The flag makes sure only the first scan result is used and pops the scanner
					// page once, even if more results arrive before scanning stops.
					bool myIsScanning = true;
					scanPage.OnScanResult += (ZXing.Result result) =>
					{
						scanPage.IsScanning = false;
						Device.BeginInvokeOnMainThread(() =>
						{
							if (myIsScanning)
							{
								myIsScanning = false;
								string Barcode = result.Text.Trim();
								OnBarcode(Barcode, true);
								Navigation.PopAsync();
							}
						});
					};
					Navigation.PushAsync(scanPage);

				}
				else if (touchedAction.name == SYREVIA.Core.Shared.Constants.ADDITEMACTION_NAME)
				{
					// We can't fire action chains (including the the youWentEarly) until the addtiem is confirmed. Therefore, we show a popup.
					if (!popupAlert.IsVisible && AlertCurrentlyDisplayed is null)
					{
						if (!popupAddItem.IsVisible)
						{
							string sOK = "OK";
							Button_AddItem.Text = Device.RuntimePlatform == Device.iOS ? UIHelper.ButtonSpacePadKludgeForiOS(sOK) : sOK;
							editPopupAddItemQty.Text = "1";
							Button_AddItem.Clicked -= AddItem_OK_Button_Clicked;
							Button_AddItem.Clicked += AddItem_OK_Button_Clicked;
							popupAddItem.IsVisible = true;
						}
					}
				}
				else
				{
					// Any other action is handed to the shared handler used by the top and hidden
					// buttons.
					HandleActionFromTopOrHidden(touchedAction);
				}
			}
			NextButtonClickTime = DateTime.Now.AddSeconds(1);
		}

		/// <summary>
		/// After a failed validation, the profile is redrawn and the action buttons are rebuilt.
		/// </summary>
		private void ActionResValidationFailed(object sender, EventArgs e)
		{
			DisplayProfileUI();
			ShowAvailableStatusStackActions(false);
		}

		/// <summary>
		/// The entity is reloaded before the buttons are rebuilt, so the rebuilt buttons reflect
		/// the reloaded data.
		/// </summary>
		private void ActionResReloadList(object sender, EventArgs e)
		{
			LoadEntityAndDisplayDetails();
			ShowAvailableStatusStackActions(false);
		}

		private void ActionResStartedScreen(object sender, EventArgs e)
		{
			// Setting this stops further timer ticks and button clicks while another screen takes
			// over.
			PreventTimerAndScreenTransitionButtonClicks = true;
		}
	}
}
