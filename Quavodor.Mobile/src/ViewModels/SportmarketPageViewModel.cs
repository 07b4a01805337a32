/*
 * Syncs Sportmarket settled bets into the Quavodor service. The username is kept in app settings
 * and the password in secure storage, and each setter re-checks whether syncing may start.
 * SyncAction refuses spans longer than 730 days. It then logs in and uses the returned session
 * token to download all settled bets as CSV. It saves a local copy and uploads it with the
 * signed-in user's IdToken, reporting each step through Status.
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
    class SportmarketPageViewModel : BasePageViewModel
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public string SportmarketUserName
        {
            // An unset key returns an empty string, which CanSync treats as missing.
            get => AppSettings.GetValueOrDefault(nameof(SportmarketUserName), string.Empty);
            set
            {
                AppSettings.AddOrUpdateValue(nameof(SportmarketUserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string SportmarketPassword
        {
            // .Result blocks until secure storage answers, and null becomes an empty string.
            get => SecureStorage.GetAsync(nameof(SportmarketPassword)).Result ?? string.Empty;
            set
            {
                // Waiting for the write lets ChangeCanExecute see the stored password.
                SecureStorage.SetAsync(nameof(SportmarketPassword), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }
        
        /// <summary>
        /// The default window is the 90 days up to the moment the view model was created.
        /// </summary>
        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-90);

        public DateTime EndDateTime { get; set; } = DateTime.Now;

        private ICommand _syncCommand;
        public ICommand SyncCommand => _syncCommand ?? (_syncCommand = new Command(SyncAction, CanSync));

        private bool CanSync()
        {
            // A username or password that is blank or only whitespace keeps the sync button
            // disabled.
            if (string.IsNullOrWhiteSpace(SportmarketUserName) || string.IsNullOrWhiteSpace(SportmarketPassword))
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
                // The test is strictly greater than 730, and fractions of a day count. Exactly 730
                // days passes, but 730 days and an hour is refused.
                if ((EndDateTime - StartDateTime).TotalDays > 730)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sportmarket !", "Maximum Allowed Days: 730 Days", "Ok");

                    // Reset here because returning early skips the reset at the end of the method.
                    IsBusy = false;
                    return;
                }
                
                Status = "Logging into Sportmarket...";
                // The end is moved one day forward, as on the other bookmaker pages.
                var api = new SportmarketApi(SportmarketUserName, SportmarketPassword, StartDateTime, EndDateTime.AddDays(1));
                // Login returns the session token, or null on failure; that token is then needed to
                // fetch the bets.
                var token = await api.Login();
                if (token != null)
                {
                    Status = "Loading Sportmarket Settled Bets...";

                    string resultsCSV = await api.GetAllSettledBets(token);

                    Status = "Syncing Sportmarket Settled Bets...";
                    // Only the sync day appears in the name, so two syncs on one day give the same
                    // file name.
                    var fileName = "Sportmarket_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                    await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);

                    // The bookmaker name passed as sourceType labels the upload on the Quavodor
                    // side.
                    var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, sourceType: "Sportmarket",
                        Settings.authenticationResult.IdToken);
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sportmarket !", uploadResult, "Ok");
                    Status = uploadResult;
                }
                else
                {
                    Status = "Sportmarket login failed";
                }
            }
            catch (Exception e)
            {
                // An exception from login, download, save or upload becomes the status text, and
                // IsBusy is cleared below.
                Status = e.Message;
            }

            IsBusy = false;
        }
    }
}
