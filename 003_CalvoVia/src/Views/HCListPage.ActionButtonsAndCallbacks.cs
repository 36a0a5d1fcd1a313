/*
 * Builds and lays out the page's action buttons, and handles what happens when the user taps them,
 * answers an alert popup, scans a barcode, adds unbarcoded items or taps the status icons. It also
 * supplies the callbacks that the shared status-stack helper calls when a JM5 form closes.
 * BuildActualButtons packs potentialActions into rows by their cached Width and sets
 * waitingActionButtonWidthConfirmation. RecalcWidthsInALittleWhile later reads the rendered
 * widths, stores and persists any that differ, then asks for a rebuild. Each button's StyleId
 * holds its action index plus one, which the click handler and the width check both decode. Alert
 * actions are renamed with a pipe-separated tag that JM5FormResultGetHiddenAction splits to find
 * the originating alert button again.
 */
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.BarcodeMasks;
using SYREVIA.ScriptLibrary;
using SYREVIA.ScriptLibrary.Models;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Autofac;
using SignaturePad.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    public partial class HCListPage : JMBasePage
    {
        /// <summary>
        /// Works in two passes. The first pass decides how many consecutive actions go on each row,
        /// storing the counts in groupbtncounts. The second pass creates the buttons: the first row
        /// goes into stackTopLayout and every later row gets its own horizontal StackLayout inside
        /// stackWrapLayout. Each placed button adds its cached Width plus 4 for spacing. In Toolbar
        /// style the packing loop is skipped, so no buttons are built and TopCounter stays 0.
        /// </summary>
        void BuildActualButtons()
        {
            double TotlWidth = TopButtonRowWidth;
            // TopWidth is the running width of the row being filled and is reset to 0 whenever a
            // row is closed. TopCounter counts buttons placed on all rows, not just the top one.
            int TopWidth = 0;
            int TopCounter = 0;

            // btn_count counts buttons in the current row. btn_count_total is the index of the
            // next action in potentialActions to try.
            int btn_count = 0;
            int btn_count_total = 0;
            // Setting manyButtons ends packing; any actions not yet placed are left to the menu.
            bool manyButtons = false;

            // Holds one entry per row, giving the number of consecutive actions that row shows.
            List<int> groupbtncounts = new List<int>();


            if (ActionMenuButtonStyle != WorkflowActionMenuButtonStyle.Toolbar)
            {

                while (manyButtons == false && btn_count_total < potentialActions.Count)
                {
                    // An empty groupbtncounts means the top row is still being filled; later rows
                    // go to the branch further down.
                    if (groupbtncounts.Count == 0)
                    {
                        // Mixed style never adds to groupbtncounts inside this branch, so it only
                        // ever fills the top row; the first action that does not fit stops
                        // packing.
                        if (ActionMenuButtonStyle == WorkflowActionMenuButtonStyle.Mixed)
                        {
                            // The last remaining action may use the full TopButtonRowWidth. When
                            // more actions follow, the narrower TopButtonRowWidthWithMenu applies
                            // instead. Example: with TopButtonRowWidth 300 and TopWidth 200, a
                            // final action of width 90 fits because 290 < 300.
                            if (btn_count_total + 1 == potentialActions.Count && TopWidth + potentialActions[btn_count_total].Width < TopButtonRowWidth)
                            {
                                // this is a small number that's on its own, so can go on the top row
                                TopWidth += potentialActions[btn_count_total].Width + 4;
                                TopCounter += 1;

                                btn_count += 1;
                                btn_count_total += 1;
                            }
                            else if (btn_count_total + 1 < potentialActions.Count && TopWidth + potentialActions[btn_count_total].Width < TopButtonRowWidthWithMenu)
                            {
                                // this is a small number with more on the next row, so top row allows a more button
                                TopWidth += potentialActions[btn_count_total].Width + 4;
                                TopCounter += 1;

                                btn_count += 1;
                                btn_count_total += 1;
                            }
                            else if (btn_count == 0)
                            {
                                btn_count = 0;
                                manyButtons = true;
                            }
                            else
                            {
                                manyButtons = true;
                            }
                        }
                        else
                        {
                            // Outside Mixed style, the top row uses the full TopButtonRowWidth.
                            // When it is full, the row is closed and packing continues on rows
                            // limited by OtherButtonRowWidth.
                            if (TopWidth + potentialActions[btn_count_total].Width < TopButtonRowWidth)
                            {
                                TopWidth += potentialActions[btn_count_total].Width + 4;
                                TopCounter += 1;

                                btn_count += 1;
                                btn_count_total += 1;
                            }
                            else if (btn_count == 0)
                            {
                                btn_count = 0;
                                manyButtons = true;
                            }
                            else
                            {
                                // Closes the row without advancing btn_count_total, so the same
                                // action is tried again at the start of the next, empty row.
                                groupbtncounts.Add(btn_count);
                                btn_count = 0;
                                TopWidth = 0;
                            }
                        }
                    }
                    else if (TopWidth + potentialActions[btn_count_total].Width < OtherButtonRowWidth)
                    {
                        TopWidth += potentialActions[btn_count_total].Width + 4;
                        TopCounter += 1;

                        btn_count += 1;
                        btn_count_total += 1;
                    }
                    else if (btn_count == 0)
                    {
                        btn_count = 0;
                        manyButtons = true;
                    }
                    else
                    {
                        groupbtncounts.Add(btn_count);
                        btn_count = 0;
                        TopWidth = 0;
                    }
                }
            }
            // Records the last, partly filled row. A row closed just before the loop stopped has
            // btn_count 0, so no empty row is added.
            if (btn_count > 0) groupbtncounts.Add(btn_count);

            stackTopLayout.HorizontalOptions = LayoutOptions.EndAndExpand;

            stackWrapLayout.Padding = new Thickness(0, 0, 0, 0);
            StackLayout nextStack = null;

            // btn_count_total is reused as the index of the action for the current button,
            // advancing across rows in the same order as the packing pass.
            btn_count_total = 0;
            for (var groupbtnsctr = 0; groupbtnsctr < groupbtncounts.Count; groupbtnsctr++)
            {
                // Rows after the first get a new StackLayout. It is attached to stackWrapLayout
                // only once its first button has been added.
                if (groupbtnsctr > 0)
                {
                    nextStack = new StackLayout();
                    nextStack.Orientation = StackOrientation.Horizontal;
                    nextStack.Spacing = 4;
                    nextStack.HorizontalOptions = LayoutOptions.EndAndExpand;
                }
                for (var btnctr = 0; btnctr < groupbtncounts[groupbtnsctr]; btnctr++)
                {
                    int i = btn_count_total;
                    if (buttonsRTL)
                    {
                        // Reverses the order within a row. It reduces to rowStart + count - 1 -
                        // btnctr. Example: a row starting at index 3 with 3 buttons uses indices
                        // 5, 4, 3.
                        i = btn_count_total - btnctr + (groupbtncounts[groupbtnsctr] - 1 - btnctr);
                    }
                    // StyleId holds the one-based action index; ActionButton_Click and
                    // RecalcWidthsInALittleWhile parse it back.
                    var thisButton = new Xamarin.Forms.Button
                    {
                        Style = Xamarin.Forms.Application.Current.Resources["StyleActionButton"] as Xamarin.Forms.Style,
                        Text = potentialActions[i].Action.DisplayName,
                        StyleId = Convert.ToString(i + 1),
                        HorizontalOptions = LayoutOptions.End
                    };

                    thisButton.Clicked += ActionButton_Click;

                    // On iOS the caption is padded through UIHelper before the button is added.
                    if (Xamarin.Forms.Device.RuntimePlatform == "iOS") thisButton.Text = UIHelper.ButtonSpacePadKludgeForiOS(thisButton.Text);

                    if (groupbtnsctr == 0)
                        this.stackTopLayout.Children.Add(thisButton);
                    else
                        nextStack.Children.Add(thisButton);

                    // Adds the new row to stackWrapLayout when its first button is placed, so each
                    // row is attached exactly once.
                    if ((groupbtnsctr > 0) && (btnctr == 0)) this.stackWrapLayout.Children.Add(nextStack);

                    btn_count_total += 1;
                }
            }

            // ButtonsUsed holds how many actions received a button. Actions beyond this count are
            // only reachable through the menu icon.
            ButtonsUsed = TopCounter;
            // The menu icon is shown only when at least one action did not get a button.
            if (TopCounter < potentialActions.Count)
                imageMenu.IsVisible = true; // show the hamburger menu
            else
                imageMenu.IsVisible = false;

            // we have our metrics now, but we cannot be sure the buttons are actually sized to what we think they do.
            //  so we may want to resize things first and schedule the fit again, or make the buttons alittle small?
            waitingActionButtonWidthConfirmation = true;
        }


        /// <summary>
        /// Waits 100 ms on a background task, then on the main thread compares each built button's
        /// rendered width (rounded up) with its action's cached Width. The flag is cleared before
        /// checking, so each build is checked at most once; BuildActualButtons sets it again
        /// whenever it runs. When any width differs, the widths are persisted and the buttons are
        /// rebuilt with the corrected values.
        /// </summary>
        void RecalcWidthsInALittleWhile()
        {
            Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Does nothing unless a build is awaiting confirmation and there are actions
                    // to measure.
                    if (waitingActionButtonWidthConfirmation == true && potentialActions.Count > 0)
                    {
                        bool somethingchanged = false;

                        waitingActionButtonWidthConfirmation = false;

                        // recalc all the widths
                        for (int index = 0; index < this.stackTopLayout.Children.Count; index++)
                        {
                            // Only Button children are measured; any other child in the row is
                            // skipped.
                            if (this.stackTopLayout.Children[index] is Xamarin.Forms.Button)
                            {
                                // Rendered widths are rounded up, so for example 87.2 becomes 88.
                                var resetWidth = Convert.ToInt32(Math.Ceiling((this.stackTopLayout.Children[index] as Xamarin.Forms.Button).Width));
                                int actionIndex;
                                // StyleId "3" parses to 3 and is pre-decremented to index 2. The
                                // bounds check skips buttons whose index no longer fits the
                                // current potentialActions, and equal widths count as no change.
                                if (int.TryParse((this.stackTopLayout.Children[index] as Xamarin.Forms.Button).StyleId, out actionIndex) && (--actionIndex >= 0) && (actionIndex < potentialActions.Count) && (potentialActions[actionIndex].Width != resetWidth))
                                {
                                    potentialActions[actionIndex].Width = resetWidth;
                                    somethingchanged = true;
                                }
                            }
                        }


                        // Wrap rows are measured the same way; only StackLayout children of
                        // stackWrapLayout are examined.
                        foreach (View ChildView in this.stackWrapLayout.Children)
                        {
                            Layout ChildLayout = ChildView as Layout;
                            if (ChildLayout is Xamarin.Forms.StackLayout)
                            {
                                for (int index = 0; index < ChildLayout.Children.Count; index++)
                                {
                                    if (ChildLayout.Children[index] is Xamarin.Forms.Button)
                                    {
                                        var resetWidth = Convert.ToInt32(Math.Ceiling((ChildLayout.Children[index] as Xamarin.Forms.Button).Width));
                                        int actionIndex;
                                        if (int.TryParse((ChildLayout.Children[index] as Xamarin.Forms.Button).StyleId, out actionIndex) && (--actionIndex >= 0) && (actionIndex < potentialActions.Count) && (potentialActions[actionIndex].Width != resetWidth))
                                        {
                                            potentialActions[actionIndex].Width = resetWidth;
                                            somethingchanged = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Saving and rebuilding happen only when a width changed. Once the
                        // measured widths match the cache, the next check makes no further
                        // rebuild.
                        if (somethingchanged)
                        {
                            // and then cache them
                            SingletonSharedData.Instance.Locked_PersistedActionButtonWidths_SetWidthsAndSave(ref potentialActions);

                            // make us re-render the buttons but without waiting for the next fresh build
                            ShowAvailableStatusStackActions(false);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Toolbar items and buttons both carry the one-based action index in StyleId. It is passed
        /// to HandleActionMenuItem unchanged, without subtracting one.
        /// </summary>
        private void ActionButton_Click(object sender, EventArgs e)
        {
            var key = "";
            if (sender is ToolbarItem)
                key = (sender as ToolbarItem).StyleId;
            else
                key = (sender as Xamarin.Forms.Button).StyleId;
            HandleActionMenuItem(Convert.ToInt32(key));
        }

        /// <summary>
        /// Returns at once when no alert is displayed. A special Button1 is handled here for the
        /// GPS and break alerts and always returns. Other presses take the pressed button's action
        /// and run it through the status-stack helper, tagged so the alert can be found again when
        /// the form closes.
        /// </summary>
        private void Alert_Button_Clicked(object sender, EventArgs e)
        {
            if(AlertCurrentlyDisplayed == null)
            {
                return;
            }
            if(sender == this.Alert_Button_1)
            {
                if (AlertCurrentlyDisplayed.Button1.IsSpecial)
                {
                    // Both platform branches do the same thing: hide the popup, delete the alert,
                    // clear the current alert and open the device location settings.
                    if (AlertCurrentlyDisplayed.EntityId == Constants.GPSRequiredAlertID)
                    {
                        if(ContainerConfig.DeviceType == PlatformDeviceType.android)
                        {
                            popupAlert.IsVisible = false;

                            SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                            AlertCurrentlyDisplayed = null;

                            DependencyService.Get<IDS_ServicesControl>().ShowLocationSettings();
                        }
                        else
                        {
                            popupAlert.IsVisible = false;

                            SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                            AlertCurrentlyDisplayed = null;

                            DependencyService.Get<IDS_ServicesControl>().ShowLocationSettings();
                        }
                    }
                    else if(AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID || AlertCurrentlyDisplayed.EntityId == Constants.BreakRequiredAlertID)
                    {
                        // Queues a record of the OK press with the app version code, OS version
                        // and device type name, labelled VIOLATION or REMINDER depending on which
                        // alert it is.
                        AlertHelper.QueueBreakMessage(
                            "breakinfo",
                            "OK",
                            AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID ? "VIOLATION" : "REMINDER",
                            "Pressed OK button",
                            DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                            DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                            Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));

                        // The acknowledgement flags are persisted per staff member by appending
                        // the staff id to the variable name.
                        var staffid = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
                        SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKACKNOWLEDGED_" + staffid, TCoreRoutines.AsString(true), false);
                        // The break-required alert is always deleted here. The violation flag and
                        // the violation alert are handled only when the violation alert was the
                        // one shown.
                        SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);

                        if (AlertCurrentlyDisplayed.EntityId == Constants.BreakViolationAlertID)
                        {
                            SingletonSharedData.Instance.Locked_SetPersistedVariable("BREAKVIOLATIONACKNOWLEDGED_" + staffid, TCoreRoutines.AsString(true), false);
                            SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
                        }

                        popupAlert.IsVisible = false;
                        // The displayed alert's own id is deleted as well, then the popup state is
                        // cleared.
                        SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                        AlertCurrentlyDisplayed = null;
                    }
                    // A special Button1 on any other alert returns here without hiding the popup
                    // or deleting the alert.
                    return;
                }
            }

            // Picks the action of whichever of the three alert buttons sent the event.
            TStatusStackAction jmAction = null;

            if(sender == this.Alert_Button_1)
            {
                jmAction = AlertCurrentlyDisplayed.Button1.Action;
            }
            else if(sender == this.Alert_Button_2)
            {
                jmAction = AlertCurrentlyDisplayed.Button2.Action;
            }
            else if(sender == this.Alert_Button_3)
            {
                jmAction = AlertCurrentlyDisplayed.Button3.Action;
            }

            // A button without an action just dismisses the alert, removing it both from the
            // database and from the shared alert list.
            if (jmAction == null)
            {
                popupAlert.IsVisible = false;
                DAL.RemoveJMAlertFromDB(AlertCurrentlyDisplayed.EntityId);
                SingletonSharedData.Instance.Locked_DeleteAlert(AlertCurrentlyDisplayed.EntityId);
                AlertCurrentlyDisplayed = null;
                return;
            }

            // lets fake up an action
            SingletonSharedData.Instance.globalVariableCache["ALERTENTITYID"] = AlertCurrentlyDisplayed.EntityId;

            // so we can check it it was from an alarm when the close is called
            jmAction.name = Constants.JM5ALERTACTION_NAME + "|" + jmAction.name + "|" + AlertCurrentlyDisplayed.EntityId;
            // The action name now has the form tag|originalName|alertEntityId, which
            // JM5FormResultGetHiddenAction splits on '|'. The action backs out and cancels by
            // popping.
            jmAction.DisplayName = AlertCurrentlyDisplayed.EntityId;
            jmAction.BackFlowType = StatusStackBackFlowType.Pop;
            jmAction.CancelFlowType = StatusStackBackFlowType.Pop;

           
            Thing thing = null;
            // When the alert names a Thing that still exists in the database, it becomes the
            // action's target; otherwise thing stays null.
            if (!String.IsNullOrEmpty(AlertCurrentlyDisplayed.ThingEntityId))
            {
                DBThing dbthing = DAL.GetDBThingFromDB(AlertCurrentlyDisplayed.ThingEntityId);
                if (dbthing != null)
                    thing = new Thing(dbthing);
            }

            List<ThingToValidateAndActionItem> thingItemsToBeActioned = new List<ThingToValidateAndActionItem>();
            List<UIDSTrackedControl> actionedUIDSControls = null;
            JMPathItem JMPI = new JMPathItem();
            // A single-item list is built, holding the Thing, the action and a new path item.
            thingItemsToBeActioned.Add(new ThingToValidateAndActionItem(ref thing, ref jmAction, JMPI, 1, 1, false, "HCListPage:Alert_Button_Clicked()", "", "", jmAction.name, "", "", ""));

            // The alert is cleared before the action runs, so further alert button presses return
            // early.
            popupAlert.IsVisible = false;
            AlertCurrentlyDisplayed = null;

            // Validation and execution are delegated to the shared helper, which is given this
            // page's callbacks for close, validation failure, reload, screen start and back-out.
            StatusStackHelper.ValidateFirstAndDoActionAgainstList(this, JM5StartArgs,  OnJM5FormClose,  ReceivedJM5Closed,  ActionResValidationFailed,  ActionResReloadList,  ActionResStartedScreen, JM5ReceivedClose_ScreenWillBackOut, ref actionedUIDSControls, thingItemsToBeActioned);
        }

        /// <summary>
        /// Hides the popup first. A quantity that does not parse as an integer adds nothing. Zero
        /// or negative numbers are passed through unchanged.
        /// </summary>
        private void AddItem_OK_Button_Clicked(object sender, EventArgs e)
        {
            popupAddItem.IsVisible = false;

            int qty = 0;
            if (Int32.TryParse(editPopupAddItemQty.Text, out qty))
            {
                AddUnbarcoded(qty);
            }
        }

        // called from main page when barcode read event triggered.
        public void OnBarcode(string barcode, bool playOKBeep)
        {
           
            // Scans are ignored when blank, when no screen definition is loaded, when the screen
            // does not use the scanner or has no mask, or when the list has no items source.
            if (String.IsNullOrWhiteSpace(barcode)) return;
            if (hclistscreen == null) return;
            if (hclistscreen.UsesScanner == false) return;
            if (String.IsNullOrEmpty(hclistscreen.BarcodeMask)) return;
            if (listView.ItemsSource == null) return;

            // The edit box and the item collection are updated on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    editBarcode.Text = "";

                    TBarcodeMatch m = null;
                    var masks = new[] { hclistscreen.BarcodeMask };
                    // Only the screen's single mask is tried. A mismatch plays the mismatch sound
                    // and changes nothing.
                    m = SingletonSharedData.Instance.barcodeMasks.FindMatch(masks, barcode);
                    if (m == null)
                    {
                        DependencyService.Get<IDS_SYREVIA>().PlaySound("barcodemismatch");
                        return;
                    }

                    // Finds the first item whose non-empty barcode equals the matched value,
                    // ignoring case.
                    var item = dmScannableItemsCollection.Where(i => (!String.IsNullOrEmpty(i.barcode)) && (String.Compare(i.barcode, m.Value, System.StringComparison.CurrentCultureIgnoreCase) == 0)).FirstOrDefault();
                    if (item == null)
                    {
                        // An unknown barcode adds a Miscellaneous item with quantity 1. Its id is
                        // the UTC time as HHmmssfff, so 14:05:09.123 gives 140509123, which fits
                        // in an int.
                        item = new DMScannableItem()
                        {
                            id = Convert.ToInt32(DateTime.UtcNow.ToString("HHmmssfff")),
                            captureweight = this.CaptureWeight,
                            barcode = m.Value,
                            uom = "Kg",
                            expected = new DMMetrics(),
                            actual = new DMMetrics() { qty = 1 },
                            name = "Miscellaneous"
                        };

                        dmScannableItemsCollection.Add(item);
                        // A new item always plays the edit sound. The OK sound for a repeat scan
                        // plays only when playOKBeep is set.
                        DependencyService.Get<IDS_SYREVIA>().PlaySound("scanedit");
                    }
                    else
                    {
                        item.actual.qty += 1;

                        if (playOKBeep)
                        {
                            DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception inside the update is shown to the user as a long alert rather
                    // than propagated.
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(ex.Message, 0);
                }
            });
        }

        /// <summary>
        /// Adds amount_ to the single item that has no barcode and is named UNBARCODED, creating it
        /// on first use. Unlike OnBarcode, it does not check scanner use or the barcode mask.
        /// </summary>
        void AddUnbarcoded(int amount_)
        {

            if (hclistscreen == null) return;
            if (listView.ItemsSource == null) return;

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    editBarcode.Text = "";
                    var unbarcoded_name = "UNBARCODED";
                    var item = dmScannableItemsCollection.Where(i => (String.IsNullOrEmpty(i.barcode)) && (String.Compare(i.name, unbarcoded_name, System.StringComparison.CurrentCultureIgnoreCase) == 0)).FirstOrDefault();
                    if (item == null)
                    {
                        item = new DMScannableItem()
                        {
                            id = Convert.ToInt32(DateTime.UtcNow.ToString("HHmmssfff")),
                            captureweight = this.CaptureWeight,
                            barcode = "",
                            uom = "Kg",
                            expected = new DMMetrics(),
                            actual = new DMMetrics() { qty = amount_ },
                            name = unbarcoded_name
                        };

                        dmScannableItemsCollection.Add(item);
                    }
                    else
                    {
                        item.actual.qty += amount_;
                    }
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(ex.Message, 0);
                }
            });
        }
        /// <summary>
        /// All close handling is delegated to the shared helper with the HCList screen type.
        /// potentialActions, thing and MainPathItem are passed by ref so the helper can replace
        /// them, together with this page's refresh, back-out and thing-supplying callbacks.
        /// </summary>
        private async void ReceivedJM5Closed(Object sender, JM5FormResultEventArgs e)
        {
            
            JMPathItem revPath = new JMPathItem();

            StatusStackHelper.Shared_ReceivedJM5Closed(sender, e, this, StatusStackHelper.JMScreenTypes.HCList, JM5StartArgs, OnJM5FormClose, HandlePhotoDrawResponse, JM5FormResultGetHiddenAction, JM5ReceivedClose_DoRefresh, JM5ReceivedClose_ScreenWillBackOut, JM5FormGetSingleMainThing, JM5FormGetMultipleSelectedThings, ref potentialActions, ref thing, ref MainPathItem, false, logTag, "HCListPage:ReceivedJM5Closed(): ");

            return;
        }
        /// <summary>
        /// Passed to the shared close handler; it does nothing for this page.
        /// </summary>
        private void HandlePhotoDrawResponse(Object sender)
        {
            
            return;
        }
        /// <summary>
        /// Reverses the alert tag added in Alert_Button_Clicked. For the name tag|Confirm|A17 it
        /// looks up alert A17 and deep-copies the first of its three button actions named Confirm.
        /// Names without the tag leave action null and overrideThing unchanged. thing_ is replaced
        /// only when an action was found and the alert's Thing still exists in the database.
        /// </summary>
        private void JM5FormResultGetHiddenAction(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing_, ref bool overrideThing)
        {
           

            action = null;
            if (!String.IsNullOrEmpty(JMAction) && JMAction.StartsWith(Constants.JM5ALERTACTION_NAME))
            {
                overrideThing = true;
                var sp = JMAction.Split('|');
                var actualaction = sp[1];
                var entityid = sp[2];
                var alert = SingletonSharedData.Instance.Locked_GetAlert(entityid);
                if(alert != null)
                {
                    if (alert.Button1 != null && alert.Button1.Action != null && alert.Button1.Action.name == actualaction)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button1.Action);
                    }
                    else if (alert.Button2 != null && alert.Button2.Action != null && alert.Button2.Action.name == actualaction)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button2.Action);
                    }
                    else if (alert.Button3 != null && alert.Button3.Action != null && alert.Button3.Action.name == actualaction)
                    {
                        action = TStatusStackAction.DeepCopy(alert.Button3.Action);
                    }
                }
                // A missing alert leaves action null, so the short-circuit keeps alert from being
                // read here.
                if(action != null && !String.IsNullOrEmpty(alert.ThingEntityId))
                {
                    DBThing dbthing = DAL.GetDBThingFromDB(alert.ThingEntityId);
                    if (dbthing != null)
                        thing_ = new Thing(dbthing);
                }
            }
        }

        /// <summary>
        /// Marks the page as closing and blocks timer runs and transition button clicks while the
        /// screen backs out.
        /// </summary>
        private void JM5ReceivedClose_ScreenWillBackOut(Object sender)
        {
            this.__screenClosing = true;
            PreventTimerAndScreenTransitionButtonClicks = true;
            return;
        }

        /// <summary>
        /// When the page is bound to an entity that no longer exists in the database, it closes
        /// itself with a Pop and a result that is not OK. Otherwise it unblocks clicks, reloads the
        /// list on the main thread and restarts the timer.
        /// </summary>
        private void JM5ReceivedClose_DoRefresh(Object sender)
        {
            if (!String.IsNullOrEmpty(this.entityId))
            {
                Thing thing = null;
                DBThing dbthing = DAL.GetDBThingFromDB(this.entityId);
                if (dbthing != null)
                    thing = new Thing(dbthing);
                if(thing == null && !String.IsNullOrEmpty(this.entityId))
                {
                    this.__screenClosing = true;
                    PreventTimerAndScreenTransitionButtonClicks = false;
                    DependencyService.Get<IDS_SYREVIA>().LogI(logTag, DateTime.Now.ToString("d/M H:mm ") + "HCListPage:JM5ReceivedClose_DoRefresh(): closing due to no Thing");
                    OnJM5FormClose.Invoke(this,
                        new JM5FormResultEventArgs()
                        {
                            FromProcess = JM5StartArgs.ThisProcess,
                            BackFlowType = StatusStackBackFlowType.Pop,
                            ResultIsOK = false
                        });
                    return;
                }
            }

            PreventTimerAndScreenTransitionButtonClicks = false;

            Device.BeginInvokeOnMainThread(() => { ReloadListAndEnableDataRefresh(); });
            ResumeTimerAndRunASAP();
            return;
        }

        private void JM5FormGetSingleMainThing(Object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
           
            // Supplies the page's main Thing and path to the helper; mainThing must be non-null
            // because its EntityId is read directly.
            ThingItems.Add(new ThingWithPath(mainThing.EntityId, mainThing, mainPathItem));
        }
        /// <summary>
        /// Adds nothing, so the helper receives no selected Things from this page.
        /// </summary>
        private void JM5FormGetMultipleSelectedThings(Object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
           
        }


        /// <summary>
        /// Sets each Yes/No icon pair so that exactly one icon is visible. The icon's StyleId
        /// stores the message shown when it is tapped. Without configuration, both No icons show
        /// and no connection or location check is made.
        /// </summary>
        void ShowCommsGPSIcons()
        {
            var svc = ContainerConfig.Container.Resolve<IJM5Service>();

            string errmsg = "";
            if (SingletonSharedData.Instance.Locked_HasConfig() == false)
            {
                errmsg = "No configuration";

                this.imageCommsNo.StyleId = errmsg;
                this.imageCommsNo.IsVisible = true;
                this.imageCommsYes.StyleId = errmsg;
                this.imageCommsYes.IsVisible = false;

                this.imageGPSNo.StyleId = errmsg;
                this.imageGPSNo.IsVisible = true;
                this.imageGPSYes.StyleId = errmsg;
                this.imageGPSYes.IsVisible = false;

                return;
            }

            // Connection status is tested against the configured API base address, and errmsg
            // receives the service's message.
            if (svc.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out errmsg))
            {
                this.imageCommsNo.StyleId = "";
                this.imageCommsYes.IsVisible = true;
                this.imageCommsYes.StyleId = errmsg; ;
                this.imageCommsNo.IsVisible = false;
            }
            else
            {
                errmsg = "No connection. " + errmsg;
                this.imageCommsNo.StyleId = errmsg;
                this.imageCommsNo.IsVisible = true;
                this.imageCommsNo.StyleId = errmsg;
                this.imageCommsYes.IsVisible = false;
            }

            // A location update is forced before testing recency. The 300 passed here pairs with
            // the five-minute message below.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300))
            {
                this.imageGPSNo.StyleId = "";
                this.imageGPSYes.IsVisible = true;
                this.imageGPSYes.StyleId = "";
                this.imageGPSNo.IsVisible = false;
            }
            else
            {
                errmsg = "GPS is older than 5 minutes";
                this.imageGPSNo.StyleId = errmsg;
                this.imageGPSNo.IsVisible = true;
                this.imageGPSYes.StyleId = errmsg;
                this.imageGPSYes.IsVisible = false;
            }


        }


        /// <summary>
        /// Shows the message stored by the previous check, then re-runs the check on the main
        /// thread, so a fresh result appears only on the next tap.
        /// </summary>
        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {
            var s = (sender as Xamarin.Forms.Image).StyleId;
            if (!String.IsNullOrEmpty(s))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(s, 0);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        /// <summary>
        /// Works the same way as the comms icon: shows the stored message, then refreshes both icon
        /// pairs.
        /// </summary>
        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            var s = (sender as Xamarin.Forms.Image).StyleId;
            if (!String.IsNullOrEmpty(s))
            {
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(s, 0);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ShowCommsGPSIcons();
            });
        }

        /// <summary>
        /// Closes the screen with PopOrDefaultAndClearList and a result that is not OK. It throws
        /// an ApplicationException when no close handler has been assigned.
        /// </summary>
        protected void OnHomeImageButtonPressed(object sender, EventArgs e)
        {
            if (OnJM5FormClose != null)
            {
                DependencyService.Get<IDS_SYREVIA>().LogI(this.logTag, "HCListcPage:OnHomeImageButtonPressed()");
                this.__screenClosing = true;
                PreventTimerAndScreenTransitionButtonClicks = true;
                PreventTimerAndScreenTransitionButtonClicks = true;
                OnJM5FormClose.Invoke(this,
                    new JM5FormResultEventArgs()
                    {
                        FromProcess = JM5StartArgs.ThisProcess,
                        BackFlowType = StatusStackBackFlowType.PopOrDefaultAndClearList,
                        ResultIsOK = false
                    });
            }
            else
            {
                throw new ApplicationException("HCListPage:OnHomeImageButtonPressed(): OnJM5FormClose not assigned");
            }
        }

    }
}
