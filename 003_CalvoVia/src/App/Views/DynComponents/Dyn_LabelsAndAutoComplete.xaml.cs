/*
 * Compiled-XAML StackLayout exposing two labels and an AutoSuggestBox from the dotMorten
 * Xamarin.Forms library. Suggestions, text handling and events are left to the code that takes
 * these properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelsAndAutoComplete : StackLayout
    {
        public Dyn_LabelsAndAutoComplete()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_labelsandautocomplete { get { return textview1_dyn_labelsandautocomplete; } }

        public Label Textview2_dyn_labelsandautocomplete { get { return textview2_dyn_labelsandautocomplete; } }

        public dotMorten.Xamarin.Forms.AutoSuggestBox Auto_dyn_labelsandautocomplete { get { return auto_dyn_labelsandautocomplete; } }
    }
}
