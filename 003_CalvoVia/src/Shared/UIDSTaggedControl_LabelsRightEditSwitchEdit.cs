using System;
using System.Collections.Generic;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared.Helpers;
using SYREVIA.ScriptLibrary;
using Xamarin.Forms;

namespace CalvoVia.Shared
{
    /// <summary>
    /// Two entries split by a switch. entry1 is checked against Editables[0] (mask index 1), and
    /// entry2 against Editables[2] (mask index 3). entry2 only carries a value while the switch is
    /// on.
    /// </summary>
    public class UIDSTaggedControl_LabelsRightEditSwitchEdit : UIDSTrackedControl
    {
        public Label label1 { get; set; }
        public Label label2 { get; set; }
        public Entry entry1 { get; set; }
        public Label label3 { get; set; }
        public Switch switch1 { get; set; }
        public Label label4 { get; set; }
        public Entry entry2 { get; set; }

        public Color ColourSwitchThumbOn;
        public Color ColourSwitchThumbOff;
        public Color ColourSwitchSlot;
        public Color ColourSwitchDisabledText;
        public Color ColourSwitchEnabledText;

        /// <summary>
        /// Both SwitchOn and SwitchOff go through ShowEditState, so the colours, input blocking and
        /// clearing of entry2 always follow the switch.
        /// </summary>
        public void SwitchOn()
        {
            this.switch1.IsToggled = true;
            ShowEditState();
        }

        public void SwitchOff()
        {
            this.switch1.IsToggled = false;
            ShowEditState();

        }

        public void ToggleSwitch()
        {
            if (switch1.IsToggled)
            {
                SwitchOff();
            }
            else
            {
                SwitchOn();
            }
        }

        /// <summary>
        /// The switch follows entry2 without sanitising it first, so whitespace-only text turns it
        /// on.
        /// </summary>
        public void SetSwitchBasedOnData()
        {
            if (string.IsNullOrEmpty(this.entry2.Text))
            {
                SwitchOff();
            }
            else
            {
                SwitchOn();
            }
        }

        /// <summary>
        /// Both entries get the same clean-up, each against its own editable's entry type. An empty
        /// or null entry is left untouched.
        /// </summary>
        private void SanitizePastedText()
        {
            if (!string.IsNullOrEmpty(this.entry1.Text))
            {
                string osLocalText = this.entry1.Text;
                //non safe chars (cr,lf,tab,) as firstoccurrence, then cut 
                char[] charToTrim = { '\r', '\n', '\t' };
                // Each pass cuts at the first occurrence of that character, so the result is the
                // text before the earliest CR, LF or tab. For example "ab\tcd\ref" becomes
                // "ab\tcd" after '\r', then "ab" after '\t'.
                foreach (char ch in charToTrim)
                {
                    int i = osLocalText.IndexOf(ch);
                    if (i >= 0)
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
                }
                else if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Integer || control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NumbersOnly)      //something like OTP entry on iphone is Integer
                {
                    osLocalText = UIHelper.SanitizeInteger(osLocalText);
                }
                if (osLocalText != this.entry1.Text)          //only change text if its truly different, dont want give 'unsaved' state due to cut n paste
                {
                    this.entry1.Text = osLocalText;
                }
            }
            if (!string.IsNullOrEmpty(this.entry2.Text))
            {
                string osLocalText = this.entry2.Text;

                //non safe chars (cr,lf,tab as firstoccurrence, then cut away)
                char[] charToTrim = { '\r', '\n', '\t' };
                foreach (char ch in charToTrim)
                {
                    int i = osLocalText.IndexOf(ch);
                    if (i >= 0)
                    {
                        osLocalText = osLocalText.Remove(i);
                    }
                }

                //trim off whitespace too
                osLocalText = osLocalText.Trim();

                //Based on keyboard type, remove alphas
                if (control.Editables[2].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Decimal)      //dec?
                {
                    osLocalText = UIHelper.SanitizeDecimal(osLocalText);
                }
                else if (control.Editables[2].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.Integer || control.Editables[2].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NumbersOnly)      //something like OTP entry on iphone is Integer
                {
                    osLocalText = UIHelper.SanitizeInteger(osLocalText);
                }
                if (osLocalText != this.entry2.Text)          //only change text if its truly different, dont want give 'unsaved' state due to cut n paste
                {
                    this.entry2.Text = osLocalText;
                }
            }
        }

        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            // Sanitise first, so the emptiness, mask and min/max checks see the cleaned text.
            // Whitespace-only input trims to "" here.
            SanitizePastedText();

            //We have one of the json 'required' values that initially applies to the topmost field only.. the left hand side in this control
            //This is upgraded to apply to both values if the required value = false, BUT the switch state is ON

            //so if required is set so the top most value is true
            if (control.Required.HasValue && control.Required.GetValueOrDefault(false))
            {
                //then we need to see if this portion has been filled
                if (String.IsNullOrWhiteSpace(this.entry1.Text))
                {
                    alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                    alertText_ = !string.IsNullOrEmpty(control.AlertText) ? control.AlertText : this.label2.Text + " is required";
                    return false;
                }
                else if (switch1.IsToggled && String.IsNullOrWhiteSpace(this.entry2.Text))     //however if the required bit is filled, check to see if the switch is on
                {
                    alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                    alertText_ = !string.IsNullOrEmpty(control.AlertText) ? control.AlertText : this.label4.Text + " is required";
                    return false;
                }
            } else if (control.Required.HasValue && !control.Required.GetValueOrDefault(false))
            {
                //If required is false, we still want to check that if the switch is on, the 2nd field is filled in but not the first
                if (switch1.IsToggled)     
                {
                    if (String.IsNullOrWhiteSpace(this.entry2.Text))
                    {
                        alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                        alertText_ = !string.IsNullOrEmpty(control.AlertText) ? control.AlertText : this.label4.Text + " is required";
                        return false;
                    }
                }
            }
            
            // RawValues and deMaskedValues each get three entries in this order: entry1, switch
            // state, entry2. A failure partway through returns with only the entries added so far.
            string sValue = this.entry1.Text;
            RawValues.Add(sValue);                          //convenience store for blueprints sake

            if (!string.IsNullOrEmpty(this.entry1.Text))
            {
                //is there a mask we need to satisfy
                if (!string.IsNullOrEmpty(control.Editables[0].Mask))
                {
                    string sTemp = "";
                    if (control.MatchesMask(1, sValue, out sTemp))
                    {
                        sValue = sTemp;             //use the transient demasked version
                    }
                    else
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
                alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                alertText_ = (!string.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " must be " + control.Editables[0].MinMaxText();
                return false;
            }

            deMaskedValues.Add(sValue);


            //2nd part of control..
            sValue = TCoreRoutines.AsString(this.switch1.IsToggled);
            RawValues.Add(sValue);          //raw value switch state.. even though used for comparison validation at this point

            // This is the only switch/entry2 check that applies when Required has no value.
            if (this.switch1.IsToggled && string.IsNullOrEmpty(this.entry2.Text))        //only true and required b4 allow this if the switch is on and bit isn't entered.. if off then is allowed
            {
                alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                alertText_ = (!string.IsNullOrEmpty(label4.Text) ? label4.Text : Tag) + " is required when " + (!string.IsNullOrEmpty(label3.Text) ? label3.Text + " is " : "") + "selected";
                return false;
            }

            deMaskedValues.Add(sValue);

            // When the switch is off, ShowEditState has normally blanked entry2, so an empty
            // string goes through the mask skip and the min/max check.
            sValue = this.entry2.Text;
            RawValues.Add(sValue);                          //convenience store for blueprints sake

            if (!string.IsNullOrEmpty(this.entry2.Text))
            {
                //is there a mask we need to satisfy
                if (!string.IsNullOrEmpty(control.Editables[2].Mask))
                {
                    string sTemp = "";
                    if (control.MatchesMask(3, sValue, out sTemp))
                    {
                        sValue = sTemp;       //use the transient demasked version
                    }
                    else
                    {
                        alertTitle_ = !string.IsNullOrEmpty(control.Editables[2].MaskAlertTitle) ? control.Editables[2].MaskAlertTitle : "Invalid";
                        alertText_ = !string.IsNullOrEmpty(control.Editables[2].MaskAlertText) ? control.Editables[2].MaskAlertText : (label4.Text + " is not in the correct format");
                        return false;
                    }
                }
            }

            //check min max
            if (!UIHelper.CheckEditableMinMax(control.Editables[2], sValue))
            {
                alertTitle_ = !string.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                alertText_ = (!string.IsNullOrEmpty(label4.Text) ? label4.Text : Tag) + " must be " + control.Editables[2].MinMaxText();
                return false;
            }

            deMaskedValues.Add(sValue);
            return true;
        }

        /// <summary>
        /// While off, entry2 is greyed, made InputTransparent so it takes no input, and emptied, so
        /// an off switch never keeps a value behind it.
        /// </summary>
        public void ShowEditState()
        {
            if (this.switch1.IsToggled)
            {
                this.switch1.ThumbColor = ColourSwitchThumbOn;
                this.label4.TextColor = ColourSwitchEnabledText;
                this.entry2.TextColor = ColourSwitchEnabledText;
                this.entry2.InputTransparent = false;
            }
            else
            {
                this.switch1.ThumbColor = ColourSwitchThumbOff;
                this.label4.TextColor = ColourSwitchDisabledText;
                this.entry2.TextColor = ColourSwitchDisabledText;
                this.entry2.InputTransparent = true;
                if (!string.IsNullOrEmpty(this.entry2.Text))       //blank it out - not many places in the business logic there was a mega refactor
                {
                    this.entry2.Text = "";
                }
            }
        }

        /// <summary>
        /// specific_ is matched case-insensitively. An empty key means entry1.
        /// </summary>
        public override string GetValue(string specific_ = "")
        {
            string sRV = "";
            if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT" || specific_.ToUpper() == "ENTRY")
            {
                SanitizePastedText();
                sRV = this.entry1.Text;
            }
            else if (specific_.ToUpper() == "CHECKED" || specific_.ToUpper() == "SWITCH")
            {
                SanitizePastedText();
                // This reads true only when the switch is on and entry2 has text. An on switch
                // with a blank entry2 reads false.
                if (switch1.IsToggled && !string.IsNullOrEmpty(entry2.Text))
                {
                    sRV = TCoreRoutines.AsString(true);
                }
                else
                {
                    sRV = TCoreRoutines.AsString(false);
                }
            }
            else if (specific_.ToUpper() == "TEXT2" || specific_.ToUpper() == "ENTRY2")
            {
                SanitizePastedText();
                // Same rule as "SWITCH": entry2 is reported only while the switch is on and entry2
                // is non-empty. Otherwise the result is "".
                if (switch1.IsToggled && !string.IsNullOrEmpty(entry2.Text))
                {
                    sRV = this.entry2.Text;
                }
                else
                {
                    sRV = "";
                }
            }
            else if (specific_.ToUpper() == "LABEL1")
            {
                // The label keys return the text as is, without sanitising.
                sRV = this.label1.Text;
            }
            else if (specific_.ToUpper() == "LABEL2")
            {
                sRV = this.label2.Text;
            }
            else if (specific_.ToUpper() == "LABEL3")
            {
                sRV = this.label3.Text;
            }
            else if (specific_.ToUpper() == "LABEL4")
            {
                sRV = this.label4.Text;
            }
            else
            {
                sRV = base.GetValue(specific_);
            }
            return sRV;
        }

        public override bool SetValue(string value_, string specific_ = "")
        {
            // entry1 is written without sanitising. That happens on the next read or validation.
            if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "ENTRY1")
            {
                this.entry1.Text = value_;
                ShowEditState();        //20191002 New now in uidscontrols getself and setself.. showeditstate is called on the screen render okay but from 0 when partial persist onpage occurs
                return true;                
            }
            else if (specific_.ToUpper() == "ENTRY2")
            {
                this.entry2.Text = value_;
                // Sanitise before choosing the switch state, so a value that cleans down to
                // nothing turns it off. For example "\r\n" cuts to "" and ends with the switch
                // off.
                SanitizePastedText();

                if (String.IsNullOrEmpty(this.entry2.Text))
                {
                    this.SwitchOff();
                }
                else
                {
                    this.SwitchOn();
                }
                return true;
            } else if (specific_.ToUpper() == "SWITCH")
            {
                // Turning on leaves entry2 unchanged. Turning off empties it.
                if (TCoreRoutines.AsBool(value_))
                    SwitchOn();
                else
                {
                    this.entry2.Text = "";
                    SwitchOff();
                }
                return true;
            }
            else
            {
                return base.SetValue(value_, specific_);
            }
        }
    }
}
