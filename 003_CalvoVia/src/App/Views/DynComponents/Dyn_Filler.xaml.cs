/*
 * Compiled-XAML StackLayout that only loads its markup and exposes no named elements.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Filler : StackLayout
    {
        public Dyn_Filler()
        {
            InitializeComponent();
        }
    }
}
