/*
 * Manages row selection on the list page and the workflow action buttons shown for it. In
 * single-select mode a tap marks one row and, if a click action is configured, runs it through
 * validation; in multi-select mode taps toggle rows in SelectedIndices, and a quick double tap on
 * a header toggles its whole group. ShowAvailableStatusStackActions then refills the shared
 * potentialActions list, and BuildActualButtons packs that list into rows by stored widths.
 * RecalcWidthsInALittleWhile measures the rendered buttons, saves any changed widths and rebuilds
 * until they settle. Each button's StyleId holds its 1-based position in potentialActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using Xamarin.Forms;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ZXing;
using ZXing.Common;
using ZXing.Net.Mobile.Forms;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using CalvoVia.Helpers;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using CalvoVia.ViewModels;

namespace CalvoVia.Views
{
	public partial class SharedListPage : JMBasePage
	{
		/// <summary>
		/// Handles a row tap. The alert and status label are updated before the closing and null
		/// checks, so they also report -1 when the selection is cleared. The real work is queued on
		/// the main thread, and its finally block runs UpdateCount on every path, including the
		/// early returns inside it.
		/// </summary>
		void ListView_list_things_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			int i = -1;
			if (e.SelectedItem == null)
			{
				i = -1;
			}
			else
			{
				i = viewModel.Items.IndexOf((ListItem_ThingType1)e.SelectedItem);
			}
			DependencyService.Get<IDS_SYREVIA>().ShortAlert($"Selected {i}");
			Device.BeginInvokeOnMainThread(() =>
			{
				lblBottomStatus.Text = $"Selected {i}";
			});

			if (__screenClosing)
			{
				return;
			}
			if (viewModel == null) return;
			// Clearing ListView_list_things.SelectedItem further down raises this event again with
			// a null item, and that call stops here.
			if (e.SelectedItem == null) return;
			Device.BeginInvokeOnMainThread
			(
				() =>
				{
					try
					{
						DateTime dtNow = DateTime.Now;
						if (viewModel != null)
						{
							ListItem_ThingType1 item_ = (ListItem_ThingType1)e.SelectedItem;
							JMPathItem pi = null;
							TStatusStackAction action = null;
							// Single-select mode: the tapped row becomes the only selected one,
							// and its click action, if it has one, runs right away.
							if (!passed_multiSelect)
							{
								if (e.SelectedItem == null)
								{
									_SelectedItemIndex = -1;
								}
								else
								{
									_SelectedItemIndex = viewModel.Items.IndexOf((ListItem_ThingType1)e.SelectedItem);
								}
								// Header rows are not selected: the list highlight is cleared and
								// the handler leaves. _SelectedItemIndex already points at the
								// header, but the IsSelected marks and the buttons stay as they
								// were.
								if (item_ == null || item_.IsHeader == true)
								{
									if (item_ != null && item_.IsHeader == true)
									{
										ListView_list_things.SelectedItem = null;
										return;
									}
								}
								else if (viewModel != null)
								{
									// This path item, built from the row's navigation paths,
									// travels with the action into validation.
									pi = new JMPathItem(item_.RowPath, item_.TypeStatusNavPath, item_.PropertiesNavPath, item_.TypeStatusAreLocal, item_.PropertiesAreLocal);
									// The click action for the item's type and status is looked up
									// under lockVersions and deep-copied, so the copy passed on
									// below is not the instance held in StatusStack.
									lock (SingletonSharedData.Instance.lockVersions)
									{
										action = SYREVIA.Core.Shared.Models.TStatusStackAction.DeepCopy(SingletonSharedData.Instance.StatusStack.ListItemClickAction_For(item_.JMType, item_.JMStatus));
									}
								}
								// Marks exactly one row as selected. With _SelectedItemIndex 2
								// only Items[2] gets IsSelected true; with -1 no row does.
								for (int kdx = 0; kdx < viewModel.Items.Count; kdx++)
								{
									viewModel.Items.ElementAt(kdx).IsSelected = kdx == _SelectedItemIndex;
								}
								// The argument is the disable flag. When a click action exists,
								// true is passed, so the selected item's own standard actions are
								// left off the buttons and only the profile, static and scan
								// actions remain.
								ShowAvailableStatusStackActions(action != null);
								if (action != null)
								{
									// The entity is reloaded from the database. If none is found,
									// thing stays null and is still passed by reference to
									// GetJMTypeAndStatus and to the validation item.
									CalvoVia.Shared.DBThing dbt = DAL.GetDBThingFromDB(item_.EntityId);
									Thing thing = null;
									if (dbt != null)
									{
										thing = new Thing(dbt);
									}
									string jmtype_out;
									string jmstatus_out;
									ThingHelper.GetJMTypeAndStatus(ref thing, pi, out jmtype_out, out jmstatus_out);
									List<ThingToValidateAndActionItem> thingsToValidate = new List<ThingToValidateAndActionItem>() {
										new ThingToValidateAndActionItem(ref thing, ref action, pi, 1, 1, false,
											"Details:listView_list_things_ItemClick()",
											jmtype_out, jmstatus_out, action.name, "", "", "")
									};
									List<CalvoVia.Shared.UIDSTrackedControl> UIFieldsToSend = null;
									// UIFieldsToSend starts as null and is passed by reference
									// along with the page's start arguments and the callbacks this
									// helper calls back into.
									CalvoVia.Shared.StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs,
										OnJM5FormClose,
										this.ReceivedJM5Closed, this.ActionResValidationFailed, this.ActionResReloadList,
										this.ActionResStartedScreen, this.JM5ReceivedClose_ScreenWillBackOut, ref UIFieldsToSend, thingsToValidate);
								}
							}
							else
							{
								// Multi-select mode: no single row is current, so
								// _SelectedItemIndex is reset and the selection is held in
								// SelectedIndices instead.
								_SelectedItemIndex = -1;
								int idx = -1;
								if (e.SelectedItem == null)
								{
									idx = -1;
								}
								else
								{
									idx = viewModel.Items.IndexOf((ListItem_ThingType1)e.SelectedItem);
								}

								if (item_ == null || item_.IsHeader == true)
								{
									if (item_ != null && item_.IsHeader == true)
									{
										ListView_list_things.SelectedItem = null;
										// A header reacts only to a second tap within 500 ms of
										// the first; the first tap just records the time. Taps at
										// 0 ms and 300 ms toggle the group, while taps at 0 ms and
										// 700 ms only restart the timer.
										if (HeaderClickTime == null || HeaderClickTime.Value.AddMilliseconds(500) < dtNow)
										{
											HeaderClickTime = dtNow;
										}
										else
										{
											HeaderClickTime = null;
											// Walks the rows after the header until the next
											// header or the end of the list, collecting their
											// indices and counting how many are already in
											// SelectedIndices.
											int ldx = idx + 1;
											int SelectedInHeader = 0;
											bool EndOfHeader = false;
											List<int> TheHeader = new List<int>();
											while (EndOfHeader == false && ldx < viewModel.Items.Count)
											{
												if (viewModel.Items.ElementAt(ldx).IsHeader == true)
												{
													EndOfHeader = true;
												}
												else
												{
													TheHeader.Add(ldx);
													if (SelectedIndices.IndexOf(ldx) != -1)
														SelectedInHeader++;
												}
												ldx++;
											}

											if (TheHeader.Count > 0)
											{
												ListItem_ThingType1 lit;
												foreach (int jdx in TheHeader)
												{
													lit = viewModel.Items.ElementAt(jdx);
													// If every row in the group is selected, the whole
													// group is deselected; otherwise all of it is
													// selected. Example: rows 4, 5 and 6 sit under a
													// header and only row 5 is selected, which gives 1
													// of 3, so rows 4 and 6 are added too.
													if (TheHeader.Count == SelectedInHeader)
													{
														lit.IsSelected = false;
														if (SelectedIndices.IndexOf(jdx) != -1)
														{
															SelectedIndices.Remove(jdx);
														}
													}
													else
													{
														lit.IsSelected = true;
														if (SelectedIndices.IndexOf(jdx) == -1)
														{
															SelectedIndices.Add(jdx);
														}
													}
												}
											}
											// The buttons are rebuilt with disable false, so the
											// actions shared by the new selection are offered.
											ShowAvailableStatusStackActions(false);
										}
									}
								}
								else
								{
									// An idx of -1 means the tapped item was not found in Items,
									// and nothing changes.
									if (idx != -1)
									{
										HeaderClickTime = null;
										// toggle holds the row's state before the tap. A selected
										// row is unselected and dropped from SelectedIndices, and
										// an unselected row is marked and added; the index checks
										// keep SelectedIndices free of duplicates.
										bool toggle = item_.IsSelected;
										ListItem_ThingType1 litTemp = viewModel.Items.ElementAt(idx);
										if (litTemp == null)
										{
											return;
										}
										litTemp.IsSelected = !toggle;
										if (toggle == true)
										{
											litTemp.IsSelected = false;
											if (SelectedIndices.IndexOf(idx) != -1)
											{
												SelectedIndices.Remove(idx);
											}
										}
										else
										{
											litTemp.IsSelected = true;
											if (SelectedIndices.IndexOf(idx) == -1)
											{
												SelectedIndices.Add(idx);
											}
										}
										ShowAvailableStatusStackActions(false);
										// Clearing the list's own selection lets the same row be
										// tapped again to toggle it back, because the visible
										// highlight comes from IsSelected instead.
										ListView_list_things.SelectedItem = null;
									}
								}
							}
						}
					}
					finally
					{
						UpdateCount();
					}
				}
			);
		}

		/// <summary>
		/// Waits delay_ milliseconds on a background task, then asks each non-header item to
		/// ForceSelectedValues. Nothing happens if the screen has started closing in the meantime.
		/// </summary>
		void RefreshListItemsInXMS(int delay_, bool multiselect_)
		{
			Task.Run(async () =>
			{
				await Task.Delay(delay_);
				if (__screenClosing)
				{
					return;
				}
				if (viewModel != null)
				{
					for (int kdx = 0; kdx < viewModel.Items.Count; kdx++)
					{
						ListItem_ThingType1 item_ = viewModel.Items.ElementAt(kdx);
						if (item_.IsHeader == true)
							continue;
						item_.ForceSelectedValues();
					}
				}
			});
		}

		/// <summary>
		/// Decides whether a camera scan button must be added. It returns true only when scanning
		/// was requested with at least one barcode path and the loaded configuration reports no
		/// hardware scanner. With no configuration loaded, or with a hardware scanner present, it
		/// returns false.
		/// </summary>
		bool NeedsScanButton()
		{
			bool res = false;
			if (passed_selectUseScanner && passed_selectBarcodePaths != null && passed_selectBarcodePaths.Length > 0)
			{
				bool usescanner_ok = true;
				if (SingletonSharedData.Instance.Locked_HasConfig())
				{
					if (SingletonSharedData.Instance.JM5Configuration.HasHardwareScanner != true)
					{
						usescanner_ok = false;
					}
				}
				if (usescanner_ok == false)
					res = true;
			}
			return res;
		}


		/// <summary>
		/// Rebuilds potentialActions from scratch in a fixed order: profile actions, static
		/// actions, actions for the current selection, then the scan button. That order sets each
		/// button's StyleId. disable true leaves out the selection's actions. The method returns at
		/// once while OtherButtonRowWidth is 0 or the screen is closing.
		/// </summary>
		void ShowAvailableStatusStackActions(bool disable = false)
		{
			if (OtherButtonRowWidth == 0)
			{
				return;
			}
			if (__screenClosing)
			{
				return;
			}
			potentialActions.Clear();
			List<SYREVIA.Core.Shared.Models.TStatusStackAction> statusStackActionList = new List<SYREVIA.Core.Shared.Models.TStatusStackAction>();

			// Profile actions apply only when the page was opened from a profile main-screen row
			// whose index lies inside the profile's row list. The settings are looked up by the
			// profile held in shared data, so passed_profile only has to be non-empty.
			if (!String.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex > -1)
			{
				TProfileSettings profileSettings = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(SingletonSharedData.Instance.Locked_Get(SDString.Profile));
				if (profileSettings != null && passed_mainscreenrowindex < profileSettings.ProfileMainScreenSettings.MainScreenRows.Count)
				{
					foreach (TStatusStackAction action in profileSettings.ProfileMainScreenSettings.MainScreenRows[passed_mainscreenrowindex].StandardActions)
					{
						// JMSCREENTYPE is passed to the condition as a variable. Inside this
						// branch the test always yields JM5ProfileMainScreen; elsewhere it yields
						// JM5TSSMainScreen when no profile row was passed.
						if (CalvoVia.Shared.StatusStackHelper.MeetsCondition(null, new JMPathItem(passed_rowPath, passed_typeStatusNavPath, passed_propertiesNavPath, passed_typeStatusAreLocal, passed_propertiesAreLocal), action.ScriptCondition, action.Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), (!String.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex > -1) ? StatusStackHelper.JMScreenTypes.JM5ProfileMainScreen : StatusStackHelper.JMScreenTypes.JM5TSSMainScreen) } }))
						{
							potentialActions.Add(new PotentialActionSourceAndWidth()
							{
								Source = StatusStackHelper.PotentialActionSource.Profile,
								Action = TStatusStackAction.DeepCopy(action),
								Width = 0
							});

						}
					}
				}
			}

			if (!String.IsNullOrEmpty(passed_staticactionsjmtype) && !String.IsNullOrEmpty(passed_staticactionsjmstatus))
			{
				lock (SingletonSharedData.Instance.lockVersions)
				{
					if (SingletonSharedData.Instance.StatusStack != null)
					{
						// Static actions for the passed type and status are checked against the
						// first thing from the passed entity ids.
						Thing thing = GetFirstThingFromPassedEntityIDs();

						statusStackActionList = SingletonSharedData.Instance.StatusStack.StandardActions_For(passed_staticactionsjmtype, passed_staticactionsjmstatus, true);
						// Filtering runs from the end, so RemoveAt never shifts an entry that has
						// yet to be checked. The same pattern is used for each list below.
						for (int kdx = statusStackActionList.Count - 1; kdx >= 0; kdx--)
						{
							bool action_ok = true;
							if (!CalvoVia.Shared.StatusStackHelper.MeetsCondition(thing, new JMPathItem(passed_rowPath, passed_typeStatusNavPath, passed_propertiesNavPath, passed_typeStatusAreLocal, passed_propertiesAreLocal), statusStackActionList[kdx].ScriptCondition, statusStackActionList[kdx].Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), (!String.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex > -1) ? StatusStackHelper.JMScreenTypes.JM5ProfileMainScreen : StatusStackHelper.JMScreenTypes.JM5TSSMainScreen) } }))
							{
								action_ok = false;
							}
							if (action_ok == false)
							{
								statusStackActionList.RemoveAt(kdx);
							}
						}
					}
				}
				foreach (SYREVIA.Core.Shared.Models.TStatusStackAction action in statusStackActionList)
				{
					potentialActions.Add(new PotentialActionSourceAndWidth()
					{
						Source = StatusStackHelper.PotentialActionSource.Static,
						Action = TStatusStackAction.DeepCopy(action),
						Width = 0
					});
				}
				// The list is emptied so these static actions are not added a second time as
				// status-stack actions at the end.
				statusStackActionList.Clear();
			}

			if (passed_multiSelect == false)
			{
				// The selected row's type and status supply the candidate actions. A condition is
				// tested only when the row's Thing is found in things; if it is not found, the
				// action is kept without a check.
				if (_SelectedItemIndex != -1 && viewModel != null && viewModel.Items != null && !disable)
				{
					lock (SingletonSharedData.Instance.lockVersions)
					{
						if (SingletonSharedData.Instance.StatusStack != null)
						{
							ListItem_ThingType1 item_ = viewModel.Items.ElementAt(_SelectedItemIndex);
							statusStackActionList = SingletonSharedData.Instance.StatusStack.StandardActions_For(item_.JMType, item_.JMStatus, true);
							for (int kdx = statusStackActionList.Count - 1; kdx >= 0; kdx--)
							{
								bool action_ok = true;

								Thing thing = things.Where(t => t.EntityId == item_.EntityId).FirstOrDefault();
								if (thing != null)
								{
									if (!CalvoVia.Shared.StatusStackHelper.MeetsCondition(thing, new JMPathItem(item_), statusStackActionList[kdx].ScriptCondition, statusStackActionList[kdx].Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), (!String.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex > -1) ? StatusStackHelper.JMScreenTypes.JM5ProfileMainScreen : StatusStackHelper.JMScreenTypes.JM5TSSMainScreen) } }))
									{
										action_ok = false;
									}
								}

								if (action_ok == false)
								{
									statusStackActionList.RemoveAt(kdx);
								}
							}
						}
					}
				}
			}
			else
			{
				statusStackActionList.Clear();
				if (SelectedIndices.Count > 0 && viewModel != null && viewModel.Items != null && !disable)
				{
					lock (SingletonSharedData.Instance.lockVersions)
					{
						string jmtype_ = "";
						string jmstatus_ = "";
						string groupid_ = "";
						for (int idx = 0; idx < SelectedIndices.Count; idx++)
						{
							// The first selected row sets the base type, status, group and action
							// list, and each later row narrows that list.
							ListItem_ThingType1 item_ = ((ListItem_ThingType1)viewModel.GetItemAt(SelectedIndices[idx]));
							if (String.IsNullOrEmpty(jmtype_))
							{
								jmtype_ = item_.JMType;
								jmstatus_ = item_.JMStatus;
								groupid_ = item_.GroupID;
								statusStackActionList = SingletonSharedData.Instance.StatusStack.StandardActions_For(jmtype_, jmstatus_, true);
							}
							else
							{
								List<TStatusStackAction> bulktssactionlist = SingletonSharedData.Instance.StatusStack.StandardActions_For(item_.JMType, item_.JMStatus, true);

								for (int jdx = statusStackActionList.Count - 1; jdx >= 0; jdx--)
								{
									// Once a second row is involved, actions whose BulkSelectStyle
									// forbids mixing items are dropped. Each remaining action also
									// needs a similar counterpart in the later row's own list.
									// With only one selected row, neither filter runs.
									if (statusStackActionList[jdx].BulkSelectStyle == StatusStackBulkSelectStyle.SeperateItemsCannotIntermingle)
									{
										statusStackActionList.RemoveAt(jdx);
									}
								}

								for (int jdx = statusStackActionList.Count - 1; jdx >= 0; jdx--)
								{
									if (statusStackActionList[jdx].ActionsListContainsSimilarAction(jmtype_, jmstatus_, groupid_, item_.JMType, item_.JMStatus, item_.GroupID, ref bulktssactionlist) == false)//if no matching workflow action pairing between lists, remove from list
									{
										statusStackActionList.RemoveAt(jdx);
									}
								}
							}
						}
						// Each surviving action must meet its condition for every selected row
						// whose Thing is found. The inner loop stops at the first failure.
						for (int kdx = statusStackActionList.Count - 1; kdx >= 0; kdx--)
						{
							bool action_ok = true;
							for (int idx = 0; action_ok && idx < SelectedIndices.Count; idx++)
							{
								ListItem_ThingType1 item_ = viewModel.GetItemAt(SelectedIndices[idx]);
								Thing thing = things.Where(t => t.EntityId == item_.EntityId).FirstOrDefault();
								if (thing != null)
								{
									if (!CalvoVia.Shared.StatusStackHelper.MeetsCondition(thing, new JMPathItem(item_), statusStackActionList[kdx].ScriptCondition, statusStackActionList[kdx].Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), (!String.IsNullOrEmpty(passed_profile) && passed_mainscreenrowindex > -1) ? StatusStackHelper.JMScreenTypes.JM5ProfileMainScreen : StatusStackHelper.JMScreenTypes.JM5TSSMainScreen) } }))
									{
										action_ok = false;
									}
								}
							}
							if (action_ok == false)
							{
								statusStackActionList.RemoveAt(kdx);
							}
						}
					}
				}
			}

			foreach (SYREVIA.Core.Shared.Models.TStatusStackAction action in statusStackActionList)
			{
				potentialActions.Add(new PotentialActionSourceAndWidth()
				{
					Source = StatusStackHelper.PotentialActionSource.StatusStack,
					Action = TStatusStackAction.DeepCopy(action),
					Width = 0
				});
			}
			// The scan button is a locally built JM5Command action tagged Static, and it starts
			// with width 0 like the others.
			if (NeedsScanButton())
			{
				SYREVIA.Core.Shared.Models.TStatusStackAction scanAction = new SYREVIA.Core.Shared.Models.TStatusStackAction()
				{
					ActionType = StatusStackActionType.JM5Command,
					name = SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_NAME,
					DisplayName = SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_DISPLAYNAME
				};
				potentialActions.Add(new PotentialActionSourceAndWidth()
				{
					Source = StatusStackHelper.PotentialActionSource.Static,
					Action = scanAction,
					Width = 0
				});
			}

			// Remembered widths are filled into the list before layout. An action left at width 0
			// still passes the fit test in any row that has room, so it gets a button and is
			// measured afterwards.
			SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_GetWidths(ref potentialActions);

			Device.BeginInvokeOnMainThread
			(
				() =>
				{
					// buildingActionButtons is true only while BuildButtons runs; the finally
					// block clears it even if building throws.
					buildingActionButtons = true;
					try
					{
						BuildButtons();
					}
					finally
					{
						buildingActionButtons = false;
					}
					ShowCommsGPSIcons();
				}
			);
		}

		/// <summary>
		/// Clears the toolbar and both button layouts. With AllButtonsInMenu it shows only the menu
		/// icon, and only when some action exists; otherwise it lays out buttons. A width check is
		/// scheduled only when at least one button was placed.
		/// </summary>
		void BuildButtons()
		{
			if (__screenClosing)
			{
				return;
			}
			if (ToolbarItems.Count > 0)
			{
				ToolbarItems.Clear();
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
			if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.AllButtonsInMenu)
			{
				ButtonsUsed = 0;
				imageMenu.IsVisible = (potentialActions.Count > 0);
			}
			else
			{
				BuildActualButtons();
			}
			if (ButtonsUsed > 0)
			{
				RecalcWidthsInALittleWhile();
			}
		}

		/// <summary>
		/// Packs potentialActions into rows, in order, by their stored widths. The first row is
		/// measured against TopButtonRowWidth and later rows against OtherButtonRowWidth. Each
		/// placed button adds its width plus 4, the Spacing given to the extra rows, and it fits
		/// only if the total stays strictly below the limit. Example: limits 300 and widths 120,
		/// 120, 120 give 124, then 248, then 368 for the third button, so the rows are [2, 1].
		/// </summary>
		void BuildActualButtons()
		{
			int WidthUsed = 0;
			int i = 0;
			int btnsused = 0;
			int j = 0;
			bool rowsFull = false;
			List<int> buttonsPerRow = new List<int>();
			if (ActionMenuButtonStyle != WorkflowActionMenuButtonStyle.AllButtonsInMenu)
			{
				while (rowsFull == false && j < potentialActions.Count)
				{
					if (buttonsPerRow.Count == 0)
					{
						// In ShowMenuIfNeeded mode only one row is used. Every button but the last
						// must fit TopButtonRowWidthWithMenu, the last may use all of
						// TopButtonRowWidth, and the first button that does not fit ends the
						// layout, leaving the rest to the menu.
						if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.ShowMenuIfNeeded)
						{
							if (j + 1 == potentialActions.Count)
							{
								if (WidthUsed + potentialActions[j].Width < TopButtonRowWidth)
								{
									WidthUsed += potentialActions[j].Width + 4;
									btnsused++;
									i++;
									j++;
								}
								else
								{
									if (i == 0)
									{
										i = 0;
										rowsFull = true;
									}
									else
									{
										rowsFull = true;
									}
								}
							}
							else
							{
								if (WidthUsed + potentialActions[j].Width < TopButtonRowWidthWithMenu)
								{
									WidthUsed += potentialActions[j].Width + 4;
									btnsused++;
									i++;
									j++;
								}
								else
								{
									if (i == 0)
									{
										i = 0;
										rowsFull = true;
									}
									else
									{
										rowsFull = true;
									}
								}
							}
						}
						else
						{
							if (WidthUsed + potentialActions[j].Width < TopButtonRowWidth)
							{
								WidthUsed += potentialActions[j].Width + 4;
								btnsused++;
								i++;
								j++;
							}
							else
							{
								// A button that does not fit an empty row ends the layout; the
								// remaining actions get no button and the menu icon is shown.
								if (i == 0)
								{
									i = 0;
									rowsFull = true;
								}
								else
								{
									// Otherwise the current row is closed with i buttons, and the
									// same action is tried again on a fresh row.
									buttonsPerRow.Add(i);
									i = 0;
									WidthUsed = 0;
								}
							}
						}
					}
					else
					{

						if (WidthUsed + potentialActions[j].Width < OtherButtonRowWidth)
						{
							WidthUsed += potentialActions[j].Width + 4;
							btnsused++;
							i++;
							j++;
						}
						else
						{
							if (i == 0)
							{
								i = 0;
								rowsFull = true;
							}
							else
							{
								buttonsPerRow.Add(i);
								i = 0;
								WidthUsed = 0;
							}
						}
					}
				}
			}

			// The last, partly filled row is closed here.
			if (i > 0)
			{
				buttonsPerRow.Add(i);
			}

			stackTopLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
			stackWrapLayout.Padding = new Thickness(0, 0, 0, 0);
			StackLayout stackSub = null;
			j = 0;
			for (int attempt_idx = 0; attempt_idx < buttonsPerRow.Count; attempt_idx++)
			{
				if (attempt_idx > 0)
				{
					stackSub = new StackLayout();
					stackSub.Orientation = StackOrientation.Horizontal;
					stackSub.Spacing = 4;
					stackSub.HorizontalOptions = LayoutOptions.EndAndExpand;
				}
				for (int idx = 0; idx < buttonsPerRow[attempt_idx]; idx++)
				{
					// With buttonsRTL the order within each row is reversed. The formula reduces
					// to row start + row size - 1 - idx, so for a row starting at 2 with three
					// buttons, idx 0, 1 and 2 map to actions 4, 3 and 2.
					int idx_ = j;
					if (buttonsRTL)
					{
						idx_ = j - idx + (buttonsPerRow[attempt_idx] - 1 - idx);
					}
					// StyleId stores the action's 1-based position, which ActionButton_Click and
					// RecalcWidthsInALittleWhile turn back into an index into potentialActions.
					var btn = new Button()
					{
						Style = Xamarin.Forms.Application.Current.Resources["StyleActionButton"] as Style,
						Text = potentialActions[idx_].Action.DisplayName,
						StyleId = Convert.ToString(idx_ + 1),
						HorizontalOptions = LayoutOptions.End
					};

					btn.Clicked += ActionButton_Click;
					if (Device.RuntimePlatform == Device.iOS)
					{
						btn.Text = btn.Text.ButtonSpacePadKludgeForiOS();
					}
					if (attempt_idx == 0)
					{
						stackTopLayout.Children.Add(btn);
					}
					else
					{
						stackSub.Children.Add(btn);
					}
					// Each extra row's StackLayout is added to stackWrapLayout when its first
					// button is placed, so empty rows never appear.
					if (attempt_idx > 0 && idx == 0)
					{
						stackWrapLayout.Children.Add(stackSub);
					}
					j++;
				}
			}
			ButtonsUsed = btnsused;
			// The menu icon appears whenever some action got no button.
			if (btnsused < potentialActions.Count)
			{
				imageMenu.IsVisible = true;
			}
			else
			{
				imageMenu.IsVisible = false;
			}
			// Lets the next width pass accept measurements from these newly built buttons.
			waitingActionButtonWidthConfirmation = true;
		}

		/// <summary>
		/// After 100 ms, on the main thread, it reads each rendered button's width rounded up, maps
		/// it to its action through StyleId and stores it if it differs. Any change is saved and
		/// the buttons are rebuilt, which schedules another pass. The cycle ends once a pass finds
		/// every width unchanged, and clearing the waiting flag first lets only one pass act per
		/// build.
		/// </summary>
		void RecalcWidthsInALittleWhile()
		{
			Task.Run(async () =>
			{
				await Task.Delay(100);
				Device.BeginInvokeOnMainThread
				(
					() =>
					{
						if (waitingActionButtonWidthConfirmation == true && potentialActions.Count > 0)
						{
							bool SomethingChangedInTheWidths = false;
							waitingActionButtonWidthConfirmation = false;

							int idx_ = 0;
							for (int idx = 0; idx < stackTopLayout.Children.Count; idx++)
							{
								if (stackTopLayout.Children[idx] is Button)
								{
									double w = ((Button)stackTopLayout.Children[idx]).Width;
									int metwidth_ = Convert.ToInt32(Math.Ceiling(w));
									idx_ = Convert.ToInt32(((Button)stackTopLayout.Children[idx]).StyleId) - 1;

									if (idx_ < potentialActions.Count && ((Button)stackTopLayout.Children[idx]).StyleId == Convert.ToString(idx_ + 1))
									{
										if (potentialActions[idx_].Width != metwidth_)
										{
											potentialActions[idx_].Width = metwidth_;
											SomethingChangedInTheWidths = true;
										}
									}
								}
							}
							// Rows after the first live in StackLayouts inside stackWrapLayout, so
							// their buttons are read one level deeper.
							foreach (View view in stackWrapLayout.Children)
							{
								Layout layout_ = (Layout)view;
								if (layout_ is StackLayout)
								{
									for (int idx = 0; idx < layout_.Children.Count; idx++)
									{
										if (layout_.Children[idx] is Button)
										{
											double w = ((Button)layout_.Children[idx]).Width;
											int metwidth_ = Convert.ToInt32(Math.Ceiling(w));
											idx_ = Convert.ToInt32(((Button)layout_.Children[idx]).StyleId) - 1;

											if (idx_ < potentialActions.Count && ((Button)layout_.Children[idx]).StyleId == Convert.ToString(idx_ + 1))
											{
												if (potentialActions[idx_].Width != metwidth_)
												{
													potentialActions[idx_].Width = metwidth_;
													SomethingChangedInTheWidths = true;
												}
											}
										}
									}
								}
							}
							if (SomethingChangedInTheWidths)
							{
								SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_SetWidthsAndSave(ref potentialActions);
								ShowAvailableStatusStackActions();
							}
						}
					}
				);
			});
		}

		/// <summary>
		/// Accepts either a toolbar item or a button. Its StyleId is the 1-based action position,
		/// which HandleActionMenuItem receives unchanged.
		/// </summary>
		void ActionButton_Click(object sender, EventArgs e)
		{
			if (__screenClosing)
			{
				return;
			}
			string ldx = "";
			if (sender is ToolbarItem)
			{
				ldx = ((ToolbarItem)sender).StyleId;
			}
			else
			{
				ldx = ((Button)sender).StyleId;
			}
			HandleActionMenuItem(Convert.ToInt32(ldx));
		}
	}
}
