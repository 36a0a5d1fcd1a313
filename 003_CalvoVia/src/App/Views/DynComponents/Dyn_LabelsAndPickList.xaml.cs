/*
 * Compiled-XAML StackLayout exposing two labels and a Picker. Items, selection and events come
 * from whoever holds the properties, since this class adds nothing beyond loading its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelsAndPickList : StackLayout
    {
        public Dyn_LabelsAndPickList()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_labelsandpicklist { get { return textview1_dyn_labelsandpicklist; } }

        public Label Textview2_dyn_labelsandpicklist { get { return textview2_dyn_labelsandpicklist; } }

        public Picker Picker_dyn_labelsandpicklist { get { return picker_dyn_labelsandpicklist; } }
    }
}
