/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose three labels
 * (top-left, top-right and main text), each returning the same named element every time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Header : StackLayout
    {
        public Dyn_Header()
        {
            InitializeComponent();
        }

        public Label Textview_dyn_header_topleft { get { return textview_dyn_header_topleft; } }

        public Label Textview_dyn_header_topright { get { return textview_dyn_header_topright; } }

        public Label Textview_dyn_header_text { get { return textview_dyn_header_text; } }
    }
}
