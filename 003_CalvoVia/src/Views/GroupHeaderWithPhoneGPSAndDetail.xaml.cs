using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalvoVia.Views
{
    // the view of one section of a job on SharedBasicDetailsPage (its lines, phone, SMS and map links), filled by the page
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupHeaderWithPhoneGPSAndDetail : ContentView
    {
        public GroupHeaderWithPhoneGPSAndDetail()
        {
            InitializeComponent();
        }
    }
}
