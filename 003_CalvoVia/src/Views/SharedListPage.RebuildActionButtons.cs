using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared;
using CalvoVia.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
#if XF3
#else
using dotMorten.Xamarin.Forms;
#endif
using SYREVIA.Core.Shared.Models;
using ZXing.Net.Mobile.Forms;

namespace CalvoVia.Views
{
    public partial class SharedListPage : JMBasePage
    {
        private static string logTag = "SYREVIA";

        private void RebuildActionButtons()
        {
            buildingActionButtons = true;
            try
            {
                BuildButtons();
            }
            finally
            {
                buildingActionButtons = false;
            }

            ShowCommsGPSIcons();
        }
    }
}
