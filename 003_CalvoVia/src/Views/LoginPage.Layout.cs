/*
 * Builds the login page's controls in code: a header, a scrolling form with hidden sections, and a
 * bottom status bar.
 */
using Xamarin.Forms;

namespace CalvoVia.Views
{
    public partial class LoginPage : JMBasePage
    {
        private void InitializeComponent()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            var pageGrid = new Grid();
            var pageLayout = new StackLayout();
            pageLayout.BackgroundColor = (Color)LookupResource("ColourPrimaryBG");

            this.iOSPadder = new StackLayout();
            this.iOSPadder.Orientation = StackOrientation.Vertical;
            this.iOSPadder.HeightRequest = 16;
            this.iOSPadder.IsVisible = Device.RuntimePlatform == Device.iOS;
            pageLayout.Children.Add(this.iOSPadder);

            this.stackNavAndButtons = new StackLayout();
            this.stackNavAndButtons.Orientation = StackOrientation.Horizontal;
            this.stackNavAndButtons.VerticalOptions = LayoutOptions.Start;
            this.stackNavAndButtons.Spacing = 4;
            this.stackNavAndButtons.HeightRequest = 48;
            this.stackNavAndButtons.Padding = new Thickness(0, 4, 4, 0);
            this.imageBack = new Image();
            this.imageBack.Source = "backbutton.png";
            this.imageBack.HorizontalOptions = LayoutOptions.Start;
            this.imageBack.VerticalOptions = LayoutOptions.Center;
            this.imageBack.WidthRequest = 36;
            this.imageBack.IsVisible = false;
            var imageBackTap = new TapGestureRecognizer();
            imageBackTap.Tapped += OnBackImageButtonPressed;
            this.imageBack.GestureRecognizers.Add(imageBackTap);
            this.stackNavAndButtons.Children.Add(this.imageBack);
            this.stackTopLayout = new StackLayout();
            this.stackTopLayout.Orientation = StackOrientation.Horizontal;
            this.stackTopLayout.HorizontalOptions = LayoutOptions.EndAndExpand;
            this.stackTopLayout.Spacing = 4;
            this.stackNavAndButtons.Children.Add(this.stackTopLayout);
            this.imageMenu = new Image();
            this.imageMenu.Source = "menu.png";
            this.imageMenu.HorizontalOptions = LayoutOptions.End;
            this.imageMenu.VerticalOptions = LayoutOptions.Center;
            this.imageMenu.WidthRequest = 36;
            var imageMenuTap = new TapGestureRecognizer();
            imageMenuTap.Tapped += OnMenuImageButtonPressed;
            this.imageMenu.GestureRecognizers.Add(imageMenuTap);
            this.stackNavAndButtons.Children.Add(this.imageMenu);
            pageLayout.Children.Add(this.stackNavAndButtons);

            this.stackWrapLayout = new StackLayout();
            this.stackWrapLayout.Orientation = StackOrientation.Vertical;
            this.stackWrapLayout.VerticalOptions = LayoutOptions.Start;
            this.stackWrapLayout.Spacing = 4;
            pageLayout.Children.Add(this.stackWrapLayout);

            this.stackCrumpet = new StackLayout();
            this.stackCrumpet.Orientation = StackOrientation.Vertical;
            this.stackCrumpet.VerticalOptions = LayoutOptions.Start;
            this.stackCrumpet.HeightRequest = 40;
            this.stackCrumpet.Padding = new Thickness(0, 4, 4, 0);
            this.stackCrumpet.BackgroundColor = (Color)LookupResource("ColourCrumpetBG");
            this.stackCrumpet.IsVisible = false;
            this.lblCrumpet = new Label();
            this.lblCrumpet.Text = "crumpet";
            this.lblCrumpet.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.lblCrumpet.HorizontalTextAlignment = TextAlignment.Center;
            this.lblCrumpet.Style = (Style)LookupResource("LabelTextMediumStyle");
            this.stackCrumpet.Children.Add(this.lblCrumpet);

            pageLayout.Children.Add(this.stackCrumpet);

            var scrollHolder = new StackLayout();
            scrollHolder.HorizontalOptions = LayoutOptions.Fill;
            scrollHolder.VerticalOptions = LayoutOptions.FillAndExpand;
            scrollHolder.Margin = new Thickness(0, 0, 0, 0);

            this.layout_scroll = new ScrollView();
            this.layout_scroll.VerticalOptions = LayoutOptions.StartAndExpand;

            this.stacklayoutForScroll = new StackLayout();
            this.stacklayoutForScroll.Orientation = StackOrientation.Vertical;
            this.stacklayoutForScroll.Margin = new Thickness(0, 0, 0, 0);
            this.stacklayoutForScroll.HorizontalOptions = LayoutOptions.Fill;
            this.stacklayoutForScroll.VerticalOptions = LayoutOptions.FillAndExpand;

            // Stack Main
            this.imageCompanyLogo1 = new Image();
            this.imageCompanyLogo1.Source = "";
            this.imageCompanyLogo1.HorizontalOptions = LayoutOptions.Center;
            this.imageCompanyLogo1.VerticalOptions = LayoutOptions.Center;
            this.stacklayoutForScroll.Children.Add(this.imageCompanyLogo1);



            this.stackMain = new StackLayout();
            this.stackMain.Spacing = 0;
            this.stackMain.Padding = new Thickness(0, 0, 0, 4);
            this.stackMain.VerticalOptions = LayoutOptions.StartAndExpand;
            this.lblCompany = new Label();
            this.lblCompany.Text = "Loading...";
            this.lblCompany.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.lblCompany.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.lblCompany.HeightRequest = 40;
            this.lblCompany.FontAttributes = FontAttributes.Bold;
            this.stackMain.Children.Add(this.lblCompany);
            // dynamic stacks populate this main stack

            this.ID1Container = new StackLayout();
            this.ID1Container.Padding = new Thickness(16, 2, 16, 0);
            this.ID1Container.IsVisible = false;
            this.ID1Title = new Label();
            this.ID1Title.Text = "ID1 Title";
            this.ID1Title.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID1Title.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.ID1Container.Children.Add(this.ID1Title);
            this.ID1Label = new Label();
            this.ID1Label.Text = "ID1 Label";
            this.ID1Label.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID1Label.HorizontalOptions = LayoutOptions.StartAndExpand;
            this.ID1Container.Children.Add(this.ID1Label);
            this.ID1Entry = new Entry();
            this.ID1Entry.Placeholder = "input";
            this.ID1Entry.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Entry)));
            this.ID1Entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.ID1Entry.MaxLength = 100;
            this.ID1Entry.Focused += Entry_Focused;
            this.ID1Container.Children.Add(this.ID1Entry);
            this.ID1PickList = new Picker();
            this.ID1Container.Children.Add(this.ID1PickList);
            this.ID1MainLabel = new Label();
            this.ID1MainLabel.Text = "main label 1";
            this.ID1MainLabel.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID1MainLabel.TextColor = Color.Black;
            this.ID1Container.Children.Add(this.ID1MainLabel);
            this.stackMain.Children.Add(this.ID1Container);


            this.ID2Container = new StackLayout();
            this.ID2Container.Padding = new Thickness(16, 2, 16, 0);
            this.ID2Container.IsVisible = false;
            this.ID2Title = new Label();
            this.ID2Title.Text = "ID2 Title";
            this.ID2Title.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID2Title.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.ID2Container.Children.Add(this.ID2Title);
            this.ID2Label = new Label();
            this.ID2Label.Text = "ID2 Label";
            this.ID2Label.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID2Label.HorizontalOptions = LayoutOptions.StartAndExpand;
            this.ID2Container.Children.Add(this.ID2Label);
            this.ID2Entry = new Entry();
            this.ID2Entry.Placeholder = "input";
            this.ID2Entry.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Entry)));
            this.ID2Entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.ID2Entry.MaxLength = 100;
            this.ID2Entry.Focused += Entry_Focused;
            this.ID2Container.Children.Add(this.ID2Entry);
            this.ID2PickList = new Picker();
            this.ID2Container.Children.Add(this.ID2PickList);
            this.ID2MainLabel = new Label();
            this.ID2MainLabel.Text = "main label 2";
            this.ID2MainLabel.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID2MainLabel.TextColor = Color.Black;
            this.ID2Container.Children.Add(this.ID2MainLabel);
            this.stackMain.Children.Add(this.ID2Container);


            this.ID3Container = new StackLayout();
            this.ID3Container.Padding = new Thickness(16, 2, 16, 0);
            this.ID3Container.IsVisible = false;
            this.ID3Title = new Label();
            this.ID3Title.Text = "ID3 Title";
            this.ID3Title.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID3Title.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.ID3Container.Children.Add(this.ID3Title);
            this.ID3Label = new Label();
            this.ID3Label.Text = "ID3 Label";
            this.ID3Label.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID3Label.HorizontalOptions = LayoutOptions.StartAndExpand;
            this.ID3Container.Children.Add(this.ID3Label);
            this.ID3Entry = new Entry();
            this.ID3Entry.Placeholder = "input";
            this.ID3Entry.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Entry)));
            this.ID3Entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.ID3Entry.MaxLength = 100;
            this.ID3Entry.Focused += Entry_Focused;
            this.ID3Container.Children.Add(this.ID3Entry);
            this.ID3PickList = new Picker();
            this.ID3Container.Children.Add(this.ID3PickList);
            this.ID3MainLabel = new Label();
            this.ID3MainLabel.Text = "main label 3";
            this.ID3MainLabel.Style = (Style)LookupResource("LabelTextLargeStyle");
            this.ID3MainLabel.TextColor = Color.Black;
            this.ID3Container.Children.Add(this.ID3MainLabel);
            this.stackMain.Children.Add(this.ID3Container);

            // End dynamic stacks

            this.stacklayoutForScroll.Children.Add(this.stackMain);

            this.profileButtonsContainer = new StackLayout();
            this.profileButtonsContainer.Spacing = 8;
            this.profileButtonsContainer.Padding = new Thickness(16, 00, 16, 0);
            this.profileButtonsContainer.VerticalOptions = LayoutOptions.End;
            this.profileButton1 = new Button();
            this.profileButton1.Text = "Profile Login 1";
            this.profileButton1.Style = (Style)LookupResource("StyleActionButton");
            this.profileButton1.HeightRequest = 48;
            this.profileButton1.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.profileButton1.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Button)));
            this.profileButtonsContainer.Children.Add(this.profileButton1);
            this.profileButton2 = new Button();
            this.profileButton2.Text = "Profile Login 2";
            this.profileButton2.Style = (Style)LookupResource("StyleActionButton");
            this.profileButton2.HeightRequest = 48;
            this.profileButton2.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.profileButton2.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Button)));
            this.profileButtonsContainer.Children.Add(this.profileButton2);
            this.stacklayoutForScroll.Children.Add(this.profileButtonsContainer);



            this.stackLogout = new StackLayout();
            this.stackLogout.Spacing = 8;
            this.stackLogout.Padding = new Thickness(16, 4, 16, 0);
            this.stackLogout.VerticalOptions = LayoutOptions.End;
            this.stackLogout.IsVisible = false;
            this.buttonLogout = new Button();
            this.buttonLogout.Text = "Logout";
            this.buttonLogout.Style = (Style)LookupResource("StyleActionButton");
            this.buttonLogout.BackgroundColor = Color.Brown;
            this.buttonLogout.TextColor = Color.White;
            this.buttonLogout.HeightRequest = 48;
            this.buttonLogout.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.buttonLogout.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Button)));
            this.stackLogout.Children.Add(this.buttonLogout);

            this.stacklayoutForScroll.Children.Add(this.stackLogout);


            this.stackShutdownOrUpgrade = new StackLayout();
            this.stackShutdownOrUpgrade.Spacing = 8;
            this.stackShutdownOrUpgrade.Padding = new Thickness(16, 2, 16, 0);
            this.stackShutdownOrUpgrade.VerticalOptions = LayoutOptions.End;
            this.stackShutdownOrUpgrade.IsVisible = false;
            this.buttonUpgrade = new Button();
            this.buttonUpgrade.Text = "Upgrade Available";
            this.buttonUpgrade.Style = (Style)LookupResource("StyleActionButton");
            this.buttonUpgrade.HeightRequest = 48;
            this.buttonUpgrade.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.buttonUpgrade.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Button)));
            this.buttonUpgrade.IsVisible = true;
            this.buttonUpgrade.BackgroundColor = (Color)LookupResource("ColourUpgradeButtonBG");
            this.stackShutdownOrUpgrade.Children.Add(this.buttonUpgrade);
            this.buttonShutdown = new Button();
            this.buttonShutdown.Text = "Shutdown";
            this.buttonShutdown.Style = (Style)LookupResource("StyleActionButton");
            this.buttonShutdown.HeightRequest = 48;
            this.buttonShutdown.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.buttonShutdown.FontSize = (Device.GetNamedSize(NamedSize.Large, typeof(Button)));
            this.buttonShutdown.IsVisible = true;
            this.buttonShutdown.BackgroundColor = Color.LightSlateGray;
            this.buttonShutdown.TextColor = Color.Black;
            this.stackShutdownOrUpgrade.Children.Add(this.buttonShutdown);

            this.stacklayoutForScroll.Children.Add(this.stackShutdownOrUpgrade);

            this.layout_scroll.Content = this.stacklayoutForScroll;
            scrollHolder.Children.Add(this.layout_scroll);
            pageLayout.Children.Add(scrollHolder);

            var statusBar = new StackLayout();
            statusBar.Orientation = StackOrientation.Vertical;
            statusBar.BackgroundColor = Color.White;

            var contentGrid = new Grid();
            contentGrid.RowSpacing = 0;
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

            this.lblBottomStatus = new Label();
            Grid.SetRow(this.lblBottomStatus, 0);
            Grid.SetColumn(this.lblBottomStatus, 1);
            this.lblBottomStatus.Text = " ";
            this.lblBottomStatus.VerticalOptions = LayoutOptions.Center;
            this.lblBottomStatus.HorizontalOptions = LayoutOptions.Start;
            this.lblBottomStatus.HorizontalTextAlignment = TextAlignment.Start;
            contentGrid.Children.Add(this.lblBottomStatus);

            this.stackAnimation = new StackLayout();
            Grid.SetRow(this.stackAnimation, 0);
            Grid.SetColumn(this.stackAnimation, 2);
            this.stackAnimation.Orientation = StackOrientation.Horizontal;
            this.stackAnimation.HorizontalOptions = LayoutOptions.End;
            this.stackAnimation.WidthRequest = 48;
            this.stackAnimation.HeightRequest = 48;
            this.stackAnimation.IsVisible = true;

            this.animationView = new Lottie.Forms.AnimationView();
            Grid.SetRow(this.animationView, 0);
            this.animationView.Animation = "waitanimation1_48.json";
            this.animationView.AnimationSource = Lottie.Forms.AnimationSource.AssetOrBundle;
            this.animationView.CacheComposition = true;
            this.animationView.RepeatMode = Lottie.Forms.RepeatMode.Infinite;
            this.animationView.AutoPlay = false;
            this.animationView.VerticalOptions = LayoutOptions.FillAndExpand;
            this.animationView.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.stackAnimation.Children.Add(this.animationView);
            contentGrid.Children.Add(this.stackAnimation);

            this.imageGPSNo = new Image();
            Grid.SetRow(this.imageGPSNo, 0);
            Grid.SetColumn(this.imageGPSNo, 3);
            this.imageGPSNo.Source = "gpsno.png";
            this.imageGPSNo.HorizontalOptions = LayoutOptions.End;
            this.imageGPSNo.VerticalOptions = LayoutOptions.Center;
            this.imageGPSNo.IsVisible = false;
            var no_gpsImageTap = new TapGestureRecognizer();
            no_gpsImageTap.Tapped += OnGPSImageButtonPressed;
            this.imageGPSNo.GestureRecognizers.Add(no_gpsImageTap);
            contentGrid.Children.Add(this.imageGPSNo);

            this.imageGPSYes = new Image();
            Grid.SetRow(this.imageGPSYes, 0);
            Grid.SetColumn(this.imageGPSYes, 3);
            this.imageGPSYes.Source = "gpsyes.png";
            this.imageGPSYes.HorizontalOptions = LayoutOptions.End;
            this.imageGPSYes.VerticalOptions = LayoutOptions.Center;
            this.imageGPSYes.IsVisible = true;
            var yes_gpsImageTap = new TapGestureRecognizer();
            yes_gpsImageTap.Tapped += OnGPSImageButtonPressed;
            this.imageGPSYes.GestureRecognizers.Add(yes_gpsImageTap);
            contentGrid.Children.Add(this.imageGPSYes);

            this.imageCommsNo = new Image();
            Grid.SetRow(this.imageCommsNo, 0);
            Grid.SetColumn(this.imageCommsNo, 4);
            this.imageCommsNo.Source = "commsno.png";
            this.imageCommsNo.HorizontalOptions = LayoutOptions.End;
            this.imageCommsNo.VerticalOptions = LayoutOptions.Center;
            this.imageCommsNo.IsVisible = false;
            var no_commsImageTap = new TapGestureRecognizer();
            no_commsImageTap.Tapped += OnCommsImageButtonPressed;
            this.imageCommsNo.GestureRecognizers.Add(no_commsImageTap);
            contentGrid.Children.Add(this.imageCommsNo);

            this.imageCommsYes = new Image();
            Grid.SetRow(this.imageCommsYes, 0);
            Grid.SetColumn(this.imageCommsYes, 4);
            this.imageCommsYes.Source = "commsyes.png";
            this.imageCommsYes.HorizontalOptions = LayoutOptions.End;
            this.imageCommsYes.VerticalOptions = LayoutOptions.Center;
            this.imageCommsYes.IsVisible = true;
            var yes_commsImageTap = new TapGestureRecognizer();
            yes_commsImageTap.Tapped += OnCommsImageButtonPressed;
            this.imageCommsYes.GestureRecognizers.Add(yes_commsImageTap);
            contentGrid.Children.Add(this.imageCommsYes);

            statusBar.Children.Add(contentGrid);
            pageLayout.Children.Add(statusBar);
            pageGrid.Children.Add(pageLayout);

            this.Content = pageGrid;
        }

        private object LookupResource(string key)
        {
            // Resources on the page take priority, so the application dictionary is consulted only
            // when the page lacks the key.
            if (this.Resources != null && this.Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }

    }
}
