/*
 * Compiled-XAML StackLayout exposing four labels, two Entry fields and a Switch. It adds nothing
 * beyond loading its markup, so any link between the switch and the entries must be made by the
 * caller through these properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_LabelsRightEditSwitchEdit : StackLayout
    {
        public Dyn_LabelsRightEditSwitchEdit()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_LabelsRightEditSwitchEdit { get { return textview1_dyn_LabelsRightEditSwitchEdit; } }

        public Label Textview2_dyn_LabelsRightEditSwitchEdit { get { return textview2_dyn_LabelsRightEditSwitchEdit; } }

        public Label Textview3_dyn_LabelsRightEditSwitchEdit { get { return textview3_dyn_LabelsRightEditSwitchEdit; } }

        public Label Textview4_dyn_LabelsRightEditSwitchEdit { get { return textview4_dyn_LabelsRightEditSwitchEdit; } }

        public Entry Entry_dyn_LabelsRightEditSwitchEdit { get { return entry_dyn_LabelsRightEditSwitchEdit; } }

        /// <summary>
        /// The second Entry is a separate element from Entry_dyn_LabelsRightEditSwitchEdit, so the
        /// two can hold different text and are read independently.
        /// </summary>
        public Entry Entry2_dyn_LabelsRightEditSwitchEdit { get { return entry2_dyn_LabelsRightEditSwitchEdit; } }

        public Switch Switch_dyn_LabelsRightEditSwitchEdit { get { return switch_dyn_LabelsRightEditSwitchEdit; } }
    }
}
