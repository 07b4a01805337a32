/*
 * Syncs Pinnacle settled bets into the Quavodor service. The username is kept in app settings and
 * the password in secure storage, and each setter re-checks whether syncing may start. SyncAction
 * refuses spans longer than 730 days. It treats a successful LoadSports call as a successful
 * login, then downloads all settled bets as CSV. It saves a local copy and uploads it with the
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
    class PinnaclePageViewModel : BasePageViewModel
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public string PinnacleUserName
        {
            // An unset key returns an empty string, which CanSync treats as missing.
            get => AppSettings.GetValueOrDefault(nameof(PinnacleUserName), string.Empty);
            set
            {
                AppSettings.AddOrUpdateValue(nameof(PinnacleUserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string PinnaclePassword
        {
            // .Result blocks until secure storage answers, and null becomes an empty string.
            get => SecureStorage.GetAsync(nameof(PinnaclePassword)).Result ?? string.Empty;
            set
            {
                // Waiting for the write lets ChangeCanExecute see the stored password.
                SecureStorage.SetAsync(nameof(PinnaclePassword), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        /// <summary>
        /// The default window is the 30 days up to the moment the view model was created.
        /// </summary>
        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-30);

        public DateTime EndDateTime { get; set; } = DateTime.Now;

        private ICommand _syncCommand;

        public ICommand SyncCommand => _syncCommand ?? (_syncCommand = new Command(SyncAction, CanSync));

        private bool CanSync()
        {
            // A username or password that is blank or only whitespace keeps the sync button
            // disabled.
            if (string.IsNullOrWhiteSpace(PinnacleUserName) || string.IsNullOrWhiteSpace(PinnaclePassword))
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
                // The test is strictly greater than 730 days. A two-year span of exactly 730 days
                // passes, and 731 days is refused.
                if ((EndDateTime - StartDateTime).TotalDays > 730)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Pinnacle !", "Maximum Allowed Days: 730 Days", "Ok");

                    // Cleared here because the early return skips the reset at the end.
                    IsBusy = false;
                    return;
                }

                Status = "Logging into Pinnacle...";
                // The end is moved one day forward before it reaches the api.
                var api = new PinnacleApi(PinnacleUserName, PinnaclePassword, StartDateTime, EndDateTime.AddDays(1));
                // No separate login call is made: the success of LoadSports is taken as a
                // successful login.
                if (await api.LoadSports())
                {
                    Status = "Loading Pinnacle Settled Bets...";

                    string resultsCSV = await api.GetAllSettledBets();

                    Status = "Syncing Pinnacle Settled Bets...";
                    // Only the sync day is in the name, so repeated syncs on one day share the
                    // name.
                    var fileName = "Pinnacle_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                    await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);

                    var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, sourceType: "Pinnacle",
                        Settings.authenticationResult.IdToken);
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Pinnacle !", uploadResult, "Ok");
                    Status = uploadResult;
                }
                else
                {
                    Status = "Pinnacle login failed";
                }
            }
            catch (Exception e)
            {
                // Failures from any step become the status text, and IsBusy is reset below.
                Status = e.Message;
            }

            IsBusy = false;
        }
    }
}
