/*
 * Compiled-XAML StackLayout that loads its markup and exposes one inner StackLayout, into which
 * callers can add their own content.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Signature : StackLayout
    {
        public Dyn_Signature()
        {
            InitializeComponent();
        }

        public StackLayout Dyn_linearLayoutSigContainer { get { return dyn_linearLayoutSigContainer; } }
    }
}
