/*
 * A row of the shared menu: a StackLayout whose layout comes from its XAML, compiled at build time
 * and loaded in the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharedMenuRow : StackLayout
    {
        public SharedMenuRow()
        {
            InitializeComponent();
        }
    }
}
