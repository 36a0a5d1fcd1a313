/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose one Label
 * and one Entry, and it has no handlers or state of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelAndEdit : StackLayout
    {
        public Dyn_LabelAndEdit()
        {
            InitializeComponent();
        }

        public Label Textview_dyn_labelandedit { get { return textview_dyn_labelandedit; } }

        public Entry Edittext_dyn_labelandedit { get { return edittext_dyn_labelandedit; } }
    }
}
