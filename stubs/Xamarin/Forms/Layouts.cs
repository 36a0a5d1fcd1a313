// Stand-in for the Xamarin.Forms layouts (Xamarin.Forms.Core): Layout, Layout<T>, StackLayout, Grid (rows,
// columns, attached Row/Column/spans), AbsoluteLayout (attached bounds and flags), FlexLayout, ContentView,
// Frame and ScrollView. Children get this layout as Parent; the places come from the layout pass.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness),
            defaultValueCreator: bindable => bindable is Frame ? new Thickness(20) : default(Thickness));
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }

        /// <summary>
        /// Each read gives a new list built from the current children, so a list already taken does
        /// not see later adds or removes. In Xamarin.Forms this is a live read-only view of the
        /// layout's child collection.
        /// </summary>
        public IReadOnlyList<Element> Children => InternalChildren.ToList();

        internal virtual IEnumerable<Element> InternalChildren => Enumerable.Empty<Element>();

        internal override IEnumerable<Element> LogicalChildren => InternalChildren.Concat(base.LogicalChildren);

        public event EventHandler LayoutChanged;

        internal void RaiseLayoutChanged() => LayoutChanged?.Invoke(this, EventArgs.Empty);

        public void ForceLayout() => LayoutEngine.Invalidate();
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        readonly ElementCollection<T> children;

        protected Layout()
        {
            children = CreateChildren();
            children.CollectionChanged += (sender, e) => LayoutEngine.Invalidate();
        }

        internal virtual ElementCollection<T> CreateChildren() => new ElementCollection<T>(this);

        public new IList<T> Children => children;

        internal override IEnumerable<Element> InternalChildren => children;
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);

        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    public sealed class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);

        public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
        public double ActualHeight { get; internal set; } = -1;
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);

        public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
        public double ActualWidth { get; internal set; } = -1;
    }

    public class DefinitionCollection<T> : ObservableCollection<T> where T : BindableObject
    {
    }

    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
    }

    public interface IGridList<T> : IList<T> where T : View
    {
        void Add(View view, int left, int top);
        void Add(View view, int left, int right, int top, int bottom);
        void AddHorizontal(View view);
        void AddVertical(View view);
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0, propertyChanged: ChildPlaceChanged);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0, propertyChanged: ChildPlaceChanged);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1, propertyChanged: ChildPlaceChanged);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1, propertyChanged: ChildPlaceChanged);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
            propertyChanged: DefinitionsChanged, defaultValueCreator: bindable => Watched(new RowDefinitionCollection()));
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
            propertyChanged: DefinitionsChanged, defaultValueCreator: bindable => Watched(new ColumnDefinitionCollection()));

        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
        public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }

        public new IGridList<View> Children => (IGridList<View>)base.Children;

        internal override ElementCollection<View> CreateChildren() => new GridChildren(this);

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        static void ChildPlaceChanged(BindableObject bindable, object oldValue, object newValue) => LayoutEngine.Invalidate();
        static void DefinitionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is System.Collections.Specialized.INotifyCollectionChanged collection) Watched(collection);
            LayoutEngine.Invalidate();
        }

        static T Watched<T>(T collection) where T : System.Collections.Specialized.INotifyCollectionChanged
        {
            collection.CollectionChanged += (sender, e) => LayoutEngine.Invalidate();
            return collection;
        }

        sealed class GridChildren : ElementCollection<View>, IGridList<View>
        {
            readonly Grid grid;

            public GridChildren(Grid grid) : base(grid)
            {
                this.grid = grid;
            }

            public void Add(View view, int left, int top) => Add(view, left, left + 1, top, top + 1);

            public void Add(View view, int left, int right, int top, int bottom)
            {
                if (left < 0 || top < 0 || left >= right || top >= bottom) throw new ArgumentOutOfRangeException();
                SetRow(view, top);
                SetColumn(view, left);
                SetRowSpan(view, bottom - top);
                SetColumnSpan(view, right - left);
                Add(view);
            }

            /// <summary>
            /// For example, children at column 0 with span 2 and at column 3 with span 1 put the
            /// new view in column max(2, 4) = 4; an empty grid gives column 0. The view always gets
            /// row 0 and a row span of 1 here, while Xamarin.Forms makes it span every row in use,
            /// at least one.
            /// </summary>
            public void AddHorizontal(View view)
            {
                int column = this.Select(c => GetColumn(c) + GetColumnSpan(c)).DefaultIfEmpty(0).Max();
                Add(view, column, 0);
            }

            /// <summary>
            /// As with AddHorizontal, this stub puts the view in column 0 with a column span of 1,
            /// while Xamarin.Forms makes it span every column in use.
            /// </summary>
            public void AddVertical(View view)
            {
                int row = this.Select(c => GetRow(c) + GetRowSpan(c)).DefaultIfEmpty(0).Max();
                Add(view, 0, row);
            }
        }
    }

    public class AbsoluteLayout : Layout<View>
    {
        public const double AutoSize = -1;

        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout),
            new Rectangle(0, 0, AutoSize, AutoSize), propertyChanged: (b, o, n) => LayoutEngine.Invalidate());
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout),
            AbsoluteLayoutFlags.None, propertyChanged: (b, o, n) => LayoutEngine.Invalidate());

        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
    }

    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum FlexWrap { NoWrap, Wrap, Reverse }

    /// <summary>
    /// Only Direction and Wrap exist in this stub, with the same defaults as Xamarin.Forms. The
    /// library's FlexLayout also has the justify and align properties and per-child attached
    /// properties such as Grow and Basis, which code built against this stub cannot use.
    /// </summary>
    public class FlexLayout : Layout<View>
    {
        public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(FlexDirection), typeof(FlexLayout), FlexDirection.Row);
        public static readonly BindableProperty WrapProperty = BindableProperty.Create(nameof(Wrap), typeof(FlexWrap), typeof(FlexLayout), FlexWrap.NoWrap);

        public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ContentView)bindable).ContentChanged((View)oldValue, (View)newValue));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override IEnumerable<Element> InternalChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };

        void ContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null) OnChildRemoved(oldValue);
            if (newValue != null) OnChildAdded(newValue);
            LayoutEngine.Invalidate();
        }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);

        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
    }

    public class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y)
        {
            ScrollX = x;
            ScrollY = y;
        }

        public double ScrollX { get; }
        public double ScrollY { get; }
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ScrollView)bindable).ContentChanged((View)oldValue, (View)newValue));
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);
        public static readonly BindableProperty ScrollXProperty = BindableProperty.Create(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double ScrollX => (double)GetValue(ScrollXProperty);
        public double ScrollY => (double)GetValue(ScrollYProperty);

        public event EventHandler<ScrolledEventArgs> Scrolled;

        internal override IEnumerable<Element> InternalChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };

        /// <summary>
        /// This stub ignores animated, sets ScrollX and ScrollY at once and raises Scrolled before
        /// returning an already completed task. Each value is clamped only below, at 0, with no
        /// upper limit from the content's size. In Xamarin.Forms the platform renderer does the
        /// scroll, keeps it within the scrollable range and completes the task when it is done.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            SetValue(ScrollXProperty, Math.Max(0, x));
            SetValue(ScrollYProperty, Math.Max(0, y));
            Scrolled?.Invoke(this, new ScrolledEventArgs(ScrollX, ScrollY));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The target is the element's top-left corner, summed from the X and Y of each element up
        /// to this view; negative offsets count as 0. For example, an element at Y 30 inside
        /// content at Y 10 gives y = 40. This stub ignores position, so there is no centring or end
        /// alignment. It also ignores animated. An element outside this view is not rejected; the
        /// sum simply runs up to the root. Xamarin.Forms throws ArgumentException for such an
        /// element.
        /// </summary>
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            double x = 0, y = 0;
            for (var e = element as VisualElement; e != null && e != this; e = e.Parent as VisualElement)
            {
                x += Math.Max(0, e.X);
                y += Math.Max(0, e.Y);
            }
            return ScrollToAsync(x, y, animated);
        }

        void ContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null) OnChildRemoved(oldValue);
            if (newValue != null) OnChildAdded(newValue);
            LayoutEngine.Invalidate();
        }
    }
}
