// What the phone platform stand-in shows of the app: the path of pages and tabs, then each visible
// element, numbered where it can be used, and the commands a person uses them with.
using System.Globalization;
using System.Text;
using Quavodor.Mobile;
using Xamarin.Forms;

namespace Quavodor.Stubs.Host
{
    public class Screen
    {
        class Item
        {
            public string Caption;
            public Action<string> Type;
            public Action Tap;
        }

        readonly Application app;
        readonly List<Item> items = new List<Item>();
        readonly Dictionary<WebView, WebBrowser> browsers = new Dictionary<WebView, WebBrowser>();

        public Screen(Application app)
        {
            this.app = app;
        }

        public string Render()
        {
            lock (items)
            {
                items.Clear();
                var text = new StringBuilder();
                var chain = PageChain();
                text.AppendLine("== " + string.Join(" > ", chain.Select((page, i) => !string.IsNullOrEmpty(page.Title) ? page.Title : i == 0 || i == chain.Count - 1 ? page.GetType().Name : null).Where(name => name != null)));
                foreach (var tabs in chain.OfType<TabbedPage>())
                    text.AppendLine("tabs: " + string.Join("  ", tabs.Children.Select(child => child == tabs.CurrentPage ? "[" + child.Title + "]" : child.Title)));

                var leaf = chain.Last();
                foreach (var toolbarItem in leaf.ToolbarItems.Where(item => !string.IsNullOrEmpty(item.Text)))
                    Add(text, toolbarItem.Text, "toolbar " + toolbarItem.Text, null, () => ((IMenuItemController)toolbarItem).Activate());
                string caption = null;
                Walk(leaf, text, ref caption);
                return text.ToString();
            }
        }

        /// <summary>
        /// tab NAME, type N TEXT, tap N, show; false for anything else.
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', 3);
            switch (words[0])
            {
                case "tab" when words.Length > 1:
                    return SelectTab(line.Trim().Substring(4).Trim());
                case "type" when words.Length > 1:
                    return Use(words[1], item => item.Type?.Invoke(words.Length > 2 ? words[2] : string.Empty));
                case "tap" when words.Length > 1:
                    return Use(words[1], item => item.Tap?.Invoke());
                case "show":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Types into the element shown with that caption (the label before an entry or date, a
        /// web field's name).
        /// </summary>
        public void Type(string caption, string text)
        {
            Render();
            lock (items)
                items.First(item => item.Caption == caption && item.Type != null).Type(text);
        }

        /// <summary>
        /// Taps the button, toolbar item or web button shown with that caption.
        /// </summary>
        public void Tap(string caption)
        {
            Render();
            lock (items)
                items.First(item => item.Caption == caption && item.Tap != null).Tap();
        }

        public bool SelectTab(string name)
        {
            var found = Select(app.MainPage, name);
            if (found)
                ShowCurrentPage();
            return found;
        }

        /// <summary>
        /// What the platform does when a page comes on screen: the pages get IsPlatformEnabled, so
        /// alerts and prompts are delivered, and the page's web views load their source.
        /// </summary>
        public void ShowCurrentPage()
        {
            var chain = PageChain();
            foreach (var page in chain)
                page.IsPlatformEnabled = true;
            foreach (var webView in Descendants(chain.Last()).OfType<WebView>())
            {
                lock (browsers)
                {
                    // A WebViewer keeps its page while the app runs; a plain web view reloads.
                    if (webView is WebViewer && browsers.ContainsKey(webView))
                        continue;
                    var browser = new WebBrowser();
                    browsers[webView] = browser;
                    if (webView is WebViewer viewer)
                        viewer.EvaluateJavascript = browser.EvaluateJavascript;
                    if (webView.Source is UrlWebViewSource source)
                        Load(browser, source.Url);
                }
            }
        }

        List<Page> PageChain()
        {
            var chain = new List<Page>();
            for (var page = app.MainPage; page != null;)
            {
                chain.Add(page);
                page = page is TabbedPage tabs ? tabs.CurrentPage : page is NavigationPage navigation ? navigation.CurrentPage : null;
            }
            return chain;
        }

        static bool Select(Page page, string name)
        {
            if (page is NavigationPage navigation)
                return Select(navigation.CurrentPage, name);
            if (page is TabbedPage tabs)
            {
                var child = tabs.Children.FirstOrDefault(c => string.Equals(c.Title, name, StringComparison.OrdinalIgnoreCase))
                    ?? tabs.Children.FirstOrDefault(c => Select(c, name));
                if (child != null)
                    tabs.CurrentPage = child;
                return child != null;
            }
            return false;
        }

        static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }

        bool Use(string number, Action<Item> use)
        {
            lock (items)
            {
                if (!int.TryParse(number, out var n) || n < 1 || n > items.Count)
                    return false;
                use(items[n - 1]);
                return true;
            }
        }

        void Add(StringBuilder text, string caption, string shown, Action<string> type, Action tap)
        {
            items.Add(new Item { Caption = caption, Type = type, Tap = tap });
            text.AppendLine("[" + items.Count + "] " + shown);
        }

        void Walk(Element element, StringBuilder text, ref string caption)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case Label label when !string.IsNullOrEmpty(label.Text):
                    caption = label.Text;
                    text.AppendLine("    " + label.Text);
                    break;
                case Entry entry:
                    Add(text, caption, "entry " + caption + " " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text), typed => entry.Text = typed, null);
                    break;
                case DatePicker date:
                    Add(text, caption, "date " + caption + " " + date.Date.ToString("dd/MM/yyyy"), typed => date.Date = DateTime.ParseExact(typed.Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture), null);
                    break;
                case Button button:
                    Add(text, button.Text, "button " + button.Text + (button.IsEnabled ? string.Empty : " (disabled)"), null, () =>
                    {
                        if (button.IsEnabled)
                            ((IButtonController)button).SendClicked();
                    });
                    break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        text.AppendLine("    (busy)");
                    break;
                case WebView webView:
                    WebBrowser browser;
                    lock (browsers)
                        browsers.TryGetValue(webView, out browser);
                    if (browser != null)
                        ShowWebPage(browser, text);
                    break;
                default:
                    foreach (var child in ((IElementController)element).LogicalChildren)
                        Walk(child, text, ref caption);
                    break;
            }
        }

        void ShowWebPage(WebBrowser browser, StringBuilder text)
        {
            text.AppendLine("    web page: " + browser.Title + " (" + browser.Url + ")");
            foreach (var line in browser.Text)
                text.AppendLine("      " + line);
            foreach (var field in browser.Fields)
            {
                var name = field.GetAttributeValue("name", "");
                var value = field.GetAttributeValue("value", "");
                Add(text, name, "web field " + name + " " + (field.GetAttributeValue("type", "") == "password" ? new string('*', value.Length) : value), typed => browser.Type(field, typed), null);
            }
            foreach (var button in browser.Buttons)
            {
                var label = button.Name == "button" ? button.InnerText.Trim() : button.GetAttributeValue("value", "Submit");
                Add(text, label, "web button " + label, null, () => Load(browser, () => browser.Click(button)));
            }
        }

        static void Load(WebBrowser browser, string url) => Load(browser, () => browser.Load(url));

        static void Load(WebBrowser browser, Action load)
        {
            try
            {
                load();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("web page failed: " + e.Message);
            }
        }
    }
}
