/*
 * Compiled-XAML StackLayout whose constructor loads its markup. Its properties expose the named
 * group layout, its label, and the separate collapse and expand images, returning the same
 * instances on every call.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Group : StackLayout
    {
        public Dyn_Group()
        {
            InitializeComponent();
        }

        public StackLayout Layout_dyn_group { get { return layout_dyn_group; } }

        public Label Textview_dyn_group { get { return textview_dyn_group; } }

        public Image Image_collapse { get { return image_collapse; } }

        public Image Image_expand { get { return image_expand; } }
    }
}
