// Stand-in for the phone platform that Xamarin.Forms runs on (the Android and iOS platforms can't be
// built here): Device.PlatformServices, the system resources, the platform services the app asks
// DependencyService for, and the delivery of alerts and prompts. It does the platform's part only.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Quavodor.Mobile;
using Quavodor.Mobile.Models;
using Quavodor.Mobile.Services.Interfaces;
using Quavodor.Stubs.Servers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Quavodor.Stubs.Host
{
    /// <summary>
    /// An alert or a prompt the app shows; Answer gives the person's reply.
    /// </summary>
    public class Dialog
    {
        readonly AlertArguments alert;
        readonly PromptArguments prompt;

        public Dialog(AlertArguments alert) { this.alert = alert; }
        public Dialog(PromptArguments prompt) { this.prompt = prompt; }

        public bool IsPrompt => prompt != null;
        public string Title => alert?.Title ?? prompt.Title;
        public string Message => alert?.Message ?? prompt.Message;

        public override string ToString()
        {
            if (IsPrompt)
                return "PROMPT " + Title + " " + Message + " (type the text; an empty line cancels)";
            return "ALERT " + Title + " " + Message + (alert.Accept == null ? " [" + alert.Cancel + "]" : " [" + alert.Accept + "/" + alert.Cancel + "] (y/n)");
        }

        /// <summary>
        /// For an alert with two buttons, y or the accept text is true; for a prompt, empty text
        /// cancels it.
        /// </summary>
        public void Answer(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (IsPrompt)
                prompt.SetResult(text.Length == 0 ? null : text);
            else
                alert.SetResult(alert.Accept != null && (text.StartsWith("y", StringComparison.OrdinalIgnoreCase) || text.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class PhonePlatform
    {
        public StandInServers Servers { get; private set; }
        public string CsvFolder { get; private set; }
        public Application App { get; private set; }
        public Screen Screen { get; private set; }
        public Action<string> Output { get; set; } = Console.WriteLine;

        /// <summary>
        /// Called with each alert or prompt as it comes; whoever handles it calls Answer.
        /// </summary>
        public Action<Dialog> OnDialog { get; set; }

        /// <summary>
        /// Starts the stand-in servers with the data file, sets up Xamarin.Forms on this platform
        /// and registers its services; App starts the app.
        /// </summary>
        public static PhonePlatform Start(string dataFile, string csvFolder)
        {
            var platform = new PhonePlatform { CsvFolder = csvFolder };
            platform.Servers = StandInServers.Start(dataFile);
            Directory.CreateDirectory(csvFolder);

            Device.PlatformServices = new PlatformServices(platform);
            Device.Info = new StandInDeviceInfo();
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IFileService>(new FileService(csvFolder));
            DependencyService.RegisterSingleton<IAuthenticationService>(new AuthenticationService());
            DependencyService.RegisterSingleton<IPlatformCookieStore>(new CookieStore());

            MessagingCenter.Subscribe<Page, AlertArguments>(platform, Page.AlertSignalName, (page, args) => platform.OnDialog?.Invoke(new Dialog(args)));
            MessagingCenter.Subscribe<Page, PromptArguments>(platform, Page.PromptSignalName, (page, args) => platform.OnDialog?.Invoke(new Dialog(args)));
            return platform;
        }

        /// <summary>
        /// Creates the app, as the platform's start does, and shows its first page.
        /// </summary>
        public Application StartApp()
        {
            App = new App();
            Screen = new Screen(App);
            App.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Screen.ShowCurrentPage();
            };
            Screen.ShowCurrentPage();
            return App;
        }
    }

    class PlatformServices : IPlatformServices
    {
        readonly PhonePlatform platform;

        public PlatformServices(PhonePlatform platform)
        {
            this.platform = platform;
        }

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => action();

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                default: return 14;
            }
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return Task.Run(() => WebRequest.Create(uri).GetResponse().GetResponseStream(), cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the platform stand-in");

        // The browser is not here: the address is printed instead.
        public void OpenUriAction(Uri uri) => platform.Output("Opened in the browser: " + uri);

        public void QuitApplication() => platform.Output("The app closed");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Task.Run(async () =>
            {
                do
                    await Task.Delay(interval);
                while (callback());
            });
        }
    }

    class StandInTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 16, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }

    class StandInDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
