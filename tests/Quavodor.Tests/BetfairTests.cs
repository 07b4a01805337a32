using Xunit;

namespace Quavodor.Tests
{
    public class BetfairTests
    {
        [Fact]
        public void SyncWithTheVerificationCode()
        {
            var status = Phone.Sync("BFAIR", "bfcode", "bfpass2", null, "246810");

            Assert.Equal("Betfair ! Enter Verification Code ?", Phone.Dialog(1));
            Assert.Equal("Synced 7 Bets", status);
            Assert.Equal(new[]
            {
                "Betfair,Soccer,,Arsenal,Match Odds,Arsenal v Chelsea,20,2.5,won,28.5,,1.100001,,FALSE,False,1.5",
                "Betfair,Soccer,,Trade,Multi,Liverpool v Everton,100,,won,9.5,,1.100002,,FALSE,False,0.5",
                "Betfair,Soccer,,Over 2.5 Goals,Over/Under 2.5 Goals,Liverpool v Everton,50,1.9,won,,,1.100002,,FALSE,False,",
                "Betfair,Soccer,,Over 2.5 Goals,Over/Under 2.5 Goals,Liverpool v Everton,50,1.7,lost,,,1.100002,,FALSE,True,",
                "Betfair,Horse Racing,,Night Raider,Place,Randwick R3,10,2.2,lost,-10,,1.100003,,FALSE,False,0",
                "Betfair,Tennis,,Alcaraz,Match Odds,Sinner v Alcaraz,20,2.4,won,19,,1.100004,,FALSE,True,1",
                "Betfair,horse-racing,,Fast Lane,Win,Flemington R5,10.00,6,Pending,0,,3000001,,FALSE,False,",
            }, Phone.SavedRows("Betfair").Select(row => row.Split(',', 3)[2]));
            Assert.StartsWith("Betfair_", Phone.Platform.Servers.Uploads.Last().FileName);
            Assert.DoesNotContain("bfpass2", Phone.StoredSettings());
        }

        [Fact]
        public void LoginRules()
        {
            // No code is asked of an account without one.
            Assert.Equal("Synced 1 Bets", Phone.Sync("BFAIR", "bfuser", "bfpass"));
            Assert.Equal("Betfair ! Synced 1 Bets", Phone.Dialog(1));

            Assert.Equal("Betfair login failed", Phone.Sync("BFAIR", "bfcode", "bfpass2", null, "135790"));
            Assert.Equal("Betfair login failed", Phone.Sync("BFAIR", "bfcode", "bfpass2", null, string.Empty));
            Assert.Equal("Betfair login failed", Phone.Sync("BFAIR", "bfcode", "wrong"));
        }

        [Fact]
        public void DateRules()
        {
            Phone.Sync("BFAIR", "bfuser", "bfpass", DateTime.Today.AddDays(-94));
            Assert.Equal("Betfair ! Maximum Allowed Days: 93 Days", Phone.Dialog(1));

            // A short range that starts more than 93 days back is refused too.
            var screen = Phone.SignedIn();
            screen.SelectTab("BFAIR");
            screen.Type("Start Date:", DateTime.Today.AddDays(-100).ToString("dd/MM/yyyy"));
            screen.Type("End Date:", DateTime.Today.AddDays(-50).ToString("dd/MM/yyyy"));
            screen.Tap("Sync");
            Phone.WaitForSync();
            Assert.Equal("Betfair ! Maximum Allowed Days: 93 Days", Phone.Dialog(1));
        }
    }
}
