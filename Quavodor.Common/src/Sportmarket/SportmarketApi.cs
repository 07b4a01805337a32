/*
 * Logs in to the broker with cookies and turns its order export into tracker CSV rows. Login must
 * run first. It adds a random sessionId cookie, stores the response cookies in the static
 * container that every later request reuses, and returns the token that GetAllSettledBets passes
 * on. GetAllSettledBets calls LoadBets, which fetches the CSV export for the constructor's date
 * range, parses each line into a SportmarketBet and keeps only bets placed inside the range. The
 * bets are then grouped by order and written out as one row each. A failed login comes back as
 * null and a failed export request is thrown; other failures give a partial result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Quavodor.Common.Sportmarket
{
    public class SportmarketApi
    {
        /// <summary>
        /// Static, so every instance shares one cookie jar, and cookies from any Login are sent by
        /// every later request from any instance.
        /// </summary>
        private static CookieContainer cookiecontainer = new CookieContainer();
        private const string userAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:66.0) Gecko/20100101 Firefox/66.0";
        private string username;
        private string password;
        /// <summary>
        /// These bounds go into the export query string and are used again in LoadBets to filter by
        /// placement time, inclusive at both ends.
        /// </summary>
        private DateTime startDate;
        private DateTime endDate;

        public SportmarketApi(string username, string password, DateTime startDate, DateTime endDate)
        {
            this.username = username;
            this.password = password;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>
        /// Returns the data field of the login JSON, which is used as the session token, or null
        /// when the request fails. The body is only deserialized if it contains the word data in
        /// any letter case.
        /// </summary>
        public async Task<string> Login()
        {
            // The GUID with its dashes removed gives a 32-character hex value. It is added before
            // the POST so the login request already carries a session cookie.
            Cookie cookie = new Cookie
            {
                Name = "sessionId",
                Value = Guid.NewGuid().ToString().Replace("-", ""),
                Domain = "pro.sportmarket.com"
            };
            cookiecontainer.Add(cookie);

            try
            {
                HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://pro.sportmarket.com/s/weblogin/") as HttpWebRequest);
                getRequest.CookieContainer = cookiecontainer;
                getRequest.UserAgent = userAgent;
                getRequest.Accept = "*/*";
                getRequest.Method = "POST";
                getRequest.ContentType = "application/json";
                getRequest.Referer = "https://pro.sportmarket.com/beta/login";
                // Redirects are not followed, so the cookies copied below are the ones set on the
                // login response itself.
                getRequest.AllowAutoRedirect = false;
                WebHeaderCollection headers = getRequest.Headers;
                headers.Add("Accept-Language:en-US,en;q=0.5");
                headers.Add("Accept-Encoding: deflate");
                headers.Add("Origin: https://pro.sportmarket.com");
                getRequest.AutomaticDecompression = DecompressionMethods.Deflate;

                string postData = JsonConvert.SerializeObject(new { username = username, password = password, lang = "en" });
                // UTF-8, the encoding of JSON, so credentials with accents go out as typed.
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                byte[] postBytes = encoding.GetBytes(postData);
                // The length must be set before the request stream is opened and must equal the
                // number of bytes written.
                getRequest.ContentLength = postBytes.Length;

                string responseData = string.Empty;
                using (Stream outStream = await getRequest.GetRequestStreamAsync())
                    outStream.Write(postBytes, 0, postBytes.Length);

                using (HttpWebResponse response = (HttpWebResponse)(await getRequest.GetResponseAsync()))
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        responseData = sr.ReadToEnd();

                    // The export request sends these cookies because it uses the same container.
                    cookiecontainer.Add(response.Cookies);
                }

                if (responseData.ToLower().Contains("data"))
                    return JsonConvert.DeserializeObject<SportmarketLoginResponse>(responseData).data;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                        sr.ReadToEnd();
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Fetches the order history as XML from January 1 of the current year minus nine, without
        /// using startDate or endDate. Returns the raw body, or an empty string on a WebException;
        /// other exceptions propagate.
        /// </summary>
        public async Task<string> GetAllSettledBetsXml()
        {
            try
            {
                HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://pro.sportmarket.com/newhist/history/xml?&order_column=id+desc&cr_date_from=01/01/" + (DateTime.Now.Year - 9).ToString()) as HttpWebRequest);
                getRequest.UserAgent = userAgent;
                getRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                getRequest.CookieContainer = cookiecontainer;
                getRequest.Referer = "https://pro.sportmarket.com/history/orders";
                WebHeaderCollection headers = getRequest.Headers;
                headers.Add("Accept-Language:en-US,en;q=0.5");
                headers.Add("Accept-Encoding: deflate");
                getRequest.AutomaticDecompression = DecompressionMethods.Deflate;

                string responseData = string.Empty;
                using (HttpWebResponse response = (HttpWebResponse)(await getRequest.GetResponseAsync()))
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        responseData = sr.ReadToEnd();
                        return responseData;
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                        sr.ReadToEnd();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the raw CSV export for the constructor's range; a WebException is thrown to the
        /// caller. The Login token is sent as both the session header and the authorization header.
        /// </summary>
        public async Task<string> GetAllSettledBetsCsv(string token)
        {
            try
            {
                // The dates are formatted only to the minute, so seconds are dropped here;
                // LoadBets applies the exact bounds afterwards.
                HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://pro.sportmarket.com/v1/orders/export/?&date_from=" + startDate.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) + "&date_to=" + endDate.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) + "&order_by=placement_time%20desc") as HttpWebRequest);
                getRequest.UserAgent = userAgent;
                getRequest.Accept = "text/csv";
                getRequest.CookieContainer = cookiecontainer;
                getRequest.Referer = "https://pro.sportmarket.com/beta/history/orders";
                WebHeaderCollection headers = getRequest.Headers;
                headers.Add("Accept-Language:en-US,en;q=0.5");
                headers.Add("Accept-Encoding: deflate");
                headers.Add("Accept-Encoding: deflate");
                headers.Add("session: " + token);
                headers.Add("authorization: " + token);
                getRequest.AutomaticDecompression = DecompressionMethods.Deflate;

                string responseData = string.Empty;
                using (HttpWebResponse response = (HttpWebResponse)(await getRequest.GetResponseAsync()))
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        responseData = sr.ReadToEnd();
                        return responseData;
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                        sr.ReadToEnd();
                throw;
            }
        }

        /// <summary>
        /// Builds the tracker CSV as a fixed header plus one row per order id. A failed export
        /// request throws its WebException; any other exception stops the loop and returns the
        /// header and the rows built so far.
        /// </summary>
        public async Task<string> GetAllSettledBets(string token)
        {
            var resultData = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";

            try
            {
                var bets = await LoadBets(token);
                // Partial fills share an Order_id. Grouping merges them into one row, and the
                // first fill supplies the descriptive fields.
                var groupedBets = bets.GroupBy(b => b.Order_id);
                foreach (var group in groupedBets)
                {
                    var bet = group.First();
                    var totalStake = group.Select(b => b.Bookie_stake).Sum();
                    // Stake-weighted average price, truncated to three decimals. Example: fills of
                    // 100 at 2.0 and 50 at 2.3 give (200 + 115) / 150 = 2.1. A total stake of zero
                    // gives NaN.
                    var price = Math.Truncate(1000 * group.Sum(x => x.Bookie_stake * x.Price / totalStake)) / 1000;
                    // If the first fill's reconciled P/L is empty, the order counts as 0.
                    // Otherwise every fill's value is parsed and summed, a fill not yet
                    // reconciled counting as 0.
                    var profitLoss = string.IsNullOrEmpty(bet.Reconciled_pnl_bookie) ? 0 : group.Select(b => string.IsNullOrEmpty(b.Reconciled_pnl_bookie) ? 0 : Convert.ToDouble(b.Reconciled_pnl_bookie, CultureInfo.InvariantCulture)).Sum();
                    // A P/L of zero is VOID when the first fill's status is settled or void, and
                    // PENDING otherwise. A non-zero P/L gives WON or LOSE by its sign.
                    var result = profitLoss == 0 ? (bet.Bet_status.ToLower() == "settled" || bet.Bet_status.ToLower() == "void" ?  "VOID" : "PENDING") : (profitLoss > 0 ? "WON" : "LOSE");

                    var betType = "MONEYLINE";
                    var line = string.Empty;
                    if (bet.Bet_type.ToLower().Contains("moneyline") == false)
                    {
                        var typeParts = bet.Bet_type.Split(new string[] { " (" }, StringSplitOptions.None);
                        // Over and Under types become TOTAL_POINTS. Otherwise the name is the text
                        // inside the second " (" segment if there is one, else the first, cut at
                        // ')' and at the first comma. Example: "Arsenal (Asian Handicap, -0.5)"
                        // gives "Asian Handicap".
                        betType = bet.Bet_type.StartsWith("Over ") || bet.Bet_type.StartsWith("Under ") ? "TOTAL_POINTS" : (typeParts.Length > 2 ? typeParts[2].Split(')')[0].Split(',')[0].Trim() : (typeParts.Length > 1 ? typeParts[1].Split(')')[0].Split(',')[0].Trim() : bet.Bet_type.Split(',')[0].Trim()));
                        // The line is the text after the first comma, cut at ')'. In the example
                        // above it is -0.5.
                        line = bet.Bet_type.Contains(",") ? bet.Bet_type.Split(',')[1].Split(')')[0].Trim() : string.Empty;
                    }
                    // A derived type equal to either team name or DRAW is a plain pick on the
                    // outcome, so it is reported as MONEYLINE.
                    if (betType.ToUpper().Trim() == bet.Home_team.ToUpper().Trim() || betType.ToUpper().Trim() == bet.Away_team.ToUpper().Trim() || betType.ToUpper().Trim() == "DRAW")
                        betType = "MONEYLINE";

                    // The _ht and _corn sport suffixes add qualifiers to the type. A plain corners
                    // moneyline becomes TEAM CORNERS.
                    if (bet.Sport.Contains("_ht"))
                        betType += " HALF_TIME";

                    if (bet.Sport.Contains("_corn"))
                    {
                        if (betType == "MONEYLINE")
                            betType = "TEAM CORNERS";
                        else
                            betType += " CORNERS";
                    }

                    // Columns must follow the header order. Date and time are written in UTC. The
                    // selection is the part of Bet_type before " (", " Moneyline" or the first
                    // comma, with "AGAINST " removed.
                    resultData += Environment.NewLine + bet.Placed_at.ToUniversalTime().ToString("d/M/yyyy", CultureInfo.InvariantCulture) + "," + bet.Placed_at.ToUniversalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ",Sportmarket," + GetSport(bet.Sport) + "," + bet.Competition + "," + bet.Bet_type.Split(new string[] { " (", " Moneyline" }, StringSplitOptions.None)[0].Split(',')[0].Replace("AGAINST ", "") + "," + betType.ToUpper() + "," + bet.Home_team + " vs " + bet.Away_team + "," + totalStake.ToString("0.00", CultureInfo.InvariantCulture) + "," + price.ToString("0.000", CultureInfo.InvariantCulture) + "," + result;
                    // The empty fields fill Promo bet, Tipster and Lay bet. Live bet is True only
                    // when In_running is "Yes", and the handicap line goes into Notes.
                    resultData += "," + profitLoss.ToString(CultureInfo.InvariantCulture) + ",," + bet.Order_id.ToString() + ",," + (bet.In_running == "Yes").ToString() + ",," + bet.Commission_rate.ToString(CultureInfo.InvariantCulture) + "," + line;
                }
            }
            catch (Exception ex) when (!(ex is WebException))
            {

            }
            return resultData;
        }

        /// <summary>
        /// Skips the first line of the export as its header. Lines are split on CRLF or LF,
        /// whichever the export uses.
        /// </summary>
        public async Task<List<SportmarketBet>> LoadBets(string token)
        {
            var csv = await GetAllSettledBetsCsv(token);
            var res = new List<SportmarketBet>();
            if (!string.IsNullOrEmpty(csv))
            {
                var lines = csv.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                for (int i = 1; i < lines.Length; i++)
                {
                    // Splits on commas that lie outside double quotes, so a quoted field that
                    // contains commas stays one field.
                    var split = Regex.Split(lines[i], ",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
                    // Only rows with more than 10 fields get here, but indexes up to 25 are read.
                    // A shorter row, or one with an unparsable number or date, throws inside the
                    // try and is skipped.
                    if (split.Length > 10)
                    {
                        try
                        {
                            var bet = new SportmarketBet
                            {
                                Order_id = Convert.ToInt64(split[0]),
                                Placed_at = DateTime.Parse(split[1], CultureInfo.InvariantCulture),
                                Placed_by = split[2],
                                Gambit_bet_id = split[3],
                                Bookie_bet_id = split[4],
                                Competition = split[5],
                                Event_date = split[6],
                                Sport = split[7],
                                Home_team = split[8],
                                Away_team = split[9],
                                Bet_type = split[10].Replace("\"", ""),
                                Bet_status = split[11],
                                Bookie = split[12],
                                Account = split[13],
                                Bookie_currency = split[14],
                                Bookie_stake = Convert.ToDouble(split[15], CultureInfo.InvariantCulture),
                                User_currency = split[16],
                                User_stake = Convert.ToDouble(split[17], CultureInfo.InvariantCulture),
                                Price = Convert.ToDouble(split[18], CultureInfo.InvariantCulture),
                                Reconciled_pnl_bookie = split[19],
                                Reconciled_pnl_user = split[20],
                                Commission_rate = double.Parse(split[21], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture),
                                In_running = split[22],
                                Selection = split[23],
                                Market = split[24],
                                Country = split[25],
                            };
                            // This exact inclusive check keeps the minute-level query from letting
                            // bets outside the range through.
                            if (bet.Placed_at >= startDate && bet.Placed_at <= endDate)
                                res.Add(bet);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Maps the broker's sport codes to tracker names. The football corner and half-time codes
        /// become Football because their suffixes already show in the bet type. Unknown codes pass
        /// through unchanged.
        /// </summary>
        public string GetSport(string sport)
        {
            switch (sport)
            {
                case "basket":
                    return "Basketball";
                case "baseball":
                    return "Baseball";
                case "fb":
                case "fb_corn":
                case "fb_ht":
                    return "Football";
                case "tennis":
                    return "Tennis";
                case "ru":
                    return "Rugby Union";
                case "ih":
                    return "Ice Hockey";
                case "af":
                    return "American Football";
                case "cricket":
                    return "Cricket";
                default:
                    return sport;
            }
        }
    }
}
