// Stands in for Android.Text.Html (Mono.Android): turns the HTML of a dialog message into its text.
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
    [Flags]
    public enum FromHtmlOptions
    {
        ModeLegacy = 0,
        ModeCompact = 63
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source)
        {
            return FromHtml(source, FromHtmlOptions.ModeLegacy);
        }

        // Line breaks become new lines, block elements a new line (compact) or an empty line (legacy), other tags go and entities are decoded.
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            var blockBreak = flags == FromHtmlOptions.ModeLegacy ? "\n\n" : "\n";
            var text = Regex.Replace(source ?? "", @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?(p|div|h[1-6]|li|ul|ol|blockquote)\b[^>]*>", blockBreak, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            return new Spanned(WebUtility.HtmlDecode(text).Trim('\n'));
        }

        private sealed class Spanned : Java.Lang.Object, ISpanned
        {
            private readonly string text;

            public Spanned(string text)
            {
                this.text = text;
            }

            public override string ToString() => text;
        }
    }
}
