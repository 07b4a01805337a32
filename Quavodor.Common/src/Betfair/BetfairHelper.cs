using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Quavodor.Common.Betfair
{
    /// <summary>
    /// The requests BetfairApi makes once it is logged in: each sends the session cookies and the
    /// user agent and returns the body, or an empty string when the request fails.
    /// </summary>
    public static class BetfairHelper
    {
        public static async Task<string> BetfairGetRequest(string url, CookieCollection cookies, string userAgent)
        {
            return await SendRequest(url, cookies, userAgent, "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8", null);
        }

        public static async Task<string> BetfairPostRequest(string url, CookieCollection cookies, string userAgent, string jsonBody)
        {
            return await SendRequest(url, cookies, userAgent, "application/json, text/plain, */*", jsonBody);
        }

        public static async Task<string> BetfairGetUnsettled(string url, CookieCollection cookies, string userAgent)
        {
            return await SendRequest(url, cookies, userAgent, "application/json, text/plain, */*", null);
        }

        /// <summary>
        /// A GET when jsonBody is null, otherwise a POST of jsonBody as JSON.
        /// </summary>
        private static async Task<string> SendRequest(string url, CookieCollection cookies, string userAgent, string accept, string jsonBody)
        {
            try
            {
                HttpWebRequest request = await Task.Run(() => WebRequest.Create(url) as HttpWebRequest);
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
                request.UserAgent = userAgent;
                request.Accept = accept;
                request.Headers.Add("Accept-Language: en-US,en;q=0.5");
                request.Headers.Add("X-Requested-With: XMLHttpRequest");

                if (jsonBody != null)
                {
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    byte[] postBytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentLength = postBytes.Length;
                    using (Stream stream = await request.GetRequestStreamAsync())
                    {
                        stream.Write(postBytes, 0, postBytes.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
