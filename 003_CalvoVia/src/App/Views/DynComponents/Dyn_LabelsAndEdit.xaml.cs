/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose two labels
 * and one Entry; it attaches no handlers, so the caller reads the input.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelsAndEdit : StackLayout
    {
        public Dyn_LabelsAndEdit()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_labelsandedit { get { return textview1_dyn_labelsandedit; } }

        public Label Textview2_dyn_labelsandedit { get { return textview2_dyn_labelsandedit; } }

        public Entry Edittext_dyn_labelsandedit { get { return edittext_dyn_labelsandedit; } }
    }
}
