/*
 * Signs in to an exchange account over HTTP with a username and password, keeps the session
 * cookies it collects, and exports the account's bets between startDate and endDate as CSV text.
 * Login posts the credentials. When the reply redirects to a verification-code page, Login sets
 * IsTokenAuth, and VerifyToken then posts the code using the cookies and Referer that Login left
 * behind. Every request copies the shared cookie collection into a new container and adds the
 * reply's cookies back, so the session grows with each call in order. LoadBets writes a header row
 * and appends the rows built by LoadSettledBet (JSON activity endpoints, read per sport, per page
 * of markets, then per market) and by LoadUnsettledBet. LoadSettledBet_Old builds the same row
 * format by scraping HTML report pages.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Quavodor.Common.Betfair
{
    /// <summary>
    /// Holds the credentials, the date range and the session state (cookies, last redirect
    /// location, verification flag) that its request methods share. An instance keeps this state
    /// between calls, so Login, and VerifyToken when it is needed, must run before the Load methods
    /// for those to send a signed-in cookie set.
    /// </summary>
    public class BetfairApi
    {
        /// <summary>
        /// Sent as the UserAgent on every request built here and passed to each BetfairHelper call.
        /// </summary>
        private const string userAgent = "Mozilla/5.0 (Linux; Android 7.1.2; Moto G (2) Build/NMA26.42-141) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/68.0.3440.91 Mobile Safari/537.36";

        /// <summary>
        /// Used only by Login, where it is escaped into the login query string. A null value is
        /// sent as an empty string.
        /// </summary>
        private string username;

        private string password;

        /// <summary>
        /// First day of the export range. The settled-bet JSON requests send it as yyyy-MM-dd with
        /// T00:01 appended, and the old HTML report path uses 00:00. It is public, so it can be
        /// changed before a Load call.
        /// </summary>
        public DateTime startDate;

        /// <summary>
        /// Last day of the export range, sent with T23:59 so bets placed on that day are included.
        /// </summary>
        public DateTime endDate;

        /// <summary>
        /// Session cookies shared by every request in the class. Each request copies them into a
        /// fresh CookieContainer, and the cookies of each reply are added back here. Login and
        /// VerifyToken replace this with an empty collection when they hit an unexpected exception.
        /// </summary>
        private CookieCollection cookie = new CookieCollection();

        private string eventTypeId = string.Empty;

        private string appkey = string.Empty;

        /// <summary>
        /// Login and VerifyToken each declare a local of the same name, so the session ids they
        /// extract are stored in those locals and not in this field.
        /// </summary>
        private string ssoid = string.Empty;

        /// <summary>
        /// Last redirect target seen. Login sets it from the Location header of the login reply,
        /// and it becomes null when that header is absent. VerifyToken sends it as the Referer and
        /// then replaces it with the Location of its own reply.
        /// </summary>
        private string location = "https://www.betfair.com";

        private Random random = new Random();

        /// <summary>
        /// Login sets this to true when the login reply redirects to a verification-code page.
        /// Nothing here sets it back to false, and Login returns true whenever it is set.
        /// </summary>
        public bool IsTokenAuth;

        /// <summary>
        /// Only stores the arguments. No request is made until one of the methods is called.
        /// </summary>
        public BetfairApi(string username, string password, DateTime startDate, DateTime endDate)
        {
            this.username = username;
            this.password = password;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>
        /// Requests the home page and then the sport page, adding the cookies from each reply to
        /// the shared collection. It then looks in the sport page's head for the script that
        /// assigns the environment object and cuts out that object's text. The text is kept only in
        /// a local, so the lasting effect of this method is the cookies it gathers. Any exception
        /// is swallowed, which leaves the cookies collected up to that point.
        /// </summary>
        public void Initialize()
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.betfair.com");
                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.CookieContainer.Add(cookie);
                httpWebRequest.UserAgent = userAgent;
                httpWebRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                httpWebRequest.Headers.Add("Accept-Encoding", "gzip, deflate, br");
                httpWebRequest.Headers.Add("Accept-Language", "en-US,en;q=0.9");
                httpWebRequest.Headers.Add("Accept-Language:en-US,en;q=0.5");
                string pageSource = string.Empty;
                // The cookies are added before the body is read, and the using block releases the
                // reply once the body has been read.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    cookie.Add(httpWebResponse.Cookies);
                    pageSource = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                }
                // The second request sends the cookies gathered from the home page.
                httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.betfair.com/sport/");
                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.CookieContainer.Add(cookie);
                httpWebRequest.UserAgent = userAgent;
                httpWebRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                httpWebRequest.Headers.Add("Accept-Language:en-US,en;q=0.5");
                pageSource = string.Empty;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    cookie.Add(httpWebResponse.Cookies);
                    pageSource = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                }
                HtmlDocument htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(pageSource);
                // ToList()[0] throws when the page has no head element, and the empty catch below
                // absorbs that. The filter checks InnerHtml for the marker anywhere in the script.
                foreach (HtmlNode script in (from d in htmlDocument.DocumentNode.Descendants("head").ToList()[0].Descendants("script")
                                           where d.InnerHtml.Contains("window.__SMX_ENVIRONMENT")
                                           select d).ToList())
                {
                    // Only a script whose text begins with the assignment is parsed. Other scripts
                    // that merely mention it are skipped.
                    if (script.InnerText.StartsWith("window.__SMX_ENVIRONMENT"))
                    {
                        string[] parts = script.InnerText.Split(new string[1] { "window.__SMX_ENVIRONMENT =" }, StringSplitOptions.None);
                        // Keeps the text after the marker up to and including the brace of the
                        // first "};". Example: after the marker, " {a:1};x" has "};" at index 5,
                        // so Substring(0, 6) gives " {a:1}". If "};" is absent, IndexOf returns -1
                        // and the result is empty.
                        string environment = parts[1].Substring(0, parts[1].IndexOf("};") + 1);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts the credentials and returns true when the reply sets a session id cookie or
        /// redirects to a verification-code page. In the second case IsTokenAuth is set, and the
        /// code must then be passed to VerifyToken. Redirects are not followed, so the Location and
        /// Set-Cookie headers of the login reply itself can be read. Any other outcome returns
        /// false.
        /// </summary>
        public async Task<bool> Login()
        {
            string ssoid = string.Empty;
            try
            {
                // Both values are escaped with Uri.EscapeDataString, so characters such as '&' or
                // '=' in a password cannot split the query. The credentials travel in the query
                // string, and the POST has no body.
                string uri = string.Format("https://identitysso.betfair.com/api/login?username={0}&password={1}&login=true&redirectMethod=POST&product=mobilesportsbooksite&url=https%3A%2F%2Fwww.betfair.com%2Fsport", Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty));
                HttpWebRequest myRequest = await Task.Run(() => WebRequest.Create(uri) as HttpWebRequest);
                myRequest.Method = "POST";
                myRequest.CookieContainer = new CookieContainer();
                myRequest.CookieContainer.Add(cookie);
                myRequest.AllowAutoRedirect = false;
                myRequest.UserAgent = userAgent;
                HttpWebResponse httpWebResponse = (HttpWebResponse)await myRequest.GetResponseAsync();
                cookie.Add(httpWebResponse.Cookies);
                // GetValues returns null when the header is missing, and the null-conditional then
                // leaves location null, which the later IsNullOrEmpty check handles.
                location = httpWebResponse.Headers.GetValues("Location")?.FirstOrDefault();
                // A reply without Set-Cookie headers gives an empty array, so the loop below does
                // not run.
                string[] headers = httpWebResponse.Headers.GetValues("Set-Cookie") ?? new string[0];
                // Only the headers and cookies of the reply are used, so it is released here.
                httpWebResponse.Dispose();
                // The loop stops at the first header that contains the session id cookie, because
                // ssoid is no longer empty after that.
                for (int i = 0; ssoid == string.Empty && i < headers.Length; i++)
                {
                    if (headers[i].Contains("ssoid="))
                    {
                        ssoid = ExtractSSOID(headers[i]);
                    }
                }
                // On a verification-code redirect, the page is fetched with GET so that its
                // cookies join the session. location keeps that page's address, which VerifyToken
                // later sends as the Referer.
                if (!string.IsNullOrEmpty(location) && location.Contains("login-verificationcode"))
                {
                    uri = string.Format(location);
                    HttpWebRequest myRequest2 = await Task.Run(() => WebRequest.Create(uri) as HttpWebRequest);
                    myRequest2.Method = "GET";
                    myRequest2.CookieContainer = new CookieContainer();
                    myRequest2.CookieContainer.Add(cookie);
                    myRequest2.AllowAutoRedirect = false;
                    myRequest2.UserAgent = userAgent;
                    httpWebResponse = (HttpWebResponse)await myRequest2.GetResponseAsync();
                    cookie.Add(httpWebResponse.Cookies);
                    httpWebResponse.Dispose();
                    IsTokenAuth = true;
                }
                // A verification redirect counts as success even without a session id, because the
                // sign-in is finished by VerifyToken.
                if (!string.IsNullOrEmpty(ssoid) ||IsTokenAuth)
                {
                    return true;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // GetResponseAsync can throw for a redirect status. Here the 302 gets the same
                // verification-code handling as the normal path. A failure with no reply, such as
                // a timeout, is handled as any other failure below.
                HttpWebResponse httpWebResponse2 = (HttpWebResponse)ex.Response;
                // Cookies of the error reply are kept before its status is checked.
                cookie.Add(httpWebResponse2.Cookies);
                // Only a 302 Found reply is examined for a verification redirect. Any other status
                // falls through to the check below.
                if (httpWebResponse2.StatusCode == HttpStatusCode.Found)
                {
                    location = httpWebResponse2.Headers.GetValues("Location")?.FirstOrDefault();
                    if(!string.IsNullOrEmpty(location) && location.Contains("login-verificationcode"))
                    {
                        string uri = string.Format(location);
                        HttpWebRequest myRequest2 = await Task.Run(() => WebRequest.Create(uri) as HttpWebRequest);
                        myRequest2.Method = "GET";
                        myRequest2.CookieContainer = new CookieContainer();
                        myRequest2.CookieContainer.Add(cookie);
                        myRequest2.AllowAutoRedirect = false;
                        myRequest2.UserAgent = userAgent;
                        httpWebResponse2 = (HttpWebResponse)await myRequest2.GetResponseAsync();
                        cookie.Add(httpWebResponse2.Cookies);
                        IsTokenAuth = true;
                    }
                }
                // ssoid still holds whatever the try block found before the throw. When the throw
                // came from the login request itself it is empty, so true here comes from
                // IsTokenAuth.
                if (!string.IsNullOrEmpty(ssoid) || IsTokenAuth)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // The session cookies are dropped so the next attempt starts with none. The method
                // then returns false.
                ssoid = string.Empty;
                cookie = new CookieCollection();
            }
            return false;
        }

        /// <summary>
        /// Finishes a sign-in that needs a verification code. It posts the code as a form with the
        /// cookies and Referer left by Login, and returns true only when the reply sets a session
        /// id cookie. A reply that redirects back to the verification page returns false.
        /// </summary>
        public async Task<bool> VerifyToken(string token)
        {
            string ssoid = string.Empty;
            try
            {
                string uri = "https://identitysso.betfair.com/api/finalizeLogin";
                HttpWebRequest myRequest = await Task.Run(() => WebRequest.Create(uri) as HttpWebRequest);
                myRequest.Method = "POST";
                myRequest.UserAgent = userAgent;
                myRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                myRequest.CookieContainer = new CookieContainer();
                myRequest.CookieContainer.Add(cookie);
                myRequest.AllowAutoRedirect = false;
                myRequest.Referer = location;
                // The code is placed in the body exactly as passed in. The other fields are fixed
                // values that are already URL-encoded, and loginStep names the
                // strong-authentication step.
                string s = $"code={token}&locale=en&regurl=https%3A%2F%2Fregister.betfair.com.au%2Fen%2Faccount%2Fregistration%3FreturnURL%3Dhttps%253A%252F%252Fwww.betfair.com.au%252Fexchange%252F%26promotionCode%3DEXM225&loginStep=STRONG_AUTH_CODE_REQUIRED&submitButton=Log+In";
                // ASCIIEncoding turns any non-ASCII character into '?'. ContentLength must equal
                // the byte count before the request stream is opened.
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] postBytes = encoding.GetBytes(s);
                myRequest.ContentLength = postBytes.Length;
                myRequest.ContentType = "application/x-www-form-urlencoded";
                // The body is written and the stream is closed before GetResponseAsync, which
                // sends the request.
                using (Stream stream = await myRequest.GetRequestStreamAsync())
                {
                    stream.Write(postBytes, 0, postBytes.Length);
                }
                HttpWebResponse httpWebResponse = (HttpWebResponse)await myRequest.GetResponseAsync();
                // The body is read and thrown away. Only the headers and cookies of this reply are
                // used.
                using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream()))
                    reader.ReadToEnd();
                location = httpWebResponse.Headers.GetValues("Location")?.FirstOrDefault();
                // Returning here skips adding this reply's cookies to the session.
                if (!string.IsNullOrEmpty(location) && location.Contains("login-verificationcode"))
                {
                    return false;
                }
                string[] headers = httpWebResponse.Headers.GetValues("Set-Cookie") ?? new string[0];
                for (int i = 0; ssoid == string.Empty && i < headers.Length; i++)
                {
                    if (headers[i].Contains("ssoid="))
                    {
                        ssoid = ExtractSSOID(headers[i]);
                    }
                }
                // Cookies are added after the Set-Cookie search, so they join the session whether
                // or not a session id was found.
                cookie.Add(httpWebResponse.Cookies);
                if (!string.IsNullOrEmpty(ssoid))
                {
                    return true;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A redirect reply can arrive as an exception. Its Set-Cookie headers are searched
                // for the session id in the same way. A failure with no reply is handled below.
                HttpWebResponse httpWebResponse2 = (HttpWebResponse)ex.Response;
                cookie.Add(httpWebResponse2.Cookies);
                string[] headers2 = httpWebResponse2.Headers.GetValues("Set-Cookie") ?? new string[0];
                for (int i = 0; ssoid == string.Empty && i < headers2.Length; i++)
                {
                    if (headers2[i].Contains("ssoid="))
                    {
                        ssoid = ExtractSSOID(headers2[i]);
                    }
                }
                if (!string.IsNullOrEmpty(ssoid))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                ssoid = string.Empty;
                // As in Login, the session cookies are dropped and false is returned.
                cookie = new CookieCollection();
            }
            return false;
        }

        /// <summary>
        /// Keeps the text before the first ';' and drops its first 6 characters, the length of
        /// "ssoid=". Example: "ssoid=abc123; Path=/" gives "ssoid=abc123" and then "abc123". The
        /// cut is right when the header value starts with the cookie name.
        /// </summary>
        private string ExtractSSOID(string inSSO)
        {
            return inSSO.Split(';')[0].Substring(6);
        }

        /// <summary>
        /// The header names 19 columns. Every row from the two loaders starts with
        /// Environment.NewLine, so the header stays on the first line, and each row fills 18
        /// fields, leaving Notes without a value. Settled rows come before open ones.
        /// </summary>
        public async Task<string> LoadBets()
        {
            string resultData = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";
            resultData += await LoadSettledBet();
            resultData += await LoadUnsettledBet();
            return resultData;
        }

        /// <summary>
        /// Scrapes the HTML profit-and-loss report pages. It collects the sport links, pages
        /// through each sport's market list, and then opens each market's detail page to read up to
        /// three bets from its table cells. When a market holds a second or third bet, the bets are
        /// folded into a "Trade" summary row. Its output rows use the same 18-field format as
        /// LoadSettledBet.
        /// </summary>
        public async Task<string> LoadSettledBet_Old()
        {
            // The range is sent as the start day at 00:00 and the end day at 23:59.
            string uri = "https://uk.site.sports.betfair.com/reporting/bettingpandl/BettingPandLForSport.do?timeperiod=3months&startDateString=" + startDate.ToString("yyyy-MM-dd") + "+00%3A00&endDateString=" + endDate.ToString("yyyy-MM-dd") + "+23%3A59";
            string pageSource = await BetfairHelper.BetfairGetRequest(uri, cookie, userAgent);
            HtmlDocument document = new HtmlDocument();
            HtmlDocument partDocument = new HtmlDocument();
            HtmlDocument commissionDocument = new HtmlDocument();
            document.LoadHtml(pageSource);
            // The second XPath starts with //, so it matches eventLink anchors anywhere in the
            // document. The eventLinks cell lookup only makes the result null when no such cell
            // exists.
            HtmlNodeCollection sportLinks = document.DocumentNode?.SelectSingleNode("//td[contains(@id,'eventLinks')]")?.SelectNodes("//a[contains(@class,'eventLink')]");
            List<CSports> sportList = new List<CSports>();
            // Placeholder for the sport the page already shows. It is filled from the non-link
            // anchor below, and if none is found it stays empty with no markets.
            sportList.Add(new CSports());
            if (sportLinks != null)
            {
                foreach (HtmlNode link in sportLinks)
                {
                    sportList.Add(new CSports()
                    {
                        Name = (!string.IsNullOrEmpty(link.InnerText) ? link.InnerText.Trim().Split(new char[] { ':' })[0] : ""),
                        Link = link.Attributes.Where((HtmlAttribute x) => x.Name == "href").Select((HtmlAttribute x) => x.Value)
                            .FirstOrDefault()
                    });
                }
            }
            HtmlNodeCollection currentSportLinks = document.DocumentNode?.SelectSingleNode("//td[contains(@id,'eventLinks')]")?.SelectNodes("//a[contains(@class,'eventNonLink')]");
            // Market pages are fetched only when the current-sport anchor exists. Otherwise every
            // sport entry keeps an empty market list and no rows are produced.
            if (currentSportLinks != null)
            {
                sportList.FirstOrDefault().Name = (!string.IsNullOrEmpty(currentSportLinks[0].InnerText) ? currentSportLinks[0].InnerText.Trim().Split(new char[] { ':' })[0] : "");
                sportList.FirstOrDefault().Link = currentSportLinks[0].Attributes.Where((HtmlAttribute x) => x.Name == "href").Select((HtmlAttribute x) => x.Value)
                    .FirstOrDefault();
                foreach (CSports sport in sportList)
                {
                    // pageNo counts up from 1. A page with markets continues to the next page, and
                    // the break below ends the loop at the first page with no market cells.
                    for (int pageNo = 1; pageNo > 0; pageNo++)
                    {
                        uri = "https://uk.site.sports.betfair.com" + sport.Link + $"&thisPageNum={pageNo}";
                        pageSource = await BetfairHelper.BetfairGetRequest(uri, cookie, userAgent);
                        document.LoadHtml(pageSource);
                        // The third table inside the PLBody table holds the market rows. Nothing
                        // here catches a missing table, so the exception leaves the method.
                        partDocument.LoadHtml(document.DocumentNode.SelectSingleNode("//table[contains(@id,'PLBody')]").OuterHtml);
                        string innerHtml = partDocument.DocumentNode.SelectNodes("//table")[2].InnerHtml;
                        partDocument.LoadHtml(innerHtml);
                        HtmlNodeCollection marketCells = partDocument.DocumentNode.SelectNodes("//td[contains(@class,'GlobalTableCell')]");
                        if (marketCells != null)
                        {
                            List<CSettaledData> markets = new List<CSettaledData>();
                            // Market cells come in groups of four, and the first cell of each
                            // group holds the link. i-1 walks 0, 4, 8..., so 8 cells give two
                            // markets.
                            for (int i = 1; i <= marketCells.Count; i += 4)
                            {
                                string detailLink = string.Empty;
                                string betType = string.Empty;
                                string eventData = string.Empty;
                                detailLink = marketCells[i - 1].ChildNodes.Where((HtmlNode x) => x.Name == "a")?.FirstOrDefault()?.Attributes?.Where((HtmlAttribute x) => x.Name == "href")?.FirstOrDefault()
                                    ?.Value;
                                // Anchor text shaped like "A / B : C" gives the bet type "C" from
                                // after the ':', and the event " B" from after the first '/', with
                                // its leading space kept.
                                betType = marketCells[i - 1].ChildNodes.Where((HtmlNode x) => x.Name == "a").FirstOrDefault()
                                    .InnerText.Split(new char[] { ':' })[1]
                                    .Trim();
                                eventData = marketCells[i - 1].ChildNodes.Where((HtmlNode x) => x.Name == "a").FirstOrDefault()
                                    .InnerText.Split(new char[] { ':' })[0]
                                    .Trim()
                                    .Split(new char[] { '/' })[1];
                                markets.Add(new CSettaledData
                                {
                                    BetType = betType,
                                    DetailLink = detailLink,
                                    EventData = eventData
                                });
                            }
                            if (markets.Count > 0)
                            {
                                // Markets are added to the first sport entry whose name matches
                                // this one.
                                sportList.Where((CSports x) => x.Name == sport.Name).FirstOrDefault().dataList
                                    .AddRange(markets);
                                continue;
                            }
                        }
                        break;
                    }
                }
            }
            List<BetfairSettledBet> bfData = new List<BetfairSettledBet>();
            foreach (CSports sportEntry in sportList)
            {
                foreach (CSettaledData market in sportEntry.dataList)
                {
                    // Markets without a detail link are skipped.
                    if (string.IsNullOrEmpty(market.DetailLink))
                    {
                        continue;
                    }
                    pageSource = await BetfairHelper.BetfairGetRequest("https://uk.site.sports.betfair.com" + market.DetailLink, cookie, userAgent);
                    document.LoadHtml(pageSource);
                    // The second XPath again starts at the document root, so it collects every
                    // GlobalTableCell cell on the page. Each bet takes 6 cells: selection, odds,
                    // stake, side, placed date-time and P/L.
                    HtmlNodeCollection betCells = document.DocumentNode.SelectSingleNode("//table[contains(@id,'PLBody')]").SelectNodes("//td[contains(@class,'GlobalTableCell')]");
                    partDocument.LoadHtml(document.DocumentNode.SelectSingleNode("//table[contains(@id,'PLBody')]").InnerHtml);
                    // The commission value is the second cell of the row whose GlobalBackground
                    // cell mentions Commission. That lookup throws if no such row exists.
                    commissionDocument.LoadHtml(partDocument.DocumentNode.SelectNodes("//td[contains(@class,'GlobalBackground')]").Where((HtmlNode x) => x.InnerText.Contains("Commission")).FirstOrDefault()
                        .ParentNode.InnerHtml);
                    HtmlNodeCollection commissionCells = commissionDocument.DocumentNode.SelectNodes("//td");
                    partDocument.LoadHtml(betCells[0].OuterHtml);
                    string selectionName = string.Empty;
                    string commission = string.Empty;
                    string betId = string.Empty;
                    commission = commissionCells[1].InnerText;
                    // A linked selection cell gives the name from the first line of the anchor's
                    // HTML, and the bet id from the href between "betId=" and the next '&'.
                    // Example: "...?betId=123&x=1" gives "123".
                    if (betCells[0].OuterHtml.Contains("href"))
                    {
                        selectionName = partDocument.DocumentNode.SelectSingleNode("//a").InnerHtml?.Split(new string[1] { "\n" }, StringSplitOptions.None)[0];
                        betId = partDocument.DocumentNode.SelectSingleNode("//a").Attributes.Where((HtmlAttribute x) => x.Name == "href").FirstOrDefault()
                            ?.Value.Split(new string[1] { "betId=" }, StringSplitOptions.None)[1]
                            .Split(new char[] { '&' })[0];
                    }
                    else
                    {
                        selectionName = partDocument.DocumentNode.SelectSingleNode("//td").InnerText;
                    }
                    // Stays 0 when the first selection is empty, so the later blocks read the
                    // second bet from cell 0.
                    int nextBetStart = 0;
                    if (!string.IsNullOrEmpty(selectionName))
                    {
                        string secondCell = betCells[1].InnerText;
                        double secondCellValue = 0.0;
                        bool isNumeric = double.TryParse(secondCell, out secondCellValue);
                        string odds = string.Empty;
                        string placedDate = string.Empty;
                        string placedTime = string.Empty;
                        int betStart = 0;
                        // A non-numeric second cell means one extra cell sits after the selection,
                        // so odds, stake, side, time and P/L each shift one place to the right.
                        if (!isNumeric)
                        {
                            betStart++;
                        }
                        // Each bet takes 6 cells, so nextBetStart points at the first cell of the next
                        // bet. With one extra cell, that is 7.
                        nextBetStart = betStart + 6;
                        odds = betCells[betStart + 1].InnerText;
                        string stake = betCells[betStart + 2].InnerText;
                        string isLayBet = ((betCells[betStart + 3].InnerText.Trim().ToLower() == "lay") ? "True" : "False");
                        // The placed cell holds "date time" separated by a space. Without a space
                        // the date stays empty.
                        if (betCells[betStart + 4].InnerText.Trim().Contains(" "))
                        {
                            placedDate = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[0];
                            placedTime = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[1];
                        }
                        if (string.IsNullOrEmpty(placedDate))
                        {
                            // A bet without its own time takes the previous bet's date and time,
                            // and that bet's id with "_1" appended. The date is turned back into
                            // dd-MMM-yy so the parse below accepts it. bfData.Last() throws if no
                            // bet was added yet.
                            placedDate = DateTime.ParseExact(bfData.Last().date, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("dd-MMM-yy");
                            placedTime = bfData.Last().time;
                            betId = bfData.Last().betId + "_1";
                        }
                        double commissionValue = 0.0;
                        // A commission that does not parse is left as 0.
                        double.TryParse(commission, out commissionValue);
                        double profitLoss = 0.0;
                        try
                        {
                            // P/L is stored net of commission. If the cell does not convert, P/L
                            // stays 0 and the result becomes "refund".
                            profitLoss = Convert.ToDouble(betCells[betStart + 5].InnerText) - commissionValue;
                        }
                        catch
                        {
                        }
                        bfData.Add(new BetfairSettledBet
                        {
                            betId = betId,
                            betRef = market.BetType,
                            selectionName = selectionName,
                            odds = odds,
                            stake = stake,
                            isLayBet = isLayBet,
                            date = DateTime.ParseExact(placedDate, "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy").Replace("-", "/"),
                            time = placedTime,
                            pl = profitLoss.ToString(),
                            result = ((profitLoss > 0.0) ? "won" : ((profitLoss < 0.0) ? "lost" : "refund")),
                            eventData = market.EventData,
                            sport = sportEntry.Name,
                            commission = commission
                        });
                    }
                    // Ten or more cells mean a second bet. The row just added becomes a Trade
                    // summary, an untouched copy of it is re-added without P/L and commission, and
                    // the second bet follows without P/L.
                    if (betCells.Count >= 10)
                    {
                        partDocument.LoadHtml(betCells[nextBetStart].OuterHtml);
                        if (betCells[nextBetStart].OuterHtml.Contains("href"))
                        {
                            selectionName = partDocument.DocumentNode.SelectSingleNode("//a").InnerHtml?.Split(new string[1] { "\n" }, StringSplitOptions.None)[0];
                            betId = partDocument.DocumentNode.SelectSingleNode("//a").Attributes.Where((HtmlAttribute x) => x.Name == "href").FirstOrDefault()
                                ?.Value.Split(new string[1] { "betId=" }, StringSplitOptions.None)[1]
                                .Split(new char[] { '&' })[0];
                        }
                        else
                        {
                            selectionName = partDocument.DocumentNode.SelectSingleNode("//td").InnerText;
                        }
                        if (!string.IsNullOrEmpty(selectionName))
                        {
                            string secondCell = betCells[nextBetStart + 1].InnerText;
                            double secondCellValue = 0.0;
                            bool isNumeric = double.TryParse(secondCell, out secondCellValue);
                            string odds = string.Empty;
                            string placedDate = string.Empty;
                            string placedTime = string.Empty;
                            int betStart = nextBetStart;
                            if (!isNumeric)
                            {
                                betStart++;
                            }
                            nextBetStart = betStart + 6;
                            odds = betCells[betStart + 1].InnerText;
                            string stake = betCells[betStart + 2].InnerText;
                            string isLayBet = ((betCells[betStart + 3].InnerText.Trim().ToLower() == "lay") ? "True" : "False");
                            if (betCells[betStart + 4].InnerText.Trim().Contains(" "))
                            {
                                placedDate = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[0];
                                placedTime = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[1];
                            }
                            if (string.IsNullOrEmpty(placedDate))
                            {
                                placedDate = DateTime.ParseExact(bfData.Last().date, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("dd-MMM-yy");
                                placedTime = bfData.Last().time;
                                betId = bfData.Last().betId + "_1";
                            }
                            double commissionValue = 0.0;
                            double.TryParse(commission, out commissionValue);
                            double profitLoss = 0.0;
                            try
                            {
                                profitLoss = Convert.ToDouble(betCells[betStart + 5].InnerText) - commissionValue;
                            }
                            catch
                            {
                            }
                            BetfairSettledBet trade = bfData.Last();
                            BetfairSettledBet firstBet = trade.Clone();
                            // The second bet's P/L already had commission taken off, so commission
                            // is added back once. Example: first 10 - 1 = 9, second -4 - 1 = -5,
                            // so the trade is 9 + (-5) + 1 = 5, which is 10 - 4 - 1.
                            double tradeProfitLoss = Convert.ToDouble(trade.pl) + profitLoss + commissionValue;
                            trade.selectionName = "Trade";
                            trade.pl = tradeProfitLoss.ToString();
                            trade.stake = (Convert.ToDouble(trade.stake) + Convert.ToDouble(stake)).ToString();
                            trade.odds = string.Empty;
                            trade.result = ((tradeProfitLoss > 0.0) ? "won" : ((tradeProfitLoss < 0.0) ? "lost" : "refund"));
                            firstBet.pl = string.Empty;
                            firstBet.commission = string.Empty;
                            // After this block the list ends with the Trade row, the copy of the
                            // first bet and the second bet.
                            bfData.Add(firstBet);
                            bfData.Add(new BetfairSettledBet
                            {
                                betId = trade.betId,
                                betRef = market.BetType,
                                selectionName = selectionName,
                                odds = odds,
                                stake = stake,
                                isLayBet = isLayBet,
                                date = DateTime.ParseExact(placedDate, "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy").Replace("-", "/"),
                                time = placedTime,
                                result = ((profitLoss > 0.0) ? "won" : ((profitLoss < 0.0) ? "lost" : "refund")),
                                eventData = market.EventData,
                                sport = sportEntry.Name
                            });
                        }
                    }
                    // Fifteen or more cells mean a third bet. It is merged into the Trade row,
                    // which sits three from the end after the second-bet block.
                    if (betCells.Count >= 15)
                    {
                        partDocument.LoadHtml(betCells[nextBetStart].OuterHtml);
                        if (betCells[nextBetStart].OuterHtml.Contains("href"))
                        {
                            selectionName = partDocument.DocumentNode.SelectSingleNode("//a").InnerHtml?.Split(new string[1] { "\n" }, StringSplitOptions.None)[0];
                            betId = partDocument.DocumentNode.SelectSingleNode("//a").Attributes.Where((HtmlAttribute x) => x.Name == "href").FirstOrDefault()
                                ?.Value.Split(new string[1] { "betId=" }, StringSplitOptions.None)[1]
                                .Split(new char[] { '&' })[0];
                        }
                        else
                        {
                            selectionName = partDocument.DocumentNode.SelectSingleNode("//td").InnerText;
                        }
                        if (!string.IsNullOrEmpty(selectionName))
                        {
                            string secondCell = betCells[nextBetStart + 1].InnerText;
                            double secondCellValue = 0.0;
                            bool isNumeric = double.TryParse(secondCell, out secondCellValue);
                            string odds = string.Empty;
                            string placedDate = string.Empty;
                            string placedTime = string.Empty;
                            int betStart = nextBetStart;
                            if (!isNumeric)
                            {
                                betStart++;
                            }
                            // nextBetStart is not advanced here because no fourth bet is read.
                            odds = betCells[betStart + 1].InnerText;
                            string stake = betCells[betStart + 2].InnerText;
                            string isLayBet = ((betCells[betStart + 3].InnerText.Trim().ToLower() == "lay") ? "True" : "False");
                            if (betCells[betStart + 4].InnerText.Trim().Contains(" "))
                            {
                                placedDate = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[0];
                                placedTime = betCells[betStart + 4].InnerText.Trim().Split(new char[] { ' ' })[1];
                            }
                            if (string.IsNullOrEmpty(placedDate))
                            {
                                placedDate = DateTime.ParseExact(bfData.Last().date, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("dd-MMM-yy");
                                placedTime = bfData.Last().time;
                                betId = bfData.Last().betId + "_1";
                            }
                            double commissionValue = 0.0;
                            double.TryParse(commission, out commissionValue);
                            double profitLoss = 0.0;
                            try
                            {
                                profitLoss = Convert.ToDouble(betCells[betStart + 5].InnerText) - commissionValue;
                            }
                            catch
                            {
                            }
                            BetfairSettledBet trade = bfData[bfData.Count() - 3];
                            double tradeProfitLoss = Convert.ToDouble(trade.pl) + profitLoss + commissionValue;
                            trade.pl = tradeProfitLoss.ToString();
                            trade.stake = (Convert.ToDouble(trade.stake) + Convert.ToDouble(stake)).ToString();
                            trade.result = ((tradeProfitLoss > 0.0) ? "won" : ((tradeProfitLoss < 0.0) ? "lost" : "refund"));
                            bfData.Add(new BetfairSettledBet
                            {
                                betId = trade.betId,
                                betRef = market.BetType,
                                selectionName = selectionName,
                                odds = odds,
                                stake = stake,
                                isLayBet = isLayBet,
                                date = DateTime.ParseExact(placedDate, "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy").Replace("-", "/"),
                                time = placedTime,
                                result = ((profitLoss > 0.0) ? "won" : ((profitLoss < 0.0) ? "lost" : "refund")),
                                eventData = market.EventData,
                                sport = sportEntry.Name
                            });
                        }
                    }
                }
            }
            string resultData = string.Empty;
            foreach (BetfairSettledBet bet in bfData)
            {
                if (bet.sport.ToLower().Contains("racing"))
                {
                    // For racing, the event is cut before " (" and, when the market name starts
                    // with 'R', its first word is appended. Example: event "Course (GB)" with
                    // market "R1 Race" becomes "Course R1". The market name then becomes Win or
                    // Place.
                    bet.eventData = bet.eventData.Split(new string[1] { " (" }, StringSplitOptions.None)[0] + (bet.betRef.StartsWith("R") ? (" " + bet.betRef.Split(new char[] { ' ' })[0]) : string.Empty);
                    bet.betRef = ((!bet.betRef.ToLower().Contains("to be placed")) ? "Win" : "Place");
                }
                if (bet.selectionName == "Trade")
                {
                    // Trade summary rows get the bet type Multi.
                    bet.betRef = "Multi";
                }
                // Same 18-field row as LoadSettledBet, but commas are removed only from the
                // selection name.
                resultData += Environment.NewLine + bet.date + "," + bet.time + ":00,Betfair," + bet.sport + ",," + bet.selectionName.Replace(",", "").Trim() + "," + bet.betRef + "," + bet.eventData + "," + bet.stake + "," + bet.odds + "," + bet.result + "," + bet.pl + ",," + bet.betId + ",,FALSE," + bet.isLayBet + "," + bet.commission;
            }
            return resultData;
        }

        /// <summary>
        /// Reads settled bets from three JSON endpoints. The sports settled in the range are listed
        /// first. Then markets are read per sport, 500 per page, and average odds are read per
        /// market. A market with one selection and one averaged bet gives one row. A market with
        /// more gives a Trade summary row, which carries the market's P/L and commission, followed
        /// by one row per bet.
        /// </summary>
        public async Task<string> LoadSettledBet()
        {
            string resultData = string.Empty;

            List<BetfairSettledBet> selltedBetList = new List<BetfairSettledBet>();

            #region get settled data per sport
            string url = "https://myactivity.betfair.com/activity/exchange/bettingPandl/sports";

            // request data for sport
            string ReqData = "{\"accountId\":null,\"startDate\":\"" + startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:01\",\"endDate\":\"" + endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59\"}";
            string responce = await BetfairHelper.BetfairPostRequest(url, cookie, userAgent, ReqData);
            var sportResponse = JsonConvert.DeserializeObject<BetfairSports>(responce);
            #endregion

            foreach (var sportMain in sportResponse.Sports)
            {
                // A sport's markets come a page at a time: each page starts after the markets
                // already read, until a page brings none.
                int fromRecord = 0;
                int pageCount;
                do
                {
                    // Reset on each pass so an empty reply or missing market list ends the paging
                    // for this sport.
                    pageCount = 0;
                    #region Get Settled data per Market
                    url = "https://myactivity.betfair.com/activity/exchange/bettingPandl/markets";
                    // Request Data
                     ReqData = $"{{\"startDate\":\"{startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}T00:01\",\"endDate\":\"{endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}T23:59\",\"eventTypeId\":\"{sportMain.EventTypeId}\",\"fromRecord\":{fromRecord},\"pageSize\":500}}";
                    // fromRecord is the offset of the first market wanted, and pageSize caps each
                    // reply at 500 markets.
                    responce = await BetfairHelper.BetfairPostRequest(url, cookie, userAgent, ReqData);
                    if (!String.IsNullOrEmpty(responce))
                    {
                        var response = JsonConvert.DeserializeObject<BetfairSettledBets>(responce);
                        #endregion

                        if (response.Markets != null)
                        {
                            pageCount = response.Markets.Count;

                            foreach (var marketMain in response.Markets)
                            {
                                #region Get Data for each market
                                url = "https://myactivity.betfair.com/activity/exchange/bettingPandl/averageOdds";

                                //Request Data
                                ReqData = "{\"accountId\":null,\"startDate\":\"" + startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:01\",\"endDate\":\"" + endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59\",\"marketId\":\"" + marketMain.MarketId + "\",\"fromRecord\":0,\"pageSize\":50}";
                                // One request is made per market, starting at record 0 with a page
                                // size of 50.
                                responce = await BetfairHelper.BetfairPostRequest(url, cookie, userAgent, ReqData);
                                var market = JsonConvert.DeserializeObject<BetfairAverageOdds>(responce);
                                #endregion

                                // The single row carries the market's P/L and commission.
                                // PlacedDate is split at the space: the first part is parsed as
                                // dd-MMM-yy and rewritten as dd/MM/yyyy, and the second part is
                                // kept as the time. betId holds the market id.
                                if (market.Selections.Count == 1 && market.Selections.First().AverageOdds.Count == 1)
                                {
                                    var betOdds = market.Selections.First().AverageOdds.First();
                                    selltedBetList.Add(new BetfairSettledBet
                                    {
                                        betId = market.MarketId,
                                        betRef = market.MarketName,
                                        selectionName = market.Selections.First().SelectionName,
                                        odds = betOdds.OddsAmount,
                                        stake = betOdds.Stake.ToString(CultureInfo.InvariantCulture),
                                        isLayBet = betOdds.BetType.ToLower() == "lay" ? "True" : "False",
                                        date = DateTime.ParseExact(betOdds.PlacedDate.Split(' ')[0], "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                                        time = betOdds.PlacedDate.Split(' ')[1],
                                        pl = marketMain.ProfitAndLoss.ToString(CultureInfo.InvariantCulture),
                                        result = marketMain.ProfitAndLoss > 0 ? "won" : marketMain.ProfitAndLoss < 0 ? "lost" : "refund",

                                        eventData = market.EventDesc,
                                        sport = sportMain.EventTypeName,
                                        commission = marketMain.Commission.ToString(CultureInfo.InvariantCulture),

                                    });
                                }
                                else if (market.Selections.Count > 1 || market.Selections.First().AverageOdds.Count > 1)
                                {
                                    // Summary row: the stake is the sum over all bets of all
                                    // selections, for example 10 and 5.5 give "15.5". The date and
                                    // time come from the first bet of the first selection, odds
                                    // stay empty and lay is False. A single selection with no bets
                                    // matches neither branch and adds no row.
                                    var betOdds = market.Selections.First().AverageOdds.First();
                                    selltedBetList.Add(new BetfairSettledBet
                                    {
                                        betId = market.MarketId,
                                        betRef = market.MarketName,
                                        selectionName = "Trade",
                                        odds = string.Empty,
                                        stake = market.Selections.SelectMany(o => o.AverageOdds).Select(a => a.Stake).Sum().ToString(CultureInfo.InvariantCulture),
                                        isLayBet = "False",
                                        date = DateTime.ParseExact(betOdds.PlacedDate.Split(' ')[0], "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                                        time = betOdds.PlacedDate.Split(' ')[1],
                                        pl = marketMain.ProfitAndLoss.ToString(CultureInfo.InvariantCulture),
                                        result = marketMain.ProfitAndLoss > 0 ? "won" : marketMain.ProfitAndLoss < 0 ? "lost" : "refund",

                                        eventData = market.EventDesc,
                                        sport = sportMain.EventTypeName,
                                        commission = marketMain.Commission.ToString(CultureInfo.InvariantCulture),

                                    });

                                    // Bet rows have no P/L or commission, so those totals appear
                                    // only once, on the summary. Each bet's result comes from its
                                    // own P/L.
                                    market.Selections?.ForEach(selection => selection.AverageOdds.ForEach(bet =>
                                    {
                                        selltedBetList.Add(new BetfairSettledBet
                                        {
                                            betId = market.MarketId,
                                            betRef = market.MarketName,
                                            selectionName = selection.SelectionName,
                                            odds = bet.OddsAmount,
                                            stake = bet.Stake.ToString(CultureInfo.InvariantCulture),
                                            isLayBet = bet.BetType.ToLower() == "lay" ? "True" : "False",
                                            date = DateTime.ParseExact(bet.PlacedDate.Split(' ')[0], "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                                            time = bet.PlacedDate.Split(' ')[1],
                                            result = bet.ProfitAndLoss > 0 ? "won" : bet.ProfitAndLoss < 0 ? "lost" : "refund",
                                            eventData = market.EventDesc,
                                            sport = sportMain.EventTypeName,
                                        });
                                    }));

                                }
                            }
                        }
                    }
                    // Example: pages of 500, 500 and 120 markets give offsets 0, 500 and 1000,
                    // then 1120. The request at 1120 returns none and ends the loop.
                    fromRecord += pageCount;
                }
                while (pageCount > 0);
            }
            foreach(var bet in selltedBetList)
            {
                if (bet.sport.ToLower().Contains("racing"))
                {
                    // Same racing rewrite as the old path. Example: event "Course (GB)" with
                    // market "R1 Race" becomes "Course R1", and the market becomes Win because it
                    // lacks "to be placed".
                    bet.eventData = bet.eventData.Split(new string[1] { " (" }, StringSplitOptions.None)[0] + (bet.betRef.StartsWith("R") ? (" " + bet.betRef.Split(' ').First()) : string.Empty);
                    bet.betRef = !bet.betRef.ToLower().Contains("to be placed") ? "Win" : "Place";
                }
                if(bet.selectionName=="Trade")
                {
                    bet.betRef = "Multi";
                }
                // Commas are stripped from the selection, market and event names, which would
                // otherwise shift the CSV columns.
                resultData += Environment.NewLine + bet.date+ "," + bet.time + ":00,Betfair,"+bet.sport+",,"+bet.selectionName.Replace(",","").Trim()+","+bet.betRef?.Replace(",", "")+","+bet.eventData?.Replace(",", "")+","+bet.stake+","+bet.odds+","+bet.result+","+bet.pl+",,"+bet.betId+",,FALSE,"+bet.isLayBet+","+bet.commission;
            }
            return resultData;
        }

        /// <summary>
        /// Fetches the open bets as JSON and turns each into a Pending row. An empty reply, or one
        /// without a bets list, gives an empty string, and LoadBets then appends nothing.
        /// </summary>
        public async Task<string> LoadUnsettledBet()
        {

            string pageSource = await BetfairHelper.BetfairGetUnsettled("https://myactivity.betfair.com/activity/exchange/open", cookie, userAgent);
            BetfairResponseUnsettled betfairResponseUnsettled = null;
            if (!string.IsNullOrEmpty(pageSource))
            {
                betfairResponseUnsettled = JsonConvert.DeserializeObject<BetfairResponseUnsettled>(pageSource);
            }
            string resultData = string.Empty;
            if (betfairResponseUnsettled?.bets != null)
            {
                foreach (Bet bet in betfairResponseUnsettled.bets)
                {
                    // placedDate is split at the space: the date part is parsed as dd-MMM-yy and
                    // rewritten as dd/MM/yyyy with InvariantCulture, and the second part is the
                    // time.
                    string date = DateTime.ParseExact(bet.placedDate.Split(' ')[0], "dd-MMM-yy", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    string time = bet.placedDate.Split(' ')[1];
                    string isLayBet = ((bet.side.ToLower() == "lay") ? "True" : "False");
                    string sport = bet.marketLink.Split('/')[4];
                    // Same racing rewrite as for settled bets: the event is cut before " (" with
                    // the market's first word added when the market starts with 'R', and the
                    // market becomes Win or Place.
                    if (sport.ToLower().Contains("racing"))
                    {
                        bet.eventDescription = bet.eventDescription.Split(new string[1] { " (" }, StringSplitOptions.None)[0] + (bet.marketName.StartsWith("R") ? (" " + bet.marketName.Split(' ').First()) : string.Empty);
                        bet.marketName = ((!bet.marketName.ToLower().Contains("to be placed")) ? "Win" : "Place");
                    }
                    // Open bets are written as Pending with a P/L of 0 and an empty commission.
                    // The time is written without ":00", and the bet id keeps only the part after
                    // its last ':'. Commas are stripped from the names, as for settled bets.
                    resultData += Environment.NewLine + date + "," + time + ",Betfair," + sport + ",," + bet.selectionName?.Replace(",", "") + "," + bet.marketName?.Replace(",", "") + "," + bet.eventDescription?.Replace(",", "") + "," + bet.stake + "," + bet.odds + ",Pending,0,," + bet.betId.Split(':').Last() + ",,FALSE," + isLayBet + ",";
                }
            }
            // Each row starts with a newline, so the string is appended directly after the settled
            // rows.
            return resultData;
        }
    }
}
