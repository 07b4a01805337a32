/*
 * Exports a bettor's settled bets from the operator's web API as CSV text. Login posts the account
 * number and password, then keeps the returned account details and auth token in tabResponse and
 * the response cookies in a static container. GetAllSettledBets must run after Login succeeds: it
 * reads those values and follows the API's next links page by page. It turns each transaction into
 * one CSV row, or one row per multi plus one row per leg. It stops at the first transaction older
 * than startDate, at the last page, or at any page-level failure; a failed request is thrown.
 */
namespace Quavodor.Common.Tab
{
    using HtmlAgilityPack;
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Holds one account's credentials and date range, plus the state Login leaves for
    /// GetAllSettledBets. The cookie container is static, so every instance in the process sends
    /// and stores cookies in the same jar.
    /// </summary>
    public class TabApi
    {
        private string username;
        private string password;
        private DateTime startDate;
        private DateTime endDate;
        /// <summary>
        /// Browser-style user-agent sent on both the login and the bet-history requests.
        /// </summary>
        private const string userAgent = "Mozilla/5.0 (Linux; Android 5.1.1; Nexus 5 Build/LMY48B; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/43.0.2357.65 Mobile Safari/537.36";
        /// <summary>
        /// Set to a fresh lower-case GUID on every Login call and sent as the tmxSession value in
        /// the login body.
        /// </summary>
        private string guid = string.Empty;
        /// <summary>
        /// Static and shared by all instances: cookies gathered by one instance's Login also go out
        /// with another instance's requests.
        /// </summary>
        private static CookieContainer cookiecontainer = new CookieContainer();

        private string[] markets = new string[] { " Line", "GoalOvUn", "Hd to Hd", "Hd2Hd", "Result", "ToPtOU", "QtrLn", "TotPoint", "Winners", "HeadHead" };
        /// <summary>
        /// Starts as an empty object and is replaced by the login response. GetAllSettledBets reads
        /// accountNumber and authentication.token from it, so it only carries real values after a
        /// successful Login.
        /// </summary>
        private TabResponse tabResponse = new TabResponse();
        /// <summary>
        /// The CSV is built here by string appends. GetAllSettledBets resets it to the header row
        /// on every call, so repeated calls never pile up rows.
        /// </summary>
        private string betsCSV = string.Empty;

        public TabApi(string username, string password, DateTime startDate, DateTime endDate)
        {
            this.username = username;
            this.password = password;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>
        /// Returns true only when the login response deserializes and its username is non-empty. A
        /// WebException, such as an error status, gives false. Other exceptions, such as a body
        /// that is not valid JSON, reach the caller.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                var getRequest = await Task.Run(() => (WebRequest.Create("https://webapi.tab.com.au/v1/account-service/tab/authenticate")) as HttpWebRequest);
                getRequest.CookieContainer = cookiecontainer;
                getRequest.UserAgent = userAgent;
                getRequest.Accept = "application/json, text/plain, */*";
                getRequest.Method = "POST";
                getRequest.ContentType = "application/json;charset=utf-8";
                getRequest.Referer = "https://www.tab.com.au/";
                // With redirects off, any redirect comes back as the response itself. Its body is
                // then fed to the JSON parse below.
                getRequest.AllowAutoRedirect = false;
                var headerCollection = getRequest.Headers;
                headerCollection.Add("Accept-Language:en-US,en;q=0.5");
                headerCollection.Add("Accept-Encoding: deflate");
                getRequest.AutomaticDecompression = DecompressionMethods.Deflate;
                headerCollection.Add("Origin: https://www.tab.com.au");
                guid = Guid.NewGuid().ToString().ToLower();

                // JsonConvert.ToString quotes and escapes the password, and a null password is
                // sent as an empty string. The username is placed unquoted, so a value such as
                // 12345678 goes out as a JSON number.
                var text = "{\"password\":" + JsonConvert.ToString(password ?? string.Empty) + ",\"channel\":\"TABCOMAU\",\"tmxSession\":\"" + guid + "\",\"scopes\":[\"*\"],\"accountNumber\":" + username + "}";
                Encoding encoding = Encoding.UTF8;

                // UTF-8, as the content type declares, so a password with accents goes out as
                // typed. ContentLength below is set from the byte count, not the character count.
                byte[] bytes = encoding.GetBytes(text);


                // HttpWebRequest needs ContentLength before the request stream is opened and
                // written. It must equal the bytes written or the request fails.
                getRequest.ContentLength = bytes.Length;

                var txt = string.Empty;

                using (var requestStream = await getRequest.GetRequestStreamAsync())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                using (var response = (HttpWebResponse)await getRequest.GetResponseAsync())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        txt = reader.ReadToEnd();
                    }

                    // The response cookies are kept in the shared container, so GetAllSettledBets
                    // sends them along with the token header.
                    cookiecontainer.Add(response.Cookies);
                }
                tabResponse = JsonConvert.DeserializeObject<TabResponse>(txt);
                // A non-empty username is the only success test. accountNumber and the token are
                // assumed to be present whenever it passes.
                if (!string.IsNullOrEmpty(tabResponse.username))
                {
                    return true;
                }
            }
            catch (WebException webEx)
            {
                // The error body, when there is one, is read and dropped, and the method goes on
                // to return false.
                if (webEx.Response != null)
                    using (var reader = new StreamReader(webEx.Response.GetResponseStream()))
                        reader.ReadToEnd();
            }
            return false;
        }

        /// <summary>
        /// Pages through the settled-bet records and returns the CSV header followed by one row per
        /// bet. Each multi also gets one row per leg right after its own row. A failed request
        /// throws its WebException; any failure while reading a page ends paging, and the CSV built
        /// so far is returned. A failure inside one transaction only skips that transaction.
        /// </summary>
        public async Task<string> GetAllSettledBets()
        {
            // The first page covers startDate to endDate by calendar day in yyyy-MM-dd form, so
            // the times of day on the two DateTimes are ignored here. Later pages use the absolute
            // next link from each response.
            var nextPage = "https://webapi.tab.com.au/v1/account-service/tab/accounts/" + tabResponse.accountNumber + "/transactional-records?fromDate=" + startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&toDate=" + endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Nineteen columns. Every data row fills them as: date and time, fixed bookmaker,
            // sport, league, selection, bet type, fixture, stake, odds, result, P/L, promo flag.
            // betTail then adds the bet id, an empty tipster, the live and lay flags, an empty
            // commission and the notes.
            betsCSV = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";
            bool isDone = false;

            do
            {
                try
                {
                    var getRequest = await Task.Run(() => (WebRequest.Create(nextPage)) as HttpWebRequest);
                    getRequest.CookieContainer = cookiecontainer;
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "application/json, text/plain, */*";
                    getRequest.Method = "GET";
                    getRequest.Referer = "https://www.tab.com.au/accounts/my-bets";
                    getRequest.AllowAutoRedirect = false;
                    var headerCollection = getRequest.Headers;
                    headerCollection.Add("Accept-Language:en-US,en;q=0.5");
                    headerCollection.Add("Accept-Encoding: deflate");
                    getRequest.AutomaticDecompression = DecompressionMethods.Deflate;
                    headerCollection.Add("Origin: https://www.tab.com.au");
                    // The auth token from Login goes in this header. Without a prior successful
                    // Login the request lacks a usable token.
                    headerCollection.Add("TabcorpAuth: " + tabResponse.authentication.token);
                    var txt = string.Empty;

                    using (var response = (HttpWebResponse)await getRequest.GetResponseAsync())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            txt = reader.ReadToEnd();
                        }
                    }

                    var _bets = JsonConvert.DeserializeObject<Bets>(txt);

                    // A page that fails to deserialize, or has no transactions list, ends paging
                    // without reading any next link.
                    if (_bets != null && _bets.transactions != null)
                    {
                        foreach (var bet in _bets.transactions)
                        {
                            // Each transaction has its own catch. A bet with a missing field, an
                            // unparseable amount or an unexpected event name is left out of the
                            // CSV and the loop moves on.
                            try
                            {
                                // The first transaction older than startDate ends the whole
                                // export, not just this page. Output is only complete if records
                                // arrive newest first.
                                if (bet.transactionTime >= startDate)
                                {
                                    // Converted to UTC, then written as two columns:
                                    // day/month/year without leading zeros, and 24-hour time with
                                    // seconds.
                                    var time = bet.transactionTime.ToUniversalTime().ToString("d/M/yyyy", CultureInfo.InvariantCulture) + "," + bet.transactionTime.ToUniversalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                                    // Gives ",TSN<tsn>,," then two True/False flags and ",,". So
                                    // the bet id fills Betid, Tipster stays empty, InPlay and Lay
                                    // in the event name fill Live bet and Lay bet, Commision %
                                    // stays empty, and anything appended afterwards lands in
                                    // Notes.
                                    var betTail = ",TSN" + bet.tsn + ",," + bet.details.eventName.Contains("InPlay") + "," + bet.details.eventName.Contains("Lay") + ",,";

                                    if (bet.details.type.Equals("Win and Place") || bet.details.type.Contains("Multi"))
                                    {
                                        if (bet.details.type.Equals("Win and Place"))
                                        {
                                            // Adds up every stake line after removing dollar
                                            // signs. For example "$5.00" win plus "$5.00" place
                                            // gives a stake of 10.
                                            var stake = bet.details.betAmountDetails.details.Select(amount => Convert.ToDouble(amount.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum();
                                            var paid = 0d;

                                            if (!bet.transactionType.Equals("TOTE"))
                                            {
                                                // Averages the prices by halving their sum. Win 4.00
                                                // and place 1.60 give 2.80. Tote bets keep 0 because
                                                // no fixed price is known.
                                                paid = bet.details.betPriceDetails.details.Select(price => Convert.ToDouble(price.value, CultureInfo.InvariantCulture)).Sum() / 2;
                                            }
                                            if (paid < 0) paid = 0;

                                            // A missing sport name on the first leg defaults to
                                            // Horse Racing.
                                            var sport = bet.details.legs[0].sportName ?? "Horse Racing";

                                            var league = string.Empty;
                                            var fixture = string.Empty;
                                            try
                                            {
                                                // Takes the event name up to its last " R". "Venue
                                                // R7" gives "Venue". With no " R", LastIndexOf gives
                                                // -1 and Substring throws. The catch then keeps the
                                                // whole name, because the split finds no separator.
                                                fixture = bet.details.eventName.Substring(0, bet.details.eventName.LastIndexOf(" R")).Trim();
                                            }
                                            catch
                                            {
                                                fixture = bet.details.eventName.Split(new string[] { " R" }, StringSplitOptions.None)[0];
                                            }

                                            var type = bet.details.type;
                                            var selection = string.Empty;
                                            // Prefers the leg's selection text and falls back to
                                            // the proposition name.
                                            selection = bet.details.legs[0].selection ?? bet.details.legs[0].proposition.name;


                                            try
                                            {
                                                // A race number such as "R7" loses its first
                                                // character and becomes "7". Without one, the first
                                                // word after the last " R" is used, so "Venue R7 x"
                                                // gives "R7". A failure leaves league empty.
                                                league = bet.details.legs[0].raceNumber?.Substring(1) ?? bet.details.eventName.Substring(bet.details.eventName.LastIndexOf(" R")).Trim().Split(' ')[0].Trim();
                                            }
                                            catch
                                            {
                                            }

                                            // A league that does not end in a digit came from some
                                            // other word starting with R, such as "Rd". The league
                                            // is dropped, and the fixture becomes the event name
                                            // before any "(".
                                            if (!string.IsNullOrEmpty(league) && !char.IsDigit(league.Last()))
                                            {
                                                league = string.Empty;
                                                fixture = bet.details.eventName.Split('(')[0];
                                            }

                                            // Everything from "Includes" onward is cut from the
                                            // selection. For win-and-place bets that text is not
                                            // kept anywhere.
                                            if (selection.Contains("Includes"))
                                            {
                                                selection = selection.Split(new string[] { "Includes" }, StringSplitOptions.None)[0];
                                            }

                                            // Removes bet-type prefixes from the selection. "WIN 3
                                            // NAME" becomes "3 NAME". Only "WIN " is removed from
                                            // the fixture.
                                            selection = selection.Replace("WIN ", "").Replace("P1-2 ", "").Replace("PL 1-2 ", "").Replace("PLC 1-2 ", "").Replace("PLC 1,2,3 ", "");
                                            fixture = fixture.Replace("WIN ", "");

                                            var pl = 0d;
                                            // A win-and-place bet with a zero stake writes no row.
                                            if (stake > 0)
                                            {
                                                // Only lost and won results get a P/L: total returns
                                                // minus stake. A lost bet with no return lines
                                                // throws in the sum, and the catch records the loss
                                                // as minus the stake. Every other result counts as
                                                // 0.
                                                if (bet.details.result == "lost" || bet.details.result == "won")
                                                {
                                                    try
                                                    {
                                                        pl = bet.details.betReturnDetails.details.Select(amount => Convert.ToDouble(amount.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum() - stake;
                                                    }
                                                    catch
                                                    {
                                                        pl -= stake;
                                                    }
                                                }
                                                else
                                                {
                                                    pl = 0;
                                                }

                                                // NBA is written as Basketball in the sport column.
                                                sport = sport == "NBA" ? "Basketball" : sport;

                                                // The bet type goes in the Bet type column as it
                                                // stands, for example "Win and Place". The odds
                                                // column holds the averaged price from above.
                                                betsCSV += Environment.NewLine + time + ",TAB," + sport + "," + league + "," + selection + "," + type + "," + fixture + "," + stake.ToString("0.00", CultureInfo.InvariantCulture) + "," + paid.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.result + "," + pl.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.isBonusBet + betTail;
                                            }
                                        }
                                        else if (bet.details.type.Contains("Multi"))
                                        {
                                            var legLines = string.Empty;
                                            var description = string.Empty;
                                            // The multi's stake is the sum of its stake lines with
                                            // dollar signs removed. Each leg row below leaves the
                                            // stake column empty.
                                            var _stake = bet.details.betAmountDetails.details.Select(stake => Convert.ToDouble(stake.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum();
                                            foreach (var leg in bet.details.legs)
                                            {
                                                var legPaid = 0d;
                                                try
                                                {
                                                    // A leg's price is read from the text after the
                                                    // first colon in its event name. "… : 1.85" gives
                                                    // 1.85. A missing colon or a non-numeric value
                                                    // leaves 0.
                                                    legPaid = Convert.ToDouble(leg.eventName.Split(':')[1], CultureInfo.InvariantCulture);
                                                }
                                                catch
                                                {
                                                }

                                                // Only the text before "@" is used for the leg's
                                                // fixture, sport and selection parsing. The market
                                                // checks below read the full leg event name.
                                                var homeTeam = leg.eventName.Split('@')[0].Trim();

                                                var sport = leg.sportName;

                                                var league = string.Empty;
                                                var selection = string.Empty;
                                                var market = string.Empty;
                                                var fixture = string.Empty;
                                                // Racing legs are parsed like singles. Legs whose
                                                // pre-"@" text contains a dash are treated as
                                                // head-to-head sports. All others fall to the
                                                // word-case parse.
                                                if (leg.sportName.Equals("Horse Racing", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    try
                                                    {
                                                        fixture = homeTeam.Substring(0, homeTeam.LastIndexOf(" R")).Trim();
                                                    }
                                                    catch
                                                    {
                                                        // The fallback cuts the leg's text at the first " R".
                                                        fixture = homeTeam.Split(new string[] { " R" }, StringSplitOptions.None)[0];
                                                    }

                                                    market = "Win";
                                                    // This branch only runs for bet types containing
                                                    // "Multi", so the type never equals "Win" here. The
                                                    // leg market is always the multi's bet type.
                                                    if (!bet.details.type.Equals("Win"))
                                                    {
                                                        market = bet.details.type;
                                                    }

                                                    try
                                                    {
                                                        // The catch covers a leg with no proposition:
                                                        // reading name from a null proposition throws and
                                                        // the leg's own selection is used.
                                                        selection = leg.proposition.name;
                                                    }
                                                    catch
                                                    {
                                                        selection = leg.selection;
                                                    }

                                                    // There is no catch of its own here. A leg event
                                                    // name without " R" throws, and the per-bet catch
                                                    // drops the whole multi with all its legs.
                                                    league = leg.eventName.Substring(leg.eventName.LastIndexOf(" R")).Trim().Split(' ')[0].Trim();

                                                    if (!string.IsNullOrEmpty(league) && !char.IsDigit(league.Last()))
                                                    {
                                                        league = string.Empty;
                                                        fixture = homeTeam;
                                                    }

                                                    try
                                                    {
                                                        // League is kept only if the race number after its
                                                        // R, such as 7 in "R7", parses as a whole Int32.
                                                        // Anything else leaves the column empty.
                                                        Convert.ToInt32(league.Substring(1));
                                                    }
                                                    catch
                                                    {
                                                        league = string.Empty;
                                                    }
                                                    // A leading number or sign word is removed. "5 Horse
                                                    // Name" becomes "Horse Name". With no space, IndexOf
                                                    // gives -1 and the string is unchanged. An empty
                                                    // selection throws on [0] and the bet is skipped.
                                                    if (char.IsDigit(selection[0]) || selection[0] == '-' || selection[0] == '+')
                                                    {
                                                        selection = selection.Substring(selection.IndexOf(' ') + 1);
                                                    }
                                                }
                                                else if (homeTeam.Contains("-"))
                                                {
                                                    // The first word becomes the sport, and the first
                                                    // word containing a dash becomes the fixture.
                                                    // "Soccer TeamA-TeamB GoalOvUn" gives sport Soccer
                                                    // and fixture TeamA-TeamB.
                                                    sport = homeTeam.Split(' ')[0];
                                                    foreach (var word in homeTeam.Split(' '))
                                                    {
                                                        if (word.Contains("-"))
                                                        {
                                                            fixture = word;
                                                            break;
                                                        }
                                                    }
                                                    // Each check below overwrites the last, so the final
                                                    // matching code wins. "Hd2Hd Result" ends as Match.
                                                    // If nothing matches, the market stays empty. Tests
                                                    // are case-sensitive.
                                                    if (leg.eventName.Contains("Line") || leg.eventName.Contains("SprLne"))
                                                    {
                                                        market = "Line";
                                                    }
                                                    if (leg.eventName.Contains("GoalOvUn"))
                                                    {
                                                        market = "Over/Under";
                                                    }
                                                    if (leg.eventName.Contains("Hd to Hd") || leg.eventName.Contains("Hd2Hd") || leg.eventName.Contains("HeadHead"))
                                                    {
                                                        market = "Head to Head";
                                                    }
                                                    if (leg.eventName.Contains("Result"))
                                                    {
                                                        market = "Match";
                                                    }
                                                    if (leg.eventName.Contains("ToPtOU") || leg.eventName.Contains("OvUn"))
                                                    {
                                                        market = "Over/Under";
                                                    }
                                                    if (leg.eventName.Contains("QtrLn"))
                                                    {
                                                        market = "Quarter Line";
                                                    }
                                                    if (leg.eventName.Contains("TotPoint"))
                                                    {
                                                        market = "Total Points";
                                                    }
                                                    if (leg.eventName.Contains("Winners"))
                                                    {
                                                        market = "Winners";
                                                    }
                                                    if (leg.eventName.Contains("HeadHead"))
                                                    {
                                                        market = "Head to Head";
                                                    }
                                                    if (leg.eventName.Contains("DrNoBt"))
                                                    {
                                                        market = "Draw No Bet";
                                                    }

                                                    try
                                                    {
                                                        // If the proposition is missing, the selection stays
                                                        // empty. The [0] test below then throws and the
                                                        // multi is skipped.
                                                        selection = leg.proposition.name;
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }

                                                    // Same leading-word removal as for racing legs,
                                                    // except selections containing " to " are kept
                                                    // whole.
                                                    if ((char.IsDigit(selection[0]) || selection[0] == '-' || selection[0] == '+') && !selection.Contains(" to "))
                                                    {
                                                        selection = selection.Substring(selection.IndexOf(' ') + 1);
                                                    }
                                                }
                                                else
                                                {
                                                    market = "Win";
                                                    if (!bet.details.type.Equals("Win"))
                                                    {
                                                        market = bet.details.type;
                                                    }

                                                    // Everything from "Deductions" or the first " R"
                                                    // onward is dropped before the words are sorted.
                                                    var temp = homeTeam.Split(new string[] { "Deductions", " R" }, StringSplitOptions.None)[0];

                                                    var words = temp.Split(' ');
                                                    fixture = string.Empty;
                                                    selection = string.Empty;
                                                    // Words with no lowercase letters go to the
                                                    // selection and the rest go to the fixture. "Some
                                                    // Cup BIG HORSE" gives fixture "Some Cup". Only the
                                                    // fixture is used, because the selection is
                                                    // overwritten right after.
                                                    foreach (var word in words)
                                                    {
                                                        if (IsAllUpper(word))
                                                        {
                                                            selection += word + " ";
                                                        }

                                                        if (!IsAllUpper(word))
                                                        {
                                                            fixture += word + " ";
                                                        }
                                                    }

                                                    // If every word was upper case, the fixture falls
                                                    // back to the whole trimmed-off text.
                                                    fixture = string.IsNullOrWhiteSpace(fixture) ? temp : fixture.Trim();
                                                    selection = selection.Trim();
                                                    try
                                                    {
                                                        selection = leg.proposition.name;
                                                    }
                                                    catch
                                                    {
                                                        selection = leg.selection;
                                                    }
                                                }

                                                // The first leg's sport names the multi, and any leg
                                                // with a different sport string turns it into
                                                // "Multiple". The comparison uses the raw sport
                                                // before the NBA renaming below.
                                                if (string.IsNullOrEmpty(description))
                                                {
                                                    description = sport;
                                                }
                                                else if (description != sport)
                                                {
                                                    description = "Multiple";
                                                }

                                                if (selection.Contains("Includes"))
                                                {
                                                    selection = selection.Split(new string[] { "Includes" }, StringSplitOptions.None)[0];
                                                }

                                                selection = selection.Replace("WIN ", "").Replace("P1-2 ", "").Replace("PL 1-2 ", "").Replace("PLC 1-2 ", "").Replace("PLC 1,2,3 ", "");
                                                fixture = fixture.Replace("WIN ", "");

                                                sport = sport == "NBA" ? "Basketball" : sport;
                                                // A leg row leaves stake and P/L empty, puts the leg
                                                // price in the odds column, and repeats the multi's
                                                // result, promo flag and bet tail.
                                                legLines += Environment.NewLine + time + ",TAB," + sport + "," + league + "," + selection + "," + market + "," + fixture + ",," + legPaid.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.result + ",," + bet.details.isBonusBet + betTail;
                                            }
                                            var pl = 0d;
                                            var paid = 0d;
                                            try
                                            {
                                                // Uses the multi's first listed price. If the price
                                                // details are missing or unparseable, the catch
                                                // multiplies the legs' odds starting from 1, so 1.85
                                                // and 2.10 give 3.885. An empty price list gives 0.
                                                paid = bet.details.betPriceDetails.details.Select(price => Convert.ToDouble(price.value, CultureInfo.InvariantCulture)).FirstOrDefault();
                                            }
                                            catch
                                            {
                                                paid = bet.details.legs.Select(leg => Convert.ToDouble(leg.odds, CultureInfo.InvariantCulture)).Aggregate(1d, (x, y) => x * y);
                                            }
                                            if (paid < 0) paid = 0;

                                            // P/L is only worked out when both stake and price are
                                            // positive. Otherwise it stays 0 whatever the result.
                                            if (_stake > 0 && paid > 0)
                                            {
                                                if (bet.details.result == "lost")
                                                {
                                                    pl = -1 * _stake;
                                                }
                                                else if (bet.details.result == "won")
                                                {
                                                    // Returns minus stake. A $10 multi returning $38.85
                                                    // gives 28.85.
                                                    pl = bet.details.betReturnDetails.details.Select(stake => Convert.ToDouble(stake.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum() - _stake;
                                                }
                                                else
                                                {
                                                    pl = 0;
                                                }

                                                // A losing bonus bet shows 0 instead of minus the
                                                // stake.
                                                if (bet.details.isBonusBet && pl < 0) pl = 0;
                                            }

                                            description = description == "NBA" ? "Basketball" : description;
                                            // The multi row comes first with empty league,
                                            // selection and fixture, and its own leg rows follow
                                            // directly below it.
                                            betsCSV += Environment.NewLine + time + ",TAB," + description + ",,,Multi,," + _stake.ToString("0.00", CultureInfo.InvariantCulture) + "," + paid.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.result + "," + pl.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.isBonusBet + betTail;
                                            betsCSV += legLines;
                                        }
                                    }
                                    else
                                    {
                                        // A single's stake is the sum of its stake lines with
                                        // dollar signs removed, and its odds are the first listed
                                        // price.
                                        var stake = bet.details.betAmountDetails.details.Select(amount => Convert.ToDouble(amount.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum();
                                        var paid = 0d;

                                        if (!bet.transactionType.Equals("TOTE"))
                                        {
                                            paid = bet.details.betPriceDetails.details.Select(price => Convert.ToDouble(price.value, CultureInfo.InvariantCulture)).FirstOrDefault();
                                        }
                                        if (paid < 0) paid = 0;

                                        var sport = bet.details.legs[0].sportName;
                                        var league = string.Empty;
                                        var selection = string.Empty;
                                        var market = string.Empty;
                                        var fixture = string.Empty;

                                        // Tote bets skip event-name parsing. The venue, race
                                        // number and selection come straight from the bet details,
                                        // and the sport is forced to Horse Racing.
                                        if (bet.transactionType.Equals("TOTE"))
                                        {
                                            sport = "Horse Racing";
                                            fixture = bet.details.meetingVenue;
                                            market = "Win";
                                            if (!bet.details.type.Equals("Win"))
                                            {
                                                market = bet.details.type;
                                            }
                                            // A race number such as "R4" becomes "4". A missing
                                            // race number throws and the bet is skipped.
                                            league = bet.details.legs[0].raceNumber.Substring(1);
                                            // The selection is wrapped in double quotes so that
                                            // CSV readers keep a selection containing commas, such
                                            // as "1,2,3", in one column.
                                            selection = "\"" + bet.details.legs[0].selection + "\"";
                                        }
                                        else if (bet.details.legs[0].sportName.Equals("Horse Racing", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            try
                                            {
                                                fixture = bet.details.eventName.Substring(0, bet.details.eventName.LastIndexOf(" R")).Trim();
                                            }
                                            catch
                                            {
                                                fixture = bet.details.eventName.Split(new string[] { " R" }, StringSplitOptions.None)[0];
                                            }

                                            market = "Win";
                                            if (!bet.details.type.Equals("Win"))
                                            {
                                                market = bet.details.type;
                                            }

                                            try
                                            {
                                                // The first word after the last " R" becomes the
                                                // league, for example "R7". A name without " R"
                                                // leaves league empty.
                                                league = bet.details.eventName.Substring(bet.details.eventName.LastIndexOf(" R")).Trim().Split(' ')[0].Trim();
                                            }
                                            catch
                                            {
                                            }

                                            if (!string.IsNullOrEmpty(league) && !char.IsDigit(league.Last()))
                                            {
                                                league = string.Empty;
                                                // Unlike the win-and-place path, the whole event
                                                // name becomes the fixture, including any bracketed
                                                // text.
                                                fixture = bet.details.eventName;
                                            }

                                            selection = bet.details.legs[0].proposition.name;
                                        }
                                        else if (bet.details.eventName.Contains("-"))
                                        {
                                            // The first word containing a dash becomes the
                                            // fixture. The sport stays as the first leg's sport
                                            // name.
                                            foreach (var word in bet.details.eventName.Split(' '))
                                            {
                                                if (word.Contains("-"))
                                                {
                                                    fixture = word;
                                                    break;
                                                }
                                            }
                                            if (bet.details.eventName.Contains("Line") || bet.details.eventName.Contains("SprLne"))
                                            {
                                                market = "Line";
                                            }
                                            if (bet.details.eventName.Contains("GoalOvUn"))
                                            {
                                                market = "Over/Under";
                                            }
                                            if (bet.details.eventName.Contains("Hd to Hd") || bet.details.eventName.Contains("Hd2Hd") || bet.details.eventName.Contains("HeadHead"))
                                            {
                                                market = "Head to Head";
                                            }
                                            if (bet.details.eventName.Contains("Result"))
                                            {
                                                market = "Match";
                                            }
                                            // The bare "OU" test also matches any event name
                                            // containing those capitals, and the checks after it
                                            // can still overwrite the result.
                                            if (bet.details.eventName.Contains("ToPtOU") || bet.details.eventName.Contains("OvUn") || bet.details.eventName.Contains("OU"))
                                            {
                                                market = "Over/Under";
                                            }
                                            if (bet.details.eventName.Contains("QtrLn"))
                                            {
                                                market = "Quarter Line";
                                            }
                                            if (bet.details.eventName.Contains("TotPoint"))
                                            {
                                                market = "Total Points";
                                            }
                                            if (bet.details.eventName.Contains("Winners"))
                                            {
                                                market = "Winners";
                                            }
                                            if (bet.details.eventName.Contains("HeadHead"))
                                            {
                                                market = "Head to Head";
                                            }
                                            if (bet.details.eventName.Contains("DrNoBt"))
                                            {
                                                market = "Draw No Bet";
                                            }
                                            // Tennis-style set codes are checked last, so they win
                                            // over every earlier match.
                                            if (bet.details.eventName.Contains("SetScr") || bet.details.eventName.Contains("ToWinSet"))
                                            {
                                                market = "Set";
                                            }

                                            selection = bet.details.legs[0].proposition.name;

                                            if ((char.IsDigit(selection[0]) || selection[0] == '-' || selection[0] == '+') && !selection.Contains(" to "))
                                            {
                                                selection = selection.Substring(selection.IndexOf(' ') + 1);
                                            }
                                        }
                                        else if (bet.details.eventName.Contains(" All In Betting"))
                                        {
                                            // The fixture is the event name before " All In
                                            // Betting", with any "(All In)" suffix also removed.
                                            var eventTitle = bet.details.eventName.Split(new string[] { " All In Betting" }, StringSplitOptions.None)[0].Trim();
                                            market = "Win";
                                            if (!bet.details.type.Equals("Win"))
                                            {
                                                market = bet.details.type;
                                            }
                                            fixture = eventTitle.Split(new string[] { "(All In)" }, StringSplitOptions.None)[0].Trim();
                                            selection = bet.details.legs[0].proposition.name;
                                        }
                                        else if (bet.details.eventName.ToLower().Contains("winners"))
                                        {
                                            // The market is always Win here, regardless of bet
                                            // type. The fixture is the text before "@" cut at a
                                            // case-sensitive "Winners", so a lower-case "winners"
                                            // leaves the title whole.
                                            var eventTitle = bet.details.eventName.Split(new string[] { "@" }, StringSplitOptions.None)[0].Trim();
                                            market = "Win";
                                            fixture = eventTitle.Split(new string[] { "Winners" }, StringSplitOptions.None)[0].Trim();
                                            selection = bet.details.legs[0].proposition.name;
                                        }
                                        else
                                        {
                                            market = "Win";
                                            if (!bet.details.type.Equals("Win"))
                                            {
                                                market = bet.details.type;
                                            }

                                            // Same upper-case word sort as for multi legs. It only
                                            // shapes the fixture, because the selection is
                                            // replaced by the proposition name, or by the leg
                                            // selection if that throws.
                                            var temp = bet.details.eventName.Split(new string[] { "Deductions", " R" }, StringSplitOptions.None)[0];

                                            var words = temp.Split(' ');
                                            fixture = string.Empty;
                                            selection = string.Empty;
                                            foreach (var word in words)
                                            {
                                                if (IsAllUpper(word))
                                                {
                                                    selection += word + " ";
                                                }

                                                if (!IsAllUpper(word))
                                                {
                                                    fixture += word + " ";
                                                }
                                            }

                                            fixture = string.IsNullOrWhiteSpace(fixture) ? temp : fixture.Trim();
                                            selection = selection.Trim();
                                            try
                                            {
                                                selection = bet.details.legs[0].proposition.name;
                                            }
                                            catch
                                            {
                                                selection = bet.details.legs[0].selection;
                                            }
                                        }

                                        // Extra text from the selection goes into the Notes
                                        // column, the last column of the row.
                                        var moreInformaiton = string.Empty;
                                        if (selection.Contains("Includes"))
                                        {
                                            // "BIG HORSE Includes x" gives notes "Includes x" and
                                            // selection "BIG HORSE ".
                                            moreInformaiton = "Includes" + selection.Split(new string[] { "Includes" }, StringSplitOptions.None)[1];
                                            selection = selection.Split(new string[] { "Includes" }, StringSplitOptions.None)[0];
                                        }

                                        // Each check overwrites the last and replaces any Includes
                                        // note. The three-place marker is written with dashes so
                                        // it adds no commas to the CSV row.
                                        if (selection.Contains("P1-2")) moreInformaiton = "P1-2";
                                        if (selection.Contains("PL 1-2")) moreInformaiton = "PL 1-2";
                                        if (selection.Contains("PLC 1-2")) moreInformaiton = "PLC 1-2";
                                        if (selection.Contains("PLC 1,2,3")) moreInformaiton = "PLC 1-2-3";

                                        selection = selection.Replace("WIN ", "").Replace("P1-2 ", "").Replace("PL 1-2 ", "").Replace("PLC 1-2 ", "").Replace("PLC 1,2,3 ", "");
                                        fixture = fixture.Replace("WIN ", "");

                                        var pl = 0d;
                                        // Singles with a zero stake are left out of the CSV.
                                        if (stake > 0)
                                        {
                                            if (bet.details.result == "lost")
                                            {
                                                pl = -1 * stake;
                                            }
                                            else if (bet.details.result == "won")
                                            {
                                                pl = bet.details.betReturnDetails.details.Select(amount => Convert.ToDouble(amount.value.Replace("$", ""), CultureInfo.InvariantCulture)).Sum() - stake;
                                            }
                                            else
                                            {
                                                pl = 0;
                                            }

                                            if (bet.details.isBonusBet && pl < 0) pl = 0;
                                            sport = sport == "NBA" ? "Basketball" : sport;

                                            // The notes text is appended straight after the bet
                                            // tail's empty Notes slot, so it fills that column.
                                            betsCSV += Environment.NewLine + time + ",TAB," + sport + "," + league + "," + selection + "," + market + "," + fixture + "," + stake.ToString("0.00", CultureInfo.InvariantCulture) + "," + paid.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.result + "," + pl.ToString("0.00", CultureInfo.InvariantCulture) + "," + bet.details.isBonusBet + betTail + moreInformaiton;
                                        }
                                    }
                                }
                                else
                                {
                                    isDone = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        isDone = true;
                        // Paging stops here before any next link is read.
                        break; //We have finished once there is nothing again.
                    }

                    // A page whose links object is missing throws. The outer catch then ends
                    // paging in the same way as an empty next link.
                    if (string.IsNullOrEmpty(_bets._links.next))
                    {
                        isDone = true;
                        break; // We are done
                    }
                    // The next link is used as-is as the following request address.
                    nextPage = _bets._links.next;
                }
                catch (Exception e) when (!(e is WebException))
                {
                    // An unreadable page ends paging. Rows already added stay in the result. A
                    // failed request is thrown to the caller, so a partial export is not uploaded.
                    isDone = true;
                }
            }
            while (!isDone);

            return betsCSV;
        }

        /// <summary>
        /// Milliseconds from the Unix epoch to now in UTC. The epoch itself gives 0.
        /// </summary>
        private long GetEpochMilliSeconds()
        {
            return (long)DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// True when the word has no lowercase letter. Digits and punctuation are ignored, so "R3",
        /// "3" and "" are all true and "Cup" is false.
        /// </summary>
        private bool IsAllUpper(string input)
        {
            for (int i = 0; i < input.Length; i++)
            {
                if (Char.IsLetter(input[i]) && !Char.IsUpper(input[i]))
                    return false;
            }
            return true;
        }

    }
}
