// Stand-in for Xamarin.Forms Element, NavigableElement, VisualElement and View (Xamarin.Forms.Core): the element
// tree (Parent, logical children, BindingContext inherited down the tree, x:Name scopes), visibility, sizes
// (-1 until the host lays the page out), styles, resources, focus and gesture recognizers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class Element : BindableObject
    {
        Element parent;
        IList<Effect> effects;
        internal Dictionary<string, object> NameScope;

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                parent = value;
                // Setting Parent to null keeps the old inherited BindingContext in this stub,
                // unlike Xamarin.Forms, which resets it to null. No parent resources are merged
                // here either, while Xamarin.Forms merges the new parent's resources into the
                // element.
                if (value != null) SetInheritedBindingContext(this, value.BindingContext);
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
            }
        }

        public string StyleId { get; set; }
        public string ClassId { get; set; }
        public string AutomationId { get; set; }

        public IList<Effect> Effects => effects ?? (effects = new EffectCollection(this));

        /// <summary>
        /// With no name scope on this element or any ancestor, this stub gives null, unlike
        /// Xamarin.Forms, which throws InvalidOperationException.
        /// </summary>
        public object FindByName(string name)
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                if (element.NameScope != null)
                    return element.NameScope.TryGetValue(name, out var found) ? found : null;
            }
            return null;
        }

        protected virtual void OnParentSet()
        {
        }

        /// <summary>
        /// This stub raises no ChildAdded or DescendantAdded event, unlike Xamarin.Forms, which
        /// raises both after setting the child's parent.
        /// </summary>
        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
        }

        /// <summary>
        /// Likewise, no ChildRemoved or DescendantRemoved event is raised here.
        /// </summary>
        protected virtual void OnChildRemoved(Element child)
        {
            if (child.Parent == this) child.Parent = null;
        }

        internal void AddLogicalChild(Element child) => OnChildAdded(child);
        internal void RemoveLogicalChild(Element child) => OnChildRemoved(child);

        // the children that inherit this element's BindingContext
        internal virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildren.ToList())
                SetInheritedBindingContext(child, BindingContext);
            base.OnBindingContextChanged();
        }

        sealed class EffectCollection : Collection<Effect>
        {
            readonly Element owner;
            public EffectCollection(Element owner) => this.owner = owner;

            /// <summary>
            /// This stub attaches each effect as soon as it is added. Xamarin.Forms attaches
            /// effects only once the element has a platform renderer, and resolves routing effects
            /// to platform effects by their id.
            /// </summary>
            protected override void InsertItem(int index, Effect item)
            {
                base.InsertItem(index, item);
                item.Attach(owner);
            }

            protected override void RemoveItem(int index)
            {
                this[index].Detach();
                base.RemoveItem(index);
            }
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    public abstract class NavigableElement : Element
    {
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(NavigableElement), null,
            propertyChanged: (bindable, oldValue, newValue) => ((NavigableElement)bindable).StyleChanged((Style)oldValue, (Style)newValue));

        NavigationProxy navigation;

        public Style Style
        {
            get => (Style)GetValue(StyleProperty);
            set => SetValue(StyleProperty, value);
        }

        public INavigation Navigation => NavigationProxy;

        internal NavigationProxy NavigationProxy => navigation ?? (navigation = new NavigationProxy(this));

        void StyleChanged(Style oldStyle, Style newStyle)
        {
            oldStyle?.UnApply(this);
            newStyle?.Apply(this);
        }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused)
        {
            VisualElement = visualElement;
            IsFocused = isFocused;
        }

        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class VisualElement : NavigableElement
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty XProperty = BindableProperty.Create(nameof(X), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty YProperty = BindableProperty.Create(nameof(Y), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);

        ResourceDictionary resources;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public double X => (double)GetValue(XProperty);
        public double Y => (double)GetValue(YProperty);
        public double Width => (double)GetValue(WidthProperty);
        public double Height => (double)GetValue(HeightProperty);
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);
        public bool IsFocused => (bool)GetValue(IsFocusedProperty);

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        internal bool HasResources => resources != null;

        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;
        public event EventHandler SizeChanged;

        static VisualElement focusedElement;

        /// <summary>
        /// Here the element is focused at once when it is enabled and visible, and one focused
        /// element is tracked for the whole process. Xamarin.Forms instead asks the platform
        /// renderer and returns false when none is attached.
        /// </summary>
        public bool Focus()
        {
            if (IsFocused) return true;
            if (!IsEnabled || !IsVisible) return false;
            focusedElement?.Unfocus();
            focusedElement = this;
            SetValue(IsFocusedProperty, true);
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused) return;
            if (focusedElement == this) focusedElement = null;
            SetValue(IsFocusedProperty, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        // the host's layout gives the element its place; size changes reach OnSizeAllocated and SizeChanged
        public void Layout(Rectangle bounds)
        {
            bool sizeChanged = bounds.Width != Width || bounds.Height != Height;
            SetValue(XProperty, bounds.X);
            SetValue(YProperty, bounds.Y);
            SetValue(WidthProperty, bounds.Width);
            SetValue(HeightProperty, bounds.Height);
            if (sizeChanged) SizeAllocated(bounds.Width, bounds.Height);
        }

        void SizeAllocated(double width, double height)
        {
            OnSizeAllocated(width, height);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            LayoutEngine.PropertyChanged(this, propertyName);
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        ElementCollection<IGestureRecognizer> gestureRecognizers;

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

        public IList<IGestureRecognizer> GestureRecognizers => gestureRecognizers ?? (gestureRecognizers = new ElementCollection<IGestureRecognizer>(this));

        internal override IEnumerable<Element> LogicalChildren =>
            gestureRecognizers == null ? base.LogicalChildren : base.LogicalChildren.Concat(gestureRecognizers.OfType<Element>());
    }

    // A child collection that makes its owner the parent of each item (items that are Elements).
    public class ElementCollection<T> : ObservableCollection<T>
    {
        readonly Element owner;

        public ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (item is Element element) owner.AddLogicalChild(element);
        }

        protected override void SetItem(int index, T item)
        {
            if (this[index] is Element old) owner.RemoveLogicalChild(old);
            base.SetItem(index, item);
            if (item is Element element) owner.AddLogicalChild(element);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index] as Element;
            base.RemoveItem(index);
            if (old != null) owner.RemoveLogicalChild(old);
        }

        protected override void ClearItems()
        {
            var old = this.OfType<Element>().ToList();
            base.ClearItems();
            foreach (var element in old) owner.RemoveLogicalChild(element);
        }
    }

    /// <summary>
    /// Effect is a concrete class in this stub, with empty OnAttached and OnDetached methods. In
    /// Xamarin.Forms the class and both methods are abstract.
    /// </summary>
    public class Effect
    {
        public Element Element { get; private set; }
        public string ResolveId { get; }
        public bool IsAttached => Element != null;

        internal Effect()
        {
        }

        internal Effect(string resolveId)
        {
            ResolveId = resolveId;
        }

        internal void Attach(Element element)
        {
            Element = element;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetached();
            Element = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetached()
        {
        }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId) : base(effectId)
        {
        }
    }

    public interface IGestureRecognizer
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);

        public System.Windows.Input.ICommand Command { get => (System.Windows.Input.ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }

        public event EventHandler Tapped;

        // raised when the host taps the view that holds this recognizer
        public void SendTapped(View sender)
        {
            var command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }
}
