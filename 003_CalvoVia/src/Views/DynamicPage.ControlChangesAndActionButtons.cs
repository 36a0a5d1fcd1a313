/*
 * Handles change events from the controls of a dynamically built screen and builds, measures and
 * dispatches the screen's action buttons. Each change handler finds its tracked control by
 * matching the sender's StyleId to a Tag in TrackedControls, then runs that control's ChangeScript
 * through ApplyUIScript. ShowAvailableStatusStackActions filters the first page's standard actions
 * by their conditions, optionally adds a scan action, fills in persisted widths and rebuilds the
 * buttons on the main thread. BuildActualButtons packs buttons into rows by width,
 * RecalcWidthsInALittleWhile measures the rendered widths and rebuilds when they differ, and
 * clicks reach HandleActionMenuItem through a one-based index held in each button's StyleId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using Xamarin.Forms;

namespace CalvoVia.Views
{
    public partial class DynamicPage : JMBasePage
    {
        /// <summary>
        /// Chooses the soft keyboard from the field's entry type. Several numeric variants share
        /// the numeric keyboard, and both URL variants share the URL keyboard. Types with no case
        /// of their own get the default keyboard.
        /// </summary>
        void SetEntryKeyboardType(Xamarin.Forms.InputView input, SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType type)
        {
            switch (type)
            {
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Integer:
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Decimal:
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.DecimalDigitsOnly:
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NumberDigitsOnly:
                    input.Keyboard = Xamarin.Forms.Keyboard.Numeric;
                    break;
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Email:
                    input.Keyboard = Xamarin.Forms.Keyboard.Email;
                    break;
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Phone:
                    input.Keyboard = Xamarin.Forms.Keyboard.Telephone;
                    break;
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Url:
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.UrlForWebView:
                    input.Keyboard = Xamarin.Forms.Keyboard.Url;
                    break;
                // None returns early, so it leaves the current keyboard as it is and also skips
                // the password step below.
                case SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.None:
                    return;
                default:
                    input.Keyboard = Xamarin.Forms.Keyboard.Default;
                    break;
            }

            // IsPassword exists only on Entry, so a hidden password type on another InputView,
            // such as an Editor, gets its keyboard but still shows its text.
            if (type.IsHiddenPasswordType())
            {
                Xamarin.Forms.Entry entry = input as Xamarin.Forms.Entry;
                if (entry != null)
                {
                    entry.IsPassword = true;
                }
            }
        }

        /// <summary>
        /// Picklist selection copies the selected item's full text into a linked memo control, if
        /// one is configured, and then always runs the picklist's own change script. Because of
        /// that order, the script runs with the memo already updated.
        /// </summary>
        void Picker_dyn_picklist_SelectedIndexChanged(object sender, EventArgs e)
        {
            // StyleId is the lookup key that matches a tracked control's Tag. A sender without one
            // skips the linked-text update but still reaches the change script call at the end.
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                // The first control with this tag must be a LabelsAndPickList control. A match of
                // any other type makes the cast throw InvalidCastException.
                CalvoVia.Shared.UIDSTaggedControl_LabelsAndPickList control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsAndPickList)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if (control_ != null)
                {
                    string linkedControlTag = control_.LinkedControlTag;

                    if (string.IsNullOrEmpty(linkedControlTag) == false)
                    {
                        int selectedIndex = control_.spinner.SelectedIndex;
                        string newText = "";
                        // -1 means nothing is selected. An index past the end of fullTexts also
                        // leaves the text empty, so the memo is cleared. For example, with three
                        // texts, index 2 copies fullTexts[2] and index 3 copies "".
                        if ((selectedIndex != -1) && (selectedIndex < control_.fullTexts.Length))
                        {
                            newText = control_.fullTexts[selectedIndex];
                        }

                        // Only a memo target is written. A linked tag that names another control
                        // type, or no control, is ignored.
                        var rControl = TrackedControls.FirstOrDefault(t => (t.Tag == linkedControlTag));
                        if ((rControl != null) && (rControl is CalvoVia.Shared.UIDSTaggedControl_Memo))
                        {
                            ((InputView)((CalvoVia.Shared.UIDSTaggedControl_Memo)rControl).editText).Text = newText;
                        }
                    }
                }                
            }
            // This runs outside the tag checks, so a picklist with no tag or no linked control
            // still gets its change script evaluated.
            Picker_dyn_picklist_ApplyOnChangeScript_SelectedIndexChanged(sender, e);
        }

        /// <summary>
        /// Runs the picklist's change script. TrackedControls and thing are passed by ref, so the
        /// script may replace either one. The handler's own name goes in as the last argument.
        /// </summary>
        void Picker_dyn_picklist_ApplyOnChangeScript_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelsAndPickList control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsAndPickList)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                // A null or empty script is skipped, so controls without change logic cost only
                // the lookup.
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Picker_dyn_picklist_ApplyOnChangeScript_SelectedIndexChanged");
                }
            }
        }

        /// <summary>
        /// Same pattern as the picklist script handler, but for a LabelAndEdit control. It fires on
        /// every text change, including each keystroke.
        /// </summary>
        void Edittext_dyn_labelandedit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelAndEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelAndEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Edittext_dyn_labelandedit_TextChanged");
                }
            }            
        }

        /// <summary>
        /// Same pattern for a LabelsAndEdit control. The cast requires the tag to belong to that
        /// control type.
        /// </summary>
        void Edittext_dyn_labelsandedit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelsAndEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsAndEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Edittext_dyn_labelsandedit_TextChanged");
                }
            }
        }

        /// <summary>
        /// Same pattern for a memo control. Text set from code, as in the picklist handler above,
        /// raises TextChanged too.
        /// </summary>
        void Edittext_dyn_memo_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_Memo control_ = (CalvoVia.Shared.UIDSTaggedControl_Memo)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Edittext_dyn_memo_TextChanged");
                }
            }
        }
        /// <summary>
        /// PropertyChanged is raised for every bindable property of the picker.
        /// </summary>
        void Timepicker_dyn_timepicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of Time goes on to the script. Changes to focus, size or other
            // properties stop here.
            if (e.PropertyName != Xamarin.Forms.TimePicker.TimeProperty.PropertyName)
                return;
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_TimePicker control_ = (CalvoVia.Shared.UIDSTaggedControl_TimePicker)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Timepicker_dyn_timepicker_PropertyChanged");
                }
            }
        }

        /// <summary>
        /// A checkbox change only refreshes the control's edit state and runs no script. It is
        /// debounced through NextMinorClickTime.
        /// </summary>
        void Checkbox_dyn_labelcheckboxedit_CheckedChange(object sender, EventArgs e)
        {
            // CanClick takes the time field by ref. An event that arrives inside the 250 ms window
            // is dropped.
            if (CanClick(ref NextMinorClickTime) == false)
                return;
            // The window is armed before the work, so events raised while ShowEditState runs are
            // suppressed.
            NextMinorClickTime = DateTime.Now.AddMilliseconds(250);

            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelCheckBoxEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelCheckBoxEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if (control_ != null)
                {
                    control_.ShowEditState();
                }
            }

            // The window is re-armed after the work, so it counts 250 ms from when the refresh
            // ended rather than from when it started.
            NextMinorClickTime = DateTime.Now.AddMilliseconds(250);
        }

        void Entry_dyn_LabelsAndRightEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelsAndRightEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsAndRightEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Entry_dyn_LabelsAndRightEdit_TextChanged");
                }
            }
        }

        /// <summary>
        /// This control has two entries sharing one change script. The handler records which of
        /// them changed before running the script.
        /// </summary>
        void Entry_dyn_LabelsRightEditSwitchEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelsRightEditSwitchEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsRightEditSwitchEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if ((control_ != null) && (control_.control.ChangeScript != null) && (control_.control.ChangeScript.Count() > 0))
                {
                    // The value is stored in the shared globalVariableCache under
                    // CONTROLCHANGETYPE: "3" when the second entry (entry2) changed and "1" for
                    // any other sender. It is written just before the script runs, so the script
                    // sees the value for this change.
                    if (sender == (object)control_.entry2)
                        CalvoVia.Shared.SingletonSharedData.Instance.globalVariableCache["CONTROLCHANGETYPE"] = "3";
                    else
                        CalvoVia.Shared.SingletonSharedData.Instance.globalVariableCache["CONTROLCHANGETYPE"] = "1";
                    ApplyUIScript(control_.control.ChangeScript, ref TrackedControls, ref thing, MainPathItem, 1, 1, false, "Entry_dyn_LabelsRightEditSwitchEdit_TextChanged");
                }
            }
        }

        /// <summary>
        /// Toggling the switch only refreshes the edit state and does not run the change script.
        /// </summary>
        void Switch_dyn_LabelsRightEditSwitchEdit_Toggled(object sender, ToggledEventArgs e)
        {
            var tag_ = ((View)sender).StyleId;
            if (string.IsNullOrEmpty(tag_) == false)
            {
                CalvoVia.Shared.UIDSTaggedControl_LabelsRightEditSwitchEdit control_ = (CalvoVia.Shared.UIDSTaggedControl_LabelsRightEditSwitchEdit)TrackedControls.FirstOrDefault(t => (t.Tag == tag_));
                if (control_ != null)
                {
                    control_.ShowEditState();
                }
            }
        }

        /// <summary>
        /// Rebuilds the list of candidate actions and then the buttons. With disable set to true,
        /// the list ends up empty, so the rebuild removes every button.
        /// </summary>
        void ShowAvailableStatusStackActions(bool disable = false)
        {
            // When OtherButtonRowWidth is 0, the method does nothing and the current buttons stay
            // as they are.
            if (OtherButtonRowWidth == 0)
                return;

            // If an entity id is set but thing is still null, the method returns before touching
            // potentialActions, which keeps the previous buttons.
            if ((thing == null) && (string.IsNullOrEmpty(entityId) == false))
                return;

            // The list is cleared before any early exit is possible, so a disabled call still ends
            // with no actions.
            potentialActions.Clear();

            List<SYREVIA.Core.Shared.Models.TStatusStackAction> actions = new List<SYREVIA.Core.Shared.Models.TStatusStackAction>();

            if (!disable)
            {                
                if (dynamicScreen != null)
                {
                    // Only the first page's StandardActions are considered.
                    foreach (var v in dynamicScreen.Pages[0].StandardActions)
                    {
                        bool add = true;

                        // With no entity id, the condition is checked against a null thing. In
                        // both branches, JMSCREENTYPE is set to the name of the Dynamic enum
                        // member as extra context for the condition.
                        if (string.IsNullOrEmpty(entityId))
                        {
                            if (!CalvoVia.Shared.StatusStackHelper.MeetsCondition(null, MainPathItem, v.ScriptCondition, v.Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), CalvoVia.Shared.StatusStackHelper.JMScreenTypes.Dynamic) } }))
                                add = false;
                        }
                        else if (!CalvoVia.Shared.StatusStackHelper.MeetsCondition(thing, MainPathItem, v.ScriptCondition, v.Condition, new Dictionary<string, string>() { { "JMSCREENTYPE", Enum.GetName(typeof(CalvoVia.Shared.StatusStackHelper.JMScreenTypes), CalvoVia.Shared.StatusStackHelper.JMScreenTypes.Dynamic) } }))
                            add = false;

                        // Only actions whose condition passes are added, each as the result of
                        // DeepCopy.
                        if(add) // meets conditions
                            actions.Add(SYREVIA.Core.Shared.Models.TStatusStackAction.DeepCopy(v));
                    }
                }

                // The scan action is added after the standard actions, so it is the last
                // candidate. It is the first one to spill into the overflow menu.
                if(NeedsScanButton())
                {
                    SYREVIA.Core.Shared.Models.TStatusStackAction a = new SYREVIA.Core.Shared.Models.TStatusStackAction();
                    a.ActionType = SYREVIA.Core.Shared.Models.StatusStackActionType.Macro;
                    a.name = SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_NAME;
                    a.DisplayName = SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_DISPLAYNAME;
                    actions.Add(a);
                }
            }

            // Each action starts with Width 0. The persisted-width call below can fill in a known
            // width, and RecalcWidthsInALittleWhile corrects it after the buttons are rendered.
            foreach (var a in actions)
            {
                CalvoVia.Shared.PotentialActionSourceAndWidth pa = new CalvoVia.Shared.PotentialActionSourceAndWidth();
                pa.Source = CalvoVia.Shared.StatusStackHelper.PotentialActionSource.DynamicOrHCLPageAction;
                pa.Action = SYREVIA.Core.Shared.Models.TStatusStackAction.DeepCopy(a);
                pa.Width = 0;
                potentialActions.Add(pa);
            }

            // Reads remembered widths into potentialActions by ref, so packing can use real sizes
            // before the buttons are measured again.
            CalvoVia.Shared.SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_GetWidths(ref potentialActions);

            // Building touches layouts and toolbar items, so it is posted to the main thread. The
            // finally block clears buildingActionButtons even if BuildButtons throws.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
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
        /// Plain indexed access, so an index outside menuActions throws.
        /// </summary>
        ToolbarItem GetActionMenuItem(int i)
        {
            return menuActions[i];
        }

        /// <summary>
        /// Removes the item first, so making it visible never adds it twice. Removal errors are
        /// swallowed, so removing an item that is not present is harmless.
        /// </summary>
        void SetActionMenuItem(Xamarin.Forms.ToolbarItem mi, bool visible, string title)
        {
            if (visible)
            {
                try
                {
                    ToolbarItems.Remove(mi);
                }
                catch { } // ignore
                mi.Text = title;
                ToolbarItems.Add(mi);
            }
            else
            {
                try
                {
                    ToolbarItems.Remove(mi);
                }
                catch { } // ignore
            }
        }

        /// <summary>
        /// Returns without changes while the screen is closing. Otherwise it clears the toolbar,
        /// the top row and every wrapped row before rebuilding.
        /// </summary>
        void BuildButtons()
        {
            if (__screenClosing == true)
                return;

            if (ToolbarItems.Count > 0)
                ToolbarItems.Clear();
            if (stackTopLayout.Children.Count > 0)
                stackTopLayout.Children.Clear();
            if (stackWrapLayout.Children.Count > 0)
                stackWrapLayout.Children.Clear();

            ButtonsUsed = 0;

            // OverflowOnly puts no buttons on screen. The menu image is shown only when there is
            // at least one action.
            if (ActionMenuButtonStyle == SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.OverflowOnly)
            {
                ButtonsUsed = 0;
                imageMenu.IsVisible = (potentialActions.Count > 0);
            }
            else
            {
                BuildActualButtons();
            }

            // Width measurement is scheduled only when real buttons were placed, so OverflowOnly
            // never triggers it.
            if (ButtonsUsed > 0)
                RecalcWidthsInALittleWhile();
        }

        /// <summary>
        /// Greedy packing of potentialActions into rows by width. Each placed button adds its width
        /// plus 4 for spacing, and a button fits while totalWidth plus its own width is strictly
        /// less than the row limit. Example with TopButtonRowWidth 300 and widths 100, 100, 100:
        /// total becomes 104, then 208, and 208+100=308 is not below 300, so the row closes with 2
        /// buttons and the next row is tested against OtherButtonRowWidth.
        /// </summary>
        void BuildActualButtons()
        {
            int totalWidth = 0;
            int numButtons = 0;
            int i = 0;
            int bpr = 0;
            bool done = false;
            List<int> numButtonsPerRow = new List<int>();

            if (ActionMenuButtonStyle != SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.OverflowOnly)
            {
                while (!done && i < potentialActions.Count)
                {
                    if (numButtonsPerRow.Count == 0)  // first row
                    {
                        // FixedMaximum fills a single row. The last action may use the full
                        // TopButtonRowWidth, while any earlier one must fit
                        // TopButtonRowWidthWithMenu, which leaves room for the overflow menu
                        // image.
                        if (ActionMenuButtonStyle == SYREVIA.Core.Shared.Models.WorkflowActionMenuButtonStyle.FixedMaximum)
                        {
                            if (((i + 1) == potentialActions.Count) && ((totalWidth + potentialActions[i].Width) < TopButtonRowWidth))
                            {
                                totalWidth += (potentialActions[i].Width + 4);
                                numButtons++;
                                bpr++;
                                i++;
                            }
                            else if (((i + 1) < potentialActions.Count) && ((totalWidth + potentialActions[i].Width) < TopButtonRowWidthWithMenu))
                            {
                                totalWidth += (potentialActions[i].Width + 4);
                                numButtons++;
                                bpr++;
                                i++;
                            }
                            else
                            {
                                // Under FixedMaximum the first button that does not fit ends
                                // packing. That row is recorded after the loop, and the rest go to
                                // the overflow menu.
                                if (bpr == 0)
                                {
                                    bpr = 0;
                                    done = true;
                                }
                                else
                                {
                                    done = true;
                                }
                            }
                        }
                        else
                        {
                            if ((totalWidth + potentialActions[i].Width) < TopButtonRowWidth)
                            {
                                totalWidth += (potentialActions[i].Width + 4);
                                numButtons++;
                                bpr++;
                                i++;
                            }
                            else
                            {
                                // If a single button is wider than an empty row, packing stops,
                                // because the button would never fit anywhere. It and all later
                                // actions go to the overflow menu.
                                if (bpr == 0)
                                {
                                    bpr = 0;
                                    done = true;
                                }
                                else
                                {
                                    // The row is closed without advancing i, so the same button is
                                    // tested again at the start of a fresh row.
                                    numButtonsPerRow.Add(bpr);
                                    bpr = 0;
                                    totalWidth = 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every row after the first uses OtherButtonRowWidth and follows the same
                        // closing rules as the first row.
                        if ((totalWidth + potentialActions[i].Width) < OtherButtonRowWidth)
                        {
                            totalWidth += (potentialActions[i].Width + 4);
                            numButtons++;
                            bpr++;
                            i++;
                        }
                        else
                        {
                            if (bpr == 0)
                            {
                                bpr = 0;
                                done = true;
                            }
                            else
                            {
                                numButtonsPerRow.Add(bpr);
                                bpr = 0;
                                totalWidth = 0;
                            }
                        }
                    }
                }
            }
            // Adds the last, partly filled row, which the loop never closes itself.
            if (bpr > 0)
                numButtonsPerRow.Add(bpr);

            stackTopLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
            stackWrapLayout.Padding = new Thickness(0, 0, 0, 0);
            StackLayout rowStackLayout = null;

            i = 0;
            // Row 0 goes into stackTopLayout. Each later row gets its own horizontal StackLayout
            // inside stackWrapLayout.
            for (int j = 0; j < numButtonsPerRow.Count; j++)
            {
                if (j > 0)
                {
                    rowStackLayout = new StackLayout();
                    rowStackLayout.Orientation = StackOrientation.Horizontal;
                    rowStackLayout.Spacing = 4;
                    rowStackLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
                }

                for (int count = 0; count < numButtonsPerRow[j]; count++)
                {
                    int real = i;
                    if (buttonsRTL)
                    {
                        // Reverses the order within the current row. i - count is the row's first
                        // index. Example: a row starting at 3 with 3 buttons gives 3+2=5, then
                        // 4+0... that is, (4-1)+(2-1)=4, then (5-2)+(2-2)=3, so the row shows
                        // actions 5, 4, 3.
                        real = (i - count) + ((numButtonsPerRow[j] - 1) - count);
                    }

                    Xamarin.Forms.Button button = new Xamarin.Forms.Button();
                    (button as Xamarin.Forms.Button).Style = Xamarin.Forms.Application.Current.Resources[@"StyleActionButton"] as Style;

                    button.Text = potentialActions[real].Action.DisplayName;
                    // The StyleId is the one-based index into potentialActions. Both
                    // ActionButton_Click and the width measurement read it back.
                    button.StyleId = Convert.ToString(real + 1);
                    button.HorizontalOptions = LayoutOptions.End;
                    Xamarin.Forms.Button buttonEventSource = (Xamarin.Forms.Button)button;
                    buttonEventSource.Clicked += ActionButton_Click;

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        // On iOS the label text is passed through a UI helper that pads it with
                        // spaces.
                        buttonEventSource.Text = CalvoVia.Shared.Helpers.UIHelper.ButtonSpacePadKludgeForiOS(buttonEventSource.Text);
                    }

                    if (j == 0)
                    {
                        stackTopLayout.Children.Add(button);
                    }
                    else
                    {
                        rowStackLayout.Children.Add(button);
                    }

                    // A wrapped row is attached to stackWrapLayout when its first button is added,
                    // so every attached row has at least one button.
                    if ((j > 0) && (count == 0))
                    {
                        stackWrapLayout.Children.Add(rowStackLayout);
                    }

                    i++;
                }
            }

            ButtonsUsed = numButtons;

            // The overflow menu image is shown only when some actions were not placed as buttons.
            if (numButtons < potentialActions.Count)
            {
                imageMenu.IsVisible = true;
            }
            else
            {
                imageMenu.IsVisible = false;
            }

            // Arms a single measurement pass for this build. RecalcWidthsInALittleWhile clears the
            // flag when it runs.
            waitingActionButtonWidthConfirmation = true;
        }

        /// <summary>
        /// After a 100 ms delay, reads the rendered widths on the main thread and stores them into
        /// potentialActions. If any width changed, it saves the widths and calls
        /// ShowAvailableStatusStackActions, which rebuilds the buttons and schedules another
        /// measurement. The cycle stops once the measured widths match the stored ones.
        /// </summary>
        void RecalcWidthsInALittleWhile()
        {
            Task.Run(async () =>
            {
                await Task.Delay(100);

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    // Clearing the flag here means that if several delayed runs are queued, only
                    // the first one after a build does any measuring.
                    if ((waitingActionButtonWidthConfirmation) && (potentialActions.Count > 0))
                    {
                        bool dirty = false;
                        waitingActionButtonWidthConfirmation = false;

                        int j = 0;
                        for (int i = 0; i < stackTopLayout.Children.Count; i++)
                        {
                            if (stackTopLayout.Children[i] is Xamarin.Forms.Button)
                            {
                                // Widths are rounded up, so 87.3 becomes 88. This keeps the stored
                                // widths from underestimating the space a button needs.
                                int width = Convert.ToInt32(Math.Ceiling(((Xamarin.Forms.Button)stackTopLayout.Children[i]).Width));
                                j = Convert.ToInt32(((Xamarin.Forms.Button)stackTopLayout.Children[i]).StyleId) - 1;
                                // Besides the range check, the StyleId must round-trip exactly
                                // through the parsed index, and only a width that differs marks
                                // the list dirty.
                                if ((j < potentialActions.Count) && (((Xamarin.Forms.Button)stackTopLayout.Children[i]).StyleId == Convert.ToString(j + 1)) && (potentialActions[j].Width != width))
                                {
                                    potentialActions[j].Width = width;
                                    dirty = true;
                                }
                            }
                        }

                        // Wrapped rows are StackLayouts, so their buttons are measured the same
                        // way as the top row's.
                        foreach (var view in stackWrapLayout.Children)
                        {
                            Xamarin.Forms.Layout view2 = view as Xamarin.Forms.Layout;
                            if (view2 is StackLayout)
                            {
                                for (int i = 0; i < view2.Children.Count; i++)
                                {
                                    if (view2.Children[i] is Xamarin.Forms.Button)
                                    {
                                        int width = Convert.ToInt32(Math.Ceiling(((Xamarin.Forms.Button)view2.Children[i]).Width));
                                        j = Convert.ToInt32(((Xamarin.Forms.Button)view2.Children[i]).StyleId) - 1;
                                        if ((j < potentialActions.Count) && (((Xamarin.Forms.Button)view2.Children[i]).StyleId == Convert.ToString(j + 1)) && (potentialActions[j].Width != width))
                                        {
                                            potentialActions[j].Width = width;
                                            dirty = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (dirty)
                        {
                            // Saves the corrected widths before rebuilding, so the next screen
                            // that shows these actions starts with them.
                            CalvoVia.Shared.SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_SetWidthsAndSave(ref potentialActions);

                            ShowAvailableStatusStackActions();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Clicks are ignored while the screen is closing or a transition is running. Otherwise a
        /// click is accepted only once NextButtonClickTime has passed.
        /// </summary>
        void ActionButton_Click(object sender, EventArgs e)
        {
            if ((__screenClosing == true) || (PreventTimerAndScreenTransitionButtonClicks == true))
                return;
            if (CanClick(ref NextButtonClickTime) == false)
                return;
            // Blocks further clicks for 10 seconds while the action is handled. This covers
            // handling that shows alerts or navigates.
            NextButtonClickTime = DateTime.Now.AddSeconds(10);

            try
            {
                string sActionID = "";
                if (sender is Xamarin.Forms.ToolbarItem)
                {
                    // Toolbar items and buttons both carry the one-based action index in StyleId.
                    sActionID = ((ToolbarItem)sender).StyleId;
                }
                else
                {
                    sActionID = ((Xamarin.Forms.Button)sender).StyleId;
                }

                HandleActionMenuItem(Convert.ToInt32(sActionID));
            }
            finally
            {
                // Shortens the block afterwards: 5 seconds if handling started closing or a screen
                // transition, otherwise 1 second.
                NextButtonClickTime = DateTime.Now.AddSeconds((__screenClosing || PreventTimerAndScreenTransitionButtonClicks) ? 5 : 1);
            }
        }

        /// <summary>
        /// Maps the one-based index to its action and either opens the barcode scanner or passes
        /// the action to HandleActionFromTopOrHidden. Any exception during the lookup, including an
        /// out-of-range index, is logged and shown, and g stays null, so nothing runs.
        /// </summary>
        void HandleActionMenuItem(int actionIndex)
        {
            SYREVIA.Core.Shared.Models.TStatusStackAction g = null;
            try
            {
                // When a blocking alert is pending, no action runs, and _NextAlertCheckTime is set
                // to now so the alert check is not postponed.
                if (CheckImportantBlockingAlerts())
                {
                    _NextAlertCheckTime = DateTime.Now;
                    return;
                }

                if (dynamicScreen == null)
                    return;

                // Button StyleIds start at 1, so 1 maps to potentialActions[0].
                g = potentialActions[actionIndex - 1].Action;
            }
            catch (Exception exc)
            {
                CalvoVia.Shared.DAL.LogException("DynamicScreenActivity:HandleActionMenuItem()", exc);
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    DisplayAlert("", "Error: " + exc.Message, "OK");
                });
            }

            if (g != null)
            {
                if (g.name == SYREVIA.Core.Shared.Constants.CAMERASCANNERACTION_NAME)
                {
                    ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();

                    bool myIsScanning = true;

                    // The scanner can report several results before scanning stops. myIsScanning
                    // makes only the first one reach OnBarcode and pop the page.
                    scanPage.OnScanResult += (result) => 
                    {
                        // Stops the scanner right away from the callback. The rest runs on the
                        // main thread because it navigates.
                        scanPage.IsScanning = false;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                            if(myIsScanning)
                            {
                                myIsScanning = false;
                                // The barcode text is trimmed before it is handed on.
                                var rbarcode_ = result.Text.Trim();
                                OnBarcode(rbarcode_, true);
                                Navigation.PopAsync();
                            }
                        });
                    };

                    Navigation.PushAsync(scanPage);
                }
                else
                {
                    HandleActionFromTopOrHidden(g);
                }
            }
        }

        /// <summary>
        /// When validation of an action's result fails, the profile UI is redrawn and the buttons
        /// are rebuilt, because action availability may depend on the shown data.
        /// </summary>
        void ActionResValidationFailed(object sender, EventArgs e)
        {
            DisplayProfileUI();
            ShowAvailableStatusStackActions();
        }

        /// <summary>
        /// After the entity is reloaded, the display script and the button rebuild are skipped if a
        /// screen transition has already started.
        /// </summary>
        void ActionResReloadList(object sender, EventArgs e)
        {
            LoadEntityAndDisplayDetails();
            if (!PreventTimerAndScreenTransitionButtonClicks)
            {
                // re-apply display since things like colors may have changed
                if ((dynamicScreen.ScriptDisplay != null) && (dynamicScreen.ScriptDisplay.Count() > 0))
                {
                    // Sets SCREENFIRSTSHOW to "false" in the shared cache just before the display
                    // script runs, so that run sees the value.
                    CalvoVia.Shared.SingletonSharedData.Instance.globalVariableCache["SCREENFIRSTSHOW"] = "false";
                    CalvoVia.Shared.StatusStackHelper.ApplyScript(ref thing, dynamicScreen.ScriptDisplay.ToList(), MainPathItem, 1, 1, false, "LoadEntityAndDisplayDetails():ScriptDisplay(first)", ref TrackedControls, false);
                }

                ShowAvailableStatusStackActions();
            }
        }

        /// <summary>
        /// Once another screen has been started, this flag makes ActionButton_Click ignore clicks
        /// and stops ActionResReloadList from redisplaying.
        /// </summary>
        void ActionResStartedScreen(object sender, EventArgs e)
        {
            PreventTimerAndScreenTransitionButtonClicks = true;
        }
    }
}
