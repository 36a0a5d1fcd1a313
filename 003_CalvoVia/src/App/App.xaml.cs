using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalvoVia.Shared;
using CalvoVia.Views;

namespace CalvoVia
{
    // The application: the colours and styles the pages look up, the NavigationPage they push onto, the first page
    // (ConfigurePage while no configuration is stored, else LoginPage), the close of the app when the user backs out
    // of either, and the App_OnStart/App_OnSleep/App_OnResume messages the pages subscribe to.
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        static string logTag = "SYREVIA";

        public App()
        {
            InitializeComponent();

            // the looper loads the stored configuration, versions and alerts into SingletonSharedData
            SingletonCOMMSLooper looper = SingletonCOMMSLooper.Instance;

            // the root stays under the pages: whenever it shows (at start, after Configure, or when LoginPage finds
            // no configuration and pops itself) it brings up the page the stored configuration calls for
            ContentPage startPage = new ContentPage() { BackgroundColor = (Color)Resources["ColourPrimaryBG"] };
            NavigationPage.SetHasNavigationBar(startPage, false);
            startPage.Appearing += StartPage_Appearing;

            MainPage = new NavigationPage(startPage);
        }

        private async void StartPage_Appearing(object sender, EventArgs e)
        {
            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                LoginPage page = new LoginPage();
                page.OnJM5FormClose += ReceivedJM5Closed;
                await MainPage.Navigation.PushAsync(page);
            }
            else
            {
                ConfigurePage page = new ConfigurePage();
                page.OnJM5FormClose += ReceivedJM5Closed;
                await MainPage.Navigation.PushAsync(page);
            }
        }

        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "App:ReceivedJM5Closed(): " + (e.ResultIsOK ? "Result [OK]" : "Result [CANCELLED]") + " - FromProcess [" + e.FromProcess.ToString() + "] - BackFlowType [" + e.BackFlowType.ToString() + "]");

            if (e.FromProcess == JMProcess.Configure && e.ResultIsOK)
            {
                // configured (ConfigurePage has started the services): the start page brings up LoginPage
                await MainPage.Navigation.PopAsync();

                DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired();
                try
                {
                    if (DependencyService.Get<IDS_ServicesControl>().CheckPlayServicesAvailable())
                    {
                        DependencyService.Get<IDS_ServicesControl>().RegistrationService();
                    }
                }
                catch (Exception ex)
                {
                    DAL.LogException("Send Push after configure", ex);
                }
            }
            else
            {
                // backed out of LoginPage or of the first ConfigurePage: the app closes
                DependencyService.Get<IDS_ServicesControl>().Shutdown();
            }
        }

        protected override void OnStart()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "App:OnStart()");

            // configured before: the background services (the COMMS looper and GPS) run from the start
            if (SingletonSharedData.Instance.Locked_HasConfig())
            {
                DependencyService.Get<IDS_ServicesControl>().StartServices();
            }

            MessagingCenter.Send<App>(this, "App_OnStart");
        }

        protected override void OnSleep()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "App:OnSleep()");
            MessagingCenter.Send<App>(this, "App_OnSleep");
        }

        protected override void OnResume()
        {
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "App:OnResume()");
            MessagingCenter.Send<App>(this, "App_OnResume");
        }
    }
}
