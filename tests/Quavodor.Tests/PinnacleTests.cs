using System.Globalization;
using Xunit;

namespace Quavodor.Tests
{
    public class PinnacleTests
    {
        [Fact]
        public void SyncSavesAndUploadsTheSettledBets()
        {
            // A phone set to German writes dates with dots and decimals with commas.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var status = Phone.Sync("PIN", "pinuser", "pinpass");

            Assert.Equal("Synced 7 Bets", status);
            // The first 30-day window needs two replies; the bet placed today comes from the
            // second window; the 40-day-old one is out of the range.
            Assert.Equal(new[]
            {
                "Pinnacle,Basketball,NBA,OVER 221.5,TOTAL_POINTS,Lakers v Celtics,25,1.944,LOST,-25,,51000002,,False,,,1580002",
                "Pinnacle,Basketball,NBA,Heat,MONEYLINE,Heat v Bulls,10,2.5,WON,15,,51000003,,True,,,1580003",
                "Pinnacle,Soccer,England - Premier League,Liverpool,MONEYLINE,Liverpool v Everton,10,1.8,WON,8,,51000006,,False,,,1580007",
                "Pinnacle,Soccer,England - Premier League,Arsenal -0.5,SPREAD,Arsenal v Chelsea,20,2.05,WON,21,,51000001,,False,,,1580001",
                "Pinnacle,Multiple,,,Multi,,10,3.988,WON,29.88,,51000005,,FALSE,,,",
                "Pinnacle,Soccer,Spain - La Liga,Sevilla,MONEYLINE,Sevilla v Valencia,,2.05,WON,,,51000005,,FALSE,,,1580005",
                "Pinnacle,Basketball,NBA,Lakers -3.5,SPREAD,Lakers v Knicks,,1.945,WON,,,51000005,,FALSE,,,1580006",
            }, Phone.SavedRows("Pinnacle").Select(row => row.Split(',', 3)[2]));
            Assert.StartsWith("Pinnacle_", Phone.Platform.Servers.Uploads.Last().FileName);
            Assert.DoesNotContain("pinpass", Phone.StoredSettings());
        }

        [Fact]
        public void SyncRules()
        {
            Assert.Equal("Pinnacle login failed", Phone.Sync("PIN", "pinuser", "wrong"));

            Phone.Sync("PIN", "pinuser", "pinpass", DateTime.Today.AddDays(-731));
            Assert.Equal("Pinnacle ! Maximum Allowed Days: 730 Days", Phone.Dialog(1));

            // West of UTC, a bet placed late on the end day is still in the range.
            var timeZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var screen = Phone.SignedIn();
                screen.SelectTab("PIN");
                screen.Type("Username:", "pinuser");
                screen.Type("Password:", "pinpass");
                screen.Type("End Date:", DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy"));
                screen.Tap("Sync");
                Assert.Equal("Synced 6 Bets", Phone.WaitForSync());
                Assert.Contains("Pinnacle,Soccer,England - Premier League,Liverpool,MONEYLINE,Liverpool v Everton,10,1.8,WON,8,,51000006,,False,,,1580007", Phone.SavedRows("Pinnacle").Select(row => row.Split(',', 3)[2]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", timeZone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
