/*
 * Exposes a header's three labels (top-left, top-right and main) through the control's text
 * get/set interface. The top-left label is the default when no key is given, and unknown keys go
 * to the base control.
 */
using System;

using Xamarin.Forms;

using SYREVIA.Core.Shared;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_Header : UIDSTrackedControl
    {
        public Label labeltopleft { get; set; } = null;
        public Label labeltopright { get; set; } = null;
        public Label label { get; set; } = null;

        /// <summary>
        /// Keys are matched case-insensitively, "topleft" and "topright" through ToLower and the
        /// others through ToUpper.
        /// </summary>
        public override String GetValue(String specific_ = "")
        {
            String retVal = "";

            if (String.IsNullOrEmpty(specific_) || specific_.ToLower() == "topleft")
                retVal = labeltopleft.Text;
            else if (specific_.ToLower() == "topright")
                retVal = labeltopright.Text;
            else if (specific_.ToUpper() == "LABEL")
                retVal = label.Text;
            else if (specific_.ToUpper() == "DATACAPTURE")
            {
                retVal = "";
                // For example, "A", "B" and "Main" give "A    B\r\nMain\r\n\r\n", and all-empty
                // labels give "". The top line is omitted when both top labels are empty.
                if (!String.IsNullOrEmpty(labeltopleft.Text) || !String.IsNullOrEmpty(labeltopright.Text))
                    retVal = (String.IsNullOrEmpty(labeltopleft.Text) ? "" : labeltopleft.Text + "    ") + (String.IsNullOrEmpty(labeltopright.Text) ? "" : labeltopright.Text) + "\r\n";
                if (!String.IsNullOrEmpty(label.Text))
                    retVal += label.Text;
                if (!String.IsNullOrEmpty(retVal))
                    retVal += "\r\n\r\n";
            }
            else
                retVal = base.GetValue(specific_);

            return retVal;
        }
        /// <summary>
        /// Returns true for the three label keys and defers everything else to the base, including
        /// "DATACAPTURE", which is read-only here.
        /// </summary>
        public override bool SetValue(string value_, String specific_ = "")
        {
            if (String.IsNullOrEmpty(specific_) || specific_.ToLower() == "topleft")
            {
                this.labeltopleft.Text = value_;
                return true;
            }

            if (specific_.ToLower() == "topright")
            {
                this.labeltopright.Text = value_;
                return true;
            }

            if (specific_.ToUpper() == "LABEL")
            {
                this.label.Text = value_;
                return true;
            }

            return base.SetValue(value_, specific_);
        }
    }
}
