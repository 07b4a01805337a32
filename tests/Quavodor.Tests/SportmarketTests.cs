using System.Globalization;
using Xunit;

namespace Quavodor.Tests
{
    public class SportmarketTests
    {
        [Fact]
        public void SyncWritesOneRowForEachOrder()
        {
            // A phone set to German writes dates with dots and decimals with commas.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var status = Phone.Sync("SM", "smtrader", "smpass");

            Assert.Equal("Synced 5 Bets", status);
            // Of the two fills of order 610006, the older is not yet reconciled.
            Assert.Equal(new[]
            {
                "Sportmarket,Football,Germany Bundesliga,Bayern,TEAM CORNERS,Bayern vs Dortmund,40.00,1.720,PENDING,0,,610004,,False,,0,",
                "Sportmarket,Football,England Premier League,Arsenal,ASIAN HANDICAP,Arsenal vs Chelsea,150.00,2.099,WON,165,,610001,,False,,0,-0.5",
                "Sportmarket,Football,Spain La Liga,Atlético Madrid,MONEYLINE,Atlético Madrid vs Real Sociedad,50.00,2.040,WON,22,,610006,,False,,0,",
                "Sportmarket,Basketball,NBA,Lakers,MONEYLINE,Lakers vs Celtics,80.00,1.909,LOSE,-80,,610002,,True,,0,",
                "Sportmarket,Football,Spain La Liga,Over,TOTAL_POINTS HALF_TIME,Sevilla vs Valencia,60.00,2.450,VOID,0,,610003,,False,,0,1.5",
            }, Phone.SavedRows("Sportmarket").Select(row => row.Split(',', 3)[2]));
            var upload = Phone.Platform.Servers.Uploads.Last();
            Assert.StartsWith("Sportmarket_", upload.FileName);
            Assert.Contains(upload.Csv, row => row.Contains("Atlético Madrid vs Real Sociedad"));
            Assert.DoesNotContain("smpass", Phone.StoredSettings());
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
