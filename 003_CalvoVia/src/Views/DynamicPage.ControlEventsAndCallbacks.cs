/*
 * Event handlers and callbacks for a screen built at run time from tracked controls. A tapped view
 * finds its control by matching its StyleId to a control's Tag, then toggles, collapses or deletes
 * it, or starts a photo for it. Tap handlers are spaced out by the NextMinorClickTime and
 * NextButtonClickTime fields, and the screen-closing flags block hidden actions. Scanned barcodes
 * go to the first scanning control whose mask matches. Form-close results pass through a shared
 * helper that calls back here to resolve alert actions, refresh or back out. Photo-draw touches
 * become pixel-space polylines, painted over a fitted background photo into an off-screen bitmap
 * that each paint copies to screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalvoVia.Shared;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.BarcodeMasks;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using ZXing.Net.Mobile.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using CalvoVia.Helpers;
using System.Reflection;
using Newtonsoft.Json;

namespace CalvoVia.Views
{
    public partial class DynamicPage : JMBasePage
    {
        private void textview_dyn_labelcheckboxedit2_Click(object sender, EventArgs e)
        {
            // The handler goes on only when CanClick accepts NextMinorClickTime. The field is
            // pushed 100 ms ahead both before and after the toggle, so the spacing also counts
            // from the end of the work.
            if (!CanClick(ref NextMinorClickTime)) return;
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
            string tag = ((View)sender).StyleId;
            if (!(string.IsNullOrEmpty(tag)))
            {
                // FirstOrDefault yields null when no control has this Tag, and the handler then
                // does nothing. A control with the Tag but of another type makes the cast throw
                // InvalidCastException.
                UIDSTaggedControl_LabelCheckBoxEdit2 ctl = (UIDSTaggedControl_LabelCheckBoxEdit2)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                if (ctl != null)
                {
                    ctl.ToggleChecked();
                }
            }
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_labelandcheckbox_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime)) return;
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
            string tag = ((View)sender).StyleId;
            if (!(string.IsNullOrEmpty(tag)))
            {
                // The same lookup as the edit-checkbox handler, cast to the label-and-checkbox
                // control type.
                UIDSTaggedControl_LabelAndCheckBox ctl = (UIDSTaggedControl_LabelAndCheckBox)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                if (ctl != null)
                {
                    ctl.ToggleChecked();
                }
            }
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_label_HiddenAction_Click(object sender, System.EventArgs e)
        {
            // Hidden actions are ignored while the screen is backing out, which
            // JM5ReceivedClose_ScreenWillBackOut signals by setting both flags.
            if (__screenClosing || PreventTimerAndScreenTransitionButtonClicks) return;
            if (!CanClick(ref NextButtonClickTime)) return;
            // Pushing the button time 10 seconds ahead blocks further button taps while the action
            // runs. The finally block then brings it back to 1 second, or 5 seconds if the action
            // started a close.
            NextButtonClickTime = DateTime.Now.AddSeconds(10);
            try
            {
                string tag = ((View)sender).StyleId;
                if (!(string.IsNullOrEmpty(tag)))
                {
                    UIDSTaggedControl_Label ctl = (UIDSTaggedControl_Label)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                    if (ctl != null)
                    {
                        // Only the first label's hidden action name is used. An empty name means
                        // the tap does nothing.
                        if (!(string.IsNullOrEmpty(ctl.control.Labels[0].HiddenActionName)))
                        {
                            TStatusStackAction action = null;
                            // The action is looked up on the first page of the screen definition
                            // only, and is run through the same path as actions from the top of
                            // the screen.
                            action = this.dynamicScreen.Pages[0].FindAction(ctl.control.Labels[0].HiddenActionName, true);
                            if (action != null)
                            {
                                this.HandleActionFromTopOrHidden(action);
                            }
                        }
                    }
                }
            }
            finally
            {
                NextButtonClickTime = DateTime.Now.AddSeconds(__screenClosing || PreventTimerAndScreenTransitionButtonClicks ? 5 : 1);
            }
        }

        protected async void Entry_Focused(object sender, FocusEventArgs e)
        {
            if (sender is Entry)
            {
                // Waiting 100 ms before setting the cursor and selection lets the focus change
                // finish first. The whole text is then selected from position 0, so typing
                // replaces the old value.
                await Task.Delay(100);
                ((Entry)sender).CursorPosition = 0;
                // A null Text leaves the selection untouched.
                if (((Entry)sender).Text != null) ((Entry)sender).SelectionLength = ((Entry)sender).Text.Length;
            }
        }

        private void dyn_barcodelist_ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            string tag = ((View)sender).StyleId;
            UIDSTaggedControl_BarcodeList ctl = (UIDSTaggedControl_BarcodeList)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
            if (ctl != null)
            {
                if (ctl.TEMPVMItems != null)
                {
                    // A cleared selection is stored as -1, and so is an item missing from
                    // TEMPVMItems, because IndexOf returns -1.
                    if (e.SelectedItem == null)
                    {
                        ctl.SelectedItemIndex = -1;
                        return;
                    }

                    ctl.SelectedItemIndex = ctl.TEMPVMItems.IndexOf((ListItem_Barcode)e.SelectedItem);
                }
            }
        }

        private void dyn_barcodelist_deletebutton_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime)) return;
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
            string tag = ((View)sender).StyleId;
            if (!(string.IsNullOrEmpty(tag)))
            {
                UIDSTaggedControl_BarcodeList ctl = (UIDSTaggedControl_BarcodeList)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                if (ctl != null)
                {
                    // DeleteSelected returns the name of a sound to play. Null or empty means no
                    // sound.
                    string audioShortName = ctl.DeleteSelected();
                    if (!string.IsNullOrEmpty(audioShortName)) DependencyService.Get<IDS_SYREVIA>().PlaySound(audioShortName);
                }
            }
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_group_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime)) return;
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
            string tag = ((View)sender).StyleId;
            if (!(string.IsNullOrEmpty(tag)))
            {
                UIDSTaggedControl_Group ctl = (UIDSTaggedControl_Group)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                if (ctl != null)
                {
                    ctl.ToggleCollapsed();
                }
            }
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        private void dyn_PhotoGroupItem_Click(object sender, EventArgs e)
        {
            if (!CanClick(ref NextMinorClickTime)) return;
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
            string styleId = ((View)sender).StyleId;
            if (!(string.IsNullOrEmpty(styleId)))
            {
                // StyleId carries two parts joined by '+'. For example "grp1+img3" gives tag
                // "grp1" and imageref "img3". A StyleId with no '+' leaves no second element, so
                // reading it throws.
                string[] styleStrings = styleId.Split('+');
                // First part is the parent control Tag.
                string tag = styleStrings[0];
                // Second is the imageref for the photo.
                string imageref = styleStrings[1];
                UIDSTaggedControl_PhotoGroup ctl = (UIDSTaggedControl_PhotoGroup)TrackedControls.Where(t => t.Tag == tag).FirstOrDefault();
                if (ctl != null)
                {
                    // A slot that already has a photo offers deletion, and an empty slot starts
                    // the camera.
                    if (ctl.ItemHasImage(imageref))
                    {
                        // Delete it, with prompt.
                        Device.BeginInvokeOnMainThread(async () => {
                            bool answer = await DisplayAlert($"Delete Photo", "Are you sure?", "Yes", "No");
                            if (answer)
                            {
                                // Yes delete confirmed
                                string jsonString1 = JsonConvert.SerializeObject(new XML_MESSAGE(Convert.ToString(DateTime.Now.ToUniversalTime().Ticks),
                                    SingletonSharedData.Instance.Locked_Get(SDString.ID1), SingletonSharedData.Instance.Locked_Get(SDString.ID2),
                                    SingletonSharedData.Instance.Locked_Get(SDString.ID3), SingletonSharedData.Instance.Locked_Get(SDString.IDs),
                                    "", "", ctl.ImageGroup, imageref, "JPG", "true", "", "false", "", "", "txt", "false", "", "jm5xml"));
                                // This delete message sends an empty photo field and "true" after
                                // "JPG", where the photo-result message sends the photo and
                                // "false". The queue limit falls back to 512000 when
                                // MaximumMessageSize has no value.
                                DAL.AddToQueue("syrevia_PHOTOGROUPITEM", jsonString1, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize) ?? 512000);
                                // The item is cleared on screen only after its message is queued.
                                ctl.DeleteItem(imageref);
                            }
                        });
                    }
                    else
                    {
                        // No, so allow photo
                        CalvoVia.Shared.Helpers.PhotoStartArgs startArgs = new CalvoVia.Shared.Helpers.PhotoStartArgs();
                        // The tag and imageref travel in the start arguments and come back in
                        // OnPhotoGroupPhotoResultEvent, which uses them to find the control and
                        // the slot.
                        startArgs.Reference1 = tag;
                        startArgs.Reference2 = imageref;
                        CalvoVia.Shared.Helpers.PhotoHelper.StartPhoto(startArgs, new CalvoVia.Shared.Helpers.PhotoResultEventHandler(OnPhotoGroupPhotoResultEvent));
                    }
                }
            }
            NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
        }

        public void OnBarcode(string barcode, bool playOKBeep)
        {
            // Null, empty or whitespace-only scans are dropped without a sound.
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }
            // All control access happens on the main thread, so the scanner may call this method
            // from any thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    bool foundScanControl = false;
                    TBarcodeMatch match = null;
                    int i = 0;
                    // A control qualifies only if all its data is local, it uses the scanner, and
                    // it is an edit or barcode-list type. The loop stops at the first qualifying
                    // control whose BarcodeMask matches. foundScanControl records whether any
                    // qualifying control was seen at all.
                    for (; match == null && i < TrackedControls.Count; i++)
                    {
                        if (TrackedControls[i].control.MultipleSourceType == PathAndIsLocalDataSourceType.AllLocal &&
                            TrackedControls[i].control.UsesScanner)
                        {
                            if (TrackedControls[i].control.ControlType == ScreenControlType.LabelAndEdit ||
                                TrackedControls[i].control.ControlType == ScreenControlType.LabelsAndEdit ||
                                TrackedControls[i].control.ControlType == ScreenControlType.LabelAndEdit_Multiline ||
                                TrackedControls[i].control.ControlType == ScreenControlType.BarcodeList ||
                                TrackedControls[i].control.ControlType == ScreenControlType.BarcodeListCounted)
                            {
                                foundScanControl = true;
                                match = SingletonSharedData.Instance.barcodeMasks.FindMatch(new string[] { TrackedControls[i].control.BarcodeMask }, barcode);
                            }
                        }
                    }
                    // The for loop increments i once more after the matching pass, so stepping
                    // back makes TrackedControls[i] the control that matched. When nothing
                    // matched, i is never used.
                    i--;
                    
                    // A scan-capable screen that cannot use this barcode plays the fail sound
                    // instead of the OK one.
                    if (foundScanControl && match == null)
                    {
                        DependencyService.Get<IDS_SYREVIA>().PlaySound("scanfail");
                        return;
                    }
                    
                    // With no scanning controls on the screen, the barcode is not used here. The
                    // OK sound still plays if the caller asked for it.
                    if (match == null)
                    {
                        // Provide a OK beep/boop even if only some barcodes can be
                        // handled. Nothing to do with us unless we can use it.
                        if (playOKBeep) DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        return;
                    }
                    else if (TrackedControls[i].control.ControlType == ScreenControlType.LabelAndEdit)
                    {
                        ((UIDSTaggedControl_LabelAndEdit)TrackedControls[i]).entry1.Text = match.Value;
                        if (playOKBeep) DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        return;
                    }
                    else if (TrackedControls[i].control.ControlType == ScreenControlType.LabelsAndEdit)
                    {
                        ((UIDSTaggedControl_LabelsAndEdit)TrackedControls[i]).entry1.Text = match.Value;
                        if (playOKBeep) DependencyService.Get<IDS_SYREVIA>().PlaySound("scanok");
                        return;
                    }
                    else
                    {
                        // Every other matched type is passed to the barcode list control, which
                        // adds the value itself and returns the sound to play, or an empty name
                        // for none.
                        string soundName = ((UIDSTaggedControl_BarcodeList)TrackedControls[i]).OnBarcode(match.Value, playOKBeep);
                        if (!string.IsNullOrEmpty(soundName)) DependencyService.Get<IDS_SYREVIA>().PlaySound(soundName);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from routing or filling a control is shown as a long alert
                    // instead of reaching the caller.
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(e.Message);
                }
            });
        }

        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            // All close handling lives in the shared helper. This page supplies its callbacks
            // below and passes potentialActions, thing and MainPathItem by reference so the helper
            // can replace them.
            CalvoVia.Shared.StatusStackHelper.Shared_ReceivedJM5Closed(
                sender, e, this, StatusStackHelper.JMScreenTypes.Dynamic, JM5StartArgs, OnJM5FormClose, HandlePhotoDrawResponse,
                JM5FormResultGetHiddenAction, JM5ReceivedClose_DoRefresh, JM5ReceivedClose_ScreenWillBackOut,
                JM5FormGetSingleMainThing, JM5FormGetMultipleSelectedThings,
                ref potentialActions, ref thing, ref MainPathItem, false, logTag, "DynamicPage:ReceivedJM5Closed(): ");
        }

        /// <summary>
        /// The drawn or captured image arrives as base64 in the PHOTO global variable and becomes
        /// the background bitmap.
        /// </summary>
        private void HandlePhotoDrawResponse(object sender)
        {
            // Update photo/graphic that is being displayed
            byte[] imageBytes = Convert.FromBase64String(SingletonSharedData.Instance.GVC("PHOTO", ""));
            bgBitmap = SKBitmap.Decode(imageBytes);
            // Clearing saveBitmap makes the next paint allocate a fresh bitmap and redraw the new
            // background with the lines.
            saveBitmap = null;
            canvasView.InvalidateSurface();
        }

        private void JM5FormResultGetHiddenAction(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing_, ref bool overrideThing)
        {
            // The action starts as null, so anything that is not an alert action leaves the caller
            // with no action.
            action = null;
            if(!string.IsNullOrEmpty(JMAction))
            {
                if (JMAction.StartsWith(SYREVIA.Core.Shared.Constants.JM5ALERTACTION_NAME))
                {
                    // overrideThing is set as soon as the prefix matches, even if no button action
                    // is found later.
                    overrideThing = true;
                    // This is a call to raise an Alert. 'alert' is the name of the alert to call.
                    string[] actionParams = JMAction.Split('|');
                    string actionName = actionParams[1];
                    string alertName = actionParams[2];
                    AlertV1 alert = SingletonSharedData.Instance.Locked_GetAlert(alertName);
                    if (alert != null)
                    {
                        // The buttons are checked in order 1, 2, 3, and the first with a matching
                        // action name wins. A copy of that action is returned, not the alert's own
                        // instance.
                        if (alert.Button1 != null && alert.Button1.Action != null && alert.Button1.Action.name == actionName)
                        {
                            action = TStatusStackAction.DeepCopy(alert.Button1.Action);
                        }
                        else if (alert.Button2 != null && alert.Button2.Action != null && alert.Button2.Action.name == actionName)
                        {
                            action = TStatusStackAction.DeepCopy(alert.Button2.Action);
                        }
                        else if (alert.Button3 != null && alert.Button3.Action != null && alert.Button3.Action.name == actionName)
                        {
                            action = TStatusStackAction.DeepCopy(alert.Button3.Action);
                        }
                    }
                    if (action != null)
                    {
                        // We need to fetch/provide the Thing for a version 1 Alert,
                        // because only that will have the right entity ID for performing the action.
                        if(!string.IsNullOrEmpty(alert.ThingEntityId))
                        {
                            DBThing dbthing = DAL.GetDBThingFromDB(alert.ThingEntityId);
                            if(dbthing != null)
                            {
                                thing_ = new Thing(dbthing);
                            }
                        }
                    }
                }
            }
        }
        
        private void JM5ReceivedClose_ScreenWillBackOut(object sender)
        {
            // Both flags make dyn_label_HiddenAction_Click ignore taps and keep the button lockout
            // at 5 seconds.
            __screenClosing = true;
            PreventTimerAndScreenTransitionButtonClicks = true;
        }

        private void JM5ReceivedClose_DoRefresh(object sender)
        {
            // Taps are allowed again first. The entity is then reloaded before the status actions
            // are shown and the timer is resumed to run at once.
            PreventTimerAndScreenTransitionButtonClicks = false;
            LoadEntityAndDisplayDetails();
            ShowAvailableStatusStackActions(false);
            ResumeTimerAndRunASAP();
        }
        
        private void JM5FormGetSingleMainThing(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            // Adds exactly one entry keyed by the main thing's EntityId, so mainThing must not be
            // null.
            ThingItems.Add(new ThingWithPath(mainThing.EntityId, mainThing, mainPathItem));
        }

        private void JM5FormGetMultipleSelectedThings(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem)
        {
            // Not implemented, this is a single data source screen.
        }

        /// <summary>
        /// The script runs only when there is at least one line. The return value is true whenever
        /// it ran, even if it threw.
        /// </summary>
        public static bool ApplyUIScript(string[] scriptLines_, ref List<UIDSTrackedControl> TrackedControls_, ref Thing thing_, JMPathItem pathItem_, int thingIndex, int thingCount, bool multi, string methodName)
        {
            bool anyScriptsRun = false;
            if (scriptLines_ != null && scriptLines_.Count() > 0)
            {
                // The script can use the {PATH} and {SOURCE} variables.
                anyScriptsRun = true;
                // The context is published as global variables the script can read: the method
                // name, an empty SOURCE, the path strings and local flags of pathItem_, and the
                // thing position. Booleans are stored as "true" or "false", and numbers as text,
                // so thingIndex 0 of thingCount 3 gives "0" and "3". pathItem_ must not be null
                // here.
                SingletonSharedData.Instance.globalVariableCache["METHOD"] = methodName;
                SingletonSharedData.Instance.globalVariableCache["SOURCE"] = "";
                SingletonSharedData.Instance.globalVariableCache["PATH"] = pathItem_.rowPath;
                SingletonSharedData.Instance.globalVariableCache["TYPESTATUSPATH"] = pathItem_.typeStatusPath;
                SingletonSharedData.Instance.globalVariableCache["PROPERTIESPATH"] = pathItem_.propertiesPath;
                SingletonSharedData.Instance.globalVariableCache["TYPESTATUSARELOCAL"] = pathItem_.typeStatusAreLocal ? "true" : "false";
                SingletonSharedData.Instance.globalVariableCache["PROPERTIESARELOCAL"] = pathItem_.propertiesAreLocal ? "true" : "false";
                SingletonSharedData.Instance.globalVariableCache["THINGINDEX"] = Convert.ToString(thingIndex);
                SingletonSharedData.Instance.globalVariableCache["THINGCOUNT"] = Convert.ToString(thingCount);
                SingletonSharedData.Instance.globalVariableCache["MULTI"] = multi ? "true" : "false";
                // We don't want an error on the Dynamic screen to stop resulting actions
                // being performed, so script errors are logged and otherwise ignored.
                try
                {
                    // The script works by reference on the global variables, the tracked controls
                    // and the thing, so changes it makes are visible to the caller.
                    JMUIDeviceScripter.RunScript(scriptLines_.ToList(), ref SingletonSharedData.Instance.globalVariableCache, ref TrackedControls_, ref thing_);
                }
                catch(Exception e)
                {
                    // The exception is logged to the database and the device log and not rethrown,
                    // so the caller goes on as if the script had succeeded.
                    DAL.LogException(methodName, e);
                    DependencyService.Get<IDS_SYREVIA>().LogE(logTag, methodName + " - " + e.Message);
                }
            }
            return anyScriptsRun;
        }

        private void OnPhotoGroupPhotoResultEvent(object sender, CalvoVia.Shared.Helpers.PhotoResultEventArgs e)
        {
            if (e.ResultIsOK)
            {
                // The file name is read before the try block so the finally block can delete the
                // camera file even if handling fails.
                string currentPhotoFullFilename = SingletonSharedData.Instance.PhotoTakenFullFilename.ToString();
                try
                {
                    // Both references come from the StartArgs set in dyn_PhotoGroupItem_Click.
                    // Without both, nothing is queued or shown, but the file is still deleted.
                    if (!string.IsNullOrEmpty(e.StartArgs.Reference1) && !string.IsNullOrEmpty(e.StartArgs.Reference2))
                    {
                        UIDSTaggedControl_PhotoGroup ctl = (UIDSTaggedControl_PhotoGroup)TrackedControls.Where(t => t.Tag == e.StartArgs.Reference1).FirstOrDefault();
                        if (ctl != null)
                        {
                            string jsonString1 = JsonConvert.SerializeObject(new XML_MESSAGE(Convert.ToString(DateTime.Now.ToUniversalTime().Ticks),
                                SingletonSharedData.Instance.Locked_Get(SDString.ID1), SingletonSharedData.Instance.Locked_Get(SDString.ID2),
                                SingletonSharedData.Instance.Locked_Get(SDString.ID3), SingletonSharedData.Instance.Locked_Get(SDString.IDs),
                                SingletonSharedData.Instance.GVC("PHOTO", ""), "", ctl.ImageGroup, e.StartArgs.Reference2, "JPG", "false", "", "false", "", "", "txt", "false", "", "jm5xml"));
                            // The message carries the full base64 photo, split by the queue limit
                            // of MaximumMessageSize, or 512000 when unset.
                            DAL.AddToQueue("syrevia_PHOTOGROUPITEM", jsonString1, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize) ?? 512000);

                            byte[] imageBytes = Convert.FromBase64String(SingletonSharedData.Instance.GVC("PHOTO", ""));
                            // The on-screen slot gets an 80 by 80 copy, while the full photo is
                            // only in the queued message.
                            byte[] newImageBytes = DependencyService.Get<IDS_SYREVIA>().ResizeImage(imageBytes, 80, 80);
                            var image = new Image
                            {
                                Source = ImageSource.FromStream(() => new MemoryStream(newImageBytes)),
                            };
                            // The MemoryStream factory captures the resized bytes, so the image
                            // source can be read again later.
                            ctl.SetItemImage(e.StartArgs.Reference2, image);
                        }
                    }
                }
                finally
                {
                    // Always ensure the picture from the camera is removed, to avoid filling up storage
                    // and to prepare for photo/s from next time (meaning PHOTO and PHOTOFILENAME are
                    // only valid for the current/in-the-moment action).
                    if (File.Exists(currentPhotoFullFilename))
                    {
                        try
                        {
                            File.Delete(currentPhotoFullFilename);
                        }
                        catch (Exception ex)
                        {
                            DAL.LogException("OnPhotoGroupPhotoResultEvent():PHOTO", ex);
                            // A failed delete is logged and rethrown, which leaves PHOTO
                            // uncleared.
                            throw;
                        }
                        // PHOTO is cleared only when the camera file existed.
                        SingletonSharedData.Instance.globalVariableCache["PHOTO"] = "";
                    }
                }
            }
        }

        private void OnPhotoDrawCameraButtonPressed(object sender, EventArgs args)
        {
            // The camera button builds an internal PhotoDraw action instead of one from the screen
            // definition.
            TStatusStackAction action = new TStatusStackAction() { name = StatusStackHelper.PhotoDrawInternalActionName, ActionType = StatusStackActionType.PhotoDraw };
            // The canvas size in pixels is published as global variables before the action runs,
            // so it is in place when the action starts.
            SingletonSharedData.Instance.globalVariableCache["PHOTOCANVASWIDTH"] = Convert.ToString(canvasView.CanvasSize.Width);
            SingletonSharedData.Instance.globalVariableCache["PHOTOCANVASHEIGHT"] = Convert.ToString(canvasView.CanvasSize.Height);
            this.HandleActionFromTopOrHidden(action);
        }

        private void OnPhotoDrawTrashButtonPressed(object sender, EventArgs args)
        {
            // Only the lines are removed. bgBitmap stays, so the photo remains visible.
            completedPolylines.Clear();
            inProgressPolylines.Clear();
            UpdateBitmap();
            canvasView.InvalidateSurface();
        }

        private void OnClearButtonClicked(object sender, EventArgs args)
        {
            // Same effect as the trash button: the lines are dropped and the photo is kept.
            completedPolylines.Clear();
            inProgressPolylines.Clear();
            UpdateBitmap();
            canvasView.InvalidateSurface();
        }

        void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Each touch Id owns its own in-progress polyline, so several fingers can draw at once
            // without mixing their strokes.
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    if (!inProgressPolylines.ContainsKey(args.Id))
                    {
                        // The colour is read by reflection from the static Color field named by
                        // the picker's selected item, so an item "Red" gives Color.Red. Each item
                        // must be such a field name, and there must be a selection.
                        Color color = (Color)typeof(Color).GetRuntimeField(colorPickerPhotoDraw.Items[colorPickerPhotoDraw.SelectedIndex]).GetValue(null);
                        // The width picker index selects from 1, 2, 5, 10 or 20 units, which are
                        // then scaled to pixels. For example, index 2 gives 5 units, which is 15
                        // px on a 1080 px canvas in a 360-unit-wide view.
                        float strokeWidth = ConvertToPixel(new[] { 1, 2, 5, 10, 20 }[widthPickerPhotoDraw.SelectedIndex]);
                        FingerPaintPolyline polyline = new FingerPaintPolyline
                        {
                            StrokeColor = color,
                            StrokeWidth = strokeWidth
                        };
                        polyline.Path.MoveTo(ConvertToPixel(args.Location));
                        inProgressPolylines.Add(args.Id, polyline);
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Moved:
                    if (inProgressPolylines.ContainsKey(args.Id))
                    {
                        inProgressPolylines[args.Id].Path.LineTo(ConvertToPixel(args.Location));
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Released:
                    if (inProgressPolylines.ContainsKey(args.Id))
                    {
                        // A released line moves from the in-progress set to the completed list, so
                        // it stays until cleared.
                        completedPolylines.Add(inProgressPolylines[args.Id]);
                        inProgressPolylines.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Cancelled:
                    // A cancelled touch drops its unfinished line entirely.
                    if (inProgressPolylines.ContainsKey(args.Id))
                    {
                        inProgressPolylines.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;

                // Exited leaves the line in progress, so a finger that returns keeps extending it
                // until released.
                case TouchActionType.Exited:
                    break;
            }
        }

        // the photo-draw canvas shows saveBitmap: the photo (bgBitmap) fitted in the canvas with the finger-paint lines over it
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            canvas.Clear(SKColors.White);

            // A new bitmap is needed on first paint, after HandlePhotoDrawResponse clears it, or
            // when the surface size changes. It is rebuilt from the background and polylines, so
            // no drawing is lost.
            if (saveBitmap == null || saveBitmap.Width != args.Info.Width || saveBitmap.Height != args.Info.Height)
            {
                saveBitmap = new SKBitmap(args.Info.Width, args.Info.Height);
                DrawOnSaveBitmap();
            }

            canvas.DrawBitmap(saveBitmap, 0, 0);
        }

        void UpdateBitmap()
        {
            // With no bitmap yet, drawing is skipped, because the next paint allocates one and
            // calls DrawOnSaveBitmap itself.
            if (saveBitmap != null)
            {
                DrawOnSaveBitmap();
            }
            canvasView.InvalidateSurface();
        }

        void DrawOnSaveBitmap()
        {
            using (SKCanvas saveBitmapCanvas = new SKCanvas(saveBitmap))
            {
                saveBitmapCanvas.Clear(SKColors.White);

                if (bgBitmap != null)
                {
                    // The background is scaled to fit inside the bitmap and centred. For example,
                    // a 2000×1000 photo in a 1000×800 bitmap gives scale min(0.5, 0.8) = 0.5, so
                    // it is drawn at 1000×500 with offsets 0 and 150.
                    float scale = Math.Min((float)saveBitmap.Width / bgBitmap.Width, (float)saveBitmap.Height / bgBitmap.Height);
                    int bgWidth = (int)(bgBitmap.Width * scale);
                    int bgHeight = (int)(bgBitmap.Height * scale);
                    // The offsets are kept in the pdBGXPos and pdBGYPos fields rather than locals.
                    pdBGXPos = (saveBitmap.Width - bgWidth) / 2;
                    pdBGYPos = (saveBitmap.Height - bgHeight) / 2;
                    saveBitmapCanvas.DrawBitmap(bgBitmap, new SKRect(pdBGXPos, pdBGYPos, pdBGXPos + bgWidth, pdBGYPos + bgHeight));
                }

                // Completed lines are drawn first and in-progress lines on top, all with the
                // shared paint object, whose colour and width are reset for each line.
                foreach (FingerPaintPolyline polyline in completedPolylines.Concat(inProgressPolylines.Values))
                {
                    // Forms colour components run from 0 to 1 and are scaled to bytes. For
                    // example, 0.5 becomes (byte)127.5 = 127.
                    paint.Color = new SKColor((byte)(polyline.StrokeColor.R * 255), (byte)(polyline.StrokeColor.G * 255), (byte)(polyline.StrokeColor.B * 255), (byte)(polyline.StrokeColor.A * 255));
                    paint.StrokeWidth = polyline.StrokeWidth;
                    saveBitmapCanvas.DrawPath(polyline.Path, paint);
                }
            }
        }

        // touch locations and widths are in device-independent units; the canvas is in pixels
        float ConvertToPixel(float fl)
        {
            // Before layout the view width is 0, so the value is returned unscaled. Otherwise it
            // is scaled by canvas pixels per unit: 5 units with a 1080 px canvas and a 360-unit
            // view gives 15.
            return canvasView.Width > 0 ? (float)(canvasView.CanvasSize.Width * fl / canvasView.Width) : fl;
        }

        SKPoint ConvertToPixel(Point pt)
        {
            // Each axis is scaled separately. If either view dimension is still 0, the point is
            // returned unscaled.
            return canvasView.Width > 0 && canvasView.Height > 0
                ? new SKPoint((float)(canvasView.CanvasSize.Width * pt.X / canvasView.Width), (float)(canvasView.CanvasSize.Height * pt.Y / canvasView.Height))
                : new SKPoint((float)pt.X, (float)pt.Y);
        }
    }
}
