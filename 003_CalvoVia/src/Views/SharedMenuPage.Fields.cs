/*
 * Declares the controls of the shared menu page. They cover a top bar with back and menu images, a
 * breadcrumb label, a scrolling list of functions with the credential labels and a logout button,
 * and a bottom status line with an animation and yes/no image pairs for GPS and comms. A popup
 * alert with four text rows and three buttons completes the page.
 */
using Xamarin.Forms;

namespace CalvoVia.Views
{
    // The fields of the controls that this folder's SharedMenuPage.xaml.cs builds in its InitializeComponent.
    public partial class SharedMenuPage : JMBasePage
    {
        StackLayout iOSPadder;
        StackLayout stackNavAndButtons;
        Image imageBack;
        StackLayout stackTopLayout;
        Image imageMenu;
        StackLayout stackWrapLayout;

        StackLayout stackCrumpet;
        Label lblCrumpet;

        Label lblCompany;
        ScrollView layout_scroll_sharedmenu;
        StackLayout stacklayoutFunctions;
        Label lblCredentials1;
        Label lblCredentials2;
        Button buttonLogout;

        Label lblBottomStatus;
        StackLayout stackAnimation;
        Lottie.Forms.AnimationView animationView;
        Image imageGPSNo;
        Image imageGPSYes;
        Image imageCommsNo;
        Image imageCommsYes;

        /// <summary>
        /// The alert popup keeps its rows, divider and button grids as separate fields, so code can
        /// reach each one on its own.
        /// </summary>
        ContentView popupAlert;
        StackLayout Alert_Row_1;
        Label Label_Alert_1;
        StackLayout Alert_Row_2;
        Label Label_Alert_2;
        StackLayout Alert_Row_3;
        Label Label_Alert_3;
        StackLayout Alert_Row_4;
        Label Label_Alert_4;
        StackLayout Alert_Divider_1;
        Button Alert_Button_1;
        Grid Alert_Button_Grid_2;
        Label Label_Alert_Button_2;
        Button Alert_Button_2;
        Grid Alert_Button_Grid_3;
        Label Label_Alert_Button_3;
        Button Alert_Button_3;
        StackLayout Alert_Bottom_Margin;
    }
}
