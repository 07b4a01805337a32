/*
 * Logs in to the mobile betting site with the stored credentials, then scrapes the account's bet
 * history into CSV text. Login resets the inherited session fields and posts the credentials. On
 * success it posts the returned access token to a second page. Response cookies go into the static
 * cookie collection, which every later request copies into its own CookieContainer, so LoadBets
 * only works after Login has succeeded. LoadBets calls getSettledBets for two bet statuses.
 * getSettledBets reads the first history page and follows continuation tokens through
 * postSettledBets. Each bet is enriched by getBetRefWithCashout and kept in myBets and myBetList,
 * which LoadBets then turns into rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using HtmlAgilityPack;
using System.Threading.Tasks;

namespace Quavodor.Common.Bet365
{
    /// <summary>
    /// Holds one account's credentials and the date range to export; the session state, host and
    /// retry count come from the base classes.
    /// </summary>
    public class Bet365Api : Bet365Helper
    {
        /// <summary>
        /// The username and password are used only in the body of Login's first request.
        /// </summary>
        string username;
        string password;
        /// <summary>
        /// The start and end dates are read when LoadBets runs, not when it is constructed. Only
        /// their date part is used.
        /// </summary>
        public DateTime startDate;
        public DateTime endDate;
        public Bet365Api(string username, string password, DateTime startDate, DateTime endDate)
        {
            this.username = username;
            this.password = password;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>
        /// Returns true only when the login JSON reports "AUTHENTICATED" in any letter case, more
        /// than three cookies have been collected, and the follow-up post completes. Every
        /// exception is turned into false. This includes a network error, a body that is not JSON
        /// and a null authenticationStatus.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                // cookie is static, so this fresh collection replaces the session for every
                // instance at once.
                cookie = new CookieCollection();
                clientid = string.Empty;
                uid = string.Empty;
                guid = Guid.NewGuid().ToString();
                loginResult = null;

                // The host is the static country field, so all requests go to the same server.
                HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/members/lp/default.aspx") as HttpWebRequest);
                // Each request gets its own container, filled from the shared collection; new
                // cookies flow back only through the explicit cookie.Add calls.
                getRequest.CookieContainer = new CookieContainer();
                getRequest.CookieContainer.Add(cookie);
                getRequest.UserAgent = userAgent;
                getRequest.Accept = "application/json, text/javascript, */*; q=0.01";
                getRequest.Method = "POST";
                getRequest.Referer = "https://" + country + "/";
                getRequest.ContentType = "application/x-www-form-urlencoded";
                var headers = getRequest.Headers;
                headers.Add("Accept-Language: en-US,en;q=0.5");
                headers.Add("Cache-Control: no-cache");
                headers.Add("Pragma: no-cache");
                headers.Add("X-Requested-With: XMLHttpRequest");

                // uid was just cleared, so txtTKN is always sent empty here. The username and
                // password are escaped, so the ASCII body below carries any character they hold.
                string postString = "txtUsername=" + Uri.EscapeDataString(username) + "&txtPassword=" + Uri.EscapeDataString(password) + "&txtTKN=" + uid + "&txtType=47&DeviceId=&platform=2";
                ASCIIEncoding ascii = new ASCIIEncoding();
                byte[] postBytes = ascii.GetBytes(postString);
                // ContentLength has to be set before the request stream is opened, and it must
                // equal the number of bytes written.
                getRequest.ContentLength = postBytes.Length;

                string outData = string.Empty;

                // The body is written and its stream closed before GetResponseAsync, which sends
                // the request.
                using (Stream postStream = await getRequest.GetRequestStreamAsync())
                {
                    postStream.Write(postBytes, 0, postBytes.Length);
                }

                using (HttpWebResponse response = await getRequest.GetResponseAsync() as HttpWebResponse)
                {
                    // Cookies are merged before the check below, because that check counts them.
                    cookie.Add(response.Cookies);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // read the data in a string
                        outData = reader.ReadToEnd();
                    }
                }

                // A response that is not valid JSON makes DeserializeObject throw, and Login
                // returns false.
                Bet365LoginResult result = JsonConvert.DeserializeObject<Bet365LoginResult>(outData);
                if (result.authenticationStatus.ToUpper() == "AUTHENTICATED" && cookie.Count > 3)
                {
                    // loginResult is set before the second request, so it stays filled even if
                    // that request then fails and Login returns false.
                    loginResult = result;

                    getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/account/LogInResult.aspx") as HttpWebRequest);
                    getRequest.CookieContainer = new CookieContainer();
                    getRequest.CookieContainer.Add(cookie);
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "*/*";
                    getRequest.Method = "POST";
                    getRequest.Referer = "https://" + country + "/";
                    getRequest.ContentType = "application/x-www-form-urlencoded";
                    headers = getRequest.Headers;
                    headers.Add("Accept-Language: en-US,en;q=0.5");
                    headers.Add("Cache-Control: no-cache");
                    headers.Add("Pragma: no-cache");
                    headers.Add("X-Requested-With: XMLHttpRequest");
                    // The token and device id come straight from the first response and are not
                    // escaped.
                    postString = "dt=w&at=" + loginResult.standardAtTkn + "&di=" + loginResult.deviceId;
                    postBytes = ascii.GetBytes(postString);
                    getRequest.ContentLength = postBytes.Length;

                    outData = string.Empty;

                    using (Stream postStream = await getRequest.GetRequestStreamAsync())
                    {
                        postStream.Write(postBytes, 0, postBytes.Length);
                    }

                    // The body of this response is read but never used, and its cookies are not
                    // added to the shared collection.
                    using (WebResponse response = await getRequest.GetResponseAsync())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // read the data in a string
                            outData = reader.ReadToEnd();
                        }
                    }
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                // Any failure gives false. Cookies gathered before the failure stay in the shared
                // collection.
                return false;
            }
        }

        /// <summary>
        /// Builds CSV text in the import column order of the header below. There is one row per
        /// single bet. A multi gets one summary row followed by one row per leg. A history request
        /// that failed on every try throws a WebException; if anything else throws, the rows
        /// built so far are still returned.
        /// </summary>
        public async Task<string> LoadBets()
        {
            // Each bet appends a line break and then one or more rows to this header. Nothing is
            // written after the last row.
            string resultData = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";

            try
            {
                string outData = string.Empty;

                // Only the list is reset per call. myBets keeps every bet seen before, and the
                // duplicate check reads it. A second LoadBets on the same instance therefore
                // yields only bets that were not seen earlier.
                myBetList = new List<Bet365SettledBet>();

                // The range is pulled 10 seconds inward from midnight at both ends. For example,
                // 05/03/2024 to 07/03/2024 becomes "05/03/2024 00:00:10" to "06/03/2024 23:59:50".
                // The end date's own day is therefore excluded. The invariant culture keeps the
                // '/' separators and the Gregorian year whatever the device's culture.
                string _startDate = startDate.Date.AddSeconds(10).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                string _endDate = endDate.Date.AddSeconds(-10).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                // Status 1 is loaded first, then status 0; both use SearchScope 3. A bet found by
                // both passes is kept from the first pass. If this call throws a WebException, the
                // second pass never runs.
                await getSettledBets(1, 3, _startDate, _endDate);
                await getSettledBets(0, 3 ,_startDate, _endDate);

                // The list keeps the order in which bets were found: status 1 pages first, then
                // status 0 pages.
                foreach (Bet365SettledBet myBet in myBetList)
                {
                    // Both pl and the row strings default to empty or zero, so a leg with missing
                    // fields still produces a row.
                    double pl = 0;
                    string status = "", type = "", fixture = "";
                    // result has the form "status#type#event#selection#odds~" for each leg, as
                    // built by getBetRefWithCashout. A single leg means a single bet. A bet whose
                    // confirmation gave no result has no legs and writes no row.
                    string[] result = (myBet.result ?? string.Empty).Split(new string[] { "~" }, StringSplitOptions.RemoveEmptyEntries);
                    if (result.Length == 1)
                    {
                        // Fields are status, bet type, event, selection and odds, in that order.
                        string[] resultVar = result[0].Split('#');
                        status = resultVar[0];
                        try
                        {
                            // Stake and return were cleaned by GetAmount. For example, a stake of
                            // "10.00" with a return of "25.00" gives 15. If parsing throws, pl
                            // stays 0 and status keeps its raw value.
                            if (status == "Won")
                                pl = Convert.ToDouble(myBet.returnAmount, CultureInfo.InvariantCulture) - Convert.ToDouble(myBet.stake, CultureInfo.InvariantCulture);
                            else if (status == "Lost" || status == "Placed")
                            {
                                // A "Placed" status is also reported as Lost with the whole stake
                                // as the loss, so a stake of "10.00" gives -10.
                                pl = (-1 * Convert.ToDouble(myBet.stake, CultureInfo.InvariantCulture));
                                status = "Lost";
                            }
                            else
                                status = "Pending";
                        }
                        catch { }
                        // Only the type and event are taken from the leg. The selection and odds
                        // columns come from the history record instead.
                        if (resultVar.Length >= 2)
                        {
                            type = resultVar[1];
                            // The event cell is cut at the first "&nbsp;", so only the text before
                            // it is kept.
                            string[] eventVar = resultVar[2].Split(new string[] { "&nbsp;" }, StringSplitOptions.None);
                            if (eventVar.Length >= 1)
                            {
                                fixture = eventVar[0];
                            }
                        }
                        // Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes
                        resultData += Environment.NewLine + myBet.date + "," + myBet.time + " , Bet365,,," + myBet.selectionName.Replace(",", "").Trim() + "," + type + "," + fixture + "," + myBet.stake + "," + myBet.odds + "," + status + "," + pl.ToString(CultureInfo.InvariantCulture) + ",," + myBet.betRef + ",,FALSE,FALSE,";
                    }
                    else
                    {
                        // A multi starts as Won and any Lost or Placed leg flips it to Lost. A leg
                        // still open makes a multi with no lost leg Pending, with a P/L of 0.
                        var allFinalStatus = "Won";
                        // The summary odds are the product of the leg odds. For example, legs of
                        // 2.00 and 1.50 give 3.00.
                        var allFinalOdds = 1d;
                        var allEventNames = string.Empty;
                        // Each leg gets its own row with the leg's selection and odds and an empty
                        // P/L. These rows are collected first and written only after the summary
                        // row.
                        foreach (string r in result)
                        {
                            string[] resultVar = r.Split('#');
                            status = resultVar[0];
                            try
                            {
                                // A Won leg sets pl from the bet's total return and stake. pl ends
                                // up with the value from the last leg that was Won, Lost or
                                // Placed, and the summary row uses that value.
                                if (status == "Won")
                                    pl = Convert.ToDouble(myBet.returnAmount, CultureInfo.InvariantCulture) - Convert.ToDouble(myBet.stake, CultureInfo.InvariantCulture);
                                else if (status == "Lost" || status == "Placed")
                                {
                                    allFinalStatus = "Lost";
                                    status = "Lost";
                                    pl = (-1 * Convert.ToDouble(myBet.stake, CultureInfo.InvariantCulture));
                                }
                                else if (allFinalStatus == "Won")
                                    allFinalStatus = "Pending";
                            }
                            catch { }

                            // A leg whose odds text fails to parse leaves 0 here, which makes the
                            // product 0.
                            var currentOdds = 0d;
                            if (resultVar.Length >= 2)
                            {
                                type = resultVar[1];
                                string[] eventVar = resultVar[2].Split(new string[] { "&nbsp;" }, StringSplitOptions.None);
                                if (eventVar.Length >= 1)
                                {
                                    fixture = eventVar[0];
                                }

                                double.TryParse(resultVar[4], NumberStyles.Float, CultureInfo.InvariantCulture, out currentOdds);
                                allFinalOdds *= currentOdds;
                            }
                            // Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes
                            allEventNames += Environment.NewLine + myBet.date + "," + myBet.time + " , Bet365,,," + resultVar[3].Replace(",", "").Trim() + "," + type + "," + fixture + "," + myBet.stake + "," + resultVar[4] + "," + status + ",,," + myBet.betRef + ",,FALSE,FALSE,";
                        }

                        // A product of 1 or less writes neither the summary row nor the leg rows.
                        // This covers a zero-leg bet and any leg with unparsable odds.
                        if (allFinalOdds > 1)
                        {
                            // The summary odds are rounded to two decimals; for example, 1.8 ×
                            // 2.25 = 4.05. A Pending multi reports a P/L of 0.
                            resultData += Environment.NewLine + myBet.date + "," + myBet.time + " , Bet365,,,,Multi,Multi," + myBet.stake + "," + allFinalOdds.ToString("0.00", CultureInfo.InvariantCulture) + "," + allFinalStatus + "," + (allFinalStatus == "Pending" ? 0 : pl).ToString(CultureInfo.InvariantCulture) + ",," + myBet.betRef + ",,FALSE,FALSE,";
                            resultData += allEventNames;
                        }
                    }
                }
            }
            catch (Exception e) when (!(e is WebException)) { }
            return resultData;
        }

        /// <summary>
        /// Fetches the first history page for one bet status, then follows the continuation tokens.
        /// A full pass that completes returns at once. Any exception before that restarts from the
        /// first page, up to retryApiCount times; when every try failed, a WebException is thrown.
        /// </summary>
        public async Task getSettledBets(int status, int days, string startDate, string endDate)
        {
            // Each pass restarts at the first page, and the duplicate check keeps a retried pass
            // from adding bets twice.
            for (int i = 0; i < retryApiCount; i++)
            {
                try
                {
                    // The dates go into the query string as given, spaces and slashes included.
                    // Status and days pass straight through to BetStatus and SearchScope.
                    HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/members/Services/History/SportsHistory/HistorySearch/?BetStatus=" + status + "&SearchScope=" + days + "&displaymode=Mobile" + "&DateTo=" + endDate + "&DateFrom=" + startDate) as HttpWebRequest);
                    getRequest.CookieContainer = new CookieContainer();
                    getRequest.CookieContainer.Add(cookie);
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "*/*";
                    // All history requests send a fixed referer; only the query string carries the
                    // search.
                    getRequest.Referer = "https://" + country + "/he/Authenticated/History/Display/?rt=3&ht=4";

                    string outData = string.Empty;

                    using (HttpWebResponse response = await getRequest.GetResponseAsync() as HttpWebResponse)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // read the data in a string
                            outData = reader.ReadToEnd();
                        }

                        // Cookies from the history page are merged so that later confirmation and
                        // continuation requests carry them.
                        cookie.Add(response.Cookies);
                    }

                    HtmlDocument htmlDoc = new HtmlDocument();
                    htmlDoc.LoadHtml(outData);

                    // SelectNodes returns null when a page has no records, so the null check lets
                    // a page with no bets still reach the token lookup.
                    var betsNodes = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'fn-bet-summary-record')]");
                    if (betsNodes != null)
                    {
                        foreach (var node in betsNodes)
                        {
                            try
                            {
                                // If any expected element or attribute is missing, a
                                // NullReferenceException is thrown and only this record is skipped
                                // by the inner catch.
                                Bet365SettledBet settledBet = new Bet365SettledBet();
                                settledBet.date = node.SelectSingleNode(".//div[@class='bet-summary-detail-placement-date-date']").InnerText;
                                settledBet.time = node.SelectSingleNode(".//div[@class='bet-summary-detail-placement-date-time']").InnerText;
                                settledBet.selectionName = node.SelectSingleNode(".//div[@class='bet-summary-detail-bet-selection-name']").InnerText;
                                settledBet.odds = node.SelectSingleNode(".//div[@class='bet-summary-detail-odds']").InnerText;
                                settledBet.stake = node.SelectSingleNode(".//span[@class='bet-summary-detail-amounts-total-stake-value']").InnerText;

                                settledBet.betId = node.Attributes["data-betid"].Value;
                                // The data attributes are assembled into the query string that
                                // getBetRefWithCashout appends to the confirmation URL.
                                settledBet.betRef = "Id=" + settledBet.betId + "&Bash=" + node.Attributes["data-bash"].Value + "&Pebs=" + node.Attributes["data-pebs"].Value + "&BetStatus=" + node.Attributes["data-betstatus"].Value + "&Bcar=" + node.Attributes["data-bcar"].Value;
                                // The return amount is read only when loading status 0. Other
                                // statuses get "0", so their P/L is counted from the stake alone.
                                if (status == 0)
                                    settledBet.returnAmount = node.SelectSingleNode(".//span[@class='bet-summary-detail-amounts-return-value']").InnerText;
                                else
                                    settledBet.returnAmount = "0";
                                // One leading dot is removed from the selection name.
                                if (settledBet.selectionName.StartsWith("."))
                                {
                                    settledBet.selectionName = settledBet.selectionName.Substring(1);
                                }

                                settledBet.stake = GetAmount(settledBet.stake);
                                settledBet.returnAmount = GetAmount(settledBet.returnAmount);

                                var isCashout = false;
                                // On success, the query-string reference is replaced by the
                                // reference text shown on the confirmation page, and the leg
                                // string and Rule 4 text are filled. A null result leaves the
                                // query reference, a null result field and isCashout false.
                                var betDetails = await getBetRefWithCashout(settledBet.betRef);
                                if (betDetails != null)
                                {
                                    settledBet.betRef = betDetails.Item1;
                                    settledBet.result = betDetails.Item2;
                                    settledBet.rule4 = betDetails.Item3;
                                    isCashout = betDetails.Item4;
                                }

                                // Matching by reference covers bets already collected in this or
                                // any earlier pass on this instance. Bets detected as cashed out
                                // are never stored.
                                var sameRefBets = myBets.Values.Where(betIn => betIn.betRef == settledBet.betRef).ToList();
                                if (sameRefBets.Count == 0 && !isCashout)
                                {
                                    // Dictionary.Add throws on a betId that is already present.
                                    // The catch then skips the bet before it reaches myBetList.
                                    myBets.Add(settledBet.betId, settledBet);
                                    myBetList.Add(settledBet);
                                }
                            }
                            catch (Exception e) { }
                        }
                    }

                    string token = string.Empty;
                    string verificationToken = string.Empty;
                    // A continuation token is expected next to a verification token. If the token
                    // exists but the verification input is missing, the pass throws and is
                    // retried.
                    var tokenNode = htmlDoc.DocumentNode.SelectSingleNode("//input[@data-resultsextensiontoken]");
                    if (tokenNode != null)
                    {
                        token = tokenNode.Attributes["data-resultsextensiontoken"].Value;
                        verificationToken = htmlDoc.DocumentNode.SelectSingleNode("//input[@name='__RequestVerificationToken']").Attributes["value"].Value;
                    }
                    // Pages are requested 5 to 9 whole seconds apart, because Random.Next excludes
                    // its upper bound.
                    Random random = new Random();

                    await Task.Delay(random.Next(5, 10) * 1000);
                    // The page counter only increases and is handed to postSettledBets. It does
                    // not affect the request.
                    int page = 2;

                    while (!string.IsNullOrEmpty(token))
                    {
                        try
                        {
                            // Continuation pages are always requested with status 0, whatever
                            // status this pass uses, and postSettledBets always reads their return
                            // amounts.
                            token = await postSettledBets(0, days, startDate, endDate, token, verificationToken, page++);
                        }
                        catch
                        {
                            // A page that failed on every try fails this pass, which then starts
                            // again from the first page; bets already collected are not added twice.
                            throw;
                        }
                        await Task.Delay(random.Next(5, 10) * 1000);
                    }
                    // The pass ends once a page returns no token: empty on the first page, null
                    // from postSettledBets.
                    return;

                }
                catch (Exception e)
                {
                }
            }
            throw new WebException("Bet365 history could not be loaded");
        }

        /// <summary>
        /// Posts one continuation request and returns the next page's token, or null when there are
        /// no more pages; a WebException when every try failed. The page argument is not sent in
        /// the request.
        /// </summary>
        public async Task<string> postSettledBets(int status, int days, string startDate, string endDate, string inToken, string verificationToken, int page)
        {
            // Stays null when the page has no token input, and the caller's loop stops.
            string outToken = null;
            for (int i = 0; i < retryApiCount; i++)
            {
                try
                {
                    // The current time in Unix milliseconds is added as the "_" parameter, so each
                    // request URL is distinct.
                    HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/members/services/History/SportsHistory/Search/?displaymode=Mobile&_=" + DateTimeToUnixTimestampMillSeconds(DateTime.Now)) as HttpWebRequest);
                    getRequest.CookieContainer = new CookieContainer();
                    getRequest.CookieContainer.Add(cookie);
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "*/*";
                    getRequest.Method = "POST";
                    getRequest.Referer = "https://" + country + "/members/Services/History/SportsHistory/HistorySearch/?BetStatus=" + status + "&SearchScope=1&displaymode=Mobile";
                    getRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    var headers = getRequest.Headers;
                    headers.Add("Accept-Language: en-US,en;q=0.5");
                    headers.Add("X-Requested-With: XMLHttpRequest");
                    // The verification token from the first page is sent as a header, while the
                    // continuation token goes in the body.
                    headers.Add("__RequestVerificationToken: " + verificationToken);
                    // Here the dates and token are URL-escaped, and BetStatus is fixed at 0 in the
                    // body.
                    string postString = "SearchScope=" + days + "&BetStatus=0&DateTo=" + Uri.EscapeDataString(endDate) + "&DateFrom=" + Uri.EscapeDataString(startDate) + "&ResultsExtensionToken.TokenValue=" + Uri.EscapeDataString(inToken);
                    ASCIIEncoding ascii = new ASCIIEncoding();
                    byte[] postBytes = ascii.GetBytes(postString);
                    getRequest.ContentLength = postBytes.Length;

                    string outData = string.Empty;

                    using (Stream postStream = await getRequest.GetRequestStreamAsync())
                    {
                        postStream.Write(postBytes, 0, postBytes.Length);
                    }

                    using (WebResponse response = await getRequest.GetResponseAsync())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // read the data in a string
                            outData = reader.ReadToEnd();
                        }
                    }

                    // A page that contains the error container is treated as a failed try and
                    // retried.
                    if (outData.Contains("bet365-error-container-body"))
                    {
                        throw new Exception();
                    }

                    HtmlDocument htmlDoc = new HtmlDocument();
                    htmlDoc.LoadHtml(outData);

                    var betsNodes = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'fn-bet-summary-record')]");
                    if (betsNodes != null)
                    {
                        foreach (var node in betsNodes)
                        {
                            try
                            {
                                Bet365SettledBet settledBet = new Bet365SettledBet();
                                settledBet.date = node.SelectSingleNode(".//div[@class='bet-summary-detail-placement-date-date']").InnerText;
                                settledBet.time = node.SelectSingleNode(".//div[@class='bet-summary-detail-placement-date-time']").InnerText;
                                settledBet.selectionName = node.SelectSingleNode(".//div[@class='bet-summary-detail-bet-selection-name']").InnerText;
                                settledBet.odds = node.SelectSingleNode(".//div[@class='bet-summary-detail-odds']").InnerText;
                                settledBet.stake = node.SelectSingleNode(".//span[@class='bet-summary-detail-amounts-total-stake-value']").InnerText;
                                // Unlike the first page, every continuation record reads its
                                // return amount, so a missing return element skips the record.
                                settledBet.returnAmount = node.SelectSingleNode(".//span[@class='bet-summary-detail-amounts-return-value']").InnerText;
                                settledBet.betId = node.Attributes["data-betid"].Value;
                                settledBet.betRef = "Id=" + settledBet.betId + "&Bash=" + node.Attributes["data-bash"].Value + "&Pebs=" + node.Attributes["data-pebs"].Value + "&BetStatus=" + node.Attributes["data-betstatus"].Value + "&Bcar=" + node.Attributes["data-bcar"].Value;

                                settledBet.stake = GetAmount(settledBet.stake);
                                settledBet.returnAmount = GetAmount(settledBet.returnAmount);
                                if (settledBet.selectionName.StartsWith("."))
                                {
                                    settledBet.selectionName = settledBet.selectionName.Substring(1);
                                }

                                var isCashout = false;
                                var betDetails = await getBetRefWithCashout(settledBet.betRef);
                                if (betDetails != null)
                                {
                                    settledBet.betRef = betDetails.Item1;
                                    settledBet.result = betDetails.Item2;
                                    settledBet.rule4 = betDetails.Item3;
                                    isCashout = betDetails.Item4;
                                }

                                // The same reference-based duplicate check as on the first page,
                                // against the shared myBets.
                                var sameRefBets = myBets.Values.Where(betIn => betIn.betRef == settledBet.betRef).ToList();
                                if (sameRefBets.Count == 0 && !isCashout)
                                {
                                    myBets.Add(settledBet.betId, settledBet);
                                    myBetList.Add(settledBet);
                                }
                            }
                            catch (Exception e) { }
                        }
                    }

                    // The token is the only value carried to the next page; the verification token
                    // stays the one from the first page.
                    var tokenNode = htmlDoc.DocumentNode.SelectSingleNode("//input[@data-resultsextensiontoken]");
                    if (tokenNode != null)
                        outToken = tokenNode.Attributes["data-resultsextensiontoken"].Value;
                    return outToken;
                }
                catch (Exception e) { }
            }
            // Reached only after every try has failed.
            throw new WebException("Bet365 history could not be loaded");
        }
    }
}
