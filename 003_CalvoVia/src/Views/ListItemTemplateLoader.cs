/*
 * Builds the row view in code from bindings alone, with no values, so one template serves every
 * row and each label takes its text and colours from whichever item is its binding context. Each
 * line's visibility is bound to a flag on the item, so a hidden line leaves no gap in the row.
 * CreateLabel gives all five labels the same size and word wrapping and varies only position,
 * weight and alignment.
 */
using Xamarin.Forms;
using CalvoVia.ViewModels;

namespace CalvoVia.Views
{
    // builds the cell of one SharedListPage row, bound to a ListItem_ThingType1: line 1 top left/right, line 2 middle
    // left/right, line 3 the text (a group header shows only its text), each with its colours; the row takes the
    // item's cell colour (selected or not) and items end with a separator line
    public class ListItemTemplateLoader
    {
        // the page whose list shows the rows
        public SharedListPage root;

        /// <summary>
        /// Each call returns a new ViewCell; its bindings resolve once the list gives the cell a
        /// row's item as its context.
        /// </summary>
        public object LoadDataTemplate()
        {
            var viewCell = new ViewCell();

            var line1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            // The left label expands from the start and the right one toward the end, which puts
            // them at opposite sides of the line.
            line1.Children.Add(CreateLabel(LayoutOptions.StartAndExpand, FontAttributes.Bold, TextAlignment.Start,
                nameof(ListItem_ThingType1.TopLeft), nameof(ListItem_ThingType1.TopLeftFGColour), nameof(ListItem_ThingType1.TopLeftBGColour)));
            line1.Children.Add(CreateLabel(LayoutOptions.EndAndExpand, FontAttributes.Bold, TextAlignment.End,
                nameof(ListItem_ThingType1.TopRight), nameof(ListItem_ThingType1.TopRightFGColour), nameof(ListItem_ThingType1.TopRightBGColour)));
            // HasLine1 hides the whole line, so an item with no top text shows no empty row.
            line1.SetBinding(VisualElement.IsVisibleProperty, nameof(ListItem_ThingType1.HasLine1));

            var line2 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            // Middle left is the only side label not drawn bold.
            line2.Children.Add(CreateLabel(LayoutOptions.StartAndExpand, FontAttributes.None, TextAlignment.Start,
                nameof(ListItem_ThingType1.MiddleLeft), nameof(ListItem_ThingType1.MiddleLeftFGColour), nameof(ListItem_ThingType1.MiddleLeftBGColour)));
            line2.Children.Add(CreateLabel(LayoutOptions.EndAndExpand, FontAttributes.Bold, TextAlignment.End,
                nameof(ListItem_ThingType1.MiddleRight), nameof(ListItem_ThingType1.MiddleRightFGColour), nameof(ListItem_ThingType1.MiddleRightBGColour)));
            line2.SetBinding(VisualElement.IsVisibleProperty, nameof(ListItem_ThingType1.HasLine2));

            var line3 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            // Fill lets the text take the full width and wrap across it.
            line3.Children.Add(CreateLabel(LayoutOptions.Fill, FontAttributes.None, TextAlignment.Start,
                nameof(ListItem_ThingType1.Text), nameof(ListItem_ThingType1.TextFGColour), nameof(ListItem_ThingType1.TextBGColour)));
            line3.SetBinding(VisualElement.IsVisibleProperty, nameof(ListItem_ThingType1.HasLine3));

            // The 16 on each side insets the text from the row's edges, and the 48 minimum height
            // request keeps a row with one short line from shrinking below that.
            var lines = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(16, 0, 16, 0),
                Spacing = 0,
                MinimumHeightRequest = 48d
            };
            lines.Children.Add(line1);
            lines.Children.Add(line2);
            lines.Children.Add(line3);
            // The cell colour is bound on the lines' stack, not on the container, so the separator
            // below keeps its own black.
            lines.SetBinding(VisualElement.BackgroundColorProperty, nameof(ListItem_ThingType1.OverrideCellColor));

            var separator = new BoxView
            {
                HeightRequest = 1d,
                BackgroundColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Rows that are not items, such as group headers, drop the line entirely rather than
            // showing a blank one.
            separator.SetBinding(VisualElement.IsVisibleProperty, nameof(ListItem_ThingType1.IsItem));

            var container = new StackLayout
            {
                BackgroundColor = Color.Transparent
            };
            container.Children.Add(lines);
            container.Children.Add(separator);

            viewCell.View = container;
            return viewCell;
        }

        private static Label CreateLabel(LayoutOptions horizontalOptions, FontAttributes fontAttributes, TextAlignment textAlignment,
            string textPath, string fgColourPath, string bgColourPath)
        {
            var label = new Label
            {
                HorizontalOptions = horizontalOptions,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = fontAttributes,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = textAlignment
            };
            // Paths are plain names resolved against the row's item at run time; callers pass them
            // with nameof so they stay tied to ListItem_ThingType1's properties.
            label.SetBinding(Label.TextProperty, textPath);
            label.SetBinding(Label.TextColorProperty, fgColourPath);
            // The background is bound per label, so a label's colour can differ from the cell
            // colour behind it.
            label.SetBinding(VisualElement.BackgroundColorProperty, bgColourPath);
            return label;
        }
    }
}
