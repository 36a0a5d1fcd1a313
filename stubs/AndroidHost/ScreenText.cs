// Part of the Android device stand-in (stubs/AndroidHost): the page on top as text, as a person would read the screen,
// and finding what the person points at by its name (the field or x:Name that holds it) or by what it says.
// Everything here runs on the UI thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    internal static class ScreenText
    {
        // The page's title, its toolbar, its visible views in order, and an open alert or action sheet.
        public static List<string> Describe(Page page, HostAlert alert)
        {
            var lines = new List<string>();
            if (page == null)
            {
                lines.Add("(no page)");
                return lines;
            }
            var names = Names(page);
            lines.Add("== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title) + " ==");
            if (page.ToolbarItems.Count > 0)
            {
                lines.Add("  toolbar: " + string.Join(" ", page.ToolbarItems.Select(t => "[" + t.Text + "]" + (t.IsEnabled ? "" : " (disabled)"))));
            }
            foreach (var child in Host.ChildrenOf(page))
            {
                Describe(child, names, lines);
            }
            if (alert != null)
            {
                lines.Add("---- " + (alert.IsActionSheet ? "action sheet" : "alert") + (string.IsNullOrEmpty(alert.Title) ? "" : ": " + alert.Title) + " ----");
                if (!string.IsNullOrEmpty(alert.Message))
                {
                    lines.AddRange(alert.Message.Split('\n').Select(l => "  " + l.TrimEnd('\r')));
                }
                lines.Add("  " + string.Join(" ", alert.Buttons.Where(b => b != null).Select(b => "[" + b + "]")));
            }
            return lines;
        }

        // By name: the field of the page (or of a view of the app's own) that holds it, else its StyleId.
        public static Element FindNamed(Page page, string name)
        {
            if (page == null)
            {
                return null;
            }
            var names = Names(page);
            return Visible(page, names).FirstOrDefault(e => IsNamed(e, names, name));
        }

        // By name, else by what it says (a button's or toolbar item's text, a label's, a text cell's); a label that
        // isn't tappable itself stands for the tappable view or list row that holds it.
        public static Element FindTappable(Page page, string target)
        {
            if (page == null)
            {
                return null;
            }
            var names = Names(page);
            var visible = Visible(page, names).Concat(page.ToolbarItems).ToList();
            var candidates = visible.Where(e => IsNamed(e, names, target)).ToList();
            if (candidates.Count == 0)
            {
                candidates = visible.Where(e => string.Equals(TextOf(e)?.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (candidates.Count == 0)
            {
                candidates = visible.Where(e => TextOf(e)?.IndexOf(target.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            return candidates.Select(TappableFor).FirstOrDefault(e => e != null);
        }

        private static Element TappableFor(Element element)
        {
            if (element is Button || element is ImageButton || element is ToolbarItem || element is TextCell)
            {
                return element;
            }
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    return view;
                }
                if (e is Cell cell && cell.Parent is ListView)
                {
                    return cell;
                }
            }
            return null;
        }

        private static string TextOf(Element element)
        {
            switch (element)
            {
                case Button button: return button.Text;
                case MenuItem item: return item.Text;
                case Label label: return label.Text;
                case TextCell cell: return cell.Text;
                default: return null;
            }
        }

        // The visible elements, in screen order, list rows' contents included.
        private static List<Element> Visible(Element root, Dictionary<Element, string> names)
        {
            var found = new List<Element>();
            void Walk(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                found.Add(element);
                AddNames(element, names);
                foreach (var child in Host.ChildrenOf(element))
                {
                    Walk(child);
                }
            }
            foreach (var child in Host.ChildrenOf(root))
            {
                Walk(child);
            }
            return found;
        }

        private static void Describe(Element element, Dictionary<Element, string> names, List<string> lines)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            AddNames(element, names);
            var name = NameOf(element, names);
            var named = string.IsNullOrEmpty(name) ? "" : " " + name;
            var disabled = element is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
            switch (element)
            {
                case Label label:
                    if (!string.IsNullOrWhiteSpace(label.Text))
                    {
                        lines.AddRange(label.Text.Split('\n').Select(l => "  " + l.TrimEnd('\r')).Where(l => l.Trim().Length > 0));
                    }
                    return;
                case Button button:
                    var text = (button.Text ?? "").Trim();
                    lines.Add("  [ " + text + " ]" + (string.IsNullOrEmpty(name) || string.Equals(name, text, StringComparison.OrdinalIgnoreCase) ? "" : " (" + name + ")") + disabled);
                    return;
                case ImageButton _:
                    lines.Add("  [image button" + named + "]" + disabled);
                    return;
                case Entry entry:
                    lines.Add("  entry" + named + " = \"" + (entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text) + "\"" + Placeholder(entry) + disabled);
                    return;
                case Editor editor:
                    lines.Add("  editor" + named + " = \"" + editor.Text + "\"" + Placeholder(editor) + disabled);
                    return;
                case dotMorten.Xamarin.Forms.AutoSuggestBox box:
                    lines.Add("  suggest box" + named + " = \"" + box.Text + "\"" + disabled);
                    return;
                case Picker picker:
                    var items = picker.Items.Select((item, i) => i == picker.SelectedIndex ? "[" + item + "]" : item).ToList();
                    lines.Add("  picker" + named + (string.IsNullOrEmpty(picker.Title) ? "" : " (" + picker.Title + ")") + ": "
                        + (items.Count == 0 ? "(no items)" : string.Join(" | ", items)) + disabled);
                    return;
                case Switch toggle:
                    lines.Add("  switch" + named + ": " + (toggle.IsToggled ? "on" : "off") + disabled);
                    return;
                case CheckBox box:
                    lines.Add("  check box" + named + ": " + (box.IsChecked ? "[x]" : "[ ]") + disabled);
                    return;
                case TimePicker time:
                    lines.Add("  time" + named + ": " + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + disabled);
                    return;
                case WebView web:
                    lines.Add("  web view" + named + ": " + (web.Source is UrlWebViewSource url ? url.Url : web.Source is HtmlWebViewSource html ? Shorten(html.Html) : ""));
                    return;
                case ListView list:
                    lines.Add("  list" + named + ":");
                    var cells = Host.ChildrenOf(list);
                    for (var i = 0; i < cells.Count; i++)
                    {
                        lines.Add("    " + i + ": " + RowText(cells[i]));
                    }
                    if (cells.Count == 0)
                    {
                        lines.Add("    (no rows)");
                    }
                    return;
                case SignaturePad.Forms.SignaturePadView pad:
                    lines.Add("  (signature pad" + named + (pad.IsBlank ? ": blank" : ": signed") + ")" + disabled);
                    return;
                case Image _:
                case SkiaSharp.Views.Forms.SKCanvasView _:
                case Lottie.Forms.AnimationView _:
                    // pictures say nothing as text; named ones are shown, as the app shows and hides them to tell something
                    if (!string.IsNullOrEmpty(name))
                    {
                        lines.Add("  (" + Kind(element) + named + ")");
                    }
                    return;
                case ToolbarItem _:
                case GestureRecognizer _:
                    return;
            }
            foreach (var child in Host.ChildrenOf(element))
            {
                Describe(child, names, lines);
            }
        }

        private static string Kind(Element element)
        {
            switch (element)
            {
                case SkiaSharp.Views.Forms.SKCanvasView _: return "drawing";
                case Lottie.Forms.AnimationView _: return "animation";
                default: return "image";
            }
        }

        // A row as the texts it shows, left to right and top to bottom; what can be tapped in it is numbered (#1, #2...)
        // for "row <list> <index> <n>".
        private static string RowText(Element cell)
        {
            if (cell is TextCell textCell)
            {
                return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
            }
            var texts = new List<string>();
            var tappables = RowTappables(cell);
            void Walk(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                var number = tappables.IndexOf(element) + 1;
                var mark = number > 0 ? "#" + number + " " : "";
                var text = element is Label label ? label.Text : element is Button button ? "[" + mark + button.Text?.Trim() + "]"
                    : element is Image image && number > 0 ? "[" + mark + ((image.Source as FileImageSource)?.File ?? "image") + "]"
                    : element is ImageButton imageButton ? "[" + mark + ((imageButton.Source as FileImageSource)?.File ?? "image button") + "]"
                    : element is InputView input ? "\"" + input.Text + "\"" : element is Switch toggle ? (toggle.IsToggled ? "on" : "off")
                    : element is CheckBox box ? (box.IsChecked ? "[x]" : "[ ]") : number > 0 ? "[" + mark.Trim() + "]" : null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    texts.Add(text.Replace("\r", "").Replace("\n", " / ").Trim());
                }
                foreach (var child in Host.ChildrenOf(element))
                {
                    Walk(child);
                }
            }
            Walk(cell);
            return texts.Count == 0 ? "(empty)" : string.Join(" | ", texts);
        }

        // The buttons and tappable views of a list row, in screen order.
        public static List<Element> RowTappables(Element cell)
        {
            var found = new List<Element>();
            void Walk(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                if (element is Button || element is ImageButton || element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    found.Add(element);
                }
                foreach (var child in Host.ChildrenOf(element))
                {
                    Walk(child);
                }
            }
            Walk(cell);
            return found;
        }

        private static string Placeholder(InputView input) => string.IsNullOrEmpty(input.Placeholder) ? "" : " (" + input.Placeholder + ")";

        private static string Shorten(string text)
        {
            text = (text ?? "").Replace("\r", "").Replace("\n", " ");
            return text.Length > 60 ? text.Substring(0, 60) + "..." : text;
        }

        // The field's name, and the StyleId where the app gave one of its own ("ID1Entry/1", "edittext_dyn_labelandedit/ODOMETER":
        // views made from one template share their field names, the StyleId tells them apart).
        private static string NameOf(Element element, Dictionary<Element, string> names)
        {
            names.TryGetValue(element, out var field);
            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(element.StyleId) || field == element.StyleId)
            {
                return string.IsNullOrEmpty(field) ? element.StyleId : field;
            }
            return field + "/" + element.StyleId;
        }

        // Either name, or both as shown.
        private static bool IsNamed(Element element, Dictionary<Element, string> names, string name)
        {
            names.TryGetValue(element, out var field);
            return string.Equals(field, name, StringComparison.OrdinalIgnoreCase) || string.Equals(element.StyleId, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(NameOf(element, names), name, StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
            AddNames(page, names);
            // signature pads the app makes without a name are "signature1", "signature2"... in screen order
            var pads = Visible(page, names).OfType<SignaturePad.Forms.SignaturePadView>().Where(p => !names.ContainsKey(p) && string.IsNullOrEmpty(p.StyleId)).ToList();
            for (var i = 0; i < pads.Count; i++)
            {
                names[pads[i]] = "signature" + (i + 1);
            }
            return names;
        }

        // The fields that hold the views of a page or of a view of the app's own (its x:Name fields and those its code
        // declares) name them; the first name found stays.
        private static void AddNames(Element owner, Dictionary<Element, string> names)
        {
            for (var type = owner.GetType(); type != null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element element && element != owner && !names.ContainsKey(element))
                    {
                        // an auto-property's field is named after the property
                        names[element] = field.Name.StartsWith("<") ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
                    }
                }
            }
        }
    }
}
