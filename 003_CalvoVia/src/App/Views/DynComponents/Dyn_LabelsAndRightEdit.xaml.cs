/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose two labels
 * and one Entry; the class holds no state or handlers, so the caller fills the labels and reads
 * the entry.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelsAndRightEdit : StackLayout
    {
        public Dyn_LabelsAndRightEdit()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_LabelsAndRightEdit { get { return textview1_dyn_LabelsAndRightEdit; } }

        public Label Textview2_dyn_LabelsAndRightEdit { get { return textview2_dyn_LabelsAndRightEdit; } }

        public Entry Entry_dyn_LabelsAndRightEdit { get { return entry_dyn_LabelsAndRightEdit; } }
    }
}
