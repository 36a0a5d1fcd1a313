/*
 * Compiled-XAML StackLayout that loads its markup and exposes its single named Label through a
 * read-only property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Label : StackLayout
    {
        public Dyn_Label()
        {
            InitializeComponent();
        }

        public Label Textview_dyn_label { get { return textview_dyn_label; } }
    }
}
