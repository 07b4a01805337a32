using Xunit;

namespace Quavodor.Tests
{
    public class SportmarketTests
    {
        [Fact]
        public void SyncWritesOneRowForEachOrder()
        {
            var status = Phone.Sync("SM", "smtrader", "smpass");

            Assert.Equal("Synced 4 Bets", status);
            Assert.Equal(new[]
            {
                "Sportmarket,Football,Germany Bundesliga,Bayern,TEAM CORNERS,Bayern vs Dortmund,40.00,1.720,PENDING,0,,610004,,False,,0,",
                "Sportmarket,Football,England Premier League,Arsenal,ASIAN HANDICAP,Arsenal vs Chelsea,150.00,2.099,WON,165,,610001,,False,,0,-0.5",
                "Sportmarket,Basketball,NBA,Lakers,MONEYLINE,Lakers vs Celtics,80.00,1.909,LOSE,-80,,610002,,True,,0,",
                "Sportmarket,Football,Spain La Liga,Over,TOTAL_POINTS HALF_TIME,Sevilla vs Valencia,60.00,2.450,VOID,0,,610003,,False,,0,1.5",
            }, Phone.SavedRows("Sportmarket").Select(row => row.Split(',', 3)[2]));
            Assert.StartsWith("Sportmarket_", Phone.Platform.Servers.Uploads.Last().FileName);
        }

        [Fact]
        public void SyncRules()
        {
            Assert.Equal("Sportmarket login failed", Phone.Sync("SM", "smtrader", "wrong"));

            Phone.Sync("SM", "smtrader", "smpass", DateTime.Today.AddDays(-731));
            Assert.Equal("Sportmarket ! Maximum Allowed Days: 730 Days", Phone.Dialog(1));
        }
    }
}
