/*
 * Compiled-XAML StackLayout exposing one Editor, the multi-line Xamarin.Forms text input, through
 * a read-only property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_Memo : StackLayout
    {
        public Dyn_Memo()
        {
            InitializeComponent();
        }

        public Editor Edittext_dyn_memo { get { return edittext_dyn_memo; } }
    }
}
