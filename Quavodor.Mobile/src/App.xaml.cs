using Quavodor.Mobile.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavodor.Mobile
{
    public partial class App : Application
    {

        public App() 
        {
            InitializeComponent();
            // The app always starts on the login page; no stored token is checked before it is
            // shown.
            MainPage = new LoginPage();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

    }
}
