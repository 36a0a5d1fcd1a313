/*
 * Pairs two labels with an auto-suggest box whose text is matched case-insensitively against
 * fullTexts. The matching index then selects the parallel entries in codes, listTexts and
 * fullTexts. CheckRequiredMet and GetValue repeat the same lookup. Text that does not equal one
 * full text exactly counts as no selection.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using SYREVIA.Core.Shared;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_LabelsAndAutoComplete : UIDSTrackedControl
    {
        /// <summary>
        /// The three arrays are read at the same index, so entry i in each must describe the same
        /// item.
        /// </summary>
        public string[] codes;
        public string[] listTexts;
        public string[] fullTexts;

        public Label label1 { get; set; } = null;
        public Label label2 { get; set; } = null;
        public dotMorten.Xamarin.Forms.AutoSuggestBox auto { get; set; } = null;

        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            if (control.Required.GetValueOrDefault(false))
            {
                int index = -1;
                // Array.FindIndex returns the first full text whose upper-cased form equals the
                // upper-cased box text, or -1.
                string actvValue = this.auto.Text.ToUpper();

                if (!String.IsNullOrEmpty(actvValue))
                    index = Array.FindIndex(fullTexts, s => s.ToUpper() == actvValue);

                if (index != -1)
                    actvValue = fullTexts[index];

                if (index != -1)
                    MetCounter++; //and continue...
                else
                {
                    // The default alert reads "<label1 text or Tag> is required".
                    alertTitle_ = !String.IsNullOrEmpty(this.control.AlertTitle) ? this.control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(this.control.AlertText) ? this.control.AlertText : (!String.IsNullOrEmpty(this.label1.Text) ? this.label1.Text : this.Tag) + " is required";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The default key "TEXT" returns the matched listTexts entry. The code, text and full-text
        /// keys return "" when nothing matches.
        /// </summary>
        public override string GetValue(String specific_ = "")
        {
            String retVal = "";
            int index = -1;
            string actvValue = this.auto.Text.ToUpper();

            if (!String.IsNullOrEmpty(actvValue))
                index = Array.FindIndex(fullTexts, s => s.ToUpper() == actvValue);

            if (index != -1)
                actvValue = fullTexts[index];

            if (String.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
            {
                if (index != -1)
                    retVal = this.listTexts[index];
            }
            else if (specific_.ToUpper() == "CODE")
            {
                if (index != -1)
                    retVal = this.codes[index];
            }
            else if (specific_.ToUpper() == "FULLTEXT")
            {
                if (index != -1)
                    retVal = this.fullTexts[index];
            }
            else if (specific_.ToUpper() == "LABEL" || specific_.ToUpper() == "LABEL1")
                retVal = label1.Text;
            else if (specific_.ToUpper() == "LABEL2")
                retVal = label2.Text;
            else if (specific_.ToUpper() == "DATACAPTURE")
                retVal = label1.Text + (index == -1 ? (String.IsNullOrEmpty(label2.Text) ? "" : "  (" + label2.Text + ")") : "\r\n\r\n" + fullTexts[index] + (String.IsNullOrEmpty(label2.Text) ? "" : "  (" + label2.Text + ")")) + "\r\n\r\n";
            else
                retVal = base.GetValue(specific_);

            return retVal;
        }

    }
}
