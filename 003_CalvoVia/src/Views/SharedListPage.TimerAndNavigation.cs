using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Autofac;
using Newtonsoft.Json;
using ZXing;
using ZXing.Net.Mobile.Forms;
using SignaturePad.Forms;

using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.ViewModels;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;

namespace CalvoVia.Views
{
	//Intended as the "base class" for CalvoVia/SYREVIA versions which follow Base, ListPage, BasicDetailsPage/DetailsPage
	public partial class SharedListPage : JMBasePage
	{
		//this is the base for:
		//ListPage			port will be ListPage
		//SubbieListPage	port wil be ListPage
		//SubbieDetailsPage	port wil be ListPage

		protected override bool DoTimer()
		{
			// The timer's return value is computed right away and does not wait for the posted UI
			// work. The timer stops once the screen is closing or transitions are blocked.
			// Exceptions inside the posted lambda are caught and logged there, so the outer catch
			// only covers posting the work.
			try
			{
                //V1.4.0.50 - Comms and GPS Icons are showing incorrectly. For some reason, this works when called directly, but not from within BeginInvokeOnMainThread.Exception tells us the View has been deleted, hope this fixes it.Although views are being accessed from a design time object only.
                Device.BeginInvokeOnMainThread(() =>
                {
                  try
                  {
                    ShowCommsGPSIcons();
                    if (UseBreakAlerts)
                    {
                        UpdateCount();
                    }
					CheckImportantBlockingAlerts();

                    // The first tick only arms the alert check five seconds ahead and returns, so
                    // no alert is fetched or shown on that tick.
                    if (_NextAlertCheckTime == DateTime.MinValue)
                    {
                        _NextAlertCheckTime = DateTime.Now.AddSeconds(5);
                        return;
                    }

                    if (_NextAlertCheckTime < DateTime.Now)
                    {
                        // The shared config lock is held for the whole alert pass: hiding,
                        // fetching, filling the popup, recording it as shown and playing its
                        // sound.
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            //next check is ten seconds at earliest from the alert being dealt with below
                            _NextAlertCheckTime = DateTime.Now.AddSeconds(10);

                            // An expired alert is hidden here, so the check below can fetch a
                            // replacement on the same tick.
                            if (popupAlert.IsVisible && AlertCurrentlyDisplayed != null && AlertCurrentlyDisplayed.ExpiryUTC < DateTime.UtcNow)
                            {
                                popupAlert.IsVisible = false;
                            }

                            // A new alert is only fetched while no popup is visible and this
                            // screen was not started by an alert action.
                            if (!popupAlert.IsVisible && !JM5StartArgs.JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
                            {
                                // This is cleared first so that when no alert is active, the field
                                // ends up null rather than keeping the previous alert.
                                AlertCurrentlyDisplayed = null;
                                AlertCurrentlyDisplayed = SingletonSharedData.Instance.Locked_GetTopActiveAlert();
                                if (AlertCurrentlyDisplayed != null)
                                {
                                    //Label1 - if no text is defined, row 1 (title) not visible else set to visible
                                    if (AlertCurrentlyDisplayed.Label1 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label1.Text))
                                    {
                                        Label_Alert_1.Text = AlertCurrentlyDisplayed.Label1.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_1, AlertCurrentlyDisplayed.Label1.FGCol, AlertCurrentlyDisplayed.Label1.BGCol, AlertCurrentlyDisplayed.Label1.TypeFace);
                                        Alert_Row_1.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_1.IsVisible = false;
                                    }

                                    //Label2 - if no text is defined, row 2 (body1) not visible else set to visible
                                    if (AlertCurrentlyDisplayed.Label2 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label2.Text))
                                    {
                                        Label_Alert_2.Text = AlertCurrentlyDisplayed.Label2.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_2, AlertCurrentlyDisplayed.Label2.FGCol, AlertCurrentlyDisplayed.Label2.BGCol, AlertCurrentlyDisplayed.Label2.TypeFace);
                                        Alert_Row_2.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_2.IsVisible = false;
                                    }

                                    //Label3 - if no text is defined, row 3 (body2) not visible else set to visible
                                    if (AlertCurrentlyDisplayed.Label3 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label3.Text))
                                    {
                                        Label_Alert_3.Text = AlertCurrentlyDisplayed.Label3.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_3, AlertCurrentlyDisplayed.Label3.FGCol, AlertCurrentlyDisplayed.Label3.BGCol, AlertCurrentlyDisplayed.Label3.TypeFace);
                                        Alert_Row_3.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_3.IsVisible = false;
                                    }

                                    //Label4 - if no text is defined, row 4 (message) not visible else set to visible
                                    if (AlertCurrentlyDisplayed.Label4 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Label4.Text))
                                    {
                                        Label_Alert_4.Text = AlertCurrentlyDisplayed.Label4.Text;
                                        UIHelper.SetTextColorsAndTypeFace(Label_Alert_4, AlertCurrentlyDisplayed.Label4.FGCol, AlertCurrentlyDisplayed.Label4.BGCol, AlertCurrentlyDisplayed.Label4.TypeFace);
                                        Alert_Row_4.IsVisible = true;
                                    }
                                    else
                                    {
                                        Alert_Row_4.IsVisible = false;
                                    }

                                    //Divider 1 - if not Divider1 hide
                                    Alert_Divider_1.IsVisible = AlertCurrentlyDisplayed.Divider1;

                                    //Button 1 - if no text is defined hide
                                    if (AlertCurrentlyDisplayed.Button1 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button1.Text))
                                    {
                                        Alert_Button_1.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button1.Text,
                                                                            Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS);
                                        Alert_Button_1.IsVisible = true;
                                        // Removing the handler before adding it keeps exactly one
                                        // subscription, although this runs every time an alert is
                                        // shown.
                                        Alert_Button_1.Clicked -= Alert_Button_Clicked;
                                        Alert_Button_1.Clicked += Alert_Button_Clicked;
                                    }
                                    else
                                    {
                                        Alert_Button_1.IsVisible = false;
                                    }

                                    //Button 2 - if no text is defined hide
                                    if (AlertCurrentlyDisplayed.Button2 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Text))
                                    {
                                        Alert_Button_2.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button2.Text,
                                                                            Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS);

                                        //show action button label
                                        if (AlertCurrentlyDisplayed.Button2.Label != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button2.Label.Text))
                                        {
                                            Label_Alert_Button_2.Text = AlertCurrentlyDisplayed.Button2.Label.Text;
                                            UIHelper.SetTextColorsAndTypeFace(Label_Alert_Button_2, AlertCurrentlyDisplayed.Button2.Label.FGCol, AlertCurrentlyDisplayed.Button2.Label.BGCol, AlertCurrentlyDisplayed.Button2.Label.TypeFace);
                                        }
                                        else
                                        {
                                            // The label is blanked so text from a previous alert's
                                            // button is not left behind.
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

                                    //Button 3 - if no text is defined hide
                                    if (AlertCurrentlyDisplayed.Button3 != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Text))
                                    {
                                        Alert_Button_3.Text = UIHelper.ButtonSpacePadKludgeForiOSIfRequired(AlertCurrentlyDisplayed.Button3.Text,
                                                                            Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS);

                                        //show action button label
                                        if (AlertCurrentlyDisplayed.Button3.Label != null && !string.IsNullOrEmpty(AlertCurrentlyDisplayed.Button3.Label.Text))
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

                                    //Bottom Margin - if not BottomMargin hide
                                    Alert_Bottom_Margin.IsVisible = AlertCurrentlyDisplayed.BottomMargin;

                                    // The popup is made visible before the shown-time is recorded.
                                    // From now on, the visibility check above blocks new alerts
                                    // until this one is dismissed or expires.
                                    popupAlert.IsVisible = true;

                                    DateTime utcnow = DateTime.UtcNow;
                                    // An alert counts as shown recently when it is the same alert
                                    // ID and was last shown within one second. For example, last
                                    // shown at 10:00:00.0 and shown again at 10:00:00.6 gives
                                    // true. The ID and time sit in the shared singleton, so any
                                    // page recording them takes part in this check.
                                    bool showedRecently = AlertCurrentlyDisplayed.EntityId == SingletonSharedData.Instance.Locked_Get(SDString.LastAlertIDShown) &&
                                                            SingletonSharedData.Instance.Locked_Get(SDDateTimeQ.LastAlertDateTimeShown).GetValueOrDefault(DateTime.MinValue).AddSeconds(1) >= utcnow;

                                    // These must be written after showedRecently is computed, or
                                    // the check would always compare against this showing.
                                    SingletonSharedData.Instance.Locked_Set(SDString.LastAlertIDShown, AlertCurrentlyDisplayed.EntityId);
                                    SingletonSharedData.Instance.Locked_Set(SDDateTimeQ.LastAlertDateTimeShown, utcnow);

                                    // The sound is only played when the alert defines one and it
                                    // was not just shown, so a repeat within a second stays
                                    // silent.
                                    if (!string.IsNullOrEmpty(AlertCurrentlyDisplayed.Sound) && !showedRecently)
                                    {
                                        DependencyService.Get<IDS_SYREVIA>().PlaySound(AlertCurrentlyDisplayed.Sound);
                                    }

                                    //JM Break
                                    if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed) || AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
                                    {
                                        if (!showedRecently)
                                        {
                                            // The alert ID alone decides whether this is reported
                                            // as a violation or a reminder.
                                            AlertHelper.QueueBreakMessage("breakinfo", "SHOWED",
                                                AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER",
                                                AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "Showed violation alert" : "Showed reminder alert",
                                                DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                                                Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType)
                                                );
                                        }
                                    }
                                }
                            }
                        }
                    }
                  }
                  catch (Exception ex)
                  {
                    DAL.LogException("SharedListPage: DoTimer() main thread", ex);
                  }

                });
			}
			catch (Exception ex)
			{
				DAL.LogException("SharedListPage: DoTimer()", ex);
			}

			//carry on timer if NOT __screenClosing and NOT PreventTimerAndScreenTransitionButtonClicks
			return !__screenClosing && !PreventTimerAndScreenTransitionButtonClicks;
		}

		protected void OnBackImageButtonPressed(object sender, System.EventArgs e)
		{
			//just relay to relevant activity
			OnBackButtonPressed();
		}

		/// <summary>
		/// Returning true suppresses the platform's default back handling in both branches below.
		/// </summary>
		protected override bool OnBackButtonPressed()  //hook the hardware buttons on Android/Win10
		{

			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedListPage:OnBackButtonPressed()");


			// While a popup is showing, back only dismisses it and never leaves the page.
			if (popupAlert.IsVisible)
			{
				//special case for GPS Alert that has been dismissed
				if (AlertCurrentlyDisplayed != null && AlertCurrentlyDisplayed != null)
				{
					if (AlertHelper.IsGPSRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						// A GPS alert is deleted rather than snoozed. The blocking GPS check
						// decides whether it comes back.
						SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
						AlertCurrentlyDisplayed = null;
					}
					else if (AlertHelper.IsBreakViolationAlert(ref AlertCurrentlyDisplayed))
					{
						AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "VIOLATION", "Back button pressed",
							DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
							Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType)
							);

						//snooze
						AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(
							AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60
						);
						SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

						//the breakreq or viol appear based on the time now - adjust break required to have a bigger expiry time
						AlertV1 breakReqAlert = SingletonSharedData.Instance.Locked_GetAlert(Constants.BreakRequiredAlertID);
						if (breakReqAlert != null)
						{
							// The break-required alert is pushed one snooze interval past the
							// violation's expiry and time, so it cannot surface before the snoozed
							// violation. For example, with a violation due at now+60 and the
							// default 60, break-required becomes due no earlier than now+120.
							if (breakReqAlert.ExpiryUTC < AlertCurrentlyDisplayed.ExpiryUTC)
							{
								breakReqAlert.ExpiryUTC = AlertCurrentlyDisplayed.ExpiryUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
							}
							if (breakReqAlert.TimeUTC < AlertCurrentlyDisplayed.TimeUTC)
							{
								breakReqAlert.TimeUTC = AlertCurrentlyDisplayed.TimeUTC.AddSeconds(SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60);
							}

							SingletonSharedData.Instance.Locked_SetAlert(breakReqAlert);
							breakReqAlert = null;
						}

						//allow the BreakRequired to show again shortly
						AlertCurrentlyDisplayed = null;
					}
					else if (AlertHelper.IsBreakRequiredAlert(ref AlertCurrentlyDisplayed))
					{
						AlertHelper.QueueBreakMessage("breakinfo", "DISMISS", "REMINDER", "Back button pressed",
							DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
							Enum.GetName(typeof(PlatformDeviceType), IoC.ContainerConfig.DeviceType)
							);

						//snooze
						AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(
							AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60
						);
						SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

						//allow the BreakRequired to show again shortly
						AlertCurrentlyDisplayed = null;
					}
					else //other alerts - just snooze for a little while
					{
						AlertCurrentlyDisplayed.TimeUTC = DateTime.UtcNow.AddSeconds(
							AlertCurrentlyDisplayed.SnoozeSeconds ?? SingletonSharedData.Instance.Locked_Get(SDIntQ.AlertSnoozeSeconds) ?? 60
						);
						// Only the other alerts are written back to the database. Break and GPS
						// alerts change only in shared data.
						DAL.UpdateJMAlertInDB(AlertCurrentlyDisplayed.EntityId, AlertCurrentlyDisplayed.Version, AlertCurrentlyDisplayed.ExpiryUTC, 
							AlertCurrentlyDisplayed.ThingEntityId, JsonConvert.SerializeObject(AlertCurrentlyDisplayed));
						SingletonSharedData.Instance.Locked_SetAlert(AlertCurrentlyDisplayed);

						AlertCurrentlyDisplayed = null;
					}
				}

				//just hide the alert, but stay here
				popupAlert.IsVisible = false;


				//bail  here
				return true;
			}

			// With no popup showing, back closes the screen through OnJM5FormClose.
			if (OnJM5FormClose != null)
			{
				DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "ListPage:OnBackButtonPressed()");

				//no alert showing, close screen
				__screenClosing = true;
				// Both flags are set before the close event, so the timer stops on its next tick
				// and button handlers reject further clicks during the transition.
				PreventTimerAndScreenTransitionButtonClicks = true;
				OnJM5FormClose(this, new JM5FormResultEventArgs
				{
					FromProcess = JM5StartArgs.ThisProcess,
					BackFlowType = JM5StartArgs.CancelFlowType,
					ResultIsOK = false,  //we're not popping from a JM5Form, from a screen - no result to return TO a JM5Form 
				});

				//hijack/kill the default handler
				return true;
			}

			// Back with no alert and no close handler is treated as a wiring error and throws.
			throw new ApplicationException("SharedListPage:OnBackButtonPressed(): OnJM5FormClose not assigned");
		}

		/// <summary>
		/// The menu lists the actions that did not fit as buttons. Those are potentialActions from
		/// index ButtonsUsed onward.
		/// </summary>
		protected async void OnMenuImageButtonPressed(object sender, EventArgs e)
		{
			// ButtonsUsed is captured before the await. If the buttons are rebuilt while the sheet
			// is open, the count changes and the choice is ignored, because its position would no
			// longer match.
			int buttonsUsedOnEntry = ButtonsUsed;

			List<string> actionmenunames = new List<string>();
			if (buttonsUsedOnEntry < this.potentialActions.Count)
			{
				//only allow for menu extension for a top menu button if
				//there is no other menu, and we're not already showing the Main Menu
				for (var i = buttonsUsedOnEntry; i < this.potentialActions.Count; i++)
				{
					actionmenunames.Add(this.potentialActions[i].Action.DisplayName);
				}
			}

			// "About" is offered only when there is no overflow action.
			if (actionmenunames.Count == 0)
			{
				//add only menu - the about box
				actionmenunames.Add("About");
			}

			// Choosing "Close Menu" or dismissing the sheet gives a result not in the list, so
			// IndexOf below returns -1.
			var action = await DisplayActionSheet("", "Close Menu", null, actionmenunames.ToArray());

			if (actionmenunames.Count == 1 && action == "About")
			{
				IoC.IJM5Service jm5service = Autofac.ResolutionExtensions.Resolve<IoC.IJM5Service>(IoC.ContainerConfig.Container);
				string AppVersionName = jm5service.GetAppVersionName();
				var AppVersionCode = jm5service.GetAppVersionCode();


				string config = "No Settings\n";
				string company = "";
				string scanner = "";
				if (SingletonSharedData.Instance.Locked_HasConfig())
				{
					config = "";
					company = "Company: " + SingletonSharedData.Instance.Locked_Get(SDString.CompanyName) + "\n";

					if (!SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner.GetValueOrDefault(false))
					{
						scanner = "No Hardware Scanner";
					}
					else
					{
						scanner = "Scanner: Hardware";
					}

				}

				string aboutMessage = string.Format("Version: {0}\n" +
					"Copyright © 2019\n" +
					"Pelvitia New Zealand Limited\n\n" +
					"{1}" +
					$"Queue: GPS({DAL.CountGpsData()}) Comms({DAL.CountComms()})\n" +
					"{2}" +
					"{3}",
					AppVersionName, company, config, scanner);
				await DisplayAlert("Pelvitia PelriNo 5", aboutMessage, "Ok");
			}
			else if (buttonsUsedOnEntry == this.ButtonsUsed)
			{
				//run function
				int index = actionmenunames.IndexOf(action);

				if (index > -1)
				{
					//not "Cancel"
					//remember the first x spots have been taken by buttons, if we are on top button 2x, we should jump to positiion 3, not 1
					index = index + 1 + ButtonsUsed;
					if (index <= this.potentialActions.Count)
					{
						//safety check
						HandleActionMenuItem(index);
					}
				}
			}
		}
		private void DeviceRotated(object s, PageOrientationEventArgs e)
		{

			DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:DeviceRotated - " + e.Orientation.ToString());

			// Widths are only recalculated after the first measurement and never while buttons are
			// being built, since building changes the layout being measured.
			if (buttonMetricsDone && !this.buildingActionButtons &&  OtherButtonRowWidth > 0)
			{
				int prevOtherButtonRowWidth = OtherButtonRowWidth;

				//easy way to establish row1 width is from the layout widht of StackWrapLayout
				if (stackWrapLayout.Width > 0)
				{
					// The top row leaves 48 units, and a further 32 when the menu button is shown.
					// For a wrap layout 400 wide, that gives a top row of 352, 320 with the menu,
					// and 400 for the other rows.
					TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48;
					TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;					
					OtherButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width);

					//rebuild buttons
					if (OtherButtonRowWidth != prevOtherButtonRowWidth)
                    {
                        ShowAvailableStatusStackActions(false);
                    }
				}
			}

            if (e.Orientation == PageOrientation.Landscape)
			{
				// The popup gets 128 units of horizontal padding in landscape and 32 otherwise.
				popupAlert.Padding = new Thickness(128, 0);

			}
			else
			{

				popupAlert.Padding = new Thickness(32, 0);

			}


		}
		/// <summary>
		/// This clears the toolbar and both layouts and inserts placeholder labels. The wrap layout
		/// then gets a measurable width, which the LayoutChanged handler below uses to size the
		/// button rows.
		/// </summary>
		private void CreateActionPanelMetrics()
		{
			if (ToolbarItems.Count > 0)
			{
				ToolbarItems.Clear();
			}

			//Activity title/TopRow
			if (stackTopLayout.Children.Count > 0)
			{
				stackTopLayout.Children.Clear();
			}

			//Wrap buttons
			if (stackWrapLayout.Children.Count > 0)
			{
				stackWrapLayout.Children.Clear();
			}

			//first priority, to kick off wrap layout change

			//always render this first, it becomes plus button
			Label topTitle = new Label { Text = "Loading" };
			stackTopLayout.Children.Add(topTitle);

			StackLayout wrapStackLayout = new StackLayout() { Orientation = StackOrientation.Horizontal };  //don't overwrite width incase had been set by parent
			stackWrapLayout.Children.Add(wrapStackLayout);

			//Result
			Label wrapTitle = new Label {Text = "Calculating Buttons"};
			wrapStackLayout.Children.Add(wrapTitle);

			stackWrapLayout.LayoutChanged += (sender, e) => {

				//handle unknown orientation - happens at startup
				if (this.pageOrientation == PageOrientation.Unknown)
				{
					// A width of -1 means the page has not been laid out yet, so the orientation
					// cannot be deduced until a later layout pass.
					if (this.Width != -1)
					{
						DeduceOrientation();
					}
				}

				// This skips the layout passes caused by building the buttons themselves.
				// RebuildActionButtons raises this flag.
				if (buildingActionButtons)
				{
					return;
				}

				if (!buttonMetricsDone)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						// A non-zero width means the metrics have already been taken once.
						if (TopButtonRowWidth == 0)
						{
							if (stackWrapLayout.Children.Count > 0 &&
								stackWrapLayout.Children[0] is StackLayout)
							{
								//first one is always Wrapped (always in a StackLayout(V) if only one
								StackLayout firstWrap = (StackLayout)stackWrapLayout.Children[0];
								// Measuring only while the placeholder label is still the first
								// child ensures the width is that of the empty wrap row.
								if (firstWrap.Children.Count > 0 && firstWrap.Children[0] is Label)
								{
									//easy way to establish row1 width is from the layout widht of StackWrapLayout
									TopButtonRowWidth = Convert.ToInt32(stackWrapLayout.Width) - 48;
									TopButtonRowWidthWithMenu = TopButtonRowWidth - 32;


									//OK - due to the way VERTICAL stacklayout with inside Horizontal are shown
									//we can measure eithe retht e WrapStackLayout or Row1 (stackWrapLayout), both give same result at 1 child
									OtherButtonRowWidth = Convert.ToInt32(firstWrap.Width);

									//we might have a bit to go, but we have secured the WrapWidths
									buttonMetricsDone = true;

									//build the buttons on first calculation of widths
									ShowAvailableStatusStackActions(false);
								}
							}
						}
					});
				}
			};
		}
		/// <summary>
		/// actionIndex is 1-based and points into potentialActions.
		/// </summary>
		private void HandleActionMenuItem(int actionIndex)
		{
			if (PreventTimerAndScreenTransitionButtonClicks)
			{
				return;
			}

			if (!CanClick(ref NextButtonClickTime))
			{
				return;
			}
			// The next click is delayed by one second before the remaining checks, so a click
			// rejected below still starts the delay.
			NextButtonClickTime = DateTime.Now.AddSeconds(1);

			if (__screenClosing)
			{
				return;
			}

			// A blocking alert cancels the action. Moving the next alert check to now makes the
			// next timer tick show the alert without the usual ten-second wait.
			if (CheckImportantBlockingAlerts())
			{
				//reset the timer to check right away
				_NextAlertCheckTime = DateTime.Now;
				return;
			}

			if (this.potentialActions == null || this.potentialActions.Count == 0)
			{
				return;
			}

			//this bit of the code cares about the either ThingStack or notThingStack, but cares not for N:Selection from the rows
			//i.e. "Advance", "Start", "Grab" and "Done" all operate on the row itself, they don't ask HOW you got there (although will give you path info)
			//all such operations, from either ListPage, SubbieListPage OR DetailsPage, are ActionType.Action


			List<ThingToValidateAndActionItem> thingsToValitdateAndAction = new List<ThingToValidateAndActionItem>();
			Thing BreakFigureActive = null;

			//v1.3.0.13 Status Stack Action Consolidation - Additional Action Menu Option
			//Menu can contain actions from the Profile (which are also on the bottom of the screen)
			//OR actions from the static list.

			//Action affects selected rows, or viewmodel item

			//Which way is it?
			TStatusStackAction action = this.potentialActions[actionIndex - 1].Action;

			// Profile actions carry no particular thing. Static actions use the passed entity IDs.
			// Anything else acts on the selected rows.
			if (this.potentialActions[actionIndex - 1].Source == StatusStackHelper.PotentialActionSource.Profile)
			{
				//from Profile
				BreakFigureActive = null;//we don't care, who's the active thing, it's all implied by the ThingType
				thingsToValitdateAndAction.Add(new ThingToValidateAndActionItem(ref BreakFigureActive, ref action, new JMPathItem(), 1, 1, false, nameof(SharedListPage) + ":HandleActionMenuItem()", "", "", action.name, "", "", ""));
			}
			else if (this.potentialActions[actionIndex - 1].Source == StatusStackHelper.PotentialActionSource.Static)
			{
				//from Static List
				//from the static list there may be extra data to pick up (which ChecklistPage to show for instance)
				if (action.name == Constants.CAMERASCANNERACTION_NAME)
				{
					//special case, we have to do the scanning here, as we may end up selecting multiple things.

					ZXingScannerPage scanPage = new ZXingScannerPage();
					// The scanner can report several results. This flag lets only the first be
					// handled and pops the page once; scanPage.IsScanning stops further scanning.
					bool IsScanning = true;
					scanPage.OnScanResult += (result) =>
					{
						scanPage.IsScanning = false;
						Device.BeginInvokeOnMainThread(() =>
						{
							//showing a MODAL page, will repeat everytime we "load" appear
							//OnAppearing will be called everytime this displays
							if (IsScanning)
							{
								IsScanning = false; //once
								string barcodeStr = result.Text.Trim();
								OnBarcode(barcodeStr, true);

								//go back to main screen
								Navigation.PopAsync();
							}
						});
					};

					Navigation.PushAsync(scanPage);
				}
				else
				{
					//however if this is a static action, and the action is "Add Defect" for example, this is not "prebaked thing"
					//(custom actions will probably have to "provide thing obtained from" anyway - this action is not bakeable into a thing (but there might be necessary business logic behind this, a fixed list of dets)
					BreakFigureActive = GetFirstThingFromPassedEntityIDs();
					//only s ingle rows RNIs and Defects take this route (single selection)
					//everythign from Static List is a "selection of 1", from either List (multiselect) or Details (active thing is always a single selection)
					thingsToValitdateAndAction.Add(new ThingToValidateAndActionItem(ref BreakFigureActive, ref action, new JMPathItem(), 1, 1, false, nameof(SharedListPage) + ":HandleActionMenuItem()", passed_staticactionsjmtype, passed_staticactionsjmstatus, action.name, "", "", ""));					
				}
			}
			else
			{
				//from the rows
				List <ThingWithPath> things = new List<ThingWithPath>();
				// With single selection and an index of -1, no rows are collected and no action
				// runs.
				if (!passed_multiSelect)
				{
					//single selection
					if (_SelectedItemIndex != -1 && viewModel.Items != null)
					{
						ListItem_ThingType1 listItem1 = viewModel.Items.ElementAt(_SelectedItemIndex);
						//listItem1 may be a "Details", construct the jmpathitem acccordingly
						ThingHelper.AddSingleThingRow(ref things, listItem1.EntityId, new JMPathItem(listItem1));
					}
				}
				else
				{
					//multiselection
					if (viewModel.Items != null)
					{
						//collect things for bulk signature (need a page of line items to process (and separate by distinct path used)
						//multi-select is based on the Items collection
						ThingHelper.AddThingRows_FromType1(ref things, this.viewModel, this.SelectedIndices);
					}
				}


				if (things.Count > 0)
				{
					// The total counts paths, not things, so one thing reached by two paths counts
					// twice. pathCounter gives each entry its 1-based position within that total,
					// and the multi flag is true only when the total exceeds one.
					int totalPathsToValidateAndAction = ThingHelper.Count(ref things);
					int pathCounter = 0;
					foreach (ThingWithPath thing in things)
					{
						//v1.3.0.89 MultiSignature changed check to use distinct path items - which makes Thing 1 appear in both page 1 and page 2
						foreach (JMPathItem path in thing.Items)
						{
							pathCounter++;

							//if ListPage is showing break details masquerdading as a row - we're never going to be updating the break/active thing anyway
							string jmtype = "";
							string jmstatus = "";
							ThingHelper.GetJMTypeAndStatus(ref thing.thing, path, out jmtype, out jmstatus);

							BreakFigureActive = GetFirstThingFromPassedEntityIDs();

							thingsToValitdateAndAction.Add(new ThingToValidateAndActionItem(ref thing.thing, ref action, path, pathCounter, totalPathsToValidateAndAction, totalPathsToValidateAndAction > 1, nameof(SharedListPage) + ":HandleActionMenuItem()", jmtype, jmstatus, action.name, "", "", ""));
						}
					}
				}
			}

			if (thingsToValitdateAndAction.Count > 0)
			{
				//single or multiple, we end up here
				List<UIDSTrackedControl> arraySorted = null;
				StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs, OnJM5FormClose, 
					new JM5FormResultEventHandler(ReceivedJM5Closed), 
					new EventHandler(ActionResValidationFailed), 
					new EventHandler(ActionResReloadList), new EventHandler(ActionResStartedScreen), 
					new JM5FormCloseReceivedWillBackOutEventHandler(JM5ReceivedClose_ScreenWillBackOut), 
					ref arraySorted, thingsToValitdateAndAction);
			}

			// The one-second delay is restarted after dispatch, so it runs from when the action
			// was handed off rather than from the click.
			NextButtonClickTime = DateTime.Now.AddSeconds(1);
		}
		private bool CheckImportantBlockingAlerts()
		{
			// The break alert is checked first. GPS is checked only when no break alert is
			// blocking.
			bool blockingAlertShowing = CheckBreakAlert();
			if (!blockingAlertShowing)
			{
				//break is serious, can't quit unless dismiss() is pressed, can be brought back by Reminder or Violation, GPS can be dismissed temporarily, but will always have to come back
				blockingAlertShowing = CheckGPSRequired();
			}

			return blockingAlertShowing;
		}
	}
}
