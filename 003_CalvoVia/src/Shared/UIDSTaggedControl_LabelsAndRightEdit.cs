/*
 * A dynamic-screen row with two labels and one text entry whose content is cleaned, validated and
 * read by key. SanitizePastedText cuts pasted text at the first line break or tab, trims it and
 * strips characters by the first editable's entry type. Validation and plain reads run it first,
 * so both see the cleaned text. CheckRequiredMet adds the entry's raw text to the caller's lists,
 * and adds its demasked form once it passes the required, mask and min/max checks.
 */
using System;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared.Helpers;
using Xamarin.Forms;
using System.Collections.Generic;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_LabelsAndRightEdit : UIDSTrackedControl
    {
        public Label label1 { get; set; }
        public Label label2 { get; set; }
        public Entry entry1 { get; set; }

        private void SanitizePastedText()
        {
            if (!string.IsNullOrEmpty(this.entry1.Text))
            {
                string osLocalText = this.entry1.Text;

                //non safe chars (cr,lf,tab as firstoccurrence, then cut away)
                char[] charToTrim = { '\r','\n','\t' };
                // Each character is searched in turn and the text is cut at its first occurrence,
                // so everything after the earliest of them is lost: "12\t34\nx" is cut at the
                // newline to "12\t34", then at the tab to "12".
                foreach (char ch in charToTrim)
                {
                    int i = osLocalText.IndexOf(ch);
                    if (i>=0)
                    {
                        osLocalText = osLocalText.Remove(i);
                    }                    
                }

                //trim off whitespace too
                osLocalText = osLocalText.Trim();

                //Based on keyboard type, remove alphas
                if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Decimal)      //dec?
                {
                    osLocalText = UIHelper.SanitizeDecimal(osLocalText);
                } else if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Integer || control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NumbersOnly)      //something like OTP entry on iphone is Integer
                {
                    osLocalText = UIHelper.SanitizeInteger(osLocalText);
                }
                if (osLocalText != this.entry1.Text)          //only change text if its truly different, dont want give 'unsaved' state due to cut n paste
                {
                    this.entry1.Text = osLocalText;
                }                
            }
        }

        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            // Sanitizing first means the checks below see the same text GetValue returns, and the
            // entry itself may be rewritten at this point.
            SanitizePastedText();
            
            if (control.Required.GetValueOrDefault(false))
            {
                // Whitespace-only text counts as missing, while a filled entry bumps the caller's
                // MetCounter, which a parent group uses to count its satisfied members.
                if (!String.IsNullOrWhiteSpace(this.entry1.Text))
                {
                    MetCounter++;
                }
                else
                {
                    alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                    // Without a configured alert text, the message names label1, or the control's
                    // Tag when label1 is empty, for example "Postcode is required".
                    alertText_ = !string.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!string.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " is required";
                    return false;
                }
            }

            string sValue = this.entry1.Text;
            // The raw text is added before the mask and range checks, so after a later failure
            // RawValues holds one more entry than deMaskedValues.
            RawValues.Add(sValue);                          //convenience store for blueprints sake

            // Empty text skips the mask, so an optional empty field is not rejected for format,
            // but it still goes through the min/max check.
            if (!string.IsNullOrEmpty(this.entry1.Text))
            {
                //is there a mask we need to satisfy
                if (!string.IsNullOrEmpty(control.Editables[0].Mask))
                {
                    string sTemp = "";
                    if (control.MatchesMask(1, sValue, out sTemp))
                    {
                        sValue = sTemp;       //use the transient demasked version
                    } else
                    {                       
                        alertTitle_ = !string.IsNullOrEmpty(control.Editables[0].MaskAlertTitle) ? control.Editables[0].MaskAlertTitle : "Invalid";
                        alertText_ = !string.IsNullOrEmpty(control.Editables[0].MaskAlertText) ? control.Editables[0].MaskAlertText : (label1.Text + " is not in the correct format");
                        return false;
                    }                                        
                }
            }

            //check min max
            if (!UIHelper.CheckEditableMinMax(control.Editables[0], sValue))
            {
                // The range message appends the editable's MinMaxText to label1, or to Tag when
                // label1 is empty.
                alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                alertText_ = (!string.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " must be " + control.Editables[0].MinMaxText();
                return false;
            }
           
            // Only a value that passed every check is added, in demasked form when a mask applied.
            deMaskedValues.Add(sValue);
            return true;
        }

        public override string GetValue(string specific_ = "")
        {
            string sRV = "";
            // Keys are compared after ToUpper, so "text", "Text" and an empty key all return the
            // sanitized entry, and unknown keys go to the base class.
            if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
            {
                SanitizePastedText();
                sRV = this.entry1.Text;
            }
            else if (specific_.ToUpper() == "LABEL" || specific_.ToUpper() == "LABEL1")
            {              
                sRV = this.label1.Text;
            }
            else if (specific_.ToUpper() == "LABEL2")
            {
                sRV = this.label2.Text;
            }
            else if (specific_.ToUpper() == "DATACAPTURE")
            {
                // With label1 "Weight", entry "12" and label2 "kg", this gives "Weight\r\n\r\n12
                // (kg)\r\n\r\n"; an empty label2 drops the bracketed part.
                sRV = $"{label1.Text}\r\n\r\n{this.entry1.Text}" + (String.IsNullOrEmpty(label2.Text) ? "" : $"  ({label2.Text})") + $"\r\n\r\n";
            }
            else
            {
                sRV = base.GetValue(specific_);
            }
            return sRV;
        }

        public override bool SetValue(string value_, string specific_ = "")
        {
            if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
            {
                // The value is written as given, without sanitizing; it is cleaned on the next
                // validation or plain read.
                this.entry1.Text = value_;
                return true;
            } else
            {
                return base.SetValue(value_, specific_);
            }            
        }
    }
}
