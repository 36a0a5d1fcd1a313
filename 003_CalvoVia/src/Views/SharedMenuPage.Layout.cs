/*
 * Builds the shared menu page in code: a menu column with a status bar, covered by a hidden
 * full-page alert popup.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lottie.Forms;

using CalvoVia.ViewModels;
using System.Collections.Generic;

namespace CalvoVia.Views
{
    public partial class SharedMenuPage : JMBasePage
    {

        private static T Resource<T>(string key)
        {
            // A missing key or a value of another type throws here, so every key used below must
            // exist in the app resources.
            return (T)Application.Current.Resources[key];
        }

        private void InitializeComponent()
        {
            SetValue(NavigationPage.HasNavigationBarProperty, false);

            var pageGrid = new Grid();

            var mainStack = new StackLayout
            {
                BackgroundColor = Resource<Color>("ColourPrimaryBG")
            };

            iOSPadder = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HeightRequest = 16,
                IsVisible = Device.RuntimePlatform == Device.iOS
            };
            mainStack.Children.Add(iOSPadder);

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
            mainStack.Children.Add(stackNavAndButtons);

            stackWrapLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                Spacing = 4
            };
            mainStack.Children.Add(stackWrapLayout);

            stackCrumpet = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 40,
                Padding = new Thickness(0, 4, 4, 0),
                BackgroundColor = Resource<Color>("ColourCrumpetBG"),
                IsVisible = false
            };
            lblCrumpet = new Label
            {
                Text = "crumpet",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = Resource<Style>("LabelTextMediumStyle")
            };
            stackCrumpet.Children.Add(lblCrumpet);
            mainStack.Children.Add(stackCrumpet);

            var menuStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var companyStack = new StackLayout
            {
                Padding = new Thickness(16, 4, 16, 4),
                BackgroundColor = Resource<Color>("ColourPrimaryBG")
            };
            lblCompany = new Label
            {
                Text = "demo",
                Style = Resource<Style>("LabelTextLargeStyle"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 40,
                FontAttributes = FontAttributes.Bold
            };
            companyStack.Children.Add(lblCompany);
            menuStack.Children.Add(companyStack);

            var functionsWrapper = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(8, 0, 8, 0)
            };
            layout_scroll_sharedmenu = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            stacklayoutFunctions = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            layout_scroll_sharedmenu.Content = stacklayoutFunctions;
            functionsWrapper.Children.Add(layout_scroll_sharedmenu);
            menuStack.Children.Add(functionsWrapper);

            lblCredentials1 = new Label
            {
                Text = "ID",
                Style = Resource<Style>("LabelTextMediumStyle"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(8, 0, 8, 0)
            };
            menuStack.Children.Add(lblCredentials1);

            lblCredentials2 = new Label
            {
                Text = "Depot/Vehicle",
                Style = Resource<Style>("LabelTextMediumStyle"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(8, 0, 8, 0)
            };
            menuStack.Children.Add(lblCredentials2);

            buttonLogout = new Button
            {
                Text = "Logout",
                Style = Resource<Style>("StyleActionButton"),
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(8, 0, 8, 0)
            };
            menuStack.Children.Add(buttonLogout);
            mainStack.Children.Add(menuStack);

            var statusBar = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White
            };
            var statusGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(48) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(8) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(56) },
                    new ColumnDefinition { Width = new GridLength(36) },
                    new ColumnDefinition { Width = new GridLength(36) }
                }
            };

            lblBottomStatus = new Label
            {
                Text = "Queue: GPS(0) Comms(0)",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            };
            statusGrid.Children.Add(lblBottomStatus, 1, 0);

            stackAnimation = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 48,
                HeightRequest = 48,
                IsVisible = true
            };
            animationView = new AnimationView
            {
                Animation = "waitanimation1_48.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                CacheComposition = true,
                RepeatMode = RepeatMode.Reverse,
                AutoPlay = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            stackAnimation.Children.Add(animationView);
            statusGrid.Children.Add(stackAnimation, 2, 0);

            imageGPSNo = new Image
            {
                Source = "gpsno.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            var gpsNoTap = new TapGestureRecognizer();
            gpsNoTap.Tapped += OnGPSImageButtonPressed;
            imageGPSNo.GestureRecognizers.Add(gpsNoTap);
            statusGrid.Children.Add(imageGPSNo, 3, 0);

            imageGPSYes = new Image
            {
                Source = "gpsyes.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = true
            };
            var gpsYesTap = new TapGestureRecognizer();
            gpsYesTap.Tapped += OnGPSImageButtonPressed;
            imageGPSYes.GestureRecognizers.Add(gpsYesTap);
            statusGrid.Children.Add(imageGPSYes, 3, 0);

            imageCommsNo = new Image
            {
                Source = "commsno.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            var commsNoTap = new TapGestureRecognizer();
            commsNoTap.Tapped += OnCommsImageButtonPressed;
            imageCommsNo.GestureRecognizers.Add(commsNoTap);
            statusGrid.Children.Add(imageCommsNo, 4, 0);

            imageCommsYes = new Image
            {
                Source = "commsyes.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = true
            };
            var commsYesTap = new TapGestureRecognizer();
            commsYesTap.Tapped += OnCommsImageButtonPressed;
            imageCommsYes.GestureRecognizers.Add(commsYesTap);
            statusGrid.Children.Add(imageCommsYes, 4, 0);

            statusBar.Children.Add(statusGrid);
            mainStack.Children.Add(statusBar);
            pageGrid.Children.Add(mainStack);

            popupAlert = new ContentView
            {
                BackgroundColor = Resource<Color>("ColourAlertDialogScreenBG"),
                Padding = new Thickness(32, 0),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(popupAlert, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(popupAlert, AbsoluteLayoutFlags.All);

            var alertFrame = new Frame
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                CornerRadius = 20,
                Padding = new Thickness(1),
                BackgroundColor = Resource<Color>("ColourAlertDialogBG")
            };

            var alertStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            Alert_Row_1 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, IsVisible = true };
            Label_Alert_1 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = "Label_Alert_1",
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogHeadingText")
            };
            Alert_Row_1.Children.Add(Label_Alert_1);
            alertStack.Children.Add(Alert_Row_1);

            Alert_Row_2 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, IsVisible = true };
            Label_Alert_2 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = "Label_Alert_2",
                FontAttributes = FontAttributes.None,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogText")
            };
            Alert_Row_2.Children.Add(Label_Alert_2);
            alertStack.Children.Add(Alert_Row_2);

            Alert_Row_3 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, IsVisible = true };
            Label_Alert_3 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = "Label_Alert_3",
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogText")
            };
            Alert_Row_3.Children.Add(Label_Alert_3);
            alertStack.Children.Add(Alert_Row_3);

            Alert_Row_4 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, IsVisible = true };
            Label_Alert_4 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = "Label_Alert_4",
                FontAttributes = FontAttributes.None,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogText")
            };
            Alert_Row_4.Children.Add(Label_Alert_4);
            alertStack.Children.Add(Alert_Row_4);

            Alert_Divider_1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                IsVisible = true,
                BackgroundColor = Color.FromRgba(128, 128, 128, 192),
                HeightRequest = 2
            };
            alertStack.Children.Add(Alert_Divider_1);

            Alert_Button_1 = new Button
            {
                Text = "OK",
                Style = Resource<Style>("StyleAlertButton"),
                HeightRequest = 48,
                HorizontalOptions = LayoutOptions.Center
            };
            alertStack.Children.Add(Alert_Button_1);

            Alert_Button_Grid_2 = new Grid { IsVisible = true };
            Label_Alert_Button_2 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Text = "Label_Alert_B 2",
                FontAttributes = FontAttributes.None,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogText")
            };
            Alert_Button_Grid_2.Children.Add(Label_Alert_Button_2, 0, 0);
            Alert_Button_2 = new Button
            {
                Text = "OK",
                Style = Resource<Style>("StyleAlertButton"),
                HeightRequest = 48,
                HorizontalOptions = LayoutOptions.Center
            };
            Alert_Button_Grid_2.Children.Add(Alert_Button_2, 1, 0);
            alertStack.Children.Add(Alert_Button_Grid_2);

            Alert_Button_Grid_3 = new Grid { IsVisible = true };
            Label_Alert_Button_3 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Text = "Label_Alert_B 3",
                FontAttributes = FontAttributes.None,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Resource<Color>("ColourAlertDialogText")
            };
            Alert_Button_Grid_3.Children.Add(Label_Alert_Button_3, 0, 0);
            Alert_Button_3 = new Button
            {
                Text = "OK",
                Style = Resource<Style>("StyleAlertButton"),
                HeightRequest = 48,
                HorizontalOptions = LayoutOptions.Center
            };
            Alert_Button_Grid_3.Children.Add(Alert_Button_3, 1, 0);
            alertStack.Children.Add(Alert_Button_Grid_3);

            Alert_Bottom_Margin = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                IsVisible = true,
                HeightRequest = 4
            };
            alertStack.Children.Add(Alert_Bottom_Margin);

            alertFrame.Content = alertStack;
            popupAlert.Content = alertFrame;
            pageGrid.Children.Add(popupAlert);

            Content = pageGrid;
        }
    }
}
