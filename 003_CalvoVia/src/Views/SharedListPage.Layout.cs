/*
 * Builds the shared list page entirely in code rather than from markup. A root grid holds the main
 * layout and a hidden alert overlay in the same cell, so the overlay covers the page once it is
 * made visible. The main layout runs top to bottom through an iOS-only spacer, a back and menu
 * bar, a heading, a list bound to Items, and a bottom status bar. Tap and selection events are
 * routed to the page's handler methods.
 */
using System;
using CalvoVia.ViewModels;
using SYREVIA.Core;
using System.Linq;
using Xamarin.Forms;
using SYREVIA.Core.Shared;

namespace CalvoVia.Views
{
    public partial class SharedListPage : JMBasePage
    {
        private StackLayout MainLayout;
        private StackLayout iOSPadder;
        private StackLayout stackNavAndButtons;
        private Image imageBack;
        private StackLayout stackTopLayout;
        private Image imageMenu;
        private StackLayout stackWrapLayout;
        private StackLayout stackHeading;
        private Label lblHeader;
        private StackLayout stackListContainer;
        private ListView ListView_list_things;
        private Label lblBottomStatus;
        private Image imageHome;
        private Image imageGPSNo;
        private Image imageGPSYes;
        private Image imageCommsNo;
        private Image imageCommsYes;
        private ContentView popupAlert;
        private StackLayout Alert_Row_1;
        private Label Label_Alert_1;
        private StackLayout Alert_Row_2;
        private Label Label_Alert_2;
        private StackLayout Alert_Row_3;
        private Label Label_Alert_3;
        private StackLayout Alert_Row_4;
        private Label Label_Alert_4;
        private StackLayout Alert_Divider_1;
        private Button Alert_Button_1;
        private Grid Alert_Button_Grid_2;
        private Label Label_Alert_Button_2;
        private Button Alert_Button_2;
        private Grid Alert_Button_Grid_3;
        private Label Label_Alert_Button_3;
        private Button Alert_Button_3;
        private StackLayout Alert_Bottom_Margin;


        /// <summary>
        /// Order matters in rootGrid: popupAlert is added after MainLayout, so with both in row 0,
        /// column 0 it draws on top. The list reads Items from the page's binding context.
        /// </summary>
        private void InitializeComponent()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            var rootGrid = new Grid();

            MainLayout = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["ColourPrimaryBG"]
            };

            iOSPadder = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HeightRequest = 16,
                IsVisible = Device.RuntimePlatform == Device.iOS
            };
            MainLayout.Children.Add(iOSPadder);

            stackNavAndButtons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Spacing = 4,
                HeightRequest = 48,
                Padding = new Thickness(0, 4, 4, 0)
            };

            imageBack = new Image
            {
                Source = "backbutton.png",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 36
            };
            var backTap = new TapGestureRecognizer();
            backTap.Tapped += OnBackImageButtonPressed;
            imageBack.GestureRecognizers.Add(backTap);
            stackNavAndButtons.Children.Add(imageBack);

            stackTopLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = 4
            };
            stackNavAndButtons.Children.Add(stackTopLayout);

            imageMenu = new Image
            {
                Source = "menu.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 36
            };
            var menuTap = new TapGestureRecognizer();
            menuTap.Tapped += OnMenuImageButtonPressed;
            imageMenu.GestureRecognizers.Add(menuTap);
            stackNavAndButtons.Children.Add(imageMenu);

            MainLayout.Children.Add(stackNavAndButtons);

            stackWrapLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                Spacing = 4
            };
            MainLayout.Children.Add(stackWrapLayout);

            stackHeading = new StackLayout
            {
                Padding = new Thickness(16, 0, 16, 0),
                BackgroundColor = (Color)Application.Current.Resources["ColourHeaderTitleBG"],
                HorizontalOptions = LayoutOptions.Fill,
                Orientation = StackOrientation.Vertical
            };

            lblHeader = new Label
            {
                Style = (Style)Application.Current.Resources["LabelTextGroupHeaderStyle"],
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "JOB 151275  15/04/2020                            SVC: Zone Based Pallet Rate                            maximum"
            };
            stackHeading.Children.Add(lblHeader);
            MainLayout.Children.Add(stackHeading);

            stackListContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            ListView_list_things = new ListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorColor = (Color)Application.Current.Resources["ColourListType1RowSeparator"],
                SeparatorVisibility = SeparatorVisibility.None,
                Footer = "",
                HasUnevenRows = true,
                BackgroundColor = Color.Transparent,
                SelectionMode = ListViewSelectionMode.None
            };
            ListView_list_things.SetBinding(ListView.ItemsSourceProperty, "Items");
            var itemTemplateLoader = new ListItemTemplateLoader { root = this };
            ListView_list_things.ItemTemplate = new DataTemplate(itemTemplateLoader.LoadDataTemplate);
            ListView_list_things.ItemSelected += ListView_list_things_ItemSelected;
            stackListContainer.Children.Add(ListView_list_things);

            var stackBottomBar = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.LightGray
            };

            var gridBottomBar = new Grid { RowSpacing = 0 };
            gridBottomBar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            gridBottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

            lblBottomStatus = new Label
            {
                Style = (Style)Application.Current.Resources["LabelTextMediumStyle"],
                Text = " ",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(lblBottomStatus, 0);
            Grid.SetColumn(lblBottomStatus, 1);
            gridBottomBar.Children.Add(lblBottomStatus);

            imageHome = CreateStatusImage("home.png", 2, LayoutOptions.Center, OnHomeImageButtonPressed);
            gridBottomBar.Children.Add(imageHome);

            imageGPSNo = CreateStatusImage("gpsno.png", 4, LayoutOptions.End, OnGPSImageButtonPressed);
            gridBottomBar.Children.Add(imageGPSNo);

            imageGPSYes = CreateStatusImage("gpsyes.png", 4, LayoutOptions.End, OnGPSImageButtonPressed);
            gridBottomBar.Children.Add(imageGPSYes);

            imageCommsNo = CreateStatusImage("commsno.png", 5, LayoutOptions.End, OnCommsImageButtonPressed);
            gridBottomBar.Children.Add(imageCommsNo);

            imageCommsYes = CreateStatusImage("commsyes.png", 5, LayoutOptions.End, OnCommsImageButtonPressed);
            gridBottomBar.Children.Add(imageCommsYes);

            stackBottomBar.Children.Add(gridBottomBar);
            stackListContainer.Children.Add(stackBottomBar);
            MainLayout.Children.Add(stackListContainer);

            rootGrid.Children.Add(MainLayout);

            popupAlert = new ContentView
            {
                BackgroundColor = (Color)Application.Current.Resources["ColourAlertDialogScreenBG"],
                Padding = new Thickness(32, 0),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(popupAlert, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(popupAlert, AbsoluteLayoutFlags.All);

            var frameAlert = new Frame
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                CornerRadius = 20,
                Padding = new Thickness(1),
                BackgroundColor = (Color)Application.Current.Resources["ColourAlertDialogBG"]
            };

            var stackAlert = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            Alert_Row_1 = CreateAlertRow();
            Label_Alert_1 = CreateAlertLabel(NamedSize.Large, "Label_Alert_1", FontAttributes.Bold, "ColourAlertDialogHeadingText");
            Alert_Row_1.Children.Add(Label_Alert_1);
            stackAlert.Children.Add(Alert_Row_1);

            Alert_Row_2 = CreateAlertRow();
            Label_Alert_2 = CreateAlertLabel(NamedSize.Medium, "Label_Alert_2", FontAttributes.None, "ColourAlertDialogText");
            Alert_Row_2.Children.Add(Label_Alert_2);
            stackAlert.Children.Add(Alert_Row_2);

            Alert_Row_3 = CreateAlertRow();
            Label_Alert_3 = CreateAlertLabel(NamedSize.Medium, "Label_Alert_3", FontAttributes.Bold, "ColourAlertDialogText");
            Alert_Row_3.Children.Add(Label_Alert_3);
            stackAlert.Children.Add(Alert_Row_3);

            Alert_Row_4 = CreateAlertRow();
            Label_Alert_4 = CreateAlertLabel(NamedSize.Medium, "Label_Alert_4", FontAttributes.None, "ColourAlertDialogText");
            Alert_Row_4.Children.Add(Label_Alert_4);
            stackAlert.Children.Add(Alert_Row_4);

            Alert_Divider_1 = CreateAlertRow();
            Alert_Divider_1.BackgroundColor = Color.FromHex("#C0808080");
            Alert_Divider_1.HeightRequest = 2;
            stackAlert.Children.Add(Alert_Divider_1);

            Alert_Button_1 = CreateAlertButton();
            stackAlert.Children.Add(Alert_Button_1);

            Alert_Button_Grid_2 = new Grid { IsVisible = true };
            Label_Alert_Button_2 = CreateAlertLabel(NamedSize.Medium, "Label_Alert_B 2", FontAttributes.None, "ColourAlertDialogText");
            Label_Alert_Button_2.VerticalOptions = LayoutOptions.Center;
            Grid.SetRow(Label_Alert_Button_2, 0);
            Grid.SetColumn(Label_Alert_Button_2, 0);
            Alert_Button_Grid_2.Children.Add(Label_Alert_Button_2);
            Alert_Button_2 = CreateAlertButton();
            Grid.SetRow(Alert_Button_2, 0);
            Grid.SetColumn(Alert_Button_2, 1);
            Alert_Button_Grid_2.Children.Add(Alert_Button_2);
            stackAlert.Children.Add(Alert_Button_Grid_2);

            Alert_Button_Grid_3 = new Grid { IsVisible = true };
            Label_Alert_Button_3 = CreateAlertLabel(NamedSize.Medium, "Label_Alert_B 3", FontAttributes.None, "ColourAlertDialogText");
            Label_Alert_Button_3.VerticalOptions = LayoutOptions.Center;
            Grid.SetRow(Label_Alert_Button_3, 0);
            Grid.SetColumn(Label_Alert_Button_3, 0);
            Alert_Button_Grid_3.Children.Add(Label_Alert_Button_3);
            Alert_Button_3 = CreateAlertButton();
            Grid.SetRow(Alert_Button_3, 0);
            Grid.SetColumn(Alert_Button_3, 1);
            Alert_Button_Grid_3.Children.Add(Alert_Button_3);
            stackAlert.Children.Add(Alert_Button_Grid_3);

            Alert_Bottom_Margin = CreateAlertRow();
            Alert_Bottom_Margin.HeightRequest = 4;
            stackAlert.Children.Add(Alert_Bottom_Margin);

            frameAlert.Content = stackAlert;
            popupAlert.Content = frameAlert;
            rootGrid.Children.Add(popupAlert);

            Content = rootGrid;
        }

        /// <summary>
        /// Places a hidden image in row 0 of the chosen bottom-bar column. GPS yes and no share
        /// column 4, and comms yes and no share column 5, so each pair overlaps and only a visible
        /// image shows. The column widths are 8, 140, star, 56, 36 and 36, so the home image sits
        /// centred in the star column.
        /// </summary>
        private Image CreateStatusImage(string source, int column, LayoutOptions horizontalOptions, EventHandler tapped)
        {
            var image = new Image
            {
                Source = source,
                HorizontalOptions = horizontalOptions,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            Grid.SetRow(image, 0);
            Grid.SetColumn(image, column);
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            image.GestureRecognizers.Add(tap);
            return image;
        }

        /// <summary>
        /// Besides holding text, this row also serves as the divider and the bottom margin once its
        /// height is set.
        /// </summary>
        private static StackLayout CreateAlertRow()
        {
            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                IsVisible = true
            };
        }

        /// <summary>
        /// The font size comes from the platform's named size for Label, and the colour is looked
        /// up in the app resources by key. A missing key makes that lookup throw.
        /// </summary>
        private static Label CreateAlertLabel(NamedSize fontSize, string text, FontAttributes fontAttributes, string textColourKey)
        {
            return new Label
            {
                FontSize = Device.GetNamedSize(fontSize, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = text,
                FontAttributes = fontAttributes,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = (Color)Application.Current.Resources[textColourKey]
            };
        }

        /// <summary>
        /// In the button grids, the button sits in column 1 beside its label in column 0.
        /// </summary>
        private static Button CreateAlertButton()
        {
            return new Button
            {
                Text = "OK",
                Style = (Style)Application.Current.Resources["StyleAlertButton"],
                HeightRequest = 48,
                HorizontalOptions = LayoutOptions.Center
            };
        }
    }
}
