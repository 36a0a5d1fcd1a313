/*
 * Turns setting strings into Xamarin.Forms appearance and checks values the user types. Colour
 * strings feed SetTextColorsAndTypeFace, which DisplayOneTextField uses to fill a label either
 * from plain strings or from a JSON node whose sibling keys hold the styling. Sanitize strips
 * typed numbers down to digits, a leading minus and, for decimals, one point, and
 * CheckEditableMinMax checks a value against a TEditable's optional bounds. PhoneHelper reduces a
 * phone number character by character in the same way, but rejects the whole string on an
 * unexpected character.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using Xamarin.Forms;

namespace CalvoVia.Shared.Helpers
{
    public static class UIHelper
    {
        // colours come from the settings as "r,g,b" or "a,r,g,b" (0-255 each), or as "#hex"
        public static Color ColorFromRGBColourString(string colour)
        {
            if (string.IsNullOrWhiteSpace(colour))
            {
                return Color.Default;
            }
            colour = colour.Trim();
            if (colour.StartsWith("#"))
            {
                return Color.FromHex(colour);
            }
            // A part that is not a whole number throws from Convert.ToInt32, and fewer than three
            // parts throws when indexed below.
            int[] parts = colour.Split(',').Select(p => Convert.ToInt32(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
            if (parts.Length == 4)
            {
                // With four parts alpha comes first while FromRgba takes it last, so "128,255,0,0"
                // gives red at alpha 128.
                return Color.FromRgba(parts[1], parts[2], parts[3], parts[0]);
            }
            // Three parts, or any count other than four, use the first three as red, green and
            // blue.
            return Color.FromRgb(parts[0], parts[1], parts[2]);
        }

        public static void SetTextColorsAndTypeFace(Label label, string fg, string bg, string typeface)
        {
            // A blank colour or typeface leaves the label's current value as it is rather than
            // resetting it.
            if (!string.IsNullOrWhiteSpace(fg))
            {
                label.TextColor = ColorFromRGBColourString(fg);
            }
            if (!string.IsNullOrWhiteSpace(bg))
            {
                label.BackgroundColor = ColorFromRGBColourString(bg);
            }
            if (!string.IsNullOrWhiteSpace(typeface))
            {
                // Matching is by substring, so "BoldItalic" sets both flags and a typeface naming
                // neither resets the label to no attributes.
                string face = typeface.ToUpper();
                FontAttributes attributes = FontAttributes.None;
                if (face.Contains("BOLD")) { attributes |= FontAttributes.Bold; }
                if (face.Contains("ITALIC")) { attributes |= FontAttributes.Italic; }
                label.FontAttributes = attributes;
            }
        }

        // shows the field <name> of the node, with <name>fgcolour, <name>bgcolour and <name>typeface; true when there is text
        public static bool DisplayOneTextField(Label label, JToken node, string name)
        {
            return DisplayOneTextField(label, ValueOrEmpty(node, name), ValueOrEmpty(node, name + "fgcolour"), ValueOrEmpty(node, name + "bgcolour"), ValueOrEmpty(node, name + "typeface"));
        }

        public static bool DisplayOneTextField(Label label, string text, string fg = "", string bg = "", string typeface = "")
        {
            label.Text = text ?? "";
            SetTextColorsAndTypeFace(label, fg, bg, typeface);
            // The result reflects the text passed in, so a null text shows as empty and returns
            // false.
            return !string.IsNullOrEmpty(text);
        }

        private static string ValueOrEmpty(JToken node, string name)
        {
            // A missing node, a missing key or a JSON null all read as "", which in turn leaves
            // that styling unchanged.
            return node == null || node[name] == null ? "" : (string)node[name] ?? "";
        }

        // iOS draws button text hard against the edges
        public static string ButtonSpacePadKludgeForiOS(this string text)
        {
            // Trimming first keeps padding from doubling: " OK " becomes "  OK  ".
            return "  " + (text ?? "").Trim() + "  ";
        }

        public static string ButtonSpacePadKludgeForiOSIfRequired(string text, bool isIOS)
        {
            return isIOS ? ButtonSpacePadKludgeForiOS(text) : text;
        }

        // keeps one leading minus sign and one decimal point among the digits
        public static string SanitizeDecimal(string text)
        {
            return Sanitize(text, true);
        }

        public static string SanitizeInteger(string text)
        {
            return Sanitize(text, false);
        }

        private static string Sanitize(string text, bool allowPoint)
        {
            // Null and empty come back as they are, so a null stays null.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var sb = new StringBuilder();
            bool hasPoint = false;
            // Characters are kept or dropped one at a time: "-1.2.3a" gives "-1.23" as a decimal
            // and "-123" as an integer.
            foreach (char c in text.Trim())
            {
                // A minus is kept only before anything else has been kept, so "1-2" gives "12".
                if (char.IsDigit(c)) { sb.Append(c); }
                else if (c == '-' && sb.Length == 0) { sb.Append(c); }
                else if (c == '.' && allowPoint && !hasPoint) { sb.Append(c); hasPoint = true; }
            }
            return sb.ToString();
        }

        // an empty value passes; otherwise it must be a number within the editable's min and max, where they are set
        public static bool CheckEditableMinMax(TEditable editable, string value)
        {
            // Checks run only when at least one bound is set; with just a minimum, a value below
            // it fails and anything above passes.
            if (editable == null || string.IsNullOrEmpty(value) || (!editable.MinNumericValue.HasValue && !editable.MaxNumericValue.HasValue))
            {
                return true;
            }
            double number;
            // The invariant culture needs '.' as the decimal point, so "1,5" fails instead of
            // reading as 1.5.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }
            // Bounds are inclusive: with min 1 and max 10, "1" and "10" pass and "10.5" fails.
            if (editable.MinNumericValue.HasValue && number < editable.MinNumericValue.Value) { return false; }
            if (editable.MaxNumericValue.HasValue && number > editable.MaxNumericValue.Value) { return false; }
            return true;
        }
    }

    public static class PhoneHelper
    {
        // the digits of a phone number (with a leading +), or "" when it holds anything but digits and separators
        public static string ToNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            var sb = new StringBuilder();
            foreach (char c in text.Trim())
            {
                // A plus is kept only as the first character kept; spaces, dashes, brackets and
                // dots are dropped, and anything else, a later plus included, rejects the whole
                // number: "+44 (0)1-2" gives "+44012" and "12a" gives "".
                if (char.IsDigit(c)) { sb.Append(c); }
                else if (c == '+' && sb.Length == 0) { sb.Append(c); }
                else if (" -().".IndexOf(c) < 0) { return ""; }
            }
            return sb.ToString();
        }
    }
}
