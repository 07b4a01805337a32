using Xunit;

namespace Quavodor.Tests
{
    public class TabTests
    {
        [Fact]
        public void SyncSavesAndUploadsTheSettledBets()
        {
            var status = Phone.Sync("TAB", "30000001", "tabpass");

            Assert.Equal("Synced 7 Bets", status);
            // Date and time depend on the time zone: the columns from Bookmaker on are compared.
            Assert.Equal(new[]
            {
                "TAB,Horse Racing,7,4 SUNNY DAY,Win and Place,Flemington,10.00,2.80,won,18.00,False,TSN5100000001,,False,False,,",
                "TAB,Basketball,,Lakers,Head to Head,Lakers-Celtics,20.00,1.85,won,17.00,False,TSN5100000002,,False,False,,",
                "TAB,Multiple,,,Multi,,10.00,6.72,lost,-10.00,False,TSN5100000003,,False,False,,",
                "TAB,Horse Racing,R4,QUICK STEP,Multi,Randwick,,3.20,lost,,False,TSN5100000003,,False,False,,",
                "TAB,Soccer,,Arsenal,Match,Arsenal-Chelsea,,2.10,lost,,False,TSN5100000003,,False,False,,",
                "TAB,Horse Racing,R3,RED ROCKET,Win,Caulfield,15.00,6.50,lost,-15.00,False,TSN5100000004,,False,False,,",
                "TAB,Rugby League,,Broncos,Line,Storm-Broncos,25.00,1.90,lost,-25.00,False,TSN5100000005,,False,False,,",
            }, Phone.SavedRows("Tab").Select(row => row.Split(',', 3)[2]));
            var upload = Phone.Platform.Servers.Uploads.Last();
            Assert.StartsWith("Tab_", upload.FileName);
            Assert.Equal(8, upload.Csv.Count);

            // The password is kept in secure storage, not in the plain settings, and is there
            // again at the next start.
            Assert.DoesNotContain("tabpass", Phone.StoredSettings());
            var screen = Phone.SignedIn();
            screen.SelectTab("TAB");
            Assert.Contains("entry Password: *******", screen.Render());
        }

        [Fact]
        public void SyncRules()
        {
            Assert.Equal("TAB login failed", Phone.Sync("TAB", "30000001", "wrong"));

            Phone.Sync("TAB", "30000001", "tabpass", DateTime.Today.AddDays(-731));
            Assert.Equal("TAB ! Maximum Allowed Days: 730 Days", Phone.Dialog(1));
        }
    }
}
