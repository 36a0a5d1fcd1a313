/*
 * Compiled-XAML FlexLayout that only loads its markup and exposes no named child elements.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_PhotoGroup : FlexLayout
    {
        public Dyn_PhotoGroup()
        {
            InitializeComponent();
        }
    }
}
