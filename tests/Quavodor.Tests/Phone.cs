using Plugin.Settings;
using Quavodor.Mobile.ViewModels;
using Quavodor.Stubs.Host;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavodor.Tests
{
    /// <summary>
    /// The phone platform stand-in as the tests use it: dialogs are answered from a script, the
    /// addresses opened are kept, and each Start is a new start of the app.
    /// </summary>
    static class Phone
    {
        static PhonePlatform platform;

        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly Queue<string> Answers = new Queue<string>();
        public static readonly List<string> Output = new List<string>();

        public static PhonePlatform Platform => platform;

        /// <summary>
        /// A new start of the app; the settings and what the servers received stay from earlier
        /// starts.
        /// </summary>
        public static Screen Start(params string[] answers)
        {
            if (platform == null)
            {
                // The settings file goes to a folder of the tests' own.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("quavodor-settings").FullName);
                platform = PhonePlatform.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), Directory.CreateTempSubdirectory("quavodor-csv").FullName);
                platform.Output = text => { lock (Output) Output.Add(text); };
                platform.OnDialog = dialog =>
                {
                    string answer;
                    lock (Dialogs)
                    {
                        Dialogs.Add(dialog);
                        answer = Answers.Count > 0 ? Answers.Dequeue() : string.Empty;
                    }
                    dialog.Answer(answer);
                };
            }
            lock (Dialogs)
            {
                Dialogs.Clear();
                Answers.Clear();
                foreach (var answer in answers)
                    Answers.Enqueue(answer);
            }
            platform.StartApp();
            return platform.Screen;
        }

        /// <summary>
        /// A start with no stored login, signed in with the email at the prompt.
        /// </summary>
        public static Screen SignedIn(string email = "punter@example.com")
        {
            CrossSettings.Current.AddOrUpdateValue("AuthenticationResult", string.Empty);
            var screen = Start(email);
            screen.Tap("Login");
            WaitUntil(() => Application.Current.MainPage is TabbedPage);
            return screen;
        }

        /// <summary>
        /// The view model of the page on screen.
        /// </summary>
        public static BasePageViewModel ViewModel
        {
            get
            {
                var page = Application.Current.MainPage;
                while (page is TabbedPage || page is NavigationPage)
                    page = page is TabbedPage tabs ? tabs.CurrentPage : ((NavigationPage)page).CurrentPage;
                return (BasePageViewModel)page.BindingContext;
            }
        }

        /// <summary>
        /// Signs in, opens the bookmaker's tab, types the credentials and taps Sync; returns the
        /// status once the sync has ended.
        /// </summary>
        public static string Sync(string tab, string username, string password, DateTime? start = null, params string[] answers)
        {
            TapSync(tab, username, password, start, answers);
            return WaitForSync();
        }

        public static Screen TapSync(string tab, string username, string password, DateTime? start = null, params string[] answers)
        {
            var screen = SignedIn();
            screen.SelectTab(tab);
            screen.Type("Username:", username);
            screen.Type("Password:", password);
            if (start != null)
                screen.Type("Start Date:", start.Value.ToString("dd/MM/yyyy"));
            lock (Dialogs)
                foreach (var answer in answers)
                    Answers.Enqueue(answer);
            screen.Tap("Sync");
            return screen;
        }

        public static string WaitForSync()
        {
            WaitUntil(() => !ViewModel.IsBusy, 300);
            return ViewModel.Status;
        }

        /// <summary>
        /// The rows of the CSV saved today for the bookmaker, without the header.
        /// </summary>
        public static string[] SavedRows(string filePrefix)
        {
            return File.ReadAllLines(Path.Combine(platform.CsvFolder, filePrefix + "_" + DateTime.Now.ToString("ddMMyyyy") + ".csv")).Skip(1).ToArray();
        }

        /// <summary>
        /// The text of the app's plain settings file.
        /// </summary>
        public static string StoredSettings()
        {
            return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quavodor", "settings.json"));
        }

        public static string Dialog(int index)
        {
            lock (Dialogs)
                return Dialogs.Count > index ? Dialogs[index].Title + " " + Dialogs[index].Message : null;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Not reached in " + seconds + " s:\n" + platform.Screen.Render());
                Thread.Sleep(100);
            }
        }
    }
}
