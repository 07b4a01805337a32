using Newtonsoft.Json.Linq;
using Plugin.Settings;
using Quavodor.Mobile.Views;
using Xamarin.Forms;
using Xunit;

namespace Quavodor.Tests
{
    /// <summary>
    /// The start, sign in, visit, the Info and My Dashboard tabs and log out, through the pages.
    /// </summary>
    public class AppTests
    {
        static JObject StoredLogin()
        {
            var stored = CrossSettings.Current.GetValueOrDefault("AuthenticationResult", string.Empty);
            return stored.Length == 0 ? new JObject() : JObject.Parse(stored);
        }

        [Fact]
        public void StartShowsTheLoginPage()
        {
            var screen = Phone.Start().Render();

            Assert.IsType<LoginPage>(Application.Current.MainPage);
            Assert.Contains("button Login", screen);
            Assert.Contains("button Visit", screen);
        }

        [Fact]
        public void SignInShowsTheTabsWithTheEmail()
        {
            var screen = Phone.SignedIn("first@example.com");

            var shown = screen.Render();
            Assert.Contains("tabs: [Sync]  Info  My Dashboard", shown);
            Assert.Contains("toolbar first@example.com", shown);
            Assert.Equal("first@example.com", (string)StoredLogin()["Email"]);
        }

        [Fact]
        public void SignInRules()
        {
            // A stored login goes straight to the tabs through Refresh: no prompt, new id token.
            Phone.SignedIn("stored@example.com");
            var before = StoredLogin();
            Phone.Start().Tap("Login");
            Phone.WaitUntil(() => (string)StoredLogin()["IdToken"] != (string)before["IdToken"]);
            Assert.IsType<MainPage>(Application.Current.MainPage);
            Assert.Empty(Phone.Dialogs);
            Assert.Equal((string)before["RefreshToken"], (string)StoredLogin()["RefreshToken"]);
            Assert.Equal("stored@example.com", (string)StoredLogin()["Email"]);

            // A cancelled prompt shows the error and stays on the login page.
            CrossSettings.Current.AddOrUpdateValue("AuthenticationResult", string.Empty);
            Phone.Start(string.Empty).Tap("Login");
            Phone.WaitUntil(() => Phone.Dialog(1) != null);
            Assert.Equal("Quavodor ! Login cancelled", Phone.Dialog(1));
            Assert.IsType<LoginPage>(Application.Current.MainPage);
        }

        [Fact]
        public void VisitOpensTheWebsite()
        {
            Phone.Start().Tap("Visit");

            Phone.WaitUntil(() => { lock (Phone.Output) return Phone.Output.Contains("Opened in the browser: https://quavodor.com/"); });
        }

        [Fact]
        public void InfoAndDashboardTabsShowTheirPages()
        {
            var screen = Phone.SignedIn();

            Assert.True(screen.SelectTab("Info"));
            Assert.Contains("web page: Quavodor app (https://site.example/cms/downloads/app.html)", screen.Render());
            Assert.True(screen.SelectTab("My Dashboard"));
            Assert.Contains("web page: My Dashboard (https://site-au.example/dashboard)", screen.Render());
        }

        [Fact]
        public void LogOutClearsTheStoredLogin()
        {
            var screen = Phone.SignedIn();
            Phone.Answers.Enqueue("y");
            Phone.Answers.Enqueue("ok");

            screen.Tap("LogOut");

            Phone.WaitUntil(() => StoredLogin()["IdToken"]?.Type == JTokenType.Null);
            Phone.WaitUntil(() => Application.Current.MainPage is LoginPage);
            Phone.Start().Tap("Login");
            Phone.WaitUntil(() => Phone.Dialog(0) != null);
            Assert.Equal("Sign in at login.site-au.example Email", Phone.Dialog(0));
        }
    }
}
