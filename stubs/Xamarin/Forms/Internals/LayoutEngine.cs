// Part of the Xamarin.Forms stand-in: the layout pass. Nothing is drawn, but once the host gives the window a
// size, the page on screen and its elements get places and sizes (Width/Height stay -1 before), so that
// SizeChanged, OnSizeAllocated and Layout.LayoutChanged happen as the pages expect. Text is measured with a
// fixed width per character.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms.Internals
{
    static class LayoutEngine
    {
        const double CharWidth = 0.55;   // of the font size
        const double LineHeight = 1.2;   // of the font size

        static readonly HashSet<string> neutral = new HashSet<string>
        {
            "X", "Y", "Width", "Height", "IsFocused", "BindingContext", "Parent", "Style", "Navigation", "ActualWidth", "ActualHeight"
        };

        static readonly object gate = new object();
        static Size? window;
        static bool pending;

        public static Size? WindowSize => window;

        public static void SetWindowSize(double width, double height)
        {
            window = new Size(width, height);
            Invalidate();
        }

        public static void Reset()
        {
            window = null;
            pending = false;
        }

        public static void PropertyChanged(VisualElement element, string propertyName)
        {
            if (window == null || propertyName == null || neutral.Contains(propertyName)) return;
            Invalidate();
        }

        public static void Invalidate()
        {
            if (window == null) return;
            lock (gate)
            {
                if (pending) return;
                pending = true;
            }
            UiLoop.Post(Pass);
        }

        static void Pass()
        {
            lock (gate) pending = false;
            var size = window;
            var shown = PageVisibility.Shown;
            if (size == null || shown.Count == 0) return;
            Arrange(shown[0], new Rectangle(0, 0, size.Value.Width, size.Value.Height));
        }

        static void Arrange(VisualElement element, Rectangle bounds)
        {
            element.Layout(bounds);
            var inner = new Rectangle(0, 0, bounds.Width, bounds.Height);
            switch (element)
            {
                case NavigationPage navigation:
                    if (navigation.CurrentPage != null) Arrange(navigation.CurrentPage, inner);
                    break;
                case ContentPage page:
                    if (page.Content != null) Place(page.Content, Deflate(inner, page.Padding));
                    break;
                case Layout layout:
                    ArrangeLayout(layout, Deflate(inner, layout.Padding));
                    break;
                case ListView list:
                    ArrangeRows(list, inner.Width);
                    break;
            }
        }

        static void ArrangeLayout(Layout layout, Rectangle inner)
        {
            var children = layout.Children.OfType<View>().ToList();
            var before = children.Select(c => c.Bounds).ToList();
            switch (layout)
            {
                case StackLayout stack:
                    ArrangeStack(stack, children.Where(c => c.IsVisible).ToList(), inner);
                    break;
                case Grid grid:
                    ArrangeGrid(grid, children.Where(c => c.IsVisible).ToList(), inner);
                    break;
                case AbsoluteLayout absolute:
                    foreach (var child in children.Where(c => c.IsVisible)) Arrange(child, AbsoluteBounds(child, inner));
                    break;
                case FlexLayout flex:
                    ArrangeFlow(flex, children.Where(c => c.IsVisible).ToList(), inner);
                    break;
                case ScrollView scroll:
                    foreach (var child in children.Where(c => c.IsVisible))
                    {
                        var margin = child.Margin;
                        bool vertical = scroll.Orientation != ScrollOrientation.Horizontal;
                        var measured = Measure(child, vertical ? inner.Width - margin.HorizontalThickness : double.PositiveInfinity,
                            vertical ? double.PositiveInfinity : inner.Height - margin.VerticalThickness);
                        var width = vertical ? inner.Width : Math.Max(inner.Width, measured.Width + margin.HorizontalThickness);
                        var height = vertical ? Math.Max(inner.Height, measured.Height + margin.VerticalThickness) : inner.Height;
                        Place(child, new Rectangle(inner.X, inner.Y, width, height));
                    }
                    break;
                default: // ContentView, Frame, and layouts of other kinds: each child over the whole area
                    foreach (var child in children.Where(c => c.IsVisible)) Place(child, inner);
                    break;
            }
            bool changed = false;
            for (int i = 0; i < children.Count; i++)
                if (children[i].Bounds != before[i]) changed = true;
            if (changed) layout.RaiseLayoutChanged();
        }

        static void ArrangeStack(StackLayout stack, List<View> children, Rectangle inner)
        {
            bool vertical = stack.Orientation == StackOrientation.Vertical;
            var lengths = children.Select(c =>
            {
                var m = c.Margin;
                var size = vertical ? Measure(c, inner.Width - m.HorizontalThickness, double.PositiveInfinity)
                                    : Measure(c, double.PositiveInfinity, inner.Height - m.VerticalThickness);
                return vertical ? size.Height + m.VerticalThickness : size.Width + m.HorizontalThickness;
            }).ToList();
            double total = lengths.Sum() + Math.Max(0, children.Count - 1) * stack.Spacing;
            double available = vertical ? inner.Height : inner.Width;
            var expanding = children.Where(c => (vertical ? c.VerticalOptions : c.HorizontalOptions).Expands).ToList();
            double share = available > total && expanding.Count > 0 ? (available - total) / expanding.Count : 0;
            double position = vertical ? inner.Y : inner.X;
            for (int i = 0; i < children.Count; i++)
            {
                var length = lengths[i] + (expanding.Contains(children[i]) ? share : 0);
                var slot = vertical ? new Rectangle(inner.X, position, inner.Width, length) : new Rectangle(position, inner.Y, length, inner.Height);
                Place(children[i], slot);
                position += length + stack.Spacing;
            }
        }

        static void ArrangeGrid(Grid grid, List<View> children, Rectangle inner)
        {
            var (widths, heights) = GridTracks(grid, children, inner.Width, inner.Height);
            foreach (var child in children)
            {
                int column = Math.Min(Grid.GetColumn(child), widths.Length - 1), row = Math.Min(Grid.GetRow(child), heights.Length - 1);
                int columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), widths.Length - column));
                int rowSpan = Math.Max(1, Math.Min(Grid.GetRowSpan(child), heights.Length - row));
                double x = inner.X + widths.Take(column).Sum() + column * grid.ColumnSpacing;
                double y = inner.Y + heights.Take(row).Sum() + row * grid.RowSpacing;
                double width = widths.Skip(column).Take(columnSpan).Sum() + (columnSpan - 1) * grid.ColumnSpacing;
                double height = heights.Skip(row).Take(rowSpan).Sum() + (rowSpan - 1) * grid.RowSpacing;
                Place(child, new Rectangle(x, y, width, height));
            }
            for (int i = 0; i < grid.ColumnDefinitions.Count && i < widths.Length; i++) grid.ColumnDefinitions[i].ActualWidth = widths[i];
            for (int i = 0; i < grid.RowDefinitions.Count && i < heights.Length; i++) grid.RowDefinitions[i].ActualHeight = heights[i];
        }

        // the widths of the grid's columns and the heights of its rows within the given space (infinite when measuring)
        static (double[] widths, double[] heights) GridTracks(Grid grid, List<View> children, double width, double height)
        {
            int columnCount = Math.Max(grid.ColumnDefinitions.Count, children.Select(c => Grid.GetColumn(c) + 1).DefaultIfEmpty(1).Max());
            int rowCount = Math.Max(grid.RowDefinitions.Count, children.Select(c => Grid.GetRow(c) + 1).DefaultIfEmpty(1).Max());
            var columns = Enumerable.Range(0, columnCount).Select(i => i < grid.ColumnDefinitions.Count ? grid.ColumnDefinitions[i].Width : GridLength.Star).ToArray();
            var rows = Enumerable.Range(0, rowCount).Select(i => i < grid.RowDefinitions.Count ? grid.RowDefinitions[i].Height : GridLength.Star).ToArray();

            var widths = Tracks(columns, width - Math.Max(0, columnCount - 1) * grid.ColumnSpacing, i =>
                children.Where(c => Grid.GetColumn(c) == i && Grid.GetColumnSpan(c) <= 1)
                        .Select(c => Measure(c, double.PositiveInfinity, double.PositiveInfinity).Width + c.Margin.HorizontalThickness).DefaultIfEmpty(0).Max());
            var heights = Tracks(rows, height - Math.Max(0, rowCount - 1) * grid.RowSpacing, i =>
                children.Where(c => Grid.GetRow(c) == i && Grid.GetRowSpan(c) <= 1)
                        .Select(c =>
                        {
                            int column = Math.Min(Grid.GetColumn(c), columnCount - 1);
                            return Measure(c, widths[column] - c.Margin.HorizontalThickness, double.PositiveInfinity).Height + c.Margin.VerticalThickness;
                        }).DefaultIfEmpty(0).Max());
            return (widths, heights);
        }

        static double[] Tracks(GridLength[] definitions, double available, Func<int, double> autoSize)
        {
            var sizes = new double[definitions.Length];
            double used = 0, stars = 0;
            for (int i = 0; i < definitions.Length; i++)
            {
                var definition = definitions[i];
                if (definition.IsAbsolute) sizes[i] = definition.Value;
                else if (definition.IsAuto || double.IsInfinity(available)) sizes[i] = autoSize(i);
                else stars += definition.Value;
                if (definition.IsAbsolute || definition.IsAuto || double.IsInfinity(available)) used += sizes[i];
            }
            if (stars > 0)
            {
                double left = Math.Max(0, available - used);
                for (int i = 0; i < definitions.Length; i++)
                    if (definitions[i].IsStar) sizes[i] = left * definitions[i].Value / stars;
            }
            return sizes;
        }

        static Rectangle AbsoluteBounds(View child, Rectangle inner)
        {
            var bounds = AbsoluteLayout.GetLayoutBounds(child);
            var flags = AbsoluteLayout.GetLayoutFlags(child);
            var measured = Measure(child, inner.Width, inner.Height);
            double width = bounds.Width < 0 ? measured.Width : flags.HasFlag(AbsoluteLayoutFlags.WidthProportional) ? bounds.Width * inner.Width : bounds.Width;
            double height = bounds.Height < 0 ? measured.Height : flags.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? bounds.Height * inner.Height : bounds.Height;
            double x = flags.HasFlag(AbsoluteLayoutFlags.XProportional) ? bounds.X * (inner.Width - width) : bounds.X;
            double y = flags.HasFlag(AbsoluteLayoutFlags.YProportional) ? bounds.Y * (inner.Height - height) : bounds.Y;
            return new Rectangle(inner.X + x, inner.Y + y, width, height);
        }

        /// <summary>
        /// FlexLayout is always laid out here as rows that fill from left to right, and only Wrap
        /// is read. Xamarin.Forms also honours Direction, JustifyContent, AlignItems and the flex
        /// properties set on each child.
        /// </summary>
        static void ArrangeFlow(FlexLayout flex, List<View> children, Rectangle inner)
        {
            double x = inner.X, y = inner.Y, rowHeight = 0;
            foreach (var child in children)
            {
                var size = Measure(child, inner.Width, double.PositiveInfinity);
                var width = size.Width + child.Margin.HorizontalThickness;
                var height = size.Height + child.Margin.VerticalThickness;
                if (flex.Wrap != FlexWrap.NoWrap && x > inner.X && x + width > inner.Right)
                {
                    x = inner.X;
                    y += rowHeight;
                    rowHeight = 0;
                }
                Place(child, new Rectangle(x, y, width, height));
                x += width;
                rowHeight = Math.Max(rowHeight, height);
            }
        }

        /// <summary>
        /// Rows are stacked from the top with no scroll offset, header, footer or group headers.
        /// </summary>
        static void ArrangeRows(ListView list, double width)
        {
            double y = 0;
            foreach (var cell in list.TemplatedItems)
            {
                // A cell that is not a ViewCell gets RowHeight or a fixed height, and nothing
                // inside it is laid out. Xamarin.Forms has the platform render and measure
                // TextCell, ImageCell and the other cell types.
                var view = (cell as ViewCell)?.View;
                double height = list.RowHeight > 0 && !list.HasUnevenRows ? list.RowHeight
                    : view != null ? Measure(view, width - view.Margin.HorizontalThickness, double.PositiveInfinity).Height + view.Margin.VerticalThickness
                    : 48;
                if (view != null && view.IsVisible) Place(view, new Rectangle(0, y, width, height));
                y += height;
            }
        }

        // puts a view in its slot: margins taken off, then filled or aligned by its LayoutOptions
        static void Place(View view, Rectangle slot)
        {
            var margin = view.Margin;
            var area = Deflate(slot, margin);
            var measured = Measure(view, area.Width, area.Height);
            double width = view.HorizontalOptions.Alignment == LayoutAlignment.Fill && view.WidthRequest < 0 ? area.Width : Math.Min(measured.Width, area.Width);
            double height = view.VerticalOptions.Alignment == LayoutAlignment.Fill && view.HeightRequest < 0 ? area.Height : Math.Min(measured.Height, area.Height);
            double x = Align(view.HorizontalOptions.Alignment, area.X, area.Width, width);
            double y = Align(view.VerticalOptions.Alignment, area.Y, area.Height, height);
            Arrange(view, new Rectangle(x, y, Math.Max(0, width), Math.Max(0, height)));
        }

        static double Align(LayoutAlignment alignment, double start, double available, double length)
        {
            switch (alignment)
            {
                case LayoutAlignment.Center: return start + (available - length) / 2;
                case LayoutAlignment.End: return start + available - length;
                default: return start;
            }
        }

        static Rectangle Deflate(Rectangle r, Thickness t) =>
            new Rectangle(r.X + t.Left, r.Y + t.Top, Math.Max(0, r.Width - t.HorizontalThickness), Math.Max(0, r.Height - t.VerticalThickness));

        // the size a view asks for within the given space (margins not included)
        public static Size Measure(View view, double widthConstraint, double heightConstraint)
        {
            if (!view.IsVisible) return Size.Zero;
            var natural = Natural(view, view.WidthRequest >= 0 ? view.WidthRequest : widthConstraint, heightConstraint);
            double width = view.WidthRequest >= 0 ? view.WidthRequest : natural.Width;
            double height = view.HeightRequest >= 0 ? view.HeightRequest : natural.Height;
            if (view.MinimumWidthRequest >= 0) width = Math.Max(width, view.MinimumWidthRequest);
            if (view.MinimumHeightRequest >= 0) height = Math.Max(height, view.MinimumHeightRequest);
            return new Size(width, height);
        }

        /// <summary>
        /// Controls are sized here from their text length and fixed extents, unlike Xamarin.Forms,
        /// which asks each platform renderer to measure them.
        /// </summary>
        static Size Natural(View view, double widthConstraint, double heightConstraint)
        {
            switch (view)
            {
                case Label label:
                    return Text(label.Text, label.FontSize, widthConstraint, label.LineBreakMode == LineBreakMode.WordWrap || label.LineBreakMode == LineBreakMode.CharacterWrap);
                case Button button:
                {
                    var text = Text(button.Text, button.FontSize, double.PositiveInfinity, false);
                    return new Size(text.Width + 32, Math.Max(48, text.Height + 24));
                }
                case Entry entry:
                    return Field(string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text, entry.FontSize, widthConstraint, 1);
                case Editor editor:
                    return Field(editor.Text, editor.FontSize, widthConstraint, 3);
                case Picker picker:
                    return Field(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.Title, picker.FontSize, widthConstraint, 1);
                // A TimePicker is measured as a fixed five-character time, whatever its Time and
                // Format.
                case TimePicker timePicker:
                    return Field("00:00", timePicker.FontSize, widthConstraint, 1);
                case Switch _:
                    return new Size(52, 32);
                case CheckBox _:
                    return new Size(32, 32);
                // Images get a fixed size here whatever their Source, unlike Xamarin.Forms, which
                // measures the loaded picture.
                case Image _:
                case ImageButton _:
                    return new Size(32, 32);
                case StackLayout stack:
                    return MeasureStack(stack, widthConstraint, heightConstraint);
                case Grid grid:
                {
                    var padding = grid.Padding;
                    var children = grid.Children.Where(c => c.IsVisible).ToList();
                    var (widths, heights) = GridTracks(grid, children, widthConstraint - padding.HorizontalThickness, double.PositiveInfinity);
                    double width = double.IsInfinity(widthConstraint)
                        ? widths.Sum() + Math.Max(0, widths.Length - 1) * grid.ColumnSpacing + padding.HorizontalThickness
                        : widthConstraint;
                    return new Size(width, heights.Sum() + Math.Max(0, heights.Length - 1) * grid.RowSpacing + padding.VerticalThickness);
                }
                case Layout layout:
                {
                    var padding = layout.Padding;
                    double width = 0, height = 0;
                    foreach (var child in layout.Children.OfType<View>().Where(c => c.IsVisible))
                    {
                        var margin = child.Margin;
                        var size = Measure(child, widthConstraint - padding.HorizontalThickness - margin.HorizontalThickness, double.PositiveInfinity);
                        if (layout is FlexLayout)
                        {
                            width += size.Width + margin.HorizontalThickness;
                            height = Math.Max(height, size.Height + margin.VerticalThickness);
                        }
                        else
                        {
                            width = Math.Max(width, size.Width + margin.HorizontalThickness);
                            height = Math.Max(height, size.Height + margin.VerticalThickness);
                        }
                    }
                    if (layout is FlexLayout && !double.IsInfinity(widthConstraint) && width > widthConstraint)
                    {
                        height *= Math.Ceiling(width / Math.Max(1, widthConstraint));
                        width = widthConstraint;
                    }
                    return new Size(width + padding.HorizontalThickness, height + padding.VerticalThickness);
                }
                // Any other kind of view gets a fixed size here instead of a measured one.
                default:
                    return new Size(40, 40);
            }
        }

        static Size MeasureStack(StackLayout stack, double widthConstraint, double heightConstraint)
        {
            var padding = stack.Padding;
            var children = stack.Children.Where(c => c.IsVisible).ToList();
            bool vertical = stack.Orientation == StackOrientation.Vertical;
            double along = 0, across = 0;
            foreach (var child in children)
            {
                var margin = child.Margin;
                var size = vertical ? Measure(child, widthConstraint - padding.HorizontalThickness - margin.HorizontalThickness, double.PositiveInfinity)
                                    : Measure(child, double.PositiveInfinity, heightConstraint - padding.VerticalThickness - margin.VerticalThickness);
                along += vertical ? size.Height + margin.VerticalThickness : size.Width + margin.HorizontalThickness;
                across = Math.Max(across, vertical ? size.Width + margin.HorizontalThickness : size.Height + margin.VerticalThickness);
            }
            along += Math.Max(0, children.Count - 1) * stack.Spacing;
            return vertical ? new Size(across + padding.HorizontalThickness, along + padding.VerticalThickness)
                            : new Size(along + padding.HorizontalThickness, across + padding.VerticalThickness);
        }

        static Size Text(string text, double fontSize, double widthConstraint, bool wrap)
        {
            double lineHeight = Math.Ceiling(fontSize * LineHeight);
            var lines = (text ?? "").Split('\n');
            double longest = lines.Max(l => l.Length) * fontSize * CharWidth;
            int count = lines.Length;
            if (wrap && !double.IsInfinity(widthConstraint) && widthConstraint > 0 && longest > widthConstraint)
            {
                count = lines.Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * fontSize * CharWidth / widthConstraint)));
                longest = widthConstraint;
            }
            return new Size(Math.Ceiling(longest), count * lineHeight);
        }

        static Size Field(string text, double fontSize, double widthConstraint, int lines)
        {
            var size = Text(text, fontSize, double.PositiveInfinity, false);
            double width = Math.Max(size.Width, 40) + 16;
            if (!double.IsInfinity(widthConstraint)) width = Math.Min(width, widthConstraint);
            return new Size(width, lines * Math.Ceiling(fontSize * LineHeight) + 24);
        }
    }
}
