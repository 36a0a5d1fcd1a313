/*
 * Compiled-XAML StackLayout exposing a label, an Entry and separate checked and unchecked images.
 * It keeps no check state or handlers itself, so any toggling or reading of the entry happens in
 * the code that holds these properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelCheckBoxEdit2 : StackLayout
    {
        public Dyn_LabelCheckBoxEdit2()
        {
            InitializeComponent();
        }

        public Image Image_checked { get { return image_checked; } }

        public Image Image_unchecked { get { return image_unchecked; } }

        public Label Textview_dyn_labelcheckboxedit2 { get { return textview_dyn_labelcheckboxedit2; } }

        public Entry Edittext_dyn_labelcheckboxedit2 { get { return edittext_dyn_labelcheckboxedit2; } }
    }
}
