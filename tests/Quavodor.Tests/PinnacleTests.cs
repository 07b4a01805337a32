using Xunit;

namespace Quavodor.Tests
{
    public class PinnacleTests
    {
        [Fact]
        public void SyncSavesAndUploadsTheSettledBets()
        {
            var status = Phone.Sync("PIN", "pinuser", "pinpass");

            Assert.Equal("Synced 6 Bets", status);
            // The bet placed today comes from the second 30-day window; the 40-day-old one is out
            // of the range.
            Assert.Equal(new[]
            {
                "Pinnacle,Basketball,NBA,OVER 221.5,TOTAL_POINTS,Lakers v Celtics,25,1.944,LOST,-25,,51000002,,False,,,1580002",
                "Pinnacle,Basketball,NBA,Heat,MONEYLINE,Heat v Bulls,10,2.5,WON,15,,51000003,,True,,,1580003",
                "Pinnacle,Soccer,England - Premier League,Arsenal -0.5,SPREAD,Arsenal v Chelsea,20,2.05,WON,21,,51000001,,False,,,1580001",
                "Pinnacle,Multiple,,,Multi,,10,3.988,WON,29.88,,51000005,,FALSE,,,",
                "Pinnacle,Soccer,Spain - La Liga,Sevilla,MONEYLINE,Sevilla v Valencia,,2.05,WON,,,51000005,,FALSE,,,1580005",
                "Pinnacle,Basketball,NBA,Lakers -3.5,SPREAD,Lakers v Knicks,,1.945,WON,,,51000005,,FALSE,,,1580006",
            }, Phone.SavedRows("Pinnacle").Select(row => row.Split(',', 3)[2]));
            Assert.StartsWith("Pinnacle_", Phone.Platform.Servers.Uploads.Last().FileName);
        }

        [Fact]
        public void SyncRules()
        {
            Assert.Equal("Pinnacle login failed", Phone.Sync("PIN", "pinuser", "wrong"));

            Phone.Sync("PIN", "pinuser", "pinpass", DateTime.Today.AddDays(-731));
            Assert.Equal("Pinnacle ! Maximum Allowed Days: 730 Days", Phone.Dialog(1));
        }
    }
}
