/*
 * TScreenControl describes one control on a dynamic screen. It holds the control's type, tag and
 * condition, and up to four label texts. It holds three edit values, each with its own entry type,
 * length, numeric bounds, hint and regex mask. It also holds picklist data, button actions, group
 * rules, change scripts and repeat settings, and child controls let controls nest. MatchesMask
 * tests an entered value against the mask chosen by edit number and returns either the whole match
 * or a named group. Notes returns a help text for each control type, naming which of these
 * properties that type reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYREVIA.Core.Shared.Models.DynamicScreens;

namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
    public class TScreenControl
    {

        /// <summary>
        /// Sets the defaults a new control starts with. Text flags and read-only start false, the
        /// three maximum lengths start at 0, and the three entry types start UNSET. UseImage starts
        /// true, so signatures keep their image unless it is turned off. No group rule applies, and
        /// ChildControls starts empty.
        /// </summary>
        public TScreenControl()
        {
            ReadOnly = false;
            TextUsesCode = false;
            Text2UsesCode = false;
            Text3UsesCode = false;
            Text4UsesCode = false;
            MaxLength = 0;
            MaxLength2 = 0;
            MaxLength3 = 0;
            EditTextValueUsesCode = false;
            EditText2ValueUsesCode = false;
            EditText3ValueUsesCode = false;
            TextEntryType = ScreenEditTextEntryType.UNSET;
            Text2EntryType = ScreenEditTextEntryType.UNSET;
            Text3EntryType = ScreenEditTextEntryType.UNSET;
            UseImage = true;
            ChildControls = new List<TScreenControl>();

            GroupRequiredStyle = ScreenGroupRequiredStyle.None;
            GroupRequiredCount = 0;
            RegexUsesGroups = false;
            UsesScanner = false;
            MultiplePathUsesRowPath = false;
            UpdateSource = false;
        }

        public ScreenControlType ControlType { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Nullable on purpose. Per the Notes text for LabelAndCheckbox, true means the box must be
        /// ticked, false means it must be unticked, and null accepts either.
        /// </summary>
        public bool? Required { get; set; }
        public string Condition { get; set; }


        //text & max_length
        public bool TextUsesCode { get; set; }
        public string Text { get; set; }
        public int MaxLength { get; set; }

        public string AlertTitle { get; set; }
        public string AlertText { get; set; }

        //mask
        public string Mask { get; set; }
        public bool RegexUsesGroups { get; set; } //NOTE: regex uses "result" as the group for any result
        public string MaskAlertTitle { get; set; }
        public string MaskAlertText { get; set; }
        /// <summary>
        /// Mask2 and Mask3, each with its own group flag, are selected by MatchesMask for edit
        /// numbers 2 and 3. The alert title and text pairs are stored here but not read by this
        /// class.
        /// </summary>
        public string Mask2 { get; set; }
        public bool Regex2UsesGroups { get; set; }
        public string Mask2AlertTitle { get; set; }
        public string Mask2AlertText { get; set; }
        public string Mask3 { get; set; }
        public bool Regex3UsesGroups { get; set; }
        public string Mask3AlertTitle { get; set; }
        public string Mask3AlertText { get; set; }

        //barcode scanner
        public Boolean UsesScanner { get; set; }
        public String BarcodeMask { get; set; }

        //fg/bg
        public string FG { get; set; }
        public string BG { get; set; }

        //text style
        public string TextStyle { get; set; }

        //edit
        //text entry type
        public Boolean ReadOnly { get; set; }
        /// <summary>
        /// EnumExtensions.IsHiddenPasswordType reports whether this entry type is one of the
        /// password kinds.
        /// </summary>
        public ScreenEditTextEntryType TextEntryType { get; set; }
        public int? MinNumericValue { get; set; }
        public int? MaxNumericValue { get; set; }
        //edit value
        public Boolean EditTextValueUsesCode { get; set; }
        public string EditValue { get; set; }
        public string EditHint { get; set; }


        //text2
        public Boolean Text2UsesCode { get; set; }
        public string Text2 { get; set; }

        //image
        public Boolean UseImage { get; set; }

        //picklist
        public string ListNameForDropdown { get; set; }
        public string ListFakeTopValue { get; set; }
        /// <summary>
        /// Per the Notes text, this is a 0-based index into the list items that selects the entry
        /// shown first.
        /// </summary>
        public Int32 ListDefaultDropDownIndex { get; set; }
        public string ListDefaultText { get; set; }
        /// <summary>
        /// These three parallel arrays are the alternative to ListNameForDropdown named in the
        /// Notes text. Entries at the same index form one item.
        /// </summary>
        public string[] listCodes { get; set; }
        public string[] listTexts { get; set; }
        public string[] listFullTexts { get; set; }
        /// <summary>
        /// The Notes text refers to this as the linked control's tag, for example a memo that
        /// receives the full text of the picked item.
        /// </summary>
        public string LinkedControl { get; set; }


        public ScreenActionButtonMethod Method { get; set; }
        public string ActionName { get; set; }
        public int? PageNumberToChangeTo { get; set; }

        /// <summary>
        /// GroupID, GroupRequiredStyle and GroupRequiredCount start at null, None and 0. The Notes
        /// text for Group describes them as the basis for rules such as picking only one of four
        /// checkboxes.
        /// </summary>
        public string GroupID { get; set; }
        public ScreenGroupRequiredStyle GroupRequiredStyle { get; set; }
        public int GroupRequiredCount { get; set; }

        public bool Collapsable { get; set; }

        public Boolean Text3UsesCode { get; set; }
        public string Text3 { get; set; }

        public Boolean Text4UsesCode { get; set; }
        public string Text4 { get; set; }

        public ScreenEditTextEntryType Text2EntryType { get; set; }
        public int MaxLength2 { get; set; }

        public int? MinNumericValue2 { get; set; }
        public int? MaxNumericValue2 { get; set; }

        public Boolean EditText2ValueUsesCode { get; set; }
        public string EditValue2 { get; set; }
        public string EditHint2 { get; set; }

        public ScreenEditTextEntryType Text3EntryType { get; set; }
        public int MaxLength3 { get; set; }

        public int? MinNumericValue3 { get; set; }
        public int? MaxNumericValue3 { get; set; }

        public Boolean EditText3ValueUsesCode { get; set; }
        public string EditValue3 { get; set; }
        public string EditHint3 { get; set; }

        public string HiddenActionName { get; set; }

        /// <summary>
        /// These script lines run when the value changes, according to the Notes text. For
        /// LabelsRightEditSwitchEdit, %CONTROLCHANGETYPE is set first to VALUE1, VALUE2 or VALUE3,
        /// depending on which part changed.
        /// </summary>
        public string[] ChangeScript {get;set; }
        public bool UpdateSource { get; set; }

        /// <summary>
        /// A public field rather than a property. The constructor sets it to an empty list, and it
        /// holds the controls nested inside this one.
        /// </summary>
        public List<TScreenControl> ChildControls;

        /// <summary>
        /// The Header notes say TextUsesCode should be false when a control uses Multiple and
        /// MultiplePath, for example when several jobs are combined on one screen.
        /// </summary>
        public Boolean Multiple { get; set; }
        public string MultiplePath { get; set; }
        public Boolean MultiplePathUsesRowPath { get; set; }

        /// <summary>
        /// Shorthand for edit number 1, which uses Mask and RegexUsesGroups.
        /// </summary>
        public bool MatchesMask(string InValue_, out string OutValue_) => MatchesMask(1, InValue_, out OutValue_);
        /// <summary>
        /// Picks the mask and group flag for edit numbers 1, 2 and 3. Any other number, such as 0
        /// or 4, falls back to the first mask rather than failing.
        /// </summary>
        public bool MatchesMask(int editnumber, string InValue_, out string OutValue_)
        {
            if (editnumber == 1)
                return MatchesMask(Mask, RegexUsesGroups, InValue_, out OutValue_);
            else if (editnumber == 2)
                return MatchesMask(Mask2, Regex2UsesGroups, InValue_, out OutValue_);
            else if (editnumber == 3)
                return MatchesMask(Mask3, Regex3UsesGroups, InValue_, out OutValue_);
            else
                return MatchesMask(Mask, RegexUsesGroups, InValue_, out OutValue_);

        }
        /// <summary>
        /// OutValue_ is always assigned, as an empty string unless a match sets it. A null or empty
        /// mask returns false with OutValue_ "" without building a regex, so an unset mask always
        /// counts as not matched.
        /// </summary>
        public bool MatchesMask(string mask_, bool RegexUsesGroups_, string InValue_, out string OutValue_)
        {

            var matched = false;
            OutValue_ = "";

            if (String.IsNullOrEmpty(mask_))
                return matched;

            // With groups, only the named group "result" is returned. Example: mask
            // "^ID(?<result>\d+)$" and input "ID42" give true and "42".
            if (RegexUsesGroups_)
            {
                System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.CultureInvariant;
                // A new Regex is built on every call with culture-invariant options. A mask that
                // is not a valid pattern makes the Regex constructor throw ArgumentException.
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(mask_, options);
                System.Text.RegularExpressions.Match m = rx.Match(InValue_);
                if (m.Success) 
                { 
                    matched = true; 
                    // If the pattern matches but "result" did not take part, the call still
                    // returns true, with OutValue_ "".
                    OutValue_ = m.Groups["result"].Success ? m.Groups["result"].Value : ""; 
                }
            }
            else
            {
                System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.CultureInvariant;
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(mask_, options);
                System.Text.RegularExpressions.Match m = rx.Match(InValue_);
                // Match searches anywhere in the input unless the mask is anchored. Example: mask
                // "\d+" and input "ab12cd" give true and "12", not the whole input.
                if (m.Success) { matched = true; OutValue_ = m.Value; }
            }

            return matched;
        }

        /// <summary>
        /// Returns a help string for each control type, listing the properties that type reads and
        /// the %UI_ variables it produces. Types with no entry return an empty string.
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
                    return "Group: Text, Collapsable\r\n if not collapsable, and no text, then is just a group for and/or min logic (e.g. pick only 1 of 4 checkboxes)";
                case ScreenControlType.LabelCheckBoxEdit:
                    return "Left Label: Text\r\nCheckBox: always defaults to false\r\nEdit: EditValue, EditHint, TextEntryType, MaxLength";
                case ScreenControlType.LabelsAndAutoComplete:
                    return "Left Label: Text\r\nRight Label: Text2\r\nList is either ListNameForDropdown or listCode, listtexts, listFullTextx arrays\r\n  ListDefaultDropDownIndex (0 based index from lists to show)\r\n  if using ListNameForDropdown, then \"OK\" (Validate) will also store UI_tag_CODE";
                case ScreenControlType.WebView:
                    return "WebView: Text = the full html text";
                case ScreenControlType.Header:
                    return "A shared header style with a \"topleft\", \"topright\" and \"text\" layout\r\n  Text = The path to the layout object\r\n  Use \"TextUsesCode\" FALSE if the control uses Multiple/MultiplePath\r\n (e.g. if combining 4 jobs details in a delivery screen)";
                case ScreenControlType.BarcodeListFull:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.BarcodeListLarge:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.BarcodeListSmall:
                    return "BarcodeList: UsesScanner,BarcodeMask,Mask,RegexUsesGroups,MaskAlertTitle,MaskAlertText";
                case ScreenControlType.SignatureMedium:
                    return "Signature: UseImage (otherwise image is discarded, and only points are avaialable)\r\n  results stored in %UI_tag_POINTS and %UI_tag (base64 encoded image)";
                case ScreenControlType.PhotoGroup:
                    return "PhotoGroup: MinNumericValue, MaxNumericValue\r\n  returns:\r\n    %UI_tag_IMAGEGROUP - the imagegroup for other logic to use\r\n    %UI_tag_COUNT - the final number of posted images";
                case ScreenControlType.LabelsAndRightEdit:
                    return "LabelsAndEdit: \r\n  Left Label: Text\r\n  Edit: (Fixed size) EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n  Right Label: (to left of right edit) Text2\r\n  ChangeScript (script lines to do on change)\r\nUsed for |Loscam          P/Up ____|";
                case ScreenControlType.LabelsRightEditSwitchEdit:
                    return "LabelsRightEditSwitchEdit: \r\n"
                         + "  Line 1 - (Left) Label: Text    (Right) Label2: Text     (Right Fixed Size) Edit: EditValue, EditHint, TextEntryType, MaxLength, ReadOnly\r\n"
                         + "  Line 2  - (Left Fixed Size) Label3: Text    (Switch) EditValue2\r\n"
                         + "  Line 3  - (Left Fixed Size) Label4: Text    (Edit Fill Width) EditValue3, EditHint3, TextEntryType3, MaxLength3\r\n"
                         + "  ChangeScript (script lines to do on change) Special variable set prior: %CONTROLCHANGETYPE to VALUE1(line 1 edit), VALUE2(switch), VALUE3(line 3 edit)\r\n"
                         + "Used for\r\n"
                         + " |Loscam          Drop ____|\r\n"
                         + " |Transfer  o-             |\r\n"
                         + " |Docket #  _______________|" 
                         ;
                default:
                    return "";
            }
                 

        }
    }
}
