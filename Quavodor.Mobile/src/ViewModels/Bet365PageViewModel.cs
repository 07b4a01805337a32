/*
 * Syncs Bet365 settled bets into the Quavodor service. The username is kept in app settings and
 * the password in secure storage, and each setter re-checks whether the sync button may be
 * enabled. SyncAction checks the date span, logs in, downloads the settled bets as CSV text and
 * saves a local copy. It then uploads the CSV with the signed-in user's IdToken. Status reports
 * each step, and IsBusy stays true for the whole run.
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
    class Bet365PageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Read through a property, so each access goes to CrossSettings.Current.
        /// </summary>
        private static ISettings AppSettings => CrossSettings.Current;

        public string Bet365UserName
        {
            // Credentials are read on every access, the username from local settings and the
            // password from secure storage; an unset key yields an empty string, which CanSync
            // treats as missing.
            get => AppSettings.GetValueOrDefault(nameof(Bet365UserName), string.Empty);
            set
            {
                // After the value is stored, ChangeCanExecute makes the bound button query CanSync
                // again with the new value.
                AppSettings.AddOrUpdateValue(nameof(Bet365UserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string Bet365Password
        {
            // .Result blocks until secure storage answers. A missing key gives null, which is
            // turned into an empty string.
            get => SecureStorage.GetAsync(nameof(Bet365Password)).Result ?? string.Empty;
            set
            {
                // Waiting for the write to finish lets the following ChangeCanExecute see the new
                // password.
                SecureStorage.SetAsync(nameof(Bet365Password), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        /// <summary>
        /// The default window is the 7 days up to the moment the view model was created.
        /// </summary>
        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-7);

        public DateTime EndDateTime { get; set; } = DateTime.Now;

        private ICommand _syncCommand;
        public ICommand SyncCommand => _syncCommand ?? (_syncCommand = new Command(SyncAction, CanSync));

        /// <summary>
        /// A username or password that is blank or only whitespace counts as missing, and the sync
        /// button stays disabled.
        /// </summary>
        private bool CanSync()
        {
            if (string.IsNullOrWhiteSpace(Bet365UserName) || string.IsNullOrWhiteSpace(Bet365Password))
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
                // The test is strictly greater than 90, and fractions of a day count. An exact
                // 90-day span passes, but 90 days and one hour is refused before any network call.
                if ((EndDateTime - StartDateTime).TotalDays > 90)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Bet365 !", "Maximum Allowed Days: 90 Days", "Ok");

                    // Cleared here because this early return skips the reset at the end of the
                    // method.
                    IsBusy = false;
                    return;
                }

                Status = "Logging into Bet365...";
                // The end is moved one day forward, so an end on the 10th reaches the api as the
                // 11th at the same time of day.
                var api365 = new Bet365Api(Bet365UserName, Bet365Password, StartDateTime,EndDateTime.AddDays(1));
                if (await api365.Login())
                {
                    Status = "Loading Bet365 Settled Bets...";

                    string resultsCSV = await api365.LoadBets();

                    Status = "Syncing Bet365 Settled Bets...";
                    // The name carries only the sync day in ddMMyyyy form, so two syncs on one day
                    // produce the same file name.
                    var fileName = "Bet365_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                    await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);

                    var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, sourceType: "Bet365",
                        Settings.authenticationResult.IdToken);
                    
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Bet365 !", uploadResult, "Ok");
                    Status = uploadResult;
                }
                else
                {
                    Status = "Bet365 login failed";
                }
            }
            catch (Exception e)
            {
                // An exception from login, download, save or upload ends up here. Its message
                // becomes the status, and IsBusy is still cleared below.
                Status = e.Message;
            }

            IsBusy = false;
        }
    }
}
