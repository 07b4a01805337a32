/*
 * Syncs Sportsbet settled bets through a web session rather than sending the stored username and
 * password to an api. The view supplies EvaluateJavascript to run script in its web page. The sync
 * checks a cookie to see whether the site is logged in. If it is not, the script opens the site's
 * login form and the code polls the cookie until login, cancellation or a timeout. On success it
 * reads the access token from the page's local storage and passes it to SportsBetApi for CSV
 * download. The CSV is then saved and uploaded with the user's IdToken.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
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
using System.Linq;
using System.Windows.Input;

namespace Quavodor.Mobile.ViewModels
{
    class SportsbetPageViewModel : BasePageViewModel
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public string SportsbetUserName
        {
            get => AppSettings.GetValueOrDefault(nameof(SportsbetUserName), string.Empty);
            set
            {
                AppSettings.AddOrUpdateValue(nameof(SportsbetUserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string SportsbetPassword
        {
            get => SecureStorage.GetAsync(nameof(SportsbetPassword)).Result ?? string.Empty;
            set
            {
                SecureStorage.SetAsync(nameof(SportsbetPassword), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-90);

        public DateTime EndDateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Set by the view that hosts the web page. If it is still null when SyncAction reaches a
        /// script step, the call throws, and the catch turns that into the generic failure status.
        /// </summary>
        private Func<string, Task<string>> _evaluateJavascript;
        public Func<string, Task<string>> EvaluateJavascript
        {
            get { return _evaluateJavascript; }
            set { _evaluateJavascript = value; }
        }

        private ICommand _closeCommand;
        /// <summary>
        /// CloseAction only clears IsLoading, and the login wait loop treats that as the user
        /// giving up.
        /// </summary>
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new Command(CloseAction));

        private ICommand _syncCommand;
        public ICommand SyncCommand => _syncCommand ?? (_syncCommand = new Command(SyncAction, CanSync));

        private bool CanSync()
        {
            // The sync itself works from the web session, but the button is enabled only once both
            // stored credentials are non-blank.
            if (string.IsNullOrWhiteSpace(SportsbetUserName) || string.IsNullOrWhiteSpace(SportsbetPassword))
            {
                return false;
            }

            return true;
        }

        private async void SyncAction()
        {
            IsBusy = true;
            try
            {
                TimeSpan range = EndDateTime - StartDateTime;

                // The test is strictly greater than 730, so exactly 730 days passes.
                if (range.TotalDays > 730)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sportsbet !", "Maximum Allowed Days: 730 Days", "Ok");

                    // Cleared here because this early return skips the resets at the end.
                    IsBusy = false;
                    return;
                }

                Status = "Logging into Sportsbet...";
                IPlatformCookieStore cookieStore = DependencyService.Get<IPlatformCookieStore>();
                var cookies = cookieStore.CurrentCookies.ToList();
                // Logged in means there is a cookie named isloggedin, in any letter case, whose
                // value is true in any letter case. A missing cookie or value counts as logged
                // out.
                if (!(cookies.Count > 0 && cookies.FirstOrDefault(x => x.Name.ToLower() == "isloggedin")?.Value?.ToLower() == "true"))
                {
                    // Clicks the first element carrying that automation id, which opens the site's
                    // login form inside the web view.
                    await EvaluateJavascript("document.querySelectorAll(\"[data-automation-id='header-login-touchable']\")[0].click();");
                    // IsLoading stays true while waiting. CloseAction can clear it, which ends the
                    // loop below.
                    IsLoading = true;
                    await Task.Delay(1000);
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sportsbet !", "You will need to log in once via the website for the sync tool to work", "Ok");
                    var startTime = DateTime.Now;
                    // Polls once a second and stops on the first of three events: the cookie shows
                    // a login, IsLoading was cleared, or two minutes have passed since startTime.
                    // It then waits two more seconds before leaving. For example, a login
                    // completed after 40 seconds is seen within a second, and the loop exits about
                    // two seconds later.
                    while (true)
                    {
                        cookies = cookieStore.CurrentCookies.ToList();
                        if (cookies.Count > 0 && cookies.FirstOrDefault(x => x.Name.ToLower() == "isloggedin")?.Value.ToLower() == "true" || IsLoading == false || startTime < DateTime.Now.AddMinutes(-2))
                        {
                            await Task.Delay(2000);
                            break;
                        }

                        await Task.Delay(1000);
                    }
                }

                IsLoading = false;

                // Re-read after the wait, however the loop ended, so only a real login reaches the
                // token step.
                cookies = cookieStore.CurrentCookies.ToList();
                if (cookies.Count > 0 && cookies.FirstOrDefault(x => x.Name.ToLower() == "isloggedin")?.Value.ToLower() == "true")
                {
                    // The script result is the stored value encoded as a JSON string literal:
                    // wrapped in quotes, with inner quotes escaped.
                    var localStorage = await EvaluateJavascript("localStorage.getItem('redux-localstorage');");
                    // Dropping the first and last characters removes the outer quotes. Replacing
                    // \" with " restores the inner quotes, so the text becomes plain JSON starting
                    // with {.
                    localStorage = localStorage.Substring(1, localStorage.Length - 2);
                    localStorage = localStorage.Replace("\\\"", "\"");
                    // Everything from ,"refreshToken" on is cut off, and four closing braces are
                    // added. Those braces close the session, user, ui and root objects that the
                    // cut leaves open. This only parses if refreshToken follows accessToken inside
                    // the session object.
                    localStorage = localStorage.Split(new string[]{",\"refreshToken\""}, StringSplitOptions.None)[0] + "}}}}"; 
                    // Malformed text makes the deserializer throw, and the catch below turns that
                    // into the generic failure status.
                    var storage = JsonConvert.DeserializeObject<SportsbetStorage>(localStorage);
                    
                    // The null-conditional chain yields null if any level from storage down to
                    // session is missing, and that is reported as a failed login.
                    if (!string.IsNullOrEmpty(storage?.ui?.user?.session?.accessToken))
                    {
                        var token = storage.ui.user.session.accessToken;
                        // Dates are passed as dd/MM/yyyy in the invariant culture, whatever the
                        // device's date separator or calendar. The end is moved forward a day as
                        // with the other bookmakers.
                        var api = new SportsBetApi(token, StartDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), EndDateTime.AddDays(1).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                        Status = "Loading Sportsbet Settled Bets...";

                        string resultsCSV = await api.GenerateSportsBetCSVString();

                        Status = "Syncing Sportsbet Settled Bets...";
                        var fileName = "Sportsbet_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                        await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);

                        var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, sourceType: "Sportsbet",
                            Settings.authenticationResult.IdToken);
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sportsbet !", uploadResult, "Ok");
                        Status = uploadResult;
                    }
                    else
                    {
                        Status = "Sportsbet login failed";
                    }
                }
                else
                {
                    Status = "Sportsbet login failed";
                }
            }
            catch (Exception e)
            {
                // Every exception gives the same fixed message here; the exception's own text is
                // not shown.
                Status = "Sync Failed. Try Again";
            }

            // Both flags are cleared on every path that reaches the end, including after the
            // catch.
            IsLoading = false;
            IsBusy = false;
        }

        /// <summary>
        /// Bound to the close control of the login wait. Clearing IsLoading makes the polling loop
        /// stop on its next check.
        /// </summary>
        private void CloseAction()
        {
            IsLoading = false;
        }
    }
}
