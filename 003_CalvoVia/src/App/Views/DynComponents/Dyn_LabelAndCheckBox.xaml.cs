/*
 * Compiled-XAML StackLayout exposing a label and separate checked and unchecked images. No check
 * state is stored in this class; it only hands out those three elements.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelAndCheckBox : StackLayout
    {
        public Dyn_LabelAndCheckBox()
        {
            InitializeComponent();
        }

        public Image Image_checked { get { return image_checked; } }

        public Image Image_unchecked { get { return image_unchecked; } }

        public Label Textview_dyn_labelandcheckbox { get { return textview_dyn_labelandcheckbox; } }
    }
}
