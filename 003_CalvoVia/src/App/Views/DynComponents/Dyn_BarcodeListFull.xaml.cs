/*
 * Compiled-XAML StackLayout. The constructor loads its markup, and three read-only properties
 * expose the barcode ListView, the bottom StackLayout and the delete Image.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dyn_BarcodeListFull : StackLayout
    {
        public Dyn_BarcodeListFull()
        {
            InitializeComponent();
        }

        public ListView ListView_barcodes { get { return listView_barcodes; } }

        public StackLayout StackBottom { get { return stackBottom; } }

        public Image ImageDelete { get { return imageDelete; } }
    }
}
