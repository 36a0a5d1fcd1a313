/*
 * Builds one control of a data-driven screen from its TScreenControl definition, then stops if the
 * definition's Condition is not met. Each control type instantiates a matching Dyn_ layout and
 * fills its labels, entries, pickers or images through StatusStackHelper lookups against thing and
 * the current path item. It wires the type's event handlers, appends the layout to the container,
 * and wraps the views in a UIDSTaggedControl subclass. That wrapper is added to TrackedControls
 * and, when a parent group is given, to that group's Children. Group controls recurse into their
 * child definitions, so nested groups build a tree of layouts and tracked wrappers. When controls
 * repeat, the repetition index is added to the tags so each copy stays distinct.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

using CalvoVia.Shared;
using SYREVIA.ScriptLibrary;
using Newtonsoft.Json.Linq;
using CalvoVia.ViewModels;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using SYREVIA.Core.Shared.Models;
using CalvoVia.Shared.Helpers;

namespace CalvoVia.Views
{
    public partial class DynamicPage : JMBasePage
    {
        /// <summary>
        /// Creates and registers the control described by screenControl inside layoutContainer.
        /// group is the enclosing UIDSTaggedControl_Group, or null at top level. isMultiple and
        /// multipleIndex make the tags unique when the same definition is built several times. The
        /// method returns nothing; its results are the views added to layoutContainer and the
        /// wrappers added to TrackedControls and group.Children. Each branch indexes
        /// screenControl.Labels and Editables at fixed positions, so a definition must supply at
        /// least as many entries as its type reads, or the indexer throws.
        /// </summary>
        void Recurse_CreateControls(StackLayout layoutContainer, JMPathItem pathItem, TScreenControl screenControl, UIDSTaggedControl_Group group, bool isMultiple, int multipleIndex)
        {
            // Only the time picker branch assigns this; it holds the looked-up time string for
            // that branch.
            string currentValue = "";

            // Null tags become empty strings so the IsNullOrEmpty checks and string interpolation
            // below never see null.
            string tag = screenControl.Tag ?? "";
            string linkedControlTag = screenControl.LinkedControl ?? "";

            // In repeated mode the index is appended to non-empty tags only: tag "QTY" with
            // multipleIndex 2 becomes "QTY_2", while an empty tag stays empty rather than becoming
            // "_2".
            if (!string.IsNullOrEmpty(tag))
            {
                if (isMultiple)
                {
                    tag = $"{tag}_{multipleIndex}";
                }
            }

            // The linked tag gets the same suffix, so a control in repetition 2 links to the copy
            // in repetition 2 ("CODE" becomes "CODE_2"), not to the first one.
            if (!string.IsNullOrEmpty(linkedControlTag))
            {
                if (isMultiple)
                {
                    linkedControlTag = $"{linkedControlTag}_{multipleIndex}";
                }
            }

            // Controls without a Condition are always built; when a Condition exists it decides
            // whether anything at all is created or tracked for this definition.
            bool thisMeetsCondition = true;
            if (!string.IsNullOrEmpty(screenControl.Condition))
            {
                // The extra dictionary passes the variable JMSCREENTYPE to the condition evaluator
                // with the enum member name of JMScreenTypes.Dynamic, so conditions can test which
                // kind of screen they are evaluated on.
                thisMeetsCondition = StatusStackHelper.MeetsCondition(thing, pathItem,null, screenControl.Condition, new Dictionary<string, string> { { "JMSCREENTYPE", Enum.GetName(typeof(StatusStackHelper.JMScreenTypes), StatusStackHelper.JMScreenTypes.Dynamic)} });
            }

            // When the condition fails, no branch runs: no view is added, nothing enters
            // TrackedControls or the group, and no child controls of a group are created.
            if (thisMeetsCondition)
            {
                // The branches are tested in sequence against ControlType; a type with no matching
                // branch produces nothing and is silently skipped.
                if (screenControl.ControlType == ScreenControlType.jmcttLabel)
                {
                    StackLayout layout = new Dyn_Label();

                    Label l = (layout as Dyn_Label).Textview_dyn_label;

                    // The label's Value is turned into display text according to its SourceType,
                    // reading from thing and pathItem; the same call pattern fills every label and
                    // entry in the branches below.
                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    // Colours and text style are applied only when at least one of BG, FG or
                    // TextStyle is set, leaving the layout's own styling in place otherwise.
                    if (!string.IsNullOrEmpty(screenControl.Labels[0].BG) || !string.IsNullOrEmpty(screenControl.Labels[0].FG) || !string.IsNullOrEmpty(screenControl.Labels[0].TextStyle))
                    {
                        UIHelper.SetTextColorsAndTypeFace(l, screenControl.Labels[0].FG, screenControl.Labels[0].BG, screenControl.Labels[0].TextStyle);
                    }

                    // The StyleId and the hidden-action tap are both set only for tagged labels,
                    // so an untagged label cannot trigger its HiddenActionName even when one is
                    // defined.
                    if (!string.IsNullOrEmpty(tag))
                    {
                        l.StyleId = tag;
                        if(!string.IsNullOrEmpty(screenControl.Labels[0].HiddenActionName))
                        {
                            TapGestureRecognizer tgr = new TapGestureRecognizer();
                            tgr.Tapped += (sender, e) => dyn_label_HiddenAction_Click(sender, e);
                            l.GestureRecognizers.Add(tgr);
                        }
                    }

                    // The layout is added to the container before its wrapper is built; the
                    // wrapper keeps references to the same views, so later changes through it show
                    // on screen.
                    layoutContainer.Children.Add(layout);

                    // Every wrapper records the tag, linked tag, definition, outer layout and path
                    // item; the type-specific fields point at the inner views that later reads and
                    // writes go through.
                    UIDSTaggedControl_Label tc = new UIDSTaggedControl_Label
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label = (layout as Dyn_Label).Textview_dyn_label,
                    };

                    // TrackedControls lists every control in creation order; group.Children gives
                    // the parent group its own list of the wrappers it contains.
                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelAndEdit)
                {
                    // Label plus one text entry: Labels[0] supplies the caption and Editables[0]
                    // supplies the value, hint, keyboard, length limit and read-only flag.
                    StackLayout layout = new Dyn_LabelAndEdit();

                    Label l = (layout as Dyn_LabelAndEdit).Textview_dyn_labelandedit;

                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    // Text is assigned before any TextChanged handler is attached, so filling in
                    // the initial value does not run the change script.
                    Entry entry = (layout as Dyn_LabelAndEdit).Edittext_dyn_labelandedit;
                    entry.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);
                    entry.Placeholder = screenControl.Editables[0].Hint;

                    SetEntryKeyboardType(entry, screenControl.Editables[0].TextEntryType);

                    // A MaxLength of zero or less means no limit is applied and the Entry keeps
                    // its default.
                    if (screenControl.Editables[0].MaxLength > 0)
                    {
                        entry.MaxLength = screenControl.Editables[0].MaxLength;
                    }

                    // Unlike the label branch, the entry's StyleId is set even when the tag is
                    // empty.
                    entry.StyleId = tag;

                    // Read-only is done with InputTransparent, so the entry ignores touches and
                    // cannot be focused by tapping, while code can still change its Text.
                    if (screenControl.Editables[0].ReadOnly)
                    {
                        entry.InputTransparent = true;
                    }

                    // The TextChanged handler is attached only when the definition has at least
                    // one change script, so plain entries raise no script work on typing.
                    if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                    {
                        entry.TextChanged += Edittext_dyn_labelandedit_TextChanged;
                    }

                    // Every entry of this type gets the shared Focused handler, whether or not it
                    // is read-only or scripted.
                    entry.Focused += Entry_Focused;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelAndEdit tc = new UIDSTaggedControl_LabelAndEdit
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label = (layout as Dyn_LabelAndEdit).Textview_dyn_labelandedit,
                        entry1 = (layout as Dyn_LabelAndEdit).Edittext_dyn_labelandedit,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelAndCheckBox)
                {
                    // A check box is built from two images plus a label; Editables[0] holds the
                    // checked state and Labels[0] the caption.
                    StackLayout layout = new Dyn_LabelAndCheckBox();

                    Image checkedImage = (layout as Dyn_LabelAndCheckBox).Image_checked;
                    Image uncheckedImage = (layout as Dyn_LabelAndCheckBox).Image_unchecked;
                    Label l = (layout as Dyn_LabelAndCheckBox).Textview_dyn_labelandcheckbox;

                    // The looked-up value is converted by TCoreRoutines.AsBool to decide the
                    // initial state; it is applied through the wrapper after the wrapper exists.
                    bool isChecked = TCoreRoutines.AsBool(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value));

                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    checkedImage.StyleId = tag;
                    uncheckedImage.StyleId = tag;
                    l.StyleId = tag;

                    // One recognizer is shared by the label and both images, so tapping any of
                    // them runs the same click handler, and all three carry the same StyleId.
                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.Tapped += (sender, e) => dyn_labelandcheckbox_Click(sender, e);
                    l.GestureRecognizers.Add(tgr);
                    checkedImage.GestureRecognizers.Add(tgr);
                    uncheckedImage.GestureRecognizers.Add(tgr);

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelAndCheckBox tc = new UIDSTaggedControl_LabelAndCheckBox
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = l,
                        image_checked = checkedImage,
                        image_unchecked = uncheckedImage,
                    };

                    // Check or Uncheck is called after the wrapper has its image references, since
                    // the visible state is set through the wrapper rather than on the images
                    // directly.
                    if (isChecked)
                    {
                        tc.Check();
                    }
                    else
                    {
                        tc.Uncheck();
                    }

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttMemo)
                {
                    // Multi-line Editor fed from Editables[0]; it has no caption label, and unlike
                    // the Entry-based types no Focused handler is attached.
                    StackLayout layout = new Dyn_Memo();

                    Editor editText = (layout as Dyn_Memo).Edittext_dyn_memo;

                    editText.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);

                    SetEntryKeyboardType(editText, screenControl.Editables[0].TextEntryType);

                    if (screenControl.Editables[0].MaxLength > 0)
                    {
                        editText.MaxLength = screenControl.Editables[0].MaxLength;
                    }

                    editText.StyleId = tag;

                    if (screenControl.Editables[0].ReadOnly)
                    {
                        editText.InputTransparent = true;
                    }

                    // As with entries, the change handler is added only after Text is set and only
                    // when a change script exists.
                    if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                    {
                        editText.TextChanged += Edittext_dyn_memo_TextChanged;
                    }

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_Memo tc = new UIDSTaggedControl_Memo
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        editText = (layout as Dyn_Memo).Edittext_dyn_memo,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttSignature || screenControl.ControlType == ScreenControlType.jmcttSignatureMedium)
                {
                    // Both signature sizes share this branch; only the layout class differs, and
                    // each exposes a container stack that receives the pad.
                    StackLayout layout = null;
                    StackLayout dyn_linearLayoutSigContainer = null;
                    if(screenControl.ControlType == ScreenControlType.jmcttSignature)
                    {
                        layout = new Dyn_Signature();
                        dyn_linearLayoutSigContainer = (layout as Dyn_Signature).Dyn_linearLayoutSigContainer;
                    }
                    else if (screenControl.ControlType == ScreenControlType.jmcttSignatureMedium)
                    {
                        layout = new Dyn_SignatureMedium();
                        dyn_linearLayoutSigContainer = (layout as Dyn_SignatureMedium).Dyn_linearLayoutSigContainer;
                    }

                    // The signature pad is created in code rather than in the layout: stroke width
                    // 2, blue ink on white, "Sign here" prompt, empty caption, and it fills the
                    // container vertically.
                    Xamarin.Forms.View signaturePadView = new SignaturePad.Forms.SignaturePadView() { StrokeWidth = 2, StrokeColor = Color.Blue, BackgroundColor = Color.White, PromptText="Sign here", CaptionText="" , VerticalOptions=LayoutOptions.FillAndExpand};
                    dyn_linearLayoutSigContainer.Children.Add(signaturePadView);

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_Signature tc = new UIDSTaggedControl_Signature
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        signaturePadView = (signaturePadView as SignaturePad.Forms.SignaturePadView),
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttPickList)
                {
                    // Picker with two captions: Labels[0] and Labels[1] fill the labels,
                    // Editables[0] supplies the list source, default index, optional fake top
                    // entry and the value to preselect.
                    StackLayout layout = new Dyn_LabelsAndPickList();

                    Label l = (layout as Dyn_LabelsAndPickList).Textview1_dyn_labelsandpicklist;
                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    Label l2 = (layout as Dyn_LabelsAndPickList).Textview2_dyn_labelsandpicklist;
                    l2.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[1].SourceType, screenControl.Labels[1].Value);

                    Picker spinner = (layout as Dyn_LabelsAndPickList).Picker_dyn_labelsandpicklist;

                    UIDSTaggedControl_LabelsAndPickList tc = new UIDSTaggedControl_LabelsAndPickList
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = (layout as Dyn_LabelsAndPickList).Textview1_dyn_labelsandpicklist,
                        label2 = (layout as Dyn_LabelsAndPickList).Textview2_dyn_labelsandpicklist,
                        spinner = spinner
                    };

                    // Three parallel lists: codes are the stored values, listTexts the picker
                    // rows, fullTexts the longer descriptions; index i refers to the same item in
                    // all three.
                    List<string> codes = new List<string>();
                    List<string> listTexts = new List<string>();
                    List<string> fullTexts = new List<string>();
                    // An optional placeholder row is inserted first with code "FAKE", its display
                    // text from ListFakeTopValue and an empty full text, so real items start at
                    // index 1.
                    if (!string.IsNullOrEmpty(screenControl.Editables[0].ListFakeTopValue))
                    {
                        codes.Add("FAKE");
                        listTexts.Add(screenControl.Editables[0].ListFakeTopValue);
                        fullTexts.Add("");
                    }
                    // The list source appends its items after any placeholder; the lists are
                    // passed by ref and filled in place.
                    StatusStackHelper.LookupListDataSourceType(thing, pathItem, screenControl.Editables[0].ListSource, screenControl.Editables[0], "", ref codes, ref listTexts, ref fullTexts);

                    tc.codes = codes.ToArray();
                    tc.listTexts = listTexts.ToArray();
                    tc.fullTexts = fullTexts.ToArray();

                    // Picker rows come from listTexts in order, so a picker SelectedIndex maps
                    // directly onto tc.codes and tc.fullTexts.
                    foreach(string stre in tc.listTexts)
                    {
                        spinner.Items.Add(stre);
                    }

                    spinner.StyleId = tag;

                    // A linked control takes precedence: when linkedControlTag is set only the
                    // linked handler is attached, and the change-script handler is not added even
                    // if a script exists.
                    if (!string.IsNullOrEmpty(linkedControlTag))
                    {
                        spinner.SelectedIndexChanged += Picker_dyn_picklist_SelectedIndexChanged;
                    }
                    else
                    {
                        if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                        {
                            spinner.SelectedIndexChanged += Picker_dyn_picklist_ApplyOnChangeScript_SelectedIndexChanged;
                        }
                    }

                    // Start from the configured default index; when that is -1 and a placeholder
                    // row exists, the placeholder (index 0) is selected instead.
                    int selectedIndex = screenControl.Editables[0].ListDefaultDropDownIndex;
                    if (selectedIndex == -1)
                    {
                        if (!string.IsNullOrEmpty(screenControl.Editables[0].ListFakeTopValue))
                        {
                            selectedIndex = 0;
                        }
                    }

                    // If a stored value exists, it overrides the default: the first code matching
                    // it case-insensitively becomes the selection. With codes ["FAKE","A1","B2"]
                    // and a value of "b2", the index becomes 2. When nothing matches, the default
                    // from above stays.
                    if (!string.IsNullOrEmpty(screenControl.Editables[0].Value))
                    {
                        string searchForValue = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);

                        if (!string.IsNullOrEmpty(searchForValue))
                        {
                            bool seekContinue = true;
                            int seekCounter = 0;
                            // The scan stops at the first match, so duplicate codes resolve to the
                            // earliest one.
                            while (seekContinue && seekCounter < tc.codes.Length)
                            {
                                if (tc.codes[seekCounter].ToLower() == searchForValue.ToLower())
                                {
                                    selectedIndex = seekCounter;
                                    seekContinue = false;
                                }
                                else
                                {
                                    seekCounter++;
                                }
                            }
                        }
                    }

                    // An index of -1 leaves the picker with no selection. Because handlers were
                    // attached above, setting SelectedIndex here can raise SelectedIndexChanged
                    // before tc is added to TrackedControls.
                    if (selectedIndex != -1)
                    {
                        spinner.SelectedIndex = selectedIndex;
                    }

                    layoutContainer.Children.Add(layout);

                    TrackedControls.Add(tc);

                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttFiller)
                {
                    // The filler row count comes from Labels[0]. int.TryParse sets fillerCount to
                    // 0 when the text does not parse, so the initial 1 is overwritten and no rows
                    // are created in that case.
                    int fillerCount = 1;

                    int.TryParse(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value), out fillerCount);

                    for (int i = 0; i < fillerCount; i++)
                    {
                        // Each filler row is a separate layout and a separate tracked wrapper
                        // sharing the same tag; a value of "3" adds three rows and three entries
                        // to TrackedControls.
                        StackLayout layout = new Dyn_Filler();

                        if (!string.IsNullOrEmpty(screenControl.Labels[0].BG))
                        {
                            layout.BackgroundColor = UIHelper.ColorFromRGBColourString(screenControl.Labels[0].BG);
                        }

                        layoutContainer.Children.Add(layout);

                        UIDSTrackedControl tc = new UIDSTrackedControl
                        {
                            Tag = tag,
                            LinkedControlTag = linkedControlTag,
                            control = screenControl,
                            TopLayout = layout,
                            PathItem = pathItem,
                        };

                        TrackedControls.Add(tc);
                        if (group != null)
                        {
                            group.Children.Add(tc);
                        }
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttTimePicker)
                {
                    // Time picker with a caption from Labels[0]; Editables[0] holds the time as
                    // text.
                    StackLayout layout = new Dyn_TimePicker();

                    Label l = (layout as Dyn_TimePicker).Textview1_dyn_timepicker;

                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    TimePicker timePicker = (layout as Dyn_TimePicker).Timepicker_dyn_timepicker;

                    currentValue = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);
                    DateTime defaultTimeTaken = DateTime.Now;
                    // The string is read as HH:MM from fixed positions: characters 0 to 1 are the
                    // hour and characters 3 to 4 are the minute, and any seconds are ignored.
                    // Values outside the accepted lengths fall back to the current time. Non-digit
                    // characters at those positions make Convert.ToInt32 throw.
                    if (!string.IsNullOrEmpty(currentValue) && currentValue.Length >= 5 && currentValue.Length <= 7) //4 with colon, or 6 with colon and seconds
                    {
                        // Hours and minutes are replaced by subtracting the current ones and
                        // adding the parsed ones. With "14:05" at 09:47, the hour becomes 9 - 9 +
                        // 14 = 14 and the minute 47 - 47 + 5 = 5.
                        defaultTimeTaken = defaultTimeTaken.AddHours(0 - defaultTimeTaken.Hour).AddHours(Convert.ToInt32(currentValue.Substring(0, 2)));
                        defaultTimeTaken = defaultTimeTaken.AddMinutes(0 - defaultTimeTaken.Minute).AddMinutes(Convert.ToInt32(currentValue.Substring(3, 2)));

                    }
                    // Only hour and minute reach the picker, so the date part and seconds of
                    // defaultTimeTaken are dropped.
                    timePicker.Time = TimeSpan.FromHours(defaultTimeTaken.Hour) + TimeSpan.FromMinutes(defaultTimeTaken.Minute);
                    timePicker.StyleId = tag;
                    // PropertyChanged is subscribed after Time and StyleId are set, so the initial
                    // assignment does not reach the handler.
                    timePicker.PropertyChanged += Timepicker_dyn_timepicker_PropertyChanged;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_TimePicker tc = new UIDSTaggedControl_TimePicker
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        timePicker = timePicker,
                        label1 = (layout as Dyn_TimePicker).Textview1_dyn_timepicker,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelsAndEdit)
                {
                    // Same as the label-and-entry type but with a second caption from Labels[1];
                    // read-only, length, keyboard and change-script handling match that branch.
                    StackLayout layout = new Dyn_LabelsAndEdit();

                    Label l1 = (layout as Dyn_LabelsAndEdit).Textview1_dyn_labelsandedit;
                    l1.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    Label l2 = (layout as Dyn_LabelsAndEdit).Textview2_dyn_labelsandedit;
                    l2.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[1].SourceType, screenControl.Labels[1].Value);

                    Entry entry = (layout as Dyn_LabelsAndEdit).Edittext_dyn_labelsandedit;
                    entry.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);
                    entry.Placeholder = screenControl.Editables[0].Hint;

                    SetEntryKeyboardType(entry, screenControl.Editables[0].TextEntryType);

                    if (screenControl.Editables[0].MaxLength > 0)
                    {
                        entry.MaxLength = screenControl.Editables[0].MaxLength;
                    }

                    if (screenControl.Editables[0].ReadOnly)
                    {
                        entry.InputTransparent = true;
                    }

                    entry.StyleId = tag;

                    if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                    {
                        entry.TextChanged += Edittext_dyn_labelsandedit_TextChanged;
                    }

                    entry.Focused += Entry_Focused;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelsAndEdit tc = new UIDSTaggedControl_LabelsAndEdit
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = (layout as Dyn_LabelsAndEdit).Textview1_dyn_labelsandedit,
                        label2 = (layout as Dyn_LabelsAndEdit).Textview2_dyn_labelsandedit,
                        entry1 = (layout as Dyn_LabelsAndEdit).Edittext_dyn_labelsandedit,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelCheckBoxEdit)
                {
                    // Check box plus text entry in one row: Editables[0] is the check state and
                    // Editables[1] the entry, whose value, hint, keyboard and length limit are
                    // read from index 1.
                    StackLayout layout = new Dyn_LabelCheckBoxEdit();

                    Image checkedImage = (layout as Dyn_LabelCheckBoxEdit).Image_checked;
                    Image uncheckedImage = (layout as Dyn_LabelCheckBoxEdit).Image_unchecked;
                    Label l = (layout as Dyn_LabelCheckBoxEdit).Textview_dyn_labelcheckboxedit;
                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    // The entry in this type gets no change-script or read-only handling; only the
                    // label and the two images receive the tag.
                    bool isChecked = TCoreRoutines.AsBool(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value));

                    Entry entry = (layout as Dyn_LabelCheckBoxEdit).Edittext_dyn_labelcheckboxedit;
                    entry.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[1].SourceType, screenControl.Editables[1].Value);
                    entry.Placeholder = screenControl.Editables[1].Hint;

                    SetEntryKeyboardType(entry, screenControl.Editables[1].TextEntryType);

                    if (screenControl.Editables[1].MaxLength > 0)
                    {
                        entry.MaxLength = screenControl.Editables[1].MaxLength;
                    }

                    checkedImage.StyleId = tag;
                    uncheckedImage.StyleId = tag;
                    l.StyleId = tag;


                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.Tapped += (sender, e) => textview_dyn_labelcheckboxedit_Click(sender, e);
                    l.GestureRecognizers.Add(tgr);
                    checkedImage.GestureRecognizers.Add(tgr);
                    uncheckedImage.GestureRecognizers.Add(tgr);


                    entry.Focused += Entry_Focused;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelCheckBoxEdit tc = new UIDSTaggedControl_LabelCheckBoxEdit
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label = (layout as Dyn_LabelCheckBoxEdit).Textview_dyn_labelcheckboxedit,
                        image_checked = checkedImage,
                        image_unchecked = uncheckedImage,
                        editText = (layout as Dyn_LabelCheckBoxEdit).Edittext_dyn_labelcheckboxedit,
                    };
                    if (isChecked)
                    {
                        tc.Check();
                    }
                    else
                    {
                        tc.Uncheck();
                    }

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelCheckBoxEditStacked)
                {
                    // Stacked variant of the check-box-with-entry type. Its setup is the same
                    // apart from the layout class and its own tap handler, and it also reads both
                    // Editables[0] and Editables[1].
                    StackLayout layout = new Dyn_LabelCheckBoxEdit2();

                    Image checkedImage = (layout as Dyn_LabelCheckBoxEdit2).Image_checked;
                    Image uncheckedImage = (layout as Dyn_LabelCheckBoxEdit2).Image_unchecked;
                    Label l = (layout as Dyn_LabelCheckBoxEdit2).Textview_dyn_labelcheckboxedit2;
                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    bool isChecked = TCoreRoutines.AsBool(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value));

                    Entry entry = (layout as Dyn_LabelCheckBoxEdit2).Edittext_dyn_labelcheckboxedit2;
                    entry.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[1].SourceType, screenControl.Editables[1].Value);
                    entry.Placeholder = screenControl.Editables[1].Hint;

                    SetEntryKeyboardType(entry, screenControl.Editables[1].TextEntryType);

                    if (screenControl.Editables[1].MaxLength > 0)
                    {
                        entry.MaxLength = screenControl.Editables[1].MaxLength;
                    }

                    checkedImage.StyleId = tag;
                    uncheckedImage.StyleId = tag;
                    l.StyleId = tag;


                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.Tapped += (sender, e) => textview_dyn_labelcheckboxedit2_Click(sender, e);
                    l.GestureRecognizers.Add(tgr);
                    checkedImage.GestureRecognizers.Add(tgr);
                    uncheckedImage.GestureRecognizers.Add(tgr);


                    entry.Focused += Entry_Focused;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelCheckBoxEdit2 tc = new UIDSTaggedControl_LabelCheckBoxEdit2
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label = (layout as Dyn_LabelCheckBoxEdit2).Textview_dyn_labelcheckboxedit2,
                        image_checked = checkedImage,
                        image_unchecked = uncheckedImage,
                        editText = (layout as Dyn_LabelCheckBoxEdit2).Edittext_dyn_labelcheckboxedit2,
                    };
                    if (isChecked)
                    {
                        tc.Check();
                    }
                    else
                    {
                        tc.Uncheck();
                    }

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelsAndAutoComplete)
                {
                    // Autocomplete is driven through its view model taken from the layout's
                    // BindingContext; the cast assumes the layout sets a
                    // Dyn_LabelsAndAutoCompleteVM there.
                    Dyn_LabelsAndAutoComplete layout = new Dyn_LabelsAndAutoComplete();
                    Dyn_LabelsAndAutoCompleteVM vm = (Dyn_LabelsAndAutoCompleteVM)layout.BindingContext;
                    vm.Label1Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);
                    vm.Label2Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[1].SourceType, screenControl.Labels[1].Value);

                    layout.Auto_dyn_labelsandautocomplete.BackgroundColor = Color.White;
                    layout.Auto_dyn_labelsandautocomplete.TextColor = Color.Black;

                    UIDSTaggedControl_LabelsAndAutoComplete tc = new UIDSTaggedControl_LabelsAndAutoComplete
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = layout.Textview1_dyn_labelsandautocomplete,
                        label2 = layout.Textview2_dyn_labelsandautocomplete,
                        auto = layout.Auto_dyn_labelsandautocomplete,
                    };

                    List<string> codes = new List<string>();
                    List<string> listTexts = new List<string>();
                    List<string> fullTexts = new List<string>();
                    // Unlike the picker, the placeholder's full text is ListFakeTopValue rather
                    // than empty, because the suggestions shown here come from fullTexts.
                    if (!string.IsNullOrEmpty(screenControl.Editables[0].ListFakeTopValue))
                    {
                        codes.Add("FAKE");
                        listTexts.Add(screenControl.Editables[0].ListFakeTopValue);
                        fullTexts.Add(screenControl.Editables[0].ListFakeTopValue);
                    }
                    StatusStackHelper.LookupListDataSourceType(thing, pathItem, screenControl.Editables[0].ListSource, screenControl.Editables[0], "", ref codes, ref listTexts, ref fullTexts);

                    tc.codes = codes.ToArray();
                    tc.listTexts = listTexts.ToArray();
                    tc.fullTexts = fullTexts.ToArray();

                    // The view model's item list is replaced with the full texts, so the
                    // suggestions show the long descriptions while codes stay in tc.codes at
                    // matching indexes.
                    vm.AllItems.Clear();
                    vm.AllItems.AddRange(fullTexts);

                    // Preselection order: a stored value matched case-insensitively against the
                    // codes wins first; otherwise ListDefaultDropDownIndex is used when not -1;
                    // otherwise ListDefaultText is used as the selected item when set.
                    int selectedIndex = -1;
                    string selectedText = "";
                    if (!string.IsNullOrEmpty(screenControl.Editables[0].Value))
                    {
                        string searchForValue = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);

                        if (!string.IsNullOrEmpty(searchForValue))
                        {
                            bool seekContinue = true;
                            int seekCounter = 0;
                            while (seekContinue && seekCounter < tc.codes.Length)
                            {
                                if (tc.codes[seekCounter].ToLower() == searchForValue.ToLower())
                                {
                                    selectedIndex = seekCounter;
                                    selectedText = tc.fullTexts[seekCounter];
                                    seekContinue = false;
                                }
                                else
                                {
                                    seekCounter++;
                                }
                            }
                        }
                    }

                    // On a match both the view-model index and the visible text are set. For
                    // example, a code at index 3 shows fullTexts[3] in the box.
                    if (selectedIndex != -1)
                    {
                        vm.SelectedIndex = selectedIndex;
                        tc.auto.Text = selectedText;
                    }
                    else
                    {
                        if (screenControl.Editables[0].ListDefaultDropDownIndex != -1)
                        {
                            vm.SelectedIndex = screenControl.Editables[0].ListDefaultDropDownIndex;
                        }
                        else if(!string.IsNullOrEmpty(screenControl.Editables[0].ListDefaultText))
                        {
                            vm.SelectedItem = screenControl.Editables[0].ListDefaultText;
                        }
                    }

                    layoutContainer.Children.Add(layout);

                    TrackedControls.Add(tc);

                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttWebView)
                {
                    // Labels[0] is looked up and handed to the WebView as an HTML string, so the
                    // looked-up value is rendered as markup rather than shown as plain text.
                    StackLayout layout = new Dyn_WebView();

                    WebView tx = (layout as Dyn_WebView).WebViewDynamic;
                    string data = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);
                    HtmlWebViewSource source = new HtmlWebViewSource { Html = data };
                    tx.Source = source;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_WebView tc = new UIDSTaggedControl_WebView
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        webview = (layout as Dyn_WebView).WebViewDynamic,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttHeader)
                {
                    // Header with three text areas: top-left, top-right and main text. Their
                    // content comes either from fields of a JSON node or from up to three
                    // looked-up strings.
                    StackLayout layout = new Dyn_Header();

                    Label l1 = (layout as Dyn_Header).Textview_dyn_header_topleft;
                    Label l2 = (layout as Dyn_Header).Textview_dyn_header_topright;
                    Label l = (layout as Dyn_Header).Textview_dyn_header_text;

                    string topLeftData = "";
                    string topRightData = "";
                    string data = "";

                    // node and the three strings are alternatives: if a node is found, the strings
                    // are ignored when displaying.
                    JToken node = null;
                    string nodePath = "";
                    string leftText = screenControl.Labels[0].Value;

                    // With no Labels[0] value, the header reads the JSON node at the path item's
                    // properties path, from LocalData or Data depending on propertiesAreLocal.
                    if (string.IsNullOrEmpty(leftText))
                    {
                        if (pathItem.propertiesAreLocal)
                        {
                            node = TCoreRoutines.FindNode(thing.LocalData, pathItem.propertiesPath);
                        }
                        else
                        {
                            node = TCoreRoutines.FindNode(thing.Data, pathItem.propertiesPath);
                        }
                    }
                    else
                    {
                        // For data, constant, local and persisted-variable sources the value is
                        // text; only local and persisted-variable values are looked up first,
                        // while data and constant values are parsed as written.
                        if (screenControl.Labels[0].SourceType == DataSourceType.jmdstData || screenControl.Labels[0].SourceType == DataSourceType.jmdstConstant || screenControl.Labels[0].SourceType == DataSourceType.jmdstLocal || screenControl.Labels[0].SourceType == DataSourceType.jmdstPersistedVar)
                        {
                            if (screenControl.Labels[0].SourceType == DataSourceType.jmdstLocal || screenControl.Labels[0].SourceType == DataSourceType.jmdstPersistedVar)
                            {
                                leftText = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);
                            }

                            if (!string.IsNullOrEmpty(leftText))
                            {
                                // Two or more pipes make the text a list of keys. "A|B|C" gives
                                // three keys for top-left, top-right and main text. Each key is
                                // passed through DeMystifyOldValue, which rewrites the key and
                                // yields its source type before lookup. A single pipe, as in
                                // "A|B", does not qualify and the whole text becomes the top-left
                                // text.
                                if (leftText.IndexOf('|') >= 0 && (leftText.IndexOf('|') != leftText.LastIndexOf('|')))
                                {
                                    string srcKey = "";
                                    DataSourceType dst = DataSourceType.jmdstConstant;
                                    string[] words = leftText.Split('|');

                                    if (words.Length >= 1)
                                    {
                                        srcKey = words[0];
                                        TScreenControl.DeMystifyOldValue(ref srcKey, out dst);
                                        topLeftData = StatusStackHelper.SimpleLookupValue(thing, pathItem, dst, srcKey);
                                    }

                                    if (words.Length >= 2)
                                    {
                                        srcKey = words[1];
                                        TScreenControl.DeMystifyOldValue(ref srcKey, out dst);
                                        topRightData = StatusStackHelper.SimpleLookupValue(thing, pathItem, dst, srcKey);
                                    }

                                    if (words.Length >= 3)
                                    {
                                        srcKey = words[2];
                                        TScreenControl.DeMystifyOldValue(ref srcKey, out dst);
                                        data = StatusStackHelper.SimpleLookupValue(thing, pathItem, dst, srcKey);
                                    }
                                }
                                else
                                {
                                    topLeftData = leftText;
                                }
                            }
                            else
                            {
                                topLeftData = leftText;
                            }
                        }
                        else if (screenControl.Labels[0].SourceType == DataSourceType.jmdstAbsoluteDataRow)
                        {
                            // Absolute data-row sources use Labels[0] directly as a path into
                            // thing.Data.
                            node = TCoreRoutines.FindNode(thing.Data, leftText);
                        }
                        else if (screenControl.Labels[0].SourceType == DataSourceType.jmdstAbsoluteLocalRow)
                        {
                            // Absolute local-row sources build the path from the value alone with
                            // an empty second part, then search thing.LocalData.
                            nodePath = TCoreRoutines.AbsolutePathFrom(leftText, "");
                            node = TCoreRoutines.FindNode(thing.LocalData, nodePath);
                        }
                        else if (screenControl.Labels[0].SourceType == DataSourceType.jmdstRelativeRow)
                        {
                            // Relative-row sources combine the row path with the value and always
                            // search thing.Data.
                            nodePath = TCoreRoutines.AbsolutePathFrom(pathItem.rowPath, leftText);
                            node = TCoreRoutines.FindNode(thing.Data, nodePath);
                        }
                        else if (screenControl.Labels[0].SourceType == DataSourceType.jmdstRelativeProperties)
                        {
                            // Relative-properties sources combine the properties path with the
                            // value and search LocalData or Data according to propertiesAreLocal.
                            nodePath = TCoreRoutines.AbsolutePathFrom(pathItem.propertiesPath, leftText);
                            if (pathItem.propertiesAreLocal)
                            {
                                node = TCoreRoutines.FindNode(thing.LocalData, nodePath);
                            }
                            else
                            {
                                node = TCoreRoutines.FindNode(thing.Data, nodePath);
                            }
                        }
                    }

                    // Becomes true when UIHelper.DisplayOneTextField reports that any of the three
                    // labels received content.
                    bool anyTextFields = false;

                    // With a node, each label reads its named field from the node: "topleft",
                    // "topright" and "text".
                    if (node != null)
                    {
                        // handle a JToken object
                        if (UIHelper.DisplayOneTextField(l1, node, "topleft"))
                            anyTextFields = true;
                        if (UIHelper.DisplayOneTextField(l2, node, "topright"))
                            anyTextFields = true;
                        if (UIHelper.DisplayOneTextField(l, node, "text"))
                            anyTextFields = true;
                    }
                    else
                    {
                        // handle a string
                        if (UIHelper.DisplayOneTextField(l1, topLeftData, "", "", ""))
                            anyTextFields = true;
                        if (UIHelper.DisplayOneTextField(l2, topRightData, "", "", ""))
                            anyTextFields = true;
                        if (UIHelper.DisplayOneTextField(l, data, "", "", ""))
                            anyTextFields = true;
                    }

                    // When none of the three labels got content, all are hidden so an empty header
                    // takes no visible text space.
                    if (!anyTextFields)
                    {
                        l1.IsVisible = false;
                        l2.IsVisible = false;
                        l.IsVisible = false;
                    }

                    // The StyleIds are set only for a non-empty tag, so untagged headers keep the
                    // layout's own ids.
                    if (!string.IsNullOrEmpty(tag))
                    {
                        l1.StyleId = tag;
                        l2.StyleId = tag;
                        l.StyleId = tag;
                    }
                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_Header tc = new UIDSTaggedControl_Header
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        labeltopleft = (layout as Dyn_Header).Textview_dyn_header_topleft,
                        labeltopright = (layout as Dyn_Header).Textview_dyn_header_topright,
                        label = (layout as Dyn_Header).Textview_dyn_header_text,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttBarcodeListFull || screenControl.ControlType == ScreenControlType.jmcttBarcodeListLarge || screenControl.ControlType == ScreenControlType.jmcttBarcodeListSmall)
                {
                    // Three barcode list sizes share this branch; each layout exposes the same
                    // list view, bottom stack and delete image, so only construction differs.
                    StackLayout layout = null;
                    ListView listView = null;
                    StackLayout stackBottom = null;
                    Image imageDelete = null;
                    if (screenControl.ControlType == ScreenControlType.jmcttBarcodeListFull)
                    {
                        layout = new Dyn_BarcodeListFull();

                        listView = (layout as Dyn_BarcodeListFull).ListView_barcodes;

                        stackBottom = (layout as Dyn_BarcodeListFull).StackBottom;

                        imageDelete = (layout as Dyn_BarcodeListFull).ImageDelete;

                    }
                    else if (screenControl.ControlType == ScreenControlType.jmcttBarcodeListLarge)
                    {

                        layout = new Dyn_BarcodeListLarge();

                        listView = (layout as Dyn_BarcodeListLarge).ListView_barcodes;

                        stackBottom = (layout as Dyn_BarcodeListLarge).StackBottom;

                        imageDelete = (layout as Dyn_BarcodeListLarge).ImageDelete;

                    }
                    else if (screenControl.ControlType == ScreenControlType.jmcttBarcodeListSmall)
                    {

                        layout = new Dyn_BarcodeListSmall();

                        listView = (layout as Dyn_BarcodeListSmall).ListView_barcodes;

                        stackBottom = (layout as Dyn_BarcodeListSmall).StackBottom;

                        imageDelete = (layout as Dyn_BarcodeListSmall).ImageDelete;

                    }

                    listView.StyleId = tag;

                    imageDelete.StyleId = tag;

                    // Removing the handler before adding it keeps exactly one subscription; on a
                    // freshly created list view the removal has no effect.
                    listView.ItemSelected -= dyn_barcodelist_ListView_ItemSelected;
                    listView.ItemSelected += dyn_barcodelist_ListView_ItemSelected;

                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.Tapped += (sender, e) => dyn_barcodelist_deletebutton_Click(sender, e);
                    imageDelete.GestureRecognizers.Add(tgr);

                    // Row colours come from application resources by key and are cast to Color, so
                    // both keys must exist and hold colours.
                    Color listRowBGColour = (Color)Application.Current.Resources["ColourListType1RowBG"];
                    Color listRowSelectedBGColour = (Color)Application.Current.Resources["ColourListType1RowSelectedBG"];

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_BarcodeList tc = new UIDSTaggedControl_BarcodeList
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        stackBottom = stackBottom,
                        imageDelete = imageDelete,
                        listView = listView,
                        listRowBGColour = listRowBGColour,
                        listRowSelectedBGColour = listRowSelectedBGColour,
                    };

                    // SetValue is called once with empty arguments, after the wrapper has all its
                    // view and colour references.
                    tc.SetValue("", "");

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttPhotoGroup)
                {
                    // Photo group is a FlexLayout. Its images are not created here; the wrapper
                    // receives the container, the image group id and a tap recognizer.
                    FlexLayout layout = new Dyn_PhotoGroup();

                    // The image group id is kept in the global variable cache under "IMAGEGROUP_"
                    // plus the tag. A later build with the same tag reuses the stored id, while
                    // repeated copies get their own id through the index suffix. An empty tag uses
                    // the key "IMAGEGROUP_" on its own.
                    string imageGroup = SingletonSharedData.Instance.GVC($"IMAGEGROUP_{tag}", "");
                    if (string.IsNullOrEmpty(imageGroup))
                    {
                        // A new id is the current time to the millisecond in 17 digits, then "_",
                        // the container's UniqueID, and "_PG". It is stored at once so later
                        // builds find it.
                        imageGroup = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + IoC.ContainerConfig.UniqueID + "_PG";
                        SingletonSharedData.Instance.globalVariableCache[$"IMAGEGROUP_{tag}"] = imageGroup;
                    }

                    layout.StyleId = tag;

                    // This recognizer is attached to no view here; it is handed to the wrapper as
                    // tgrPhotoGroup.
                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.Tapped += (sender, e) => dyn_PhotoGroupItem_Click(sender, e);

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_PhotoGroup tc = new UIDSTaggedControl_PhotoGroup
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        photoContainer = layout,
                        ImageGroup = imageGroup,
                        tgrPhotoGroup = tgr,
                    };

                    tc.SetValue("", "");

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelsAndRightEdit)
                {
                    // Two captions plus an entry from Editables[0]; the setup matches the
                    // two-label entry type, with its own change handler and layout.
                    StackLayout layout = new Dyn_LabelsAndRightEdit();

                    Label l1 = (layout as Dyn_LabelsAndRightEdit).Textview1_dyn_LabelsAndRightEdit;
                    l1.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    Label l2 = (layout as Dyn_LabelsAndRightEdit).Textview2_dyn_LabelsAndRightEdit;
                    l2.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[1].SourceType, screenControl.Labels[1].Value);

                    Entry entry = (layout as Dyn_LabelsAndRightEdit).Entry_dyn_LabelsAndRightEdit;
                    entry.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);
                    entry.Placeholder = screenControl.Editables[0].Hint;

                    SetEntryKeyboardType(entry, screenControl.Editables[0].TextEntryType);

                    if (screenControl.Editables[0].MaxLength > 0)
                    {
                        entry.MaxLength = screenControl.Editables[0].MaxLength;
                    }

                    if (screenControl.Editables[0].ReadOnly)
                    {
                        entry.InputTransparent = true;
                    }

                    entry.StyleId = tag;

                    if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                    {
                        entry.TextChanged += Entry_dyn_LabelsAndRightEdit_TextChanged;
                    }

                    entry.Focused += Entry_Focused;

                    layoutContainer.Children.Add(layout);

                    UIDSTaggedControl_LabelsAndRightEdit tc = new UIDSTaggedControl_LabelsAndRightEdit
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = (layout as Dyn_LabelsAndRightEdit).Textview1_dyn_LabelsAndRightEdit,
                        label2 = (layout as Dyn_LabelsAndRightEdit).Textview2_dyn_LabelsAndRightEdit,
                        entry1 = (layout as Dyn_LabelsAndRightEdit).Entry_dyn_LabelsAndRightEdit,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }
                }
                else if (screenControl.ControlType == ScreenControlType.jmcttLabelsRightEditSwitchEdit)
                {
                    // Four captions from Labels[0] to Labels[3] and two entries with a switch.
                    // Editables[0] feeds entry1, Editables[1] the switch and Editables[2] entry2,
                    // so the definition needs at least four labels and three editables.
                    StackLayout layout = new Dyn_LabelsRightEditSwitchEdit();

                    Label l1 = (layout as Dyn_LabelsRightEditSwitchEdit).Textview1_dyn_LabelsRightEditSwitchEdit;
                    l1.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    Label l2 = (layout as Dyn_LabelsRightEditSwitchEdit).Textview2_dyn_LabelsRightEditSwitchEdit;
                    l2.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[1].SourceType, screenControl.Labels[1].Value);

                    Label l3 = (layout as Dyn_LabelsRightEditSwitchEdit).Textview3_dyn_LabelsRightEditSwitchEdit;
                    l3.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[2].SourceType, screenControl.Labels[2].Value);

                    Label l4 = (layout as Dyn_LabelsRightEditSwitchEdit).Textview4_dyn_LabelsRightEditSwitchEdit;
                    l4.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[3].SourceType, screenControl.Labels[3].Value);

                    Entry entry1 = (layout as Dyn_LabelsRightEditSwitchEdit).Entry_dyn_LabelsRightEditSwitchEdit;
                    entry1.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value);
                    entry1.Placeholder = screenControl.Editables[0].Hint;

                    SetEntryKeyboardType(entry1, screenControl.Editables[0].TextEntryType);

                    if (screenControl.Editables[0].MaxLength > 0)
                    {
                        entry1.MaxLength = screenControl.Editables[0].MaxLength;
                    }

                    if (screenControl.Editables[0].ReadOnly)
                    {
                        entry1.InputTransparent = true;
                    }

                    entry1.StyleId = tag;

                    Entry entry2 = (layout as Dyn_LabelsRightEditSwitchEdit).Entry2_dyn_LabelsRightEditSwitchEdit;
                    entry2.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[2].SourceType, screenControl.Editables[2].Value);
                    entry2.Placeholder = screenControl.Editables[2].Hint;

                    SetEntryKeyboardType(entry2, screenControl.Editables[2].TextEntryType);

                    if (screenControl.Editables[2].MaxLength > 0)
                    {
                        entry2.MaxLength = screenControl.Editables[2].MaxLength;
                    }

                    if (screenControl.Editables[2].ReadOnly)
                    {
                        entry2.InputTransparent = true;
                    }

                    entry2.StyleId = tag;

                    // The Switch
                    Xamarin.Forms.Switch switch1 = (layout as Dyn_LabelsRightEditSwitchEdit).Switch_dyn_LabelsRightEditSwitchEdit;
                    // The switch state stays null when Editables[1] has no value; null later means
                    // the wrapper derives the state from the data instead of a stored flag.
                    bool? isChecked = null;
                    if (!string.IsNullOrEmpty(screenControl.Editables[1].Value))
                    {
                        isChecked = TCoreRoutines.AsBool(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[1].SourceType, screenControl.Editables[1].Value));
                    }

                    entry1.StyleId = tag;
                    entry2.StyleId = tag;
                    switch1.StyleId = tag;

                    // Both entries share one TextChanged handler, attached only when a change
                    // script exists and after their texts are set.
                    if (screenControl.ChangeScript != null && screenControl.ChangeScript.Count() > 0)
                    {
                        entry1.TextChanged += Entry_dyn_LabelsRightEditSwitchEdit_TextChanged;
                        entry2.TextChanged += Entry_dyn_LabelsRightEditSwitchEdit_TextChanged;
                    }

                    entry1.Focused += Entry_Focused;
                    entry2.Focused += Entry_Focused;
                    switch1.Toggled += Switch_dyn_LabelsRightEditSwitchEdit_Toggled;

                    // Switch colours are read from application resources by key and must be Color
                    // values; they are passed to the wrapper for its switch handling.
                    Color ColourSwitchThumbOn = (Color)Application.Current.Resources["ColourSwitchThumbOn"];
                    Color ColourSwitchThumbOff = (Color)Application.Current.Resources["ColourSwitchThumbOff"];
                    Color ColourSwitchSlot = (Color)Application.Current.Resources["ColourSwitchSlot"];
                    Color ColourSwitchDisabledText = (Color)Application.Current.Resources["ColourSwitchDisabledText"];

                    layoutContainer.Children.Add(layout);

                    // ColourSwitchEnabledText records entry2's text colour as it is at this point,
                    // before any switch state is applied.
                    UIDSTaggedControl_LabelsRightEditSwitchEdit tc = new UIDSTaggedControl_LabelsRightEditSwitchEdit
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        label1 = l1,
                        label2 = l2,
                        label3 = l3,
                        label4 = l4,
                        entry1 = entry1,
                        entry2 = entry2,
                        switch1 = switch1,
                        ColourSwitchThumbOn = ColourSwitchThumbOn,
                        ColourSwitchThumbOff = ColourSwitchThumbOff,
                        ColourSwitchSlot = ColourSwitchSlot,
                        ColourSwitchDisabledText = ColourSwitchDisabledText,
                        ColourSwitchEnabledText = entry2.TextColor,
                    };

                    TrackedControls.Add(tc);
                    if (group != null)
                    {
                        group.Children.Add(tc);
                    }

                    // The switch state is applied only after tc is in TrackedControls and its
                    // group. A null state calls SetSwitchBasedOnData; otherwise SwitchOn or
                    // SwitchOff follows the stored flag.
                    if (!isChecked.HasValue)
                    {
                        tc.SetSwitchBasedOnData();
                    }
                    else
                    {
                        if (isChecked.Value == true)
                        {
                            tc.SwitchOn();
                        }
                        else
                        {
                            tc.SwitchOff();
                        }
                    }

                }
                else if (screenControl.ControlType == ScreenControlType.jmcttGroup)
                {
                    // Group container: a header row with a caption and expand/collapse images,
                    // followed by the child controls, which are built into this same layout.
                    StackLayout layout = new Dyn_Group();

                    StackLayout topStack = (layout as Dyn_Group).Layout_dyn_group;
                    Label l = (layout as Dyn_Group).Textview_dyn_group;
                    Image imageview_collapse = (layout as Dyn_Group).Image_collapse;
                    Image imageview_expand = (layout as Dyn_Group).Image_expand;

                    topStack.StyleId = tag;
                    l.StyleId = tag;

                    imageview_expand.StyleId = tag;
                    imageview_collapse.StyleId = tag;

                    l.Text = StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Labels[0].SourceType, screenControl.Labels[0].Value);

                    UIDSTaggedControl_Group tc1 = null;
                    // Collapsible groups make the caption, both images and the whole header row
                    // tappable with one recognizer. They start showing the collapse image, meaning
                    // the group is open.
                    if (screenControl.Collapsable)
                    {
                        TapGestureRecognizer tgr = new TapGestureRecognizer();
                        tgr.Tapped += (sender, e) => dyn_group_Click(sender, e);
                        l.GestureRecognizers.Add(tgr);
                        imageview_expand.GestureRecognizers.Add(tgr);
                        imageview_collapse.GestureRecognizers.Add(tgr);

                        imageview_expand.IsVisible = false;
                        imageview_collapse.IsVisible = true;

                        topStack.GestureRecognizers.Add(tgr);
                        topStack.IsVisible = true;

                    }
                    else
                    {
                        // A non-collapsible group with an empty caption hides the header row
                        // entirely; with a caption it shows the row without either image.
                        if (string.IsNullOrEmpty(l.Text))
                        {
                            topStack.IsVisible = false;
                        }
                        else
                        {
                            imageview_expand.IsVisible = false;
                            imageview_collapse.IsVisible = false;

                            topStack.IsVisible = true;
                        }
                    }

                    // The group wrapper is created before its children so it can be handed down as
                    // their parent group.
                    tc1 = new UIDSTaggedControl_Group
                    {
                        Tag = tag,
                        LinkedControlTag = linkedControlTag,
                        control = screenControl,
                        TopLayout = layout,
                        PathItem = pathItem,
                        imageview_collapse = imageview_collapse,
                        imageview_expand = imageview_expand,
                    };

                    // The group joins its parent's Children before its own children are built,
                    // while it enters TrackedControls only after them, so its children come
                    // earlier in TrackedControls.
                    if (group != null)
                    {
                        group.Children.Add(tc1);
                    }

                    // Children are built only when the list has entries, with this group's layout
                    // as their container and tc1 as their group, through the list-taking overload
                    // of Recurse_CreateControls.
                    if (screenControl.ChildControls != null && screenControl.ChildControls.Count > 0)
                    {
                        Recurse_CreateControls(layout, pathItem, screenControl.ChildControls, tc1);
                    }

                    // The group layout is added to the outer container only after it has been
                    // filled with its children.
                    layoutContainer.Children.Add(layout);

                    TrackedControls.Add(tc1);

                    // The group starts collapsed only when the images show the open state, which
                    // after the code above holds for collapsible groups, and Editables[0] converts
                    // to true. Because of && short-circuiting, Editables[0] is read only once the
                    // image checks pass.
                    if (!imageview_expand.IsVisible && imageview_collapse.IsVisible && TCoreRoutines.AsBool(StatusStackHelper.SimpleLookupValue(thing, pathItem, screenControl.Editables[0].SourceType, screenControl.Editables[0].Value)))
                    {
                        tc1.Collapse();
                    }
                }
            }

        }

    }
}
