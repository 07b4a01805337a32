/*
 * Backs a page that fetches settled TAB bets for a date range and syncs them through QuavodorApi.
 * The user name is kept in plugin settings and the password in secure storage, and each change
 * re-checks whether syncing can run. A sync logs in, downloads the bets as CSV, saves a local
 * copy, uploads it with the stored ID token, and reports progress in Status.
 */
using System;
using System.Windows.Input;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Quavodor.Common.Quavodor;
using Quavodor.Common.Tab;
using Quavodor.Mobile.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace Quavodor.Mobile.ViewModels
{
    class TabPageViewModel : BasePageViewModel
    {
        ICommand _syncCommand;

        private static ISettings AppSettings => CrossSettings.Current;

        public string TabUserName
        {
            get =>
                AppSettings.GetValueOrDefault(nameof(TabUserName), string.Empty);
            set
            {
                AppSettings.AddOrUpdateValue(nameof(TabUserName), value);
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public string TabPassword
        {
            // Blocks on the async read; a missing key yields an empty string.
            get =>
                SecureStorage.GetAsync(nameof(TabPassword)).Result ?? string.Empty;
            set
            {
                // Waits for the write, then refreshes CanExecute so the command reflects the new
                // value.
                SecureStorage.SetAsync(nameof(TabPassword), value).Wait();
                ((Command)SyncCommand).ChangeCanExecute();
            }
        }

        public ICommand SyncCommand
        {
            get
            {
                // Created on first access, so the setters above can cast it to Command.
                return _syncCommand ??
                       (_syncCommand = new Command(SyncAction, CanSync));
            }
        }

        private bool CanSync()
        {
            if (string.IsNullOrWhiteSpace(TabUserName) ||
                string.IsNullOrWhiteSpace(TabPassword))
            {
                return false;
            }
            
            return true;
        }

        async void SyncAction()
        {
            IsBusy = true;
            
            try
            {
                // Ranges over 730 days are rejected; for example, 800 days shows an alert and
                // clears IsBusy before the early return.
                if ((EndDateTime - StartDateTime).TotalDays > 2*365)
                {
                    await Application.Current.MainPage.DisplayAlert("TAB !", "Maximum Allowed Days: 730 Days", "Ok");
                    
                    IsBusy = false;
                    return;
                }
                
                Status = "Logging into TAB...";
                var tabApi = new TabApi(
                    TabUserName,
                    TabPassword,
                    StartDateTime,
                    EndDateTime.AddDays(1));

                if (await tabApi.Login())
                {
                    Status = "Loading TAB Settled Bets...";
                    var resultsCSV = await tabApi.GetAllSettledBets();
                    Status = "Syncing TAB Settled Bets...";

                    // The name holds the local date as day, month and year digits, so syncs on the
                    // same day produce the same name.
                    var fileName = "Tab_" + DateTime.Now.ToString("ddMMyyyy") + ".csv";
                    await DependencyService.Get<IFileService>().SaveCSV(fileName, resultsCSV);
                    // The returned text is shown in an alert and also becomes Status.
                    var uploadResult = await QuavodorApi.Sync(fileName, resultsCSV, "TAB",Settings.authenticationResult.IdToken ); 
                    await Application.Current.MainPage.DisplayAlert("TAB !", uploadResult, "Ok");
                    Status = uploadResult;
                }
                else
                {
                    Status = "TAB login failed";
                }
            }
            catch (Exception ex)
            {
                // A failure at any step, including login, download or upload, ends here, and only
                // its message is shown.
                Status = ex.Message;
            }
            
            // Reached after success, a failed login or an exception; the early-return path clears
            // IsBusy itself.
            IsBusy = false;
        }
        
        /// <summary>
        /// Defaults to a 90-day window ending now.
        /// </summary>
        public DateTime StartDateTime { get; set; } = DateTime.Now.AddDays(-90);
        public DateTime EndDateTime { get; set; } = DateTime.Now;
    }
}
