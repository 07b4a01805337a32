/*
 * Syncs Betfair settled bets into the Quavodor service. Credentials are stored and checked the
 * same way as on the other bookmaker pages. The date range must pass two 93-day checks before
 * login. If the Betfair api reports token authentication, the user is asked for a verification
 * code, and that result decides whether the run goes on. A successful login leads to CSV download,
 * a local save and an upload with the signed-in user's IdToken.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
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
using System.Windows.Input;

namespace Quavodor.Mobile.ViewModels
{
    class BetfairPageViewModel : BasePageViewModel
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public string BetfairUserName
        {
            // An unset key returns an empty string, which CanSync treats as missing.
            get => AppSettings.GetValueOrDefault(nameof(BetfairUserName), string.Empty);
            set
            {
                AppSettings.AddOrUpdateValue(nameof(BetfairUserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string BetfairPassword
        {
            // .Result blocks until secure storage answers, and null becomes an empty string.
            get => SecureStorage.GetAsync(nameof(BetfairPassword)).Result ?? string.Empty;
            set
            {
                // Waiting for the write lets ChangeCanExecute see the stored password.
                SecureStorage.SetAsync(nameof(BetfairPassword), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        /// <summary>
        /// The default start of 92 days back stays inside the 93-day limit checked in SyncAction.
        /// </summary>
        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-92);

        public DateTime EndDateTime { get; set; } = DateTime.Now;

        private ICommand _syncCommand;
        public ICommand SyncCommand => _syncCommand ?? (_syncCommand = new Command(SyncAction, CanSync));

        private bool CanSync()
        {
            if (string.IsNullOrWhiteSpace(BetfairUserName) || string.IsNullOrWhiteSpace(BetfairPassword))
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
                // Limits the span between start and end. For example, 94 days between the dates is
                // refused.
                if ((EndDateTime - StartDateTime).TotalDays > 93)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Betfair !", "Maximum Allowed Days: 93 Days", "Ok");

                    IsBusy = false;
                    return;
                }

                // Separately limits how far back the start may lie, measured from now rather than
                // from the end. A start 100 days ago with an end 95 days ago passes the span check
                // (5 days) but is refused here.
                if ((DateTime.Now - StartDateTime).TotalDays > 93)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Betfair !", "Maximum Allowed Days: 93 Days", "Ok");

                    IsBusy = false;
                    return;
                }

                Status = "Logging into Betfair...";
                // The end is moved one day forward, as on the other bookmaker pages.
                var api = new BetfairApi(BetfairUserName, BetfairPassword, StartDateTime, EndDateTime.AddDays(1));
                bool isLoggedIn = await api.Login();

                // Checked after Login whatever Login returned. When it is true, the outcome of the
                // code check replaces the login result.
                if (api.IsTokenAuth)
                {
                    // The prompt allows at most 7 characters and shows a numeric keyboard. Cancel
                    // returns null, so the empty check below handles both a cancel and a blank
                    // entry as a failed login.
                    string code = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync("Betfair !", "Enter Verification Code ?", "OK", "Cancel", null, 7, Xamarin.Forms.Keyboard.Numeric);
                    if (!string.IsNullOrEmpty(code))
                    {
                        isLoggedIn = await api.VerifyToken(code);
                    }
                    else
                    {
                        isLoggedIn = false;
                    }
                }
                
                if (isLoggedIn)
                {
                    Status = "Loading Betfair Settled Bets...";

                    string resultsCSV = await api.LoadBets();

                    Status = "Syncing Betfair Settled Bets...";
                    // The name carries only the sync day, so a second sync on the same day gives
                    // the same name.
                    var fileName = "Betfair_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                    await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);

                    var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, sourceType: "Betfair",
                        Settings.authenticationResult.IdToken);
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Betfair !", uploadResult, "Ok");
                    Status = uploadResult;
                }
                else
                {
                    Status = "Betfair login failed";
                }
            }
            catch (Exception e)
            {
                // Any failure in the steps above becomes the status text, and IsBusy is cleared
                // below.
                Status = e.Message;
            }

            IsBusy = false;
        }
    }
}
