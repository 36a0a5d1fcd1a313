/*
 * Compiled-XAML StackLayout that loads its markup and exposes its named WebView; the caller sets
 * the content.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_WebView : StackLayout
    {
        public Dyn_WebView()
        {
            InitializeComponent();
        }

        public WebView WebViewDynamic { get { return webViewDynamic; } }
    }
}
