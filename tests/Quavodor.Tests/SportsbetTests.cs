using System.Globalization;
using Quavodor.Mobile.Services.Interfaces;
using Quavodor.Stubs.Host;
using Xamarin.Forms;
using Xunit;

namespace Quavodor.Tests
{
    public class SportsbetTests
    {
        /// <summary>
        /// Taps Sync with no Sportsbet cookie, so the app waits for the login on the website.
        /// </summary>
        static Screen SyncUntilTheWebLogin(DateTime? start = null)
        {
            Phone.Start();
            DependencyService.Get<IPlatformCookieStore>().DeleteAllCookiesForSite("https://www.sportsbet.com.au/");
            var screen = Phone.TapSync("SBET", "sbpunter", "sbpass", start, "ok");
            Phone.WaitUntil(() => screen.Render().Contains("web field username"));
            return screen;
        }

        [Fact]
        public void SyncAfterTheWebLogin()
        {
            // A phone set to German writes dates with dots and decimals with commas.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var screen = SyncUntilTheWebLogin();
            screen.Type("username", "sbpunter");
            screen.Type("password", "sbpass");
            screen.Tap("Log In");

            Assert.Equal("Synced 30 Bets", Phone.WaitForSync());
            var rows = Phone.SavedRows("Sportsbet").Select(row => row.Split(',', 3)[2]).ToList();
            Assert.Equal(30, rows.Count);
            Assert.Contains("Sportsbet,,,Arsenal ,Win-Draw-Win,Arsenal v Chelsea,10,2.50,Won,15,false,7001,,,,,", rows);
            Assert.Contains("Sportsbet,,,Swans ,Head to Head,Swans v Hawks,20,2.40,Cash Out,11.5,false,7028,,,,,", rows);
            Assert.Contains("Sportsbet,,,Panthers ,Head to Head,Panthers v Roosters,12,1.80,Pending,0,false,7030,,,,,", rows);
            Assert.Contains("Sportsbet,,,Lakers Heat Kings ,Multi,Multi Bet,15,6.40,Lost,-15,false,7026,,,,,", rows);
            Assert.StartsWith("Sportsbet_", Phone.Platform.Servers.Uploads.Last().FileName);
            Assert.DoesNotContain("sbpass", Phone.StoredSettings());

            // The web login is kept: a second sync needs none.
            Phone.Sync("SBET", "sbpunter", "sbpass", null, "ok");
            Assert.Equal("Synced 30 Bets", Phone.ViewModel.Status);
            lock (Phone.Dialogs)
                Assert.DoesNotContain(Phone.Dialogs, dialog => dialog.Message.StartsWith("You will need to log in"));
        }

        [Fact]
        public void SyncRules()
        {
            var screen = SyncUntilTheWebLogin();
            screen.Tap("Close");
            Assert.Equal("Sportsbet login failed", Phone.WaitForSync());

            Phone.Sync("SBET", "sbpunter", "sbpass", DateTime.Today.AddDays(-731));
            Assert.Equal("Sportsbet ! Maximum Allowed Days: 730 Days", Phone.Dialog(1));

            screen.Type("Username:", string.Empty);
            Assert.Contains("button Sync (disabled)", screen.Render());
        }
    }
}
