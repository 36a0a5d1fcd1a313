/*
 * Builds the list page's row template in code and hides the page's loading indicator once the view
 * model reports that the list has loaded. The constructor loads the XAML, removes the navigation
 * bar and gives ListV its template. Each row binds to properties of a ListPageCellVM item and lays
 * out up to three text rows, each shown or hidden by that item. When the binding context is set,
 * the page gives its view model a command that stops and hides the activity indicator, so the view
 * model ends the loading state by executing ListLoadedCommand.
 */
using CalvoVia.ViewModels;
using SYREVIA.Core.Shared.Enums;
using SYREVIA.Core.Shared.Log;
using SYREVIA.Core.Shared.Models.OutputClasses;
using SYREVIA.Core.Shared.Models.Shared;
using CalvoVia.Templates.CustomViews;
using CalvoVia.Views.CustomViews;
using CalvoVia.Views.CustomViews.Media;
using CalvoVia.Views.CustomViews.Popups.DataEntry;
using CalvoVia.Views.CustomViews.Popups.DataEntry.Time;
using Xamarin.Forms;
using Xamarin.Forms.Markup;
using Xamarin.Forms.Xaml;
using CalvoVia.Views.Pages;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharedListPage : JMBasePage
    {
        /// <summary>
        /// This is a hard cast on every access. A BindingContext of another type throws
        /// InvalidCastException, and a null context yields null, so code that dereferences it needs
        /// a RightListPageVM to be set first.
        /// </summary>
        private RightListPageVM ThisViewModel => (RightListPageVM) BindingContext;

        public SharedListPage()
        {
            // This must run before LoadDataTemplate, because InitializeComponent is what assigns
            // ListV and the indicator elements.
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            LoadDataTemplate();
        }

        private void LoadDataTemplate()
        {
            // The factory delegate runs for each cell the list creates, so every row gets its own
            // layout tree and its bindings resolve against that row's item as BindingContext.
            var cell = new DataTemplate(() =>
            {
                var viewCell = new ViewCell();
                
                // The outer stack holds the content block, followed by a one-unit separator line.
                var container = new StackLayout
                {
                    BackgroundColor = Color.Transparent,
                    Children =
                    {
                        new StackLayout
                        {
                            // This content block takes its background from OverrideCellColor. The
                            // outer stack stays transparent, so only this block shows the per-item
                            // colour.
                            Orientation = StackOrientation.Vertical,
                            Padding = new Thickness(16,0,16,0),
                            Spacing = 0,
                            MinimumHeightRequest = 48d,
                            Children =
                            {
                                new StackLayout
                                {
                                    // The first row is shown only when HasLine1 is true. It holds
                                    // the bold TopLeft and TopRight texts, and each has its own
                                    // foreground and background colour.
                                    Orientation = StackOrientation.Horizontal,
                                    Spacing = 0,
                                    Children =
                                    {
                                        new Label()
                                        {
                                            // StartAndExpand on the left label and EndAndExpand on
                                            // the right one share the spare width, so the pair
                                            // sits at opposite ends of the row.
                                            HorizontalOptions = LayoutOptions.StartAndExpand,
                                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                            FontAttributes = FontAttributes.Bold,
                                            LineBreakMode = LineBreakMode.WordWrap,
                                            HorizontalTextAlignment = TextAlignment.Start
                                        }.Bind(Label.TextProperty, nameof(ListPageCellVM.TopLeft))
                                            .Bind(Label.TextColorProperty, nameof(ListPageCellVM.TopLeftFGColour))
                                            .Bind(Label.BackgroundColorProperty, nameof(ListPageCellVM.TopLeftBGColour)),
                                        new Label()
                                        {
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                            FontAttributes = FontAttributes.Bold,
                                            LineBreakMode = LineBreakMode.WordWrap,
                                            HorizontalTextAlignment = TextAlignment.End
                                        }.Bind(Label.TextProperty, nameof(ListPageCellVM.TopRight))
                                            .Bind(Label.TextColorProperty, nameof(ListPageCellVM.TopRightFGColour))
                                            .Bind(Label.BackgroundColorProperty, nameof(ListPageCellVM.TopRightBGColour))
                                    }
                                }.Bind(StackLayout.IsVisibleProperty, nameof(ListPageCellVM.HasLine1)),
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    Spacing = 0,
                                    Children =
                                    {
                                        new Label()
                                        {
                                            // The second row is shown when HasLine2 is true.
                                            // Unlike the first row, its left text is regular
                                            // weight, while the right text stays bold.
                                            HorizontalOptions = LayoutOptions.StartAndExpand,
                                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                            FontAttributes = FontAttributes.None,
                                            LineBreakMode = LineBreakMode.WordWrap,
                                            HorizontalTextAlignment = TextAlignment.Start
                                        }.Bind(Label.TextProperty, nameof(ListPageCellVM.MiddleLeft))
                                            .Bind(Label.TextColorProperty, nameof(ListPageCellVM.MiddleLeftFGColour))
                                            .Bind(Label.BackgroundColorProperty, nameof(ListPageCellVM.MiddleLeftBGColour)),
                                        new Label()
                                        {
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                            FontAttributes = FontAttributes.Bold,
                                            LineBreakMode = LineBreakMode.WordWrap,
                                            HorizontalTextAlignment = TextAlignment.End
                                        }.Bind(Label.TextProperty, nameof(ListPageCellVM.MiddleRight))
                                            .Bind(Label.TextColorProperty, nameof(ListPageCellVM.MiddleRightFGColour))
                                            .Bind(Label.BackgroundColorProperty, nameof(ListPageCellVM.MiddleRightBGColour))
                                    }
                                }.Bind(StackLayout.IsVisibleProperty, nameof(ListPageCellVM.HasLine2)), 
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    Spacing = 0,
                                    Children =
                                    {
                                        new Label()
                                        {
                                            // The third row is shown when HasLine3 is true and
                                            // holds the single Text label. No HorizontalOptions is
                                            // set here, so the label uses the default layout
                                            // options.
                                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                            FontAttributes = FontAttributes.None,
                                            LineBreakMode = LineBreakMode.WordWrap,
                                            HorizontalTextAlignment = TextAlignment.Start
                                        }.Bind(Label.TextProperty, nameof(ListPageCellVM.Text))
                                            .Bind(Label.TextColorProperty, nameof(ListPageCellVM.TextFGColour))
                                            .Bind(Label.BackgroundColorProperty, nameof(ListPageCellVM.TextBGColour))
                                    }
                                }.Bind(StackLayout.IsVisibleProperty, nameof(ListPageCellVM.HasLine3))
                            }
                        }.Bind(StackLayout.BackgroundColorProperty, nameof(ListPageCellVM.OverrideCellColor)),
                        new BoxView
                        {
                            HeightRequest = 1d,
                            BackgroundColor = Color.Black,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        }.Bind(BoxView.IsVisibleProperty, nameof(ListPageCellVM.IsItem)),
                    }
                };

                // The separator BoxView below the content is visible only when IsItem is true, so
                // rows whose item has IsItem false have no dividing line.
                viewCell.View = container;
                return viewCell;
            });

            // Every row that ListV renders is built from this template.
            ListV.ItemTemplate = cell;
        }

        /// <summary>
        /// This runs whenever BindingContext changes. Each new context receives a new
        /// ListLoadedCommand, and executing it with any parameter hides ActivityIndicatorStack and
        /// stops ActivityIndicatorControl.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            ThisViewModel.ListLoadedCommand = new Xamarin.Forms.Command((o) =>
            {
                // Both steps are needed: hiding the stack removes the indicator area from view,
                // and setting IsRunning to false stops the spinner itself.
                ActivityIndicatorStack.IsVisible = false;
                ActivityIndicatorControl.IsRunning = false;
            });

            // The base call comes after the command is assigned, so the base-class handling of the
            // new context sees a view model that already has the command.
            base.OnBindingContextChanged();
        }
    }
}
