// Stand-in for the phone's web view behind WebView and WebViewer: it loads pages through the
// routing of the stand-in servers with one cookie jar, keeps their form fields, submits forms, keeps
// what the pages' scripts set with localStorage.setItem, and runs the two kinds of script the app
// evaluates. IPlatformCookieStore reads the same cookie jar.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Quavodor.Mobile.Services.Interfaces;

namespace Quavodor.Stubs.Host
{
    public class WebBrowser
    {
        public static readonly CookieContainer Jar = new CookieContainer();
        static readonly Dictionary<string, string> localStorage = new Dictionary<string, string>();

        HtmlDocument document = new HtmlDocument();

        public string Url { get; private set; }

        public string Title => WebUtility.HtmlDecode(document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? string.Empty).Trim();

        /// <summary>
        /// The inputs a person can type into, and the buttons that submit their form.
        /// </summary>
        public List<HtmlNode> Fields => Nodes("//input[not(@type='submit') and not(@type='hidden')]");
        public List<HtmlNode> Buttons => Nodes("//button | //input[@type='submit']");

        /// <summary>
        /// The text a person reads on the page, one line for each piece of text.
        /// </summary>
        public List<string> Text => Nodes("//body//text()[normalize-space()]")
            .Where(node => !node.Ancestors().Any(a => a.Name == "script" || a.Name == "style" || a.Name == "button"))
            .Select(node => WebUtility.HtmlDecode(node.InnerText).Trim())
            .ToList();

        List<HtmlNode> Nodes(string xpath) => document.DocumentNode.SelectNodes(xpath)?.ToList() ?? new List<HtmlNode>();

        public void Load(string url)
        {
            Open(url, null);
        }

        public void Type(HtmlNode field, string text)
        {
            field.SetAttributeValue("value", text);
        }

        /// <summary>
        /// Submits the button's form with its fields, as a browser does.
        /// </summary>
        public void Click(HtmlNode button)
        {
            var form = button.Ancestors("form").FirstOrDefault();
            if (form == null)
                return;
            var fields = form.Descendants("input")
                .Where(input => input.GetAttributeValue("name", null) != null && (input.GetAttributeValue("type", "text") != "submit" || input == button))
                .Select(input => Uri.EscapeDataString(input.GetAttributeValue("name", "")) + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(input.GetAttributeValue("value", ""))));
            var action = new Uri(new Uri(Url), WebUtility.HtmlDecode(form.GetAttributeValue("action", Url))).ToString();
            if (form.GetAttributeValue("method", "get").ToLowerInvariant() == "post")
                Open(action, string.Join("&", fields));
            else
                Open(action.Split('?')[0] + "?" + string.Join("&", fields), null);
        }

        /// <summary>
        /// Runs what the app's scripts ask of the page: a click on the element with a given
        /// data-automation-id, and localStorage.getItem. The answer is JSON-encoded, as the phone's
        /// web view gives it.
        /// </summary>
        public Task<string> EvaluateJavascript(string script)
        {
            var click = Regex.Match(script, @"data-automation-id='([^']*)'\]""\)\[0\]\.click\(\)");
            if (click.Success)
            {
                var element = document.DocumentNode.SelectSingleNode("//*[@data-automation-id='" + click.Groups[1].Value + "']");
                if (element?.GetAttributeValue("href", null) != null)
                    Load(new Uri(new Uri(Url), WebUtility.HtmlDecode(element.GetAttributeValue("href", ""))).ToString());
                else if (element != null)
                    Click(element);
                return Task.FromResult("null");
            }

            var getItem = Regex.Match(script, @"localStorage\.getItem\('([^']*)'\)");
            if (getItem.Success)
            {
                lock (localStorage)
                    return Task.FromResult(localStorage.TryGetValue(getItem.Groups[1].Value, out var value) ? JsonConvert.SerializeObject(value) : "null");
            }
            return Task.FromResult("null");
        }

        void Open(string url, string formData)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = Jar;
            request.AllowAutoRedirect = false;
            if (formData != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(formData);
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            {
                var location = response.Headers["Location"];
                if (location != null)
                {
                    Load(new Uri(new Uri(url), location).ToString());
                    return;
                }
                using (var reader = new StreamReader(response.GetResponseStream()))
                    document.LoadHtml(reader.ReadToEnd());
            }
            Url = url;
            RunScripts();
        }

        /// <summary>
        /// Of a page's scripts, only localStorage.setItem with two string literals is understood.
        /// </summary>
        void RunScripts()
        {
            foreach (var script in Nodes("//script"))
            {
                foreach (Match setItem in Regex.Matches(script.InnerText, @"localStorage\.setItem\(\s*(""(?:[^""\\]|\\.)*"")\s*,\s*(""(?:[^""\\]|\\.)*"")\s*\)"))
                {
                    lock (localStorage)
                        localStorage[JsonConvert.DeserializeObject<string>(setItem.Groups[1].Value)] = JsonConvert.DeserializeObject<string>(setItem.Groups[2].Value);
                }
            }
        }
    }

    class CookieStore : IPlatformCookieStore
    {
        public IEnumerable<Cookie> CurrentCookies => WebBrowser.Jar.GetAllCookies();

        public void DumpAllCookiesToLog()
        {
            foreach (var cookie in CurrentCookies)
                Console.Error.WriteLine(cookie.Name + "=" + cookie.Value + "; Path=" + cookie.Path);
        }

        // The site's cookies are kept under the address the routing sends its requests to.
        public void DeleteAllCookiesForSite(string url)
        {
            foreach (Cookie cookie in WebBrowser.Jar.GetCookies(WebRequest.Create(url).RequestUri))
                cookie.Expired = true;
        }

        public IEnumerable<Cookie> RefreshCookies() => CurrentCookies;
    }
}
