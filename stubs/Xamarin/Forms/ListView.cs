// Stand-in for Xamarin.Forms ListView, cells and DataTemplate (Xamarin.Forms.Core): one cell per item of
// ItemsSource, made from ItemTemplate and bound to its item, remade when the collection changes;
// ItemSelected/ItemTapped raised when the host taps a row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        readonly Func<object> loadTemplate;

        public DataTemplate(Func<object> loadTemplate)
        {
            this.loadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate));
        }

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type))
        {
        }

        public object CreateContent() => loadTemplate();
    }

    public abstract class Cell : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Height { get; set; } = -1;

        public event EventHandler Tapped;

        internal void SendTapped() => Tapped?.Invoke(this, EventArgs.Empty);
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get => view;
            set
            {
                if (view == value) return;
                if (view != null) OnChildRemoved(view);
                view = value;
                if (view != null) OnChildAdded(view);
                OnPropertyChanged();
                LayoutEngine.Invalidate();
            }
        }

        internal override IEnumerable<Element> LogicalChildren => view == null ? Enumerable.Empty<Element>() : new Element[] { view };
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    }

    public interface ITemplatedItemsList<TItem> : IReadOnlyList<TItem> where TItem : BindableObject
    {
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).ItemsSourceChanged((IEnumerable)oldValue, (IEnumerable)newValue));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).RebuildCells());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).SelectedItemChanged(newValue));
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(ListViewSelectionMode), typeof(ListView), ListViewSelectionMode.Single);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null);
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null);

        readonly CellList cells = new CellList();

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public ListViewSelectionMode SelectionMode { get => (ListViewSelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public Color SeparatorColor { get => (Color)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

        // the cells made for the items, in the items' order
        public ITemplatedItemsList<Cell> TemplatedItems => cells;

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren;

        // the host's user taps row 'index'
        public void NotifyRowTapped(int index)
        {
            var items = Items();
            if (index < 0 || index >= items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            var item = items[index];
            if (SelectionMode != ListViewSelectionMode.None)
                SelectedItem = item;
            if (index < cells.Count) cells[index].SendTapped();
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
        }

        List<object> Items() => ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList();

        void ItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= ItemsCollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += ItemsCollectionChanged;
            RebuildCells();
        }

        void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RebuildCells();

        /// <summary>
        /// Any change to ItemsSource or ItemTemplate, and any change event from an observed
        /// collection, throws away every cell and makes new ones for all items. Handlers and state
        /// on the old cells do not carry over. Xamarin.Forms' ListView keeps its existing cells and
        /// adds or removes only those for the changed items.
        /// </summary>
        void RebuildCells()
        {
            foreach (var old in cells)
            {
                old.Parent = null;
            }
            cells.Clear();
            var template = ItemTemplate;
            foreach (var item in Items())
            {
                Cell cell;
                var content = template?.CreateContent();
                // Template content that is a View gets wrapped in a new ViewCell here.
                // Xamarin.Forms requires the template to produce a Cell and fails with an invalid
                // cast otherwise. Content that is neither, or a missing template, gives a TextCell
                // showing the item's ToString().
                if (content is Cell made) cell = made;
                else if (content is View view) cell = new ViewCell { View = view };
                else cell = new TextCell { Text = item?.ToString() };
                cell.BindingContext = item;
                cell.Parent = this;
                cells.Add(cell);
            }
            if (SelectedItem != null && !Items().Contains(SelectedItem)) SelectedItem = null;
            LayoutEngine.Invalidate();
        }

        void SelectedItemChanged(object item)
        {
            int index = item == null ? -1 : Items().IndexOf(item);
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        sealed class CellList : List<Cell>, ITemplatedItemsList<Cell>
        {
        }
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(MenuItem), true);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public System.Windows.Input.ICommand Command { get => (System.Windows.Input.ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public event EventHandler Clicked;

        // the host's user chooses the item
        public void Activate()
        {
            // Activate here does not look at IsEnabled, and IsEnabled stays independent of the
            // command. Xamarin.Forms' MenuItem ties IsEnabled to the command's CanExecute.
            var command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItem()
        {
        }

        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            if (!string.IsNullOrEmpty(icon)) IconImageSource = icon;
            if (activated != null) Clicked += (sender, e) => activated();
            Order = order;
            Priority = priority;
        }

        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}
