using System.Globalization;
using Xunit;

namespace Quavodor.Tests
{
    public class Bet365Tests
    {
        [Fact]
        public void SyncSavesAndUploadsTheSettledBets()
        {
            // A phone set to German writes dates with dots and decimals with commas.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var status = Phone.Sync("B365", "b365punter", "b365pass");

            Assert.Equal("Synced 11 Bets", status);
            // The cashed-out bet and the bet older than the 7 days shown are left out; a double
            // with a leg still open is pending.
            Assert.Equal(new[]
            {
                " Bet365,,,Panthers,Head to Head,Panthers v Roosters,15.00,1.70,Pending,0,,PB880006A,,FALSE,FALSE,",
                " Bet365,,,,Multi,Multi,4.00,3.60,Pending,0,,PB880008A,,FALSE,FALSE,",
                " Bet365,,,Celtics,Match Winner,Celtics v Nets,4.00,1.80,Won,,,PB880008A,,FALSE,FALSE,",
                " Bet365,,,Suns,Match Winner,Suns v Jazz,4.00,2.00,Open,,,PB880008A,,FALSE,FALSE,",
                " Bet365,,,Arsenal,Full Time Result,Arsenal v Chelsea,10.00,2.50,Won,15,,PB880001A,,FALSE,FALSE,",
                " Bet365,,,Storm,To Win,Storm v Broncos,20.00,1.80,Lost,-20,,PB880002A,,FALSE,FALSE,",
                " Bet365,,,,Multi,Multi,5.00,7.02,Won,30.1,,PB880003A,,FALSE,FALSE,",
                " Bet365,,,Lakers,Match Winner,Lakers v Celtics,5.00,1.95,Won,,,PB880003A,,FALSE,FALSE,",
                " Bet365,,,Heat,Match Winner,Heat v Bulls,5.00,1.80,Won,,,PB880003A,,FALSE,FALSE,",
                " Bet365,,,Kings,Match Winner,Kings v Knicks,5.00,2.00,Won,,,PB880003A,,FALSE,FALSE,",
                " Bet365,,,Night Raider,Win,Randwick R6,10.00,4.00,Won,26,,PB880005A,,FALSE,FALSE,",
            }, Phone.SavedRows("Bet365").Select(row => row.Split(',', 3)[2]));
            Assert.StartsWith("Bet365_", Phone.Platform.Servers.Uploads.Last().FileName);
            Assert.DoesNotContain("b365pass", Phone.StoredSettings());
        }

        [Fact]
        public void SyncRules()
        {
            Assert.Equal("Bet365 login failed", Phone.Sync("B365", "b365punter", "wrong"));

            Phone.Sync("B365", "b365punter", "b365pass", DateTime.Today.AddDays(-91));
            Assert.Equal("Bet365 ! Maximum Allowed Days: 90 Days", Phone.Dialog(1));
        }
    }
}
