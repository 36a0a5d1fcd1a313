/*
 * Builds the visual layout for one row of this page's list. The row is a two-row grid: the first
 * row shows the item name and an editable quantity next to the expected quantity, and the second
 * shows the barcode and an editable weight next to the expected weight. Below the grid is a thin
 * black divider, and the whole row is wrapped in a ViewCell. Every binding path is resolved
 * against the cell's binding context. The second-row weight controls show only when that context's
 * captureweight value is true, and both entries report focus to the page's Entry_Focused handler.
 */
using Xamarin.Forms;

namespace CalvoVia.Views
{
    public partial class HCListPage : JMBasePage
    {
        /// <summary>
        /// Builds a fresh ViewCell and its controls on every call, typed as object. No instance is
        /// shared, so each returned cell binds independently.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Both rows split the height equally. The fixed columns take 35 + 50 + 8 + 35 = 128
            // units, and the star column gets the rest, so a 360-unit-wide row leaves 232 for the
            // name and barcode.
            Grid grid = new Grid
            {
                RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) },
                        new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                    },
                ColumnDefinitions =
                    {
                        // Item name item label
                        new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) },
                        // Qty label
                        new ColumnDefinition { Width = new GridLength(35) },
                        // Qty entry box
                        new ColumnDefinition { Width = new GridLength(50) },
                        // slash label
                        new ColumnDefinition { Width = new GridLength(8) },
                        // Qty required label
                        new ColumnDefinition { Width = new GridLength(35) },

                    },
                RowSpacing = 0,
            };

            var nameLabel = new Label
            {
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            nameLabel.SetBinding(Label.TextProperty, "name");
            // Children.Add(view, left, top) takes the column index first, so this puts the name in
            // column 0, row 0.
            grid.Children.Add(nameLabel, 0, 0);

            grid.Children.Add(new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
                Text = "qty"
            }, 1, 0);

            var qtyEntryCell = new Entry
            {
                Placeholder = "Qty",
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Start,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
            };

            // Both entries use the same focus handler, so it has to work out from its sender which
            // field is being edited.
            qtyEntryCell.Focused += this.Entry_Focused;
            // The binding is OneWay, so typing into this box does not write back to actual.qty.
            // The value shown is refreshed only when the bound data changes.
            qtyEntryCell.SetBinding(Entry.TextProperty, "actual.qty", BindingMode.OneWay);

            // Column 2 is the 50-unit column, the widest fixed one, sized for the editable
            // quantity.
            grid.Children.Add(qtyEntryCell, 2, 0);

            grid.Children.Add(new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
                Text = "/"
            }, 3, 0);

            var expectedQtyLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            expectedQtyLabel.SetBinding(Label.TextProperty, "expected.qty", BindingMode.OneWay);
            grid.Children.Add(expectedQtyLabel, 4, 0);

            var barcodeLabel = new Label
            {
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            barcodeLabel.SetBinding(Label.TextProperty, "barcode");
            grid.Children.Add(barcodeLabel, 0, 1);

            var uomLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["ColourListItemText"]
            };
            uomLabel.SetBinding(Label.TextProperty, "uom");
            // The uom label is hidden whenever captureweight is false, so captureweight must be a
            // value that IsVisible can bind to as a boolean.
            uomLabel.SetBinding(Label.IsVisibleProperty, "captureweight");
            grid.Children.Add(uomLabel, 1, 1);

            var weightEntryCell = new Entry
            {
                Placeholder = "Wgt",
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.End,
                TextColor=Color.Black,
                VerticalOptions = LayoutOptions.Start,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
            };

            weightEntryCell.Focused += this.Entry_Focused;
            // Like the quantity entry, this is OneWay, so an edited weight is not pushed back into
            // actual.weight by the binding.
            weightEntryCell.SetBinding(Entry.TextProperty, "actual.weight", BindingMode.OneWay);
            // Label.IsVisibleProperty is the IsVisible property that Label inherits from
            // VisualElement, which Entry also inherits from. Binding it on an Entry therefore
            // toggles the entry's own visibility.
            weightEntryCell.SetBinding(Label.IsVisibleProperty, "captureweight");

            grid.Children.Add(weightEntryCell, 2, 1);

            var weightSlashLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
                Text = "/"
            };
            weightSlashLabel.SetBinding(Label.IsVisibleProperty, "captureweight");
            // The slash and the expected weight beside it use the same captureweight binding, so
            // the whole weight group appears or disappears together.
            grid.Children.Add(weightSlashLabel, 3, 1);

            var expectedWeightLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color)Application.Current.Resources["ColourListItemText"],
            };
            expectedWeightLabel.SetBinding(Label.TextProperty, "expected.weight", BindingMode.OneWay);
            expectedWeightLabel.SetBinding(Label.IsVisibleProperty, "captureweight");
            grid.Children.Add(expectedWeightLabel, 4, 1);

            // The StackLayout places the grid above a BoxView 1 unit high that fills the width,
            // which draws the separator line under each row.
            return new ViewCell
            {
                View = new StackLayout
                {
                    Children = {
                        grid,
                        new BoxView
                        {
                            HeightRequest = 1d,
                            BackgroundColor = Color.Black,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        }
                    }
                }
            };
        }
    }
}
