/*
 * Signs the user in to the Quavodor service and can also open its website in the system browser.
 * If a stored result has no error and holds both an ID token and a refresh token, the main page is
 * shown at once and the tokens are refreshed afterwards. Otherwise a full interactive
 * authentication runs. Only a result without an error is stored and leads to the main page, and
 * errors are shown in an alert.
 */
using Newtonsoft.Json;
using System;
using Xamarin.Forms;
using Quavodor.Mobile.Views;
using System.Linq.Expressions;
using Xamarin.Essentials;
using Plugin.Settings.Abstractions;
using Quavodor.Mobile.Services;
using Quavodor.Mobile.Services.Interfaces;
using Plugin.Settings;
using Quavodor.Mobile.Models;
using Quavodor.Common.Bet365;
using Quavodor.Common.Sportsbet;
using Quavodor.Common.Betfair;
using Quavodor.Common.Pinnacle;
using Quavodor.Common.Sportmarket;
using Quavodor.Common.Quavodor;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Quavodor.Mobile.ViewModels
{
    /// <summary>
    /// Handles sign-in to the Quavodor service, reusing stored tokens when present.
    /// </summary>
    class LoginPageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Address opened by VisitCommand.
        /// </summary>
        private string url = "https://quavodor.com/";

        private ICommand _visitCommand;
        public ICommand VisitCommand => _visitCommand ?? (_visitCommand = new Command(VisitAction));

        private async void VisitAction()
        {
            // Launcher hands the address to the platform, so it opens outside the app.
            await Launcher.OpenAsync(new Uri(url));
        }

        private ICommand _loginCommand;
        public ICommand LoginCommand => _loginCommand ?? (_loginCommand = new Command(LoginAction));

        private async void LoginAction()
        {
            var authResult = Settings.authenticationResult;

            if (authResult != null && !authResult.IsError && !string.IsNullOrEmpty(authResult.IdToken) && !string.IsNullOrEmpty(authResult.RefreshToken))
            {
                // The main page replaces the login page before Refresh is awaited, so the user
                // does not wait for that network call.
                App.Current.MainPage = new MainPage();

                authResult = await DependencyService.Get<IAuthenticationService>().Refresh(authResult);
                // Whatever Refresh returns is stored as is, with no IsError check at this point.
                Settings.authenticationResult = authResult;
            }
            else
            {
                IsBusy = true;
                // This continuation is not awaited. It clears IsBusy after 30 seconds even while
                // Authenticate is still waiting.
                Task.Delay(30000).ContinueWith(t =>
                {
                    IsBusy = false;
                });

                try
                {
                    authResult = await DependencyService.Get<IAuthenticationService>().Authenticate();
                    IsBusy = false;
                    // On an error result nothing is stored, and the login page stays in place.
                    if (authResult.IsError)
                    {
                        await Application.Current.MainPage.DisplayAlert("Quavodor !", authResult.Error, "Ok");
                    }
                    else
                    {
                        Settings.authenticationResult = authResult;
                        App.Current.MainPage = new MainPage();
                    }
                }
                catch (Exception e)
                {
                    await Application.Current.MainPage.DisplayAlert("Quavodor !", e.Message, "Ok");
                }
                // Also reached after the catch, so the busy flag is cleared on both paths.
                IsBusy = false;
            }
        }
    }
}
