/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose one Label
 * and one TimePicker, and the caller reads the chosen time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_TimePicker : StackLayout
    {
        public Dyn_TimePicker()
        {
            InitializeComponent();
        }

        public Label Textview1_dyn_timepicker { get { return textview1_dyn_timepicker; } }

        public TimePicker Timepicker_dyn_timepicker { get { return timepicker_dyn_timepicker; } }
    }
}
