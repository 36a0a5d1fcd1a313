/*
 * Models one control on a dynamic screen, holding its type, tag, labels, editable fields and any
 * nested child controls, and brings older saved controls up to the current shape. UpgradeFrom with
 * an old control copies a V0 control into three editables and four labels. It turns each coded old
 * text into a plain value plus a DataSourceType through DeMystifyOldValue. It then calls
 * EnsureEnoughEditablesAndLabels so each list fits the control type. UpgradeFrom with a version
 * number applies later format steps to an existing control, and both upgrade paths handle child
 * controls before the control itself. Notes supplies per-type help text, and EnumExtensions flags
 * password entry types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
    public class TScreenControl
    {
        /// <summary>
        /// A public field rather than a property, set to an empty list by the constructor. Both
        /// UpgradeFrom overloads walk it by index, and the V0 path requires the same number of
        /// entries as the old control's child list.
        /// </summary>
        public List<TScreenControl> ChildControls;  //used for groups
        
        /// <summary>
        /// Starts with empty lists so the Ensure helpers and the upgrades can count and add entries
        /// directly; UseImage is the only flag that starts true.
        /// </summary>
        public TScreenControl()
        {
            Editables = new List<TEditable>();
            Labels = new List<TLabel>();
            UseImage = true;
            ChildControls = new List<TScreenControl>();
            GroupRequiredStyle = ScreenGroupRequiredStyle.None;
            GroupRequiredCount = 0;
            UsesScanner = false;
            MultipleSourceType = PathAndIsLocalDataSourceType.None;
        }
        

        //ADVISORIES
        public string Title { get { return Enum.GetName(typeof(ScreenControlType), ControlType) + (string.IsNullOrEmpty(Tag) ? "" : string.Format(" ({0})", Tag)); } }
        

        //CORE
        public ScreenControlType ControlType { get; set; }
        /// <summary>
        /// When not empty, the tag is appended in brackets to Title: a Memo control with tag notes
        /// gives Memo (notes).
        /// </summary>
        public string Tag { get; set; }
        public string Ref1 { get; set; }
        public string Ref2 { get; set; }
        public string Ref3 { get; set; }
        /// <summary>
        /// Nullable so it can hold three states; the LabelAndCheckbox text in Notes describes them
        /// as must tick, must untick and any.
        /// </summary>
        public bool? Required { get; set; }
        public string Condition { get; set; }
        public List<TEditable> Editables { get; set; }  //element 0 = field 1.  
        public List<TLabel> Labels { get; set; }    //element 0 = label 1.  
        public string AlertTitle { get; set; }
        public string AlertText { get; set; }
        public bool UsesScanner { get; set; }
        public string BarcodeMask { get; set; }
        public bool UseImage { get; set; }
        public string LinkedControl { get; set; }
        public ScreenActionButtonMethod Method { get; set; }
        public string ActionName { get; set; }
        public int? PageNumberToChangeTo { get; set; }
        public string GroupID { get; set; }
        public ScreenGroupRequiredStyle GroupRequiredStyle { get; set; }
        public int GroupRequiredCount { get; set; }
        public bool Collapsable { get; set; }   //if Group, then whether it should be collapsable
        public string[] ChangeScript { get; set; }    //for onchange event and TimePicker
        /// <summary>
        /// Set by UpgradeFrom from the old Multiple flags: None when the old control was not
        /// multiple, otherwise RowPath or PropertiesPath, with MultiplePath holding the path after
        /// its single marker is stripped.
        /// </summary>
        public PathAndIsLocalDataSourceType MultipleSourceType { get; set; }

        public string MultiplePath { get; set; }

        /// <summary>
        /// Used for single-field controls; like the numbered overload it throws if Editables is
        /// empty, since 1 is then above the count.
        /// </summary>
        public bool MatchesMask(string InValue_, out string OutValue_)
        {
            return MatchesMask(1, InValue_, out OutValue_);
        }
        /// <summary>
        /// editnumber is 1-based, so Editables[editnumber - 1] is used. A number above
        /// Editables.Count throws with both numbers in the message, for example asking for 4 on a
        /// control with 3 editables. The result and OutValue_ come straight from that
        /// TEditable.MatchesMask.
        /// </summary>
        public bool MatchesMask(int editnumber, string InValue_, out string OutValue_)
        {
            if (editnumber <= Editables.Count)
                return Editables[editnumber - 1].MatchesMask(InValue_, out OutValue_);
            else
                throw new Exception(string.Format("MatchesMask asked for Editable {0} but there are only {1}", editnumber, Editables.Count));
        }

        /// <summary>
        /// Rebuilds this control's editables and labels from a V0 control with the same child
        /// structure. Existing Editables and Labels are cleared and replaced by exactly three
        /// editables and four labels. All of them share the old control's BG, FG and TextStyle, and
        /// the editables also share ReadOnly. Only the first editable receives the dropdown list
        /// settings. Children are paired by position, so both child lists must line up one to one.
        /// </summary>
        public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.DynamicScreens.TScreenControl oldControl)
        {
            //1st check child controls are all the same
            if ((ChildControls == null ? 0 : ChildControls.Count) != (oldControl == null ? 0 : oldControl.ChildControls.Count))
            {
                // The counts are compared before anything at this level is changed, so a mismatch
                // leaves this control as it was.
                throw new Exception("Control's Child count does not match");
            }

            //Ok that passed, so continue

            //Migrate child controls
            if (ChildControls != null && ChildControls.Count > 0)
            {
                // Each child is upgraded from the old child at the same index, so the two lists
                // must be in the same order.
                for (int oc = 0; oc < ChildControls.Count; oc++)
                {
                    ChildControls[oc].UpgradeFrom(oldControl.ChildControls[oc]);
                }
            }

            //CONVERT multiple info
            string mpath = oldControl.MultiplePath;

            // For multiple controls only a single leading marker is stripped. *Items becomes Items
            // under RowPath, and ~Items becomes Items under PropertiesPath. A doubled marker such
            // as **Items is kept as it stands.
            if (oldControl.Multiple)
            {
                if (oldControl.MultiplePathUsesRowPath)
                {
                    MultipleSourceType = PathAndIsLocalDataSourceType.RowPath;
                    if (mpath.StartsWith("*") && !mpath.StartsWith("**"))
                    {
                        mpath = mpath.Substring(1);
                    }
                }
                else
                {
                    MultipleSourceType = PathAndIsLocalDataSourceType.PropertiesPath;
                    if (mpath.StartsWith("~") && !mpath.StartsWith("~~"))
                    {
                        mpath = mpath.Substring(1);
                    }

                }
            }
            else
            {
                MultipleSourceType = PathAndIsLocalDataSourceType.None;
            }

            // The path is copied even when the control is not multiple, so MultiplePath can be set
            // while MultipleSourceType is None.
            MultiplePath = mpath;


            //Editables
            //      * = row path
            //      ** = row path full string
            //      ~ = node path
            //      ~~ = node path full string
            //      % = local variable
            //      %% = local variable full string
            //      | = hardcoded value (classic)

            Editables.Clear();

            // An old value is decoded only when its UsesCode flag is set; otherwise it keeps
            // source type None and its text unchanged. UpdateSource is kept only when decoding
            // found a source, so an editable left at None always gets UpdateSource false.
            DataSourceType ed1dst = DataSourceType.None;
            string ed1value = oldControl.EditValue;
            if (oldControl.EditTextValueUsesCode)
            {
                DeMystifyOldValue(ref ed1value, out ed1dst);
            }

            Editables.Add(new TEditable
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                MaxLength = oldControl.MaxLength,
                MinNumericValue = oldControl.MinNumericValue,
                MaxNumericValue = oldControl.MaxNumericValue,
                ReadOnly = oldControl.ReadOnly,
                Hint = oldControl.EditHint,
                TextEntryType = oldControl.TextEntryType,
                TextStyle = oldControl.TextStyle,
                SourceType = ed1dst,
                Value = ed1value,
                UpdateSource = oldControl.UpdateSource && ed1dst != DataSourceType.None,
                ListNameForDropdown = oldControl.ListNameForDropdown,
                listCodes = oldControl.listCodes,
                listTexts = oldControl.listTexts,
                listFullTexts = oldControl.listFullTexts,
                ListDefaultDropDownIndex = oldControl.ListDefaultDropDownIndex,
                ListDefaultText = oldControl.ListDefaultText,
                ListFakeTopValue = oldControl.ListFakeTopValue,
                Mask = oldControl.Mask,
                MaskAlertTitle = oldControl.MaskAlertTitle,
                MaskAlertText = oldControl.MaskAlertText,
                RegexUsesGroups = oldControl.RegexUsesGroups,
            });


            // The second and third editables repeat the first one's steps with the old fields
            // suffixed 2 and 3, but they take ReadOnly and UpdateSource from the same unsuffixed
            // old flags.
            DataSourceType ed2dst = DataSourceType.None;
            string ed2value = oldControl.EditValue2;
            if (oldControl.EditText2ValueUsesCode)
            {
                DeMystifyOldValue(ref ed2value, out ed2dst);
            }

            Editables.Add(new TEditable
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                MaxLength = oldControl.MaxLength2,
                MinNumericValue = oldControl.MinNumericValue2,
                MaxNumericValue = oldControl.MaxNumericValue2,
                ReadOnly = oldControl.ReadOnly,
                Hint = oldControl.EditHint2,
                TextEntryType = oldControl.Text2EntryType,
                TextStyle = oldControl.TextStyle,
                SourceType = ed2dst,
                Value = ed2value,
                UpdateSource = oldControl.UpdateSource && ed2dst != DataSourceType.None,
                Mask = oldControl.Mask2,
                MaskAlertTitle = oldControl.Mask2AlertTitle,
                MaskAlertText = oldControl.Mask2AlertText,
                RegexUsesGroups = oldControl.Regex2UsesGroups,
            });

            DataSourceType ed3dst = DataSourceType.None;
            string ed3value = oldControl.EditValue3;
            if (oldControl.EditText3ValueUsesCode)
            {
                DeMystifyOldValue(ref ed3value, out ed3dst);
            }

            Editables.Add(new TEditable
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                MaxLength = oldControl.MaxLength3,
                MinNumericValue = oldControl.MinNumericValue3,
                MaxNumericValue = oldControl.MaxNumericValue3,
                ReadOnly = oldControl.ReadOnly,
                Hint = oldControl.EditHint3,
                TextEntryType = oldControl.Text3EntryType,
                TextStyle = oldControl.TextStyle,
                SourceType = ed3dst,
                Value = ed3value,
                UpdateSource = oldControl.UpdateSource && ed3dst != DataSourceType.None,
                Mask = oldControl.Mask3,
                MaskAlertTitle = oldControl.Mask3AlertTitle,
                MaskAlertText = oldControl.Mask3AlertText,
                RegexUsesGroups = oldControl.Regex3UsesGroups,
            });



            //Labels
            //      * = row path
            //      ** = row path full string
            //      ~ = node path
            //      ~~ = node path full string
            //      % = local variable
            //      %% = local variable full string
            //      | = hardcoded value (classic)

            Labels.Clear();

            // Labels are decoded the same way, one for each of the old Text, Text2, Text3 and
            // Text4 fields, so label N here comes from old TextN.
            DataSourceType lb1dst = DataSourceType.None;
            string lb1value = oldControl.Text;
            if (oldControl.TextUsesCode)
            {
                DeMystifyOldValue(ref lb1value, out lb1dst);
            }

            Labels.Add(new TLabel
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                TextStyle = oldControl.TextStyle,
                SourceType = lb1dst,
                Value = lb1value,
            });

            DataSourceType lb2dst = DataSourceType.None;
            string lb2value = oldControl.Text2;
            if (oldControl.Text2UsesCode)
            {
                DeMystifyOldValue(ref lb2value, out lb2dst);
            }

            Labels.Add(new TLabel
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                TextStyle = oldControl.TextStyle,
                SourceType = lb2dst,
                Value = lb2value,
            });

            DataSourceType lb3dst = DataSourceType.None;
            string lb3value = oldControl.Text3;
            if (oldControl.Text3UsesCode)
            {
                DeMystifyOldValue(ref lb3value, out lb3dst);
            }

            Labels.Add(new TLabel
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                TextStyle = oldControl.TextStyle,
                SourceType = lb3dst,
                Value = lb3value,
            });

            DataSourceType lb4dst = DataSourceType.None;
            string lb4value = oldControl.Text4;
            if (oldControl.Text4UsesCode)
            {
                DeMystifyOldValue(ref lb4value, out lb4dst);
            }

            Labels.Add(new TLabel
            {
                BG = oldControl.BG,
                FG = oldControl.FG,
                TextStyle = oldControl.TextStyle,
                SourceType = lb4dst,
                Value = lb4value,
            });




            // Runs last so the titles fit the control type. The highest numbers any type asks for
            // are label 4 and editable 3, and those already exist here. So this call adds nothing
            // and applies no default texts; it only retitles.
            EnsureEnoughEditablesAndLabels();
        }
        /// <summary>
        /// Applies the steps that come after the V0 conversion; an oldVersion of 3 or more leaves
        /// the control unchanged. Below 3 it upgrades the children first and then infers each
        /// editable's ListSource.
        /// </summary>
        public void UpgradeFrom(int oldVersion)
        {
            if (oldVersion < 3)
            {
                //Migrate child controls
                if (ChildControls != null && ChildControls.Count > 0)
                {
                    for (int oc = 0; oc < ChildControls.Count; oc++)
                    {
                        ChildControls[oc].UpgradeFrom(oldVersion);
                    }
                }

                if (Editables != null)
                {
                    foreach (TEditable e in Editables)
                    {
                        // An editable whose ListSource is already set keeps it. Otherwise a list
                        // name gives SyncList, a non-empty listCodes gives Static, and neither
                        // gives None. Running the step again therefore gives the same result.
                        if (e.ListSource == ListDataSourceType.None)    //only update if not already done
                        {
                            if (!string.IsNullOrEmpty(e.ListNameForDropdown))
                            {
                                e.ListSource = ListDataSourceType.SyncList;
                            }
                            else if (e.listCodes != null && e.listCodes.Count() > 0)
                            {
                                e.ListSource = ListDataSourceType.Static;
                            }
                            else
                            {
                                e.ListSource = ListDataSourceType.None;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends missing labels and editables, with titles and default texts, up to the highest
        /// number each control type uses, and resets the titles of those numbered entries. It never
        /// removes entries. ActionButton, PageChangeButton and types not listed add nothing.
        /// </summary>
        public void EnsureEnoughEditablesAndLabels()
        {
            switch (ControlType)
            {
                case ScreenControlType.Label:
                    EnsureLabel(1, "Label", "Label");
                    break;
                case ScreenControlType.LabelAndEdit:
                    EnsureLabel(1, "Label", "Label");
                    EnsureEditable(1, "Entry");
                    break;
                case ScreenControlType.Signature:
                    EnsureEditable(1, "Entry (for BG - UNUSED currently)");
                    break;
                case ScreenControlType.LabelAndCheckbox:
                    EnsureLabel(1, "Label", "Label");
                    EnsureEditable(1, "Checkbox");
                    break;
                case ScreenControlType.Memo:
                    EnsureEditable(1, "Memo");
                    break;
                case ScreenControlType.LabelsAndPickList:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureLabel(2, "Label", "Right Label");
                    EnsureEditable(1, "PickList");
                    break;
                case ScreenControlType.Filler:
                    EnsureLabel(1, "Value= H mult. BG", "1");
                    break;
                case ScreenControlType.TimePicker:
                    EnsureEditable(1, "TimePicker");
                    break;
                case ScreenControlType.LabelsAndEdit:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureLabel(2, "Label", "Right Label");
                    EnsureEditable(1, "Entry");
                    break;
                case ScreenControlType.Group:
                    EnsureLabel(1, "Label", "blank if just for group logic");
                    EnsureEditable(1, "Value used for StartCollapsed (True/False)");
                    break;
                case ScreenControlType.LabelCheckBoxEdit:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureEditable(1, "Checkbox");
                    EnsureEditable(2, "Entry");
                    break;
                case ScreenControlType.LabelsAndAutoComplete:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureLabel(2, "Label", "Right Label");
                    EnsureEditable(1, "PickList");
                    break;
                case ScreenControlType.WebView:
                    EnsureLabel(1, "WebView", "Value = fullhtml");
                    break;
                case ScreenControlType.Header:
                    EnsureLabel(1, "Label", "Path to layout object that has topleft, topright etc. or 3 values seaprated by |. Special: Use SourceType None if combining 4 job details (multiple)");
                    break;
                case ScreenControlType.BarcodeListFull:
                    EnsureEditable(1, "BarcodeList");
                    break;
                case ScreenControlType.BarcodeListLarge:
                    EnsureEditable(1, "BarcodeList");
                    break;
                case ScreenControlType.BarcodeListSmall:
                    EnsureEditable(1, "BarcodeList");
                    break;
                case ScreenControlType.SignatureMedium:
                    EnsureEditable(1, "Entry (for BG - UNUSED currently)");
                    break;
                case ScreenControlType.PhotoGroup:
                    EnsureEditable(1, "use min/max #s");
                    break;
                case ScreenControlType.LabelsAndRightEdit:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureLabel(2, "Label", "Right Label");
                    EnsureEditable(1, "Entry (fixed size)");
                    break;
                case ScreenControlType.LabelsRightEditSwitchEdit:
                    // Within each list the calls go in rising number, so starting from empty lists
                    // each call adds one entry and every entry gets its own title and default
                    // text.
                    EnsureLabel(1, "Line 1 (Left)", "Loscam");
                    EnsureLabel(2, "Line 1 (Right)", "Drop");
                    EnsureEditable(1, "Line 1 Entry (Right)");
                    EnsureLabel(3, "Line 2 (Left)", "Transfer");
                    EnsureEditable(2, "Line 2 Switch");
                    EnsureLabel(4, "Line 3 (Left)", "Docket #");
                    EnsureEditable(3, "Line 3 Entry");
                    break;
                case ScreenControlType.LabelCheckBoxEdit2:
                    EnsureLabel(1, "Label", "Left Label");
                    EnsureEditable(1, "Checkbox");
                    EnsureEditable(2, "Entry");
                    break;
                case ScreenControlType.ActionButton:
                case ScreenControlType.PageChangeButton:
                default:
                    break;
            }
        }
        /// <summary>
        /// Adds labels until there are at least num, giving each new one this title and default
        /// text. It then sets the title of label num (1-based) even if that label already existed,
        /// but never overwrites its Value. Every label added in one call gets the same title and
        /// text. Calling with 2 on an empty list would therefore give label 1 the settings meant
        /// for label 2, so callers ask for lower numbers first.
        /// </summary>
        private void EnsureLabel(int num, string title_, string defaultText_)
        {
            while (Labels.Count < num)
            {
                TLabel newLabel = new TLabel();
                newLabel.Title = title_;
                newLabel.Value = defaultText_;
                Labels.Add(newLabel);
            }

            //redo title in Labels in case it has changed
            //e.g. if left/right was original version and has now been changed by user
            Labels[num - 1].Title = title_;
        }
        /// <summary>
        /// Same rule for editables: pads the list with new TEditable objects carrying the
        /// constructor defaults, then retitles entry num (1-based) without changing its other
        /// settings.
        /// </summary>
        private void EnsureEditable(int num, string title_)
        {
            while (Editables.Count < num)
            {
                TEditable newEditable = new TEditable();
                newEditable.Title = title_;
                Editables.Add(newEditable);
            }

            //redo title in Editables in case it has changed
            //e.g. if left/right was original version and has now been changed by user
            Editables[num - 1].Title = title_;
        }

        /// <summary>
        /// Returns help text for a control type, listing the settings that type uses; any type not
        /// handled returns an empty string.
        /// </summary>
        public static string Notes(ScreenControlType sct)
        {
            switch (sct)
            {
                case ScreenControlType.Label:
                    return "Label: BG/FG, TextStyle, Text\r\nIf has a TAG, then will support a CLICK that calls HiddenActionName";
                case ScreenControlType.LabelAndEdit:
                    return "Label: Text\r\nEdit: EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n  ChangeScript (script lines to do on change)";
                case ScreenControlType.Signature:
                    return "Signature: UseImage (otherwise image is discarded, and only points are avaialable)\r\n  results stored in %UI_tag_POINTS and %UI_tag (base64 encoded image)";
                case ScreenControlType.LabelAndCheckbox:
                    return "Label: Text\r\nCheckBox: EditValue is converted to true/false for setting default check state\r\n  \"Required\" has 3 states. ticked = user must tick, unticked = user must UNtick, grey = any";
                case ScreenControlType.Memo:
                    return "Memo: EditValue, TextEntryType, MaxLength, ReadOnly\r\n  ChangeScript (script lines to do on change)";
                case ScreenControlType.LabelsAndPickList:
                    return "Left Label: Text\r\nRight Label: Text2\r\nPickList: either ListNameForDropdown or listCode, listtexts, listFullTextx arrays\r\n  ListFakeTopValue (e.g. \"-pick one-\")\r\n  ListDefaultDropDownIndex (0 based index from lists to show)\r\n  LinkedControlTag: (e.g. a MEMO to populate with fulltext) OR \r\n  ChangeScript (script lines to do on change)";
                case ScreenControlType.ActionButton:
                    return "To Do";
                case ScreenControlType.PageChangeButton:
                    return "To Do";
                case ScreenControlType.Filler:
                    return "Filler: BG, Text (defualts to 1. A qty of 10px gaps to use.  e.g. 3 = 3x10px gaps)";
                case ScreenControlType.TimePicker:
                    return "TimePicker: EditValue (defaults to now). \"hh:mm:ss\" or \"hh:mm\" \r\n  ChangeScript (script lines to do on change)";
                case ScreenControlType.LabelsAndEdit:
                    return "LabelsAndEdit: \r\nLeft Label: Text\r\nRight Label: Text2\r\nEdit: EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n  ChangeScript (script lines to do on change)";
                case ScreenControlType.Group:
                    return @"Group: Text, Collapsable
 if not collapsable, and no text, then is just a group for and/or min logic (e.g. pick only 1 of 4 checkboxes)";
                case ScreenControlType.LabelCheckBoxEdit:
                    return "Left Label: Text\r\nCheckBox: always defaults to false\r\nEdit: EditValue, EditHint, TextEntryType, MaxLength";
                case ScreenControlType.LabelsAndAutoComplete:
                    return "Left Label: Text\r\nRight Label: Text2\r\nList is either ListNameForDropdown or listCode, listtexts, listFullTextx arrays\r\n  ListDefaultDropDownIndex (0 based index from lists to show)\r\n  if using ListNameForDropdown, then \"OK\" (Validate) will also store UI_tag_CODE";
                case ScreenControlType.WebView:
                    return "WebView: Text = the full html text";
                case ScreenControlType.Header:
                    return @"A shared header style with a ""topleft"", ""topright"" and ""text"" layout
  Text = The path to the layout object
  Use ""TextUsesCode"" FALSE if the control uses Multiple/MultiplePath
 (e.g. if combining 4 jobs details in a delivery screen)";
                case ScreenControlType.BarcodeListFull:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.BarcodeListLarge:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.BarcodeListSmall:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.SignatureMedium:
                    return "Signature: UseImage (otherwise image is discarded, and only points are avaialable)\r\n  results stored in %UI_tag_POINTS and %UI_tag (base64 encoded image)";
                case ScreenControlType.PhotoGroup:
                    return @"PhotoGroup: MinNumericValue, MaxNumericValue
  returns:
    %UI_tag_IMAGEGROUP - the imagegroup for other logic to use
    %UI_tag_COUNT - the final number of posted images";
                case ScreenControlType.LabelsAndRightEdit:
                    return "LabelsAndEdit: \r\n  Left Label: Text\r\n  Edit: (Fixed size) EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n  Right Label: (to left of right edit) Text2\r\n  ChangeScript (script lines to do on change)\r\nUsed for |Loscam          P/Up ____|";
                case ScreenControlType.LabelsRightEditSwitchEdit:
                    return "LabelsRightEditSwitchEdit: \r\n  Line 1 - (Left) Label: Text    (Right) Label2: Text     (Right Fixed Size) Edit: EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n  Line 2  - (Left Fixed Size) Label3: Text    (Switch) EditValue2\r\n  Line 3  - (Left Fixed Size) Label4: Text    (Edit Fill Width) EditValue3, EditHint3, TextEntryType3, MaxLength3\r\n  ChangeScript (script lines to do on change) Special variable set prior: %CONTROLCHANGETYPE to VALUE1(line 1 edit), VALUE2(switch), VALUE3(line 3 edit)\r\nUsed for\r\n |Loscam          Drop ____|\r\n |Transfer  o-             |\r\n |Docket #  _______________|";
                case ScreenControlType.LabelCheckBoxEdit2:
                    return "Left Label: Text\r\nCheckBox: always defaults to false\r\nEdit: EditValue, EditHint, TextEntryType, MaxLength";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Turns an old coded value into a plain value and a DataSourceType. Null or empty gives
        /// None. A value containing | anywhere is Static and keeps its text whole. Otherwise only
        /// the first matching single prefix is stripped. Doubled prefixes such as **a, ~~a or %%a,
        /// and any other text, fall through with None and the text unchanged.
        /// </summary>
        public static void DeMystifyOldValue(ref string value_, out DataSourceType dst)
        {
                        //Editables
            //      * = row path
            //      ** = row path full string
            //      ~ = node path
            //      ~~ = node path full string
            //      % = local variable
            //      %% = local variable full string
            //      | = hardcoded value (classic)

            dst = DataSourceType.None;
            if (string.IsNullOrEmpty(value_))
            {
                return;
            }

            // Checked before the prefixes, so *a|b becomes Static rather than a row path.
            if(value_.Contains("|"))
            {
                dst = DataSourceType.Static;
                return;
            }

            // After the * is stripped, a leading backslash selects FieldData and stays in the
            // value: *\x becomes \x as FieldData, while *Name becomes Name as RowPath.
            if (value_.StartsWith("*") && !value_.StartsWith("**"))
            {
                value_ = value_.Substring(1);
                if (value_.StartsWith("\\"))
                {
                    dst = DataSourceType.FieldData;
                }
                else
                {
                    dst = DataSourceType.RowPath;
                }

                return;
            }

            // The ~ prefix works the same way: a backslash after it gives LocalData, otherwise
            // PropertiesPath.
            if (value_.StartsWith("~") && !value_.StartsWith("~~"))
            {
                value_ = value_.Substring(1);
                if (value_.StartsWith("\\"))
                {
                    dst = DataSourceType.LocalData;
                }
                else
                {
                    dst = DataSourceType.PropertiesPath;
                }

                return;
            }

            // %Name becomes Name as a Variable.
            if (value_.StartsWith("%") && !value_.StartsWith("%%"))
            {
                dst = DataSourceType.Variable;
                value_ = value_.Substring(1);
                return;
            }

            // The opening test ignores case but the closing test does not.
            // PersistedVariable("abc") yields abc as PersistedVariable, with the opening text and
            // the trailing quote and bracket removed by their lengths.
            if (value_.ToLower().StartsWith("persistedvariable(\"") && value_.EndsWith("\")"))
            {
                dst = DataSourceType.PersistedVariable;
                value_ = value_.Remove(0, "persistedvariable(\"".Length);
                value_ = value_.Substring(0, value_.Length - "\")".Length);
                return;
            }
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// True only for the three password entry types: numberPassword, textPassword and
        /// textWebPassword.
        /// </summary>
        public static bool IsHiddenPasswordType(this ScreenEditTextEntryType type)
        {
            return type == ScreenEditTextEntryType.numberPassword
                || type == ScreenEditTextEntryType.textPassword
                || type == ScreenEditTextEntryType.textWebPassword;
        }
    }
}
