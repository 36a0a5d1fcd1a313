/*
 * Wraps Xamarin.Forms views built for one dynamic-screen control model, so that screen code can
 * read, write and validate them through a shared set of virtual methods. Each subclass answers
 * GetValue and SetValue for selector keys such as "TEXT", "LABEL", "CHECKED" or "DATACAPTURE",
 * matched case-insensitively. Any key a subclass does not handle falls through to the base class,
 * which reads or writes the REF1 to REF3 slots on the control model. CheckRequiredMet first cleans
 * any edit text, then checks the required flag, then the mask, then the min/max range, returning
 * false with alert strings filled in on the first failure. Passing values are appended to the
 * caller's lists. The control model and the view properties have to be assigned before any of
 * these methods run, because every method dereferences them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using SYREVIA.ScriptLibrary;
using SYREVIA.Core.Shared.Models;
using CalvoVia.Shared.Helpers;

namespace CalvoVia.Shared
{
	/// <summary>
	/// Base wrapper that pairs a control model with its views. On its own it validates nothing and
	/// exposes only the model's three reference slots.
	/// </summary>
	public class UIDSTrackedControl
	{
		public UIDSTrackedControl() { }

		/// <summary>
		/// The dynamic-screen model this wrapper reads its Required flag, alert texts, editables
		/// and REF slots from.
		/// </summary>
		public SYREVIA.Core.Shared.Models.DynamicScreens.TScreenControl control { get; set; }
		public View TopLayout { get; set; }
		/// <summary>
		/// Used as the fallback name in the "is required" and range messages when the control's
		/// label text is empty.
		/// </summary>
		public String Tag { get; set; }
		public String LinkedControlTag { get; set; }
		public JMPathItem PathItem { get; set; }
		
		/// <summary>
		/// Validation contract: return false after setting alertTitle_ and alertText_ to report a
		/// failure. MetCounter is bumped only when a required control is satisfied. The base
		/// accepts everything and touches nothing.
		/// </summary>
		public virtual bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			return true;
		}

		/// <summary>
		/// Selector keys are compared after ToUpper, so "ref1" and "Ref1" both read Ref1. Any other
		/// key yields an empty string rather than an error.
		/// </summary>
		public virtual String GetValue(string specific_ = "")
		{
			if (specific_.ToUpper() == "REF1")
			{
				return control.Ref1;
			}
			else if (specific_.ToUpper() == "REF2")
			{
				return control.Ref2;
			}
			else if (specific_.ToUpper() == "REF3")
			{
				return control.Ref3;
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Returns false for any key other than REF1 to REF3, so a caller can tell that the value
		/// was not stored anywhere.
		/// </summary>
		public virtual bool SetValue(string value_, string specific_ = "")
		{
			if (specific_.ToUpper() == "REF1")
			{
				control.Ref1 = value_;
			}
			else if (specific_.ToUpper() == "REF2")
			{
				control.Ref2 = value_;
			}
			else if (specific_.ToUpper() == "REF3")
			{
				control.Ref3 = value_;
			}
			else
			{
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Read-only text display. Its value is the label text itself.
	/// </summary>
	public class UIDSTaggedControl_Label : UIDSTrackedControl
	{
		public Label label { get; set; }

		/// <summary>
		/// An empty selector is treated the same as "LABEL". That keeps the default read consistent
		/// with SetValue below.
		/// </summary>
		public override String GetValue(string specific_ = "")
		{
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper()=="LABEL")
			{
				return label.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Data-capture output ends each part with a blank line, e.g. "Notes" becomes
				// "Notes\r\n\r\n".
				return label.Text + "\r\n\r\n";
			}
			else
			{
				return base.GetValue(specific_);
			}
		}

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (String.IsNullOrEmpty(specific_) || specific_.ToUpper()=="LABEL")
			{
				label.Text = value_;
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}
	}

	/// <summary>
	/// A single text entry with its caption. Validation uses the first editable, Editables[0].
	/// </summary>
	public class UIDSTaggedControl_LabelAndEdit : UIDSTrackedControl
	{
		public Label label { get; set; }
		public Entry entry1 { get; set; }

		/// <summary>
		/// For each of newline, carriage return and tab, the text is cut at that character's first
		/// position, dropping everything after it. For example, "12\t34 ok" becomes "12", and
		/// "abc\r\ndef" becomes "abc". After trimming, numeric entry types are passed through the
		/// UIHelper sanitizers. The entry is written back only when the cleaned text differs.
		/// </summary>
		private void SanitizePastedText()
		{
			if (!string.IsNullOrEmpty(entry1.Text))
			{
				//Quick sanitise of clipboard text in case it came from Excel
				string tmp_ = entry1.Text;
				var badChars = "\n\r\t".ToCharArray();
				foreach (var c in badChars)
				{
					int n = tmp_.IndexOf(c);
					if (n >= 0)
					{
						tmp_ = tmp_.Remove(n);
					}
				}
				tmp_ = tmp_.Trim();

				//Further sanitise based on the editable type
				if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERDECIMALS)
				{
					tmp_ = UIHelper.SanitizeDecimal(tmp_);
				}
				else if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER
					|| control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER0)
				{
					tmp_ = UIHelper.SanitizeInteger(tmp_);
				}

                //Assign the new value
                if (entry1.Text!=tmp_)
                {
                    entry1.Text = tmp_;
                }
            }
		}

		/// <summary>
		/// Sanitizes before checking, so a pasted multi-line value is judged and recorded in its
		/// cleaned form. When a control is not required, an empty entry still goes on to the
		/// min/max check.
		/// </summary>
		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			SanitizePastedText();

			if (control.Required == true)
			{
                if (!String.IsNullOrWhiteSpace(entry1.Text))
                {
                    MetCounter++;
                }
                else
                {
                    alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                    // The message falls back from the control's alert text to the label text, then
                    // to Tag, e.g. "Postcode is required".
                    alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label.Text) ? label.Text : Tag) + " is required";
                    return false;
                }
            }

			String s_ = entry1.Text;
			// The raw text is recorded before the mask and range checks. If either check fails,
			// RawValues holds one more item than deMaskedValues.
			RawValues.Add(s_);

			if (!string.IsNullOrEmpty(entry1.Text) && !string.IsNullOrEmpty(control.Editables[0].Mask))
			{
				//There is a value and a mask
				String demasked_ = "";
				// Here the number 1 goes with Editables[0]. The checkbox-edit class pairs 2 with
				// Editables[1]. The mask is tested only when both the text and the mask are
				// non-empty.
				bool Success = control.MatchesMask(1, s_, out demasked_);
				if (Success)
				{
					// From here on, range checking and the recorded value use the text with mask
					// characters stripped.
					s_ = demasked_; //Remove any mask characters
				}
				else
				{
					//Doesn't match required mask...
					alertTitle_ = !String.IsNullOrEmpty(control.Editables[0].MaskAlertTitle) ? control.Editables[0].MaskAlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.Editables[0].MaskAlertText) ? control.Editables[0].MaskAlertText : label.Text + " is not in the correct format";
					return false;
				}
			}

			//Check if value is within the min and max required
			if (!UIHelper.CheckEditableMinMax(control.Editables[0], s_))
			{
                alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                // The range message is built from the label (or Tag) plus the editable's
                // MinMaxText, and ignores any custom AlertText.
                alertText_ = (!String.IsNullOrEmpty(label.Text) ? label.Text : Tag) + " must be " + control.Editables[0].MinMaxText();
				return false;
			}

			// This is reached only when every check has passed, so deMaskedValues gets exactly one
			// entry per accepted control.
			deMaskedValues.Add(s_);

			return true;
		}

		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				// Reading the default value also cleans the entry, so a read can change what the
				// user sees.
				SanitizePastedText();
				RetVal = entry1.Text;
			}
			else if (specific_.ToUpper() == "LABEL")
			{
				RetVal = label.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Caption and entry text, each followed by a blank line. The text is read without
				// sanitizing, unlike the "TEXT" case.
				RetVal = label.Text + "\r\n\r\n" + entry1.Text + "\r\n\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				entry1.Text = value_;
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}
	}

	/// <summary>
	/// Same as the label-and-edit wrapper, plus a second label. That label shows up as a
	/// parenthesised suffix in data capture and can be read with "LABEL2".
	/// </summary>
	public class UIDSTaggedControl_LabelsAndEdit : UIDSTrackedControl
	{
		public Label label1 { get; set; }
		public Label label2 { get; set; }
		public Entry entry1 { get; set; }

		/// <summary>
		/// Cuts the text at the first newline, carriage return or tab, then trims it and applies
		/// numeric sanitizing according to Editables[0]. It writes back only on a change.
		/// </summary>
		private void SanitizePastedText()
		{
			if (!string.IsNullOrEmpty(entry1.Text))
			{
				//Quick sanitise of clipboard text in case it came from Excel
				string tmp_ = entry1.Text;
				var badChars = "\n\r\t".ToCharArray();
				foreach (var c in badChars)
				{
					int n = tmp_.IndexOf(c);
					if (n >= 0)
					{
						tmp_ = tmp_.Remove(n);
					}
				}
				tmp_ = tmp_.Trim();

				//Further sanitise based on the editable type
				if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERDECIMALS)
				{
					tmp_ = UIHelper.SanitizeDecimal(tmp_);
				}
				else if (control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER
					|| control.Editables[0].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER0)
				{
					tmp_ = UIHelper.SanitizeInteger(tmp_);
				}

				//Assign the new value
				if (entry1.Text != tmp_)
				{
					entry1.Text = tmp_;
				}
			}
		}

        /// <summary>
        /// Checks in this order: required, mask, range. The first failure returns false with the
        /// alert strings set, and nothing is added to deMaskedValues.
        /// </summary>
        public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            SanitizePastedText();

            if (control.Required == true)
            {
                if (!String.IsNullOrWhiteSpace(entry1.Text))
                {
                    MetCounter++;
                }
                else
                {
                    alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " is required";
                    return false;
                }
            }

            String s_ = entry1.Text;
            RawValues.Add(s_);

            if (!string.IsNullOrEmpty(entry1.Text) && !string.IsNullOrEmpty(control.Editables[0].Mask))
            {
                //There is a value and a mask
                String demasked_ = "";
                bool Success = control.MatchesMask(1, s_, out demasked_);
                if (Success)
                {
                    s_ = demasked_; //Remove any mask characters
                }
                else
                {
                    //Doesn't match required mask...
                    alertTitle_ = !String.IsNullOrEmpty(control.Editables[0].MaskAlertTitle) ? control.Editables[0].MaskAlertTitle : "Invalid";
                    // Unlike the single-label version, the default mask message here falls back to
                    // Tag when label1 is empty.
                    alertText_ = !String.IsNullOrEmpty(control.Editables[0].MaskAlertText) ? control.Editables[0].MaskAlertText : (!String.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " is not in the correct format";
                    return false;

                }
            }

            //Check if value is within the min and max required
            if (!UIHelper.CheckEditableMinMax(control.Editables[0], s_))
            {
                alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                alertText_ = (!String.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " must be " + control.Editables[0].MinMaxText();
                return false;
            }

            deMaskedValues.Add(s_);

            return true;
        }

        public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				SanitizePastedText();
				RetVal = entry1.Text;
			}
			else if (specific_.ToUpper() == "LABEL" || specific_.ToUpper() == "LABEL1")
			{
				RetVal = label1.Text;
			}
			else if (specific_.ToUpper() == "LABEL2")
			{
				RetVal = label2.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Example: label1 "Weight", entry "12", label2 "kg" gives "Weight\r\n\r\n12
				// (kg)\r\n\r\n". An empty label2 adds no suffix.
				RetVal = label1.Text + "\r\n\r\n" + entry1.Text + (String.IsNullOrEmpty(label2.Text)? "" : "  (" + label2.Text + ")") + "\r\n\r\n";
            }
            else
            {
                RetVal = base.GetValue(specific_);
            }
            return RetVal;
        }

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (String.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				entry1.Text = value_;
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}
	}

	/// <summary>
	/// A checkbox drawn as two images. The checked state is simply whether image_checked is
	/// visible, and no separate flag is stored.
	/// </summary>
	public class UIDSTaggedControl_LabelAndCheckBox : UIDSTrackedControl
	{
		public Label label1 { get; set; }
		public Image image_checked { get; set; }
		public Image image_unchecked { get; set; }

		/// <summary>
		/// Both images are set on every call, so exactly one is visible afterwards whatever the
		/// state was before.
		/// </summary>
		public void Check()
		{
			image_unchecked.IsVisible = false;
			image_checked.IsVisible = true;
		}

		public void Uncheck()
		{
			image_checked.IsVisible = false;
			image_unchecked.IsVisible = true;
		}

		public void ToggleChecked()
		{
			// The current state is read from image_checked alone.
			if (image_checked.IsVisible == true) { Uncheck(); } else { Check(); }
		}

		/// <summary>
		/// When required, the box must be ticked. The state is recorded as a string in both lists,
		/// since there is no mask to strip.
		/// </summary>
		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			if (control.Required == true)
			{
				if (image_checked.IsVisible == true)
				{
					MetCounter++;
				}
				else
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " is required";
					return false;
				}
			}

			string s_ = TCoreRoutines.AsString(image_checked.IsVisible);
			RawValues.Add(s_);
			deMaskedValues.Add(s_);

			return true;
		}

		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "CHECKED")
			{
				RetVal = TCoreRoutines.AsString(image_checked.IsVisible);
			}
			else if (specific_.ToUpper() == "LABEL")
			{
				RetVal = label1.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Data capture renders the state as "Yes" or "No" rather than the form used by the
				// "CHECKED" key.
				RetVal = label1.Text + "\r\n\r\n" + (image_checked.IsVisible ? "Yes" : "No") + "\r\n\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "CHECKED")
			{
				// The incoming string is interpreted by TCoreRoutines.AsBool. Anything it does not
				// treat as true unchecks the box.
				if (TCoreRoutines.AsBool(value_))
				{
					Check();
				}
				else
				{
					Uncheck();
				}
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}


	}

	/// <summary>
	/// A multi-line editor. It has no mask or range handling and no paste sanitizing, so line
	/// breaks are kept.
	/// </summary>
	public class UIDSTaggedControl_Memo : UIDSTrackedControl
	{
		public Editor editText { get; set; }
		
		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			if (control.Required == true)
			{
				if (!String.IsNullOrWhiteSpace(editText.Text))
				{
					MetCounter++;
				}
				else
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					// The default message uses Tag directly, because this wrapper has no label.
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : Tag + " is required";
					return false;
				}
			}

			String s_ = editText.Text;
			RawValues.Add(s_);
			deMaskedValues.Add(s_);

			return true;
		}

		/// <summary>
		/// An empty selector and "TEXT" both return the editor text unchanged.
		/// </summary>
		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				RetVal = editText.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				RetVal = editText.Text + "\r\n\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				editText.Text = value_;
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}
	}

	/// <summary>
	/// A signature pad. It is validated only for being non-blank and adds nothing to either value
	/// list.
	/// </summary>
	public class UIDSTaggedControl_Signature : UIDSTrackedControl
	{
		public SignaturePad.Forms.SignaturePadView signaturePadView { get; set; }

		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			if (control.Required == true)
			{
				// IsBlank being false is what counts as a signature having been given.
				if (signaturePadView.IsBlank == false)
				{
					MetCounter++;
				}
				else
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : "Signature is required";
					return false;
				}
			}

			return true;
		}
	}

	/// <summary>
	/// A picker backed by three parallel arrays that are indexed by the picker's SelectedIndex.
	/// Those arrays must be at least as long as the picker's item list.
	/// </summary>
	public class UIDSTaggedControl_LabelsAndPickList : UIDSTrackedControl
	{
		/// <summary>
		/// The code returned for the "CODE" key, at the same index as the selected item.
		/// </summary>
		public String[] codes;
		/// <summary>
		/// The short text returned for the default and "TEXT" keys.
		/// </summary>
		public String[] listTexts;
		/// <summary>
		/// The full text used for the required check, the "FULLTEXT" key and data capture.
		/// </summary>
		public String[] fullTexts;

        public Label label1 { get; set; }
        public Label label2 { get; set; }
        public Picker spinner { get; set; }

		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			if (control.Required == true)
			{
				// A SelectedIndex of -1 means nothing is chosen, and that is treated as empty
				// text.
				int n = spinner.SelectedIndex;
				string text_ = (n==-1) ? "" : fullTexts[n];
				// An item whose full text is only whitespace also fails the required check, even
				// though it is selected.
				if (!String.IsNullOrWhiteSpace(text_))
				{
					MetCounter++;
				}
				else
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label1.Text) ? label1.Text : Tag) + " is required";
					return false;
				}
			}

			//Dont add code data to the record to submit...

			return true;
		}

		/// <summary>
		/// Every selection-based key returns an empty string when SelectedIndex is -1.
		/// </summary>
		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			int n = spinner.SelectedIndex;
			string text_ = (n == -1) ? "" : fullTexts[n];
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				if (n != -1) { RetVal = listTexts[n]; }
			}
			else if (specific_.ToUpper() == "CODE")
			{
				if (n != -1) { RetVal = codes[n]; }
			}
			else if (specific_.ToUpper() == "FULLTEXT")
			{
				if (n != -1) { RetVal = fullTexts[n]; }
			}
			else if (specific_.ToUpper() == "LABEL" || specific_.ToUpper() == "LABEL1")
			{
				RetVal = label1.Text;
			}
			else if (specific_.ToUpper() == "LABEL2")
			{
				RetVal = label2.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Example: label1 "Colour", selection "Red", label2 "main" gives
				// "Colour\r\n\r\n\r\n\r\nRed  (main)\r\n\r\n". With nothing selected it gives
				// "Colour\r\n\r\n\r\n\r\n".
				RetVal = label1.Text + "\r\n\r\n" + ((n == -1) ? "" : ("\r\n\r\n" + fullTexts[n] + (String.IsNullOrEmpty(label2.Text) ? "" : "  (" + label2.Text + ")"))) + "\r\n\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}
	}

	/// <summary>
	/// A time picker. It overrides only GetValue, so validation always passes and SetValue handles
	/// only the REF keys.
	/// </summary>
	public class UIDSTaggedControl_TimePicker : UIDSTrackedControl
	{
		public Label label1 { get; set; }
		public TimePicker timePicker { get; set; }

		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				// The time is formatted as two-digit hours and minutes, e.g. 9 h 5 min becomes
				// "09:05".
				Int32 Hours_ = System.Convert.ToInt32(timePicker.Time.Hours);
				Int32 Minutes_ = System.Convert.ToInt32(timePicker.Time.Minutes);
				RetVal = System.Convert.ToString(Hours_).PadLeft(2, '0').Substring(0, 2) + ":" + System.Convert.ToString(Minutes_).PadLeft(2, '0').Substring(0, 2);
			}
			else if (specific_.ToUpper() == "TOTALMINUTES")
			{
				Int32 Hours_ = System.Convert.ToInt32(timePicker.Time.Hours);
				Int32 Minutes_ = System.Convert.ToInt32(timePicker.Time.Minutes);
				// Example: 9 h 5 min gives 9*60+5 = "545".
				RetVal = System.Convert.ToString(Hours_ * 60 + Minutes_);
			}
			else if (specific_.ToUpper() == "LABEL")
			{
				RetVal = label1.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				Int32 Hours_ = System.Convert.ToInt32(timePicker.Time.Hours);
				Int32 Minutes_ = System.Convert.ToInt32(timePicker.Time.Minutes);
				// Uses the same "HH:mm"-style formatting as the "TEXT" key, placed under the label
				// with blank-line separators.
				String dataCaptureString = System.Convert.ToString(Hours_).PadLeft(2, '0').Substring(0, 2) + ":" + System.Convert.ToString(Minutes_).PadLeft(2, '0').Substring(0, 2);
				RetVal = label1.Text + "\r\n\r\n" + dataCaptureString + "\r\n\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}
	}

	/// <summary>
	/// A checkbox that reveals a text entry when ticked. The entry is validated against the second
	/// editable, Editables[1].
	/// </summary>
	public class UIDSTaggedControl_LabelCheckBoxEdit : UIDSTrackedControl
	{
		public Label label { get; set; }
		public Image image_checked { get; set; }
		public Image image_unchecked { get; set; }
		public Entry editText { get; set; }

		/// <summary>
		/// Setting the images first and then calling ShowEditState keeps the entry's visibility in
		/// step with the box.
		/// </summary>
		public void Check()
		{
			image_unchecked.IsVisible = false;
			image_checked.IsVisible = true;
			ShowEditState();
		}

		public void Uncheck()
		{
			image_checked.IsVisible = false;
			image_unchecked.IsVisible = true;
			ShowEditState();
		}

		public void ToggleChecked()
		{
			if (image_checked.IsVisible == true) { Uncheck(); } else { Check(); }
		}

		/// <summary>
		/// Same cleaning as the other edit wrappers: cut at the first newline, carriage return or
		/// tab, then trim. Numeric sanitizing here is chosen from Editables[1].
		/// </summary>
		private void SanitizePastedText()
		{
			if (!string.IsNullOrEmpty(editText.Text))
			{
				//Quick sanitise of clipboard text in case it came from Excel
				string tmp_ = editText.Text;
				var badChars = "\n\r\t".ToCharArray();
				foreach (var c in badChars)
				{
					int n = tmp_.IndexOf(c);
					if (n >= 0)
					{
						tmp_ = tmp_.Remove(n);
					}
				}
				tmp_ = tmp_.Trim();

				//Further sanitise based on the editable type
				if (control.Editables[1].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERDECIMALS)
				{
					tmp_ = UIHelper.SanitizeDecimal(tmp_);
				}
				else if (control.Editables[1].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER
					|| control.Editables[1].TextEntryType == SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.NUMBERINTEGER0)
				{
					tmp_ = UIHelper.SanitizeInteger(tmp_);
				}

				//Assign the new value
				if (editText.Text != tmp_)
				{
					editText.Text = tmp_;
				}
			}
		}

		/// <summary>
		/// When required, the box must be ticked and the text non-blank. When not required, the
		/// control fails only if it is ticked and the text is blank. An unticked, non-required box
		/// passes, and its possibly hidden text is still recorded.
		/// </summary>
		public override bool CheckRequiredMet(ref int MetCounter, ref String alertTitle_, ref String alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
		{
			SanitizePastedText();

			if (control.Required == true)
			{
				if ((image_checked.IsVisible == true)
					&& (!String.IsNullOrWhiteSpace(editText.Text)))
				{
					MetCounter++;
				}
				else
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label.Text) ? label.Text : Tag) + " is required";
					return false;
				}
			}
			else
			{
				//If the editable is checked then require the editable text
				if (image_checked.IsVisible == true
					&& String.IsNullOrWhiteSpace(editText.Text)
					)
				{
					alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.AlertText) ? control.AlertText : (!String.IsNullOrEmpty(label.Text) ? label.Text : Tag) + " is required";
					return false;
				}
			}

			String s_ = editText.Text;
			RawValues.Add(s_);

			if (!String.IsNullOrEmpty(s_) && !String.IsNullOrEmpty(control.Editables[1].Mask))
			{
				//There is a value and a mask
				String demasked_ = "";
				// The number 2 goes with Editables[1], matching the mask and alert texts read from
				// that editable.
				bool Success = control.MatchesMask(2, s_, out demasked_);
				if (Success)
				{
					s_ = demasked_; //Remove any mask characters
				}
				else
				{
					//Doesn't match required mask...
					alertTitle_ = !String.IsNullOrEmpty(control.Editables[1].MaskAlertTitle) ? control.Editables[1].MaskAlertTitle : "Invalid";
					alertText_ = !String.IsNullOrEmpty(control.Editables[1].MaskAlertText) ? control.Editables[1].MaskAlertText : label.Text + " is not in the correct format";
					return false;
				}
			}

			//Check if value is within the min and max required
			if (!UIHelper.CheckEditableMinMax(control.Editables[1], s_))
			{
                alertTitle_ = !String.IsNullOrEmpty(control.AlertTitle) ? control.AlertTitle : "Invalid";
                // The range message uses Editables[1]'s MinMaxText, preceded by the label or, if
                // the label is empty, Tag.
                alertText_ = (!String.IsNullOrEmpty(label.Text) ? label.Text : Tag) + " must be " + control.Editables[1].MinMaxText();
				return false;
			}

			deMaskedValues.Add(s_);

			return true;
		}

		/// <summary>
		/// Changes the entry's visibility only when it disagrees with the checked image: shown when
		/// ticked, hidden when not.
		/// </summary>
		public void ShowEditState()
		{
			if (image_checked.IsVisible == true && editText.IsVisible == false)
			{
				editText.IsVisible = true;
			}
			else if (image_checked.IsVisible == false && editText.IsVisible == true)
			{
				editText.IsVisible = false;
			}
		}

		public override String GetValue(string specific_ = "")
		{
			String RetVal = "";
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				SanitizePastedText();
				// An unticked box reports empty text even if the hidden entry still holds a value.
				RetVal = (image_checked.IsVisible == true) ? editText.Text : "";
			}
			else if (specific_.ToUpper() == "CHECKED")
			{
				RetVal = TCoreRoutines.AsString(image_checked.IsVisible);
			}
			else if (specific_.ToUpper() == "LABEL")
			{
				RetVal = label.Text;
			}
			else if (specific_.ToUpper() == "DATACAPTURE")
			{
				// Unticked gives "label\r\n\r\n". Ticked adds the entry text, e.g.
				// "Boxes\r\n\r\n3\r\n\r\n".
				RetVal = label.Text + ((image_checked.IsVisible == false) ? "" : ("\r\n\r\n" + editText.Text)) + "\r\n\r\n";
			}

			else if (specific_.ToUpper() == "USEDNUMBERTEXTLINE")
			{
				// Example: ticked, text "3", label "Boxes" gives "3 Boxes\r\n". Unticked gives "".
				RetVal = (image_checked.IsVisible == false) ? "" : (editText.Text + " " + label.Text + "\r\n");
			}
			else if (specific_.ToUpper() == "BLTIMEONSITEXML")
			{
				// Builds one self-closing XML element. Attribute t is the label and m is the entry
				// text, both escaped through AsXMLText. dc and dp are "Y" or "N", taken from the
				// model's Ref2 and Ref3 read as booleans.
				RetVal = "<a t=\""
					+ TCoreRoutines.AsXMLText(label.Text, true) + "\" m=\""
					+ TCoreRoutines.AsXMLText(editText.Text, true) + "\" dc=\""
					+ (TCoreRoutines.AsBool(control.Ref2) ? "Y" : "N") + "\" dp=\""
					+ (TCoreRoutines.AsBool(control.Ref3) ? "Y" : "N") + "\" />\r\n";
			}
			else
			{
				RetVal = base.GetValue(specific_);
			}
			return RetVal;
		}

		public override bool SetValue(string value_, string specific_ = "")
		{
			if (string.IsNullOrEmpty(specific_) || specific_.ToUpper() == "TEXT")
			{
				// An empty value clears the text and unticks the box. Any other value fills the
				// text and ticks it, so the box state always follows from the value set.
				if (String.IsNullOrEmpty(value_))
				{
					editText.Text = "";
					Uncheck();
				}
				else
				{
					editText.Text = value_;
					Check();
				}
				return true;
			}
			else
			{
				return base.SetValue(value_, specific_);
			}
		}
	}

	/// <summary>
	/// Inherits all behaviour from the checkbox-edit wrapper without overriding anything.
	/// </summary>
	public class UIDSTaggedControl_LabelCheckBoxEdit2 : UIDSTaggedControl_LabelCheckBoxEdit
	{
		//Same as base
	}

}
