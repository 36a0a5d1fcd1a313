/*
 * Declares as plain fields the views the page builds in code: the navigation bar and crumb, a
 * scrolled main area with logo and company, three ID sections each with a title, labels, an Entry
 * and a Picker, the profile, logout, upgrade and shutdown buttons, and a bottom status label with
 * an animation view and paired GPS and comms images.
 */
using Xamarin.Forms;

namespace CalvoVia.Views
{
    // The fields of the controls that LoginPage.4.xaml.cs builds in its InitializeComponent (fields, not
    // properties: RedisplaySingleIDSection takes the ID sections by ref), and the log tag.
    public partial class LoginPage : JMBasePage
    {
        /// <summary>
        /// Static, so every LoginPage instance shares the one tag.
        /// </summary>
        static string logTag = "SYREVIA";

        StackLayout iOSPadder;
        StackLayout stackNavAndButtons;
        StackLayout stackTopLayout;
        StackLayout stackWrapLayout;
        Image imageBack;
        Image imageMenu;

        StackLayout stackCrumpet;
        Label lblCrumpet;

        ScrollView layout_scroll;
        StackLayout stacklayoutForScroll;
        Image imageCompanyLogo1;
        StackLayout stackMain;
        Label lblCompany;

        /// <summary>
        /// ID1, ID2 and ID3 each repeat the same six members in the same order.
        /// </summary>
        StackLayout ID1Container;
        Label ID1Title;
        Label ID1Label;
        Entry ID1Entry;
        Picker ID1PickList;
        Label ID1MainLabel;

        StackLayout ID2Container;
        Label ID2Title;
        Label ID2Label;
        Entry ID2Entry;
        Picker ID2PickList;
        Label ID2MainLabel;

        StackLayout ID3Container;
        Label ID3Title;
        Label ID3Label;
        Entry ID3Entry;
        Picker ID3PickList;
        Label ID3MainLabel;

        StackLayout profileButtonsContainer;
        Button profileButton1;
        Button profileButton2;

        StackLayout stackLogout;
        Button buttonLogout;

        StackLayout stackShutdownOrUpgrade;
        Button buttonUpgrade;
        Button buttonShutdown;

        Label lblBottomStatus;
        StackLayout stackAnimation;
        Lottie.Forms.AnimationView animationView;
        Image imageGPSNo;
        Image imageGPSYes;
        Image imageCommsNo;
        Image imageCommsYes;
    }
}
