/*
 * Builds a CSV trade log from a Sportsbet account, using an access token and a date range given to
 * the constructor. GenerateSportsBetCSVString drives the whole flow. It pages through transaction
 * history into TransactionList, reduces that to one row per bet, and fetches open bets into
 * PendingList. It then turns each bet's summary text and amount into one CSV line appended to
 * sportBetCSV. Every request retries up to three times and waits two seconds after a success. The
 * lists and the CSV text are instance state that each call adds to, so an instance is meant for
 * one generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavodor.Common.Sportsbet
{

    public class SportsBetApi
    {
        /// <summary>
        /// Sent as the User-Agent header on all three request types.
        /// </summary>
        private const string userAgent = "Mozilla/5.0 (Windows NT 6.3; Win64; x64; rv:73.0) Gecko/20100101 Firefox/73.0";
        private string startDate;
        private string endDate;
        public string token = string.Empty;
        /// <summary>
        /// Header row with 19 columns; each bet adds one line that fills all 19 in this order, with
        /// Sport, League and the last five left empty.
        /// </summary>
        private string sportBetCSV = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";

        /// <summary>
        /// Filled by the history methods in request order, then filtered and de-duplicated in place
        /// by GenerateSportsBetCSVString.
        /// </summary>
        public List<TransactionData> TransactionList = new List<TransactionData>();
        public List<BetList> PendingList = new List<BetList>();
        /// <summary>
        /// The dates are concatenated into the query string as given, so they must already be in
        /// the form the endpoint expects.
        /// </summary>
        public SportsBetApi(string token,string startDate,string endDate)
        {
            this.token = token;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        //Get First Account History
        public async Task<bool> GetSportbetFirstHistory()
        {
            // Up to three attempts; any exception counts as one failed attempt, and the third
            // failure is thrown to the caller.
            int j = 0;

            while (j < 3)
            {
                try
                {
                    // First page only: no lastId/lastTime cursor, newest transactions first, at
                    // most 50 rows.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.sportsbet.com.au/apigw/history/transactions?limit=50&filterType=ALL&dateType=CUSTOM&sortOrder=DESC&fromDate=" + startDate + "&toDate=" + endDate);
                    httpWebRequest.UserAgent = userAgent;
                    httpWebRequest.Headers.Add("accesstoken: " + token);
                    string str = string.Empty;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                            str = streamReader.ReadToEnd();
                    }
                    SportsbetApiBetHistoryResponse listData = JsonConvert.DeserializeObject<SportsbetApiBetHistoryResponse>(str);
                    TransactionList.AddRange(listData.transactionList);
                    // Pause between requests; later pages are only requested after this delay.
                    await Task.Delay(2000);
                    // A full page of 50 means more may follow, so the next page is requested with
                    // the last row's id and time as the cursor. The time is formatted and
                    // hand-escaped, e.g. 2020-03-05 14:07:09 becomes 2020%2d03%2d05+14%3a07%3a09.
                    // A page with fewer than 50 rows ends the chain.
                    if (listData.transactionList.Count == 50)
                        await GetSportbetHistory(listData.transactionList.LastOrDefault().transactionId.ToString(), ConvertTime.UnixTimeToDateTimeFromSportBet(listData.transactionList.LastOrDefault().time).ToString("yyyy-MM-dd+HH:mm:ss", CultureInfo.InvariantCulture).Replace("-", "%2d").Replace(":", "%3a"));
                }
                catch (Exception ex)
                {
                    // Any exception from the recursive page calls also lands here, so that attempt
                    // fetches the first page again and appends its rows a second time.
                    if (++j == 3)
                        throw;
                    continue;
                }
                break;
            }
            return true;
        }

        //Get Account History
        public async Task<bool> GetSportbetHistory(string LastItemId, string LastTime)
        {
            // Same retry rule as the first page; a retry resends the same cursor, and rows already
            // added by a page that failed after AddRange stay in TransactionList.
            int i = 0;
            while (i < 3)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.sportsbet.com.au/apigw/history/transactions?limit=50&filterType=ALL&dateType=CUSTOM&sortOrder=DESC&fromDate=" + startDate + "&toDate=" + endDate + "&lastId=" + LastItemId + "&lastTime=" + LastTime);
                    httpWebRequest.UserAgent = userAgent;
                    httpWebRequest.Headers.Add("accesstoken: " + token);
                    string str = string.Empty;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                            str = streamReader.ReadToEnd();
                    }
                    SportsbetApiBetHistoryResponse listData = JsonConvert.DeserializeObject<SportsbetApiBetHistoryResponse>(str);
                    TransactionList.AddRange(listData.transactionList);
                    await Task.Delay(2000);
                    if (listData.transactionList.Count == 50)
                        await GetSportbetHistory(listData.transactionList.LastOrDefault().transactionId.ToString(), ConvertTime.UnixTimeToDateTimeFromSportBet(listData.transactionList.LastOrDefault().time).ToString("yyyy-MM-dd+HH:mm:ss", CultureInfo.InvariantCulture).Replace("-", "%2d").Replace(":", "%3a"));
                }
                catch (Exception ex)
                {
                    if (++i == 3)
                        throw;
                    continue;
                }
                break;
            }
            return true;
        }

        //Generate SportsBet CSV File
        public async Task<string> GenerateSportsBetCSVString()
        {
            // Must run before the filtering below, which works on the rows it collects.
            await GetSportbetFirstHistory();

            // Unfiltered copy kept so the original Bet Stake row of each bet can still be found
            // after the filter removes deposits and other types.
            List<TransactionData> tempList = new List<TransactionData>(TransactionList);

            // Keeps only Bet Stake, Won, Win and Cashed Out rows.
            TransactionList.RemoveAll(x => x.type != "Bet Stake" && x.type != "Won" && x.type != "Win" && x.type != "Cashed Out");
            // GroupBy keeps groups in first-seen order, and the feed is newest first. The row kept
            // per bet is therefore its latest one: a settled bet keeps its Won or Cashed Out row,
            // an open bet its Bet Stake row.
            TransactionList = TransactionList.GroupBy(x => x.betId).Select(x => x.First()).ToList();

            // Pending ids are needed before the loop, which labels any bet found in PendingList as
            // Pending.
            await GetSportbetPendingList();

            foreach (var data in TransactionList)
            {
                // Any failure in one bet, such as a bad odds string or no Bet Stake row in
                // tempList, is swallowed, and that bet gets no CSV line.
                try
                {
                    List<string> summaryValues = new List<string>();
                    string selection = string.Empty;
                    string odds = "1";
                    string fixture = string.Empty;
                    string classDetail = string.Empty;
                    string result = string.Empty;
                    string promo = "false";
                    double stake = 0;

                    // Summary lines: fixture, then bet type, then "selection @ odds …". A leading
                    // line containing "Cancelled" is removed first, so the rest keep these
                    // positions.
                    List<string> summary = data.summary.Split(new string[] { "\n" }, StringSplitOptions.None).ToList();
                    bool isCancelled = false;
                    if (summary[0].Contains("Cancelled"))
                    {
                        summary.RemoveAt(0);
                        isCancelled = true;
                    }
                    if (summary.Count >= 3)
                    {
                        // E.g. "Team A @ 1.85 Win" gives the selection "Team A " and the odds
                        // "1.85", the first space-separated token after the @. If there is no @,
                        // the odds stay "1".
                        summaryValues = summary[2].Split(new string[] { "@" }, StringSplitOptions.None).ToList();
                        if (summaryValues.Count >= 2)
                        {
                            List<string> tempOdds = new List<string>();
                            // Commas are removed from text fields because the CSV has no quoting.
                            selection = summaryValues[0].Replace(",", "");
                            tempOdds = summaryValues[1].Trim().Split(new string[] { " " }, StringSplitOptions.None).ToList();
                            if (tempOdds.Count() >= 1)
                            {
                                odds = tempOdds[0];
                            }
                        }
                    }
                    if (summary.Count >= 1)
                    {
                        fixture = summary[0].Replace(",", "");
                    }
                    if (summary.Count >= 2)
                    {
                        classDetail = summary[1].Replace(",", "");
                    }
                    // Matched case-insensitively; multi bets get the bet type "Multi" whatever
                    // their second line says.
                    if (fixture.ToLower().StartsWith("multi"))
                    {
                        classDetail = "Multi";
                    }

                    double profit = 0;
                    // The branches are checked in order, so a cancelled bet is never marked
                    // Pending, and a pending bet is never treated as won or lost by its amount.
                    if (isCancelled)
                    {
                        result = "Cancelled";
                        stake = data.amount * -1;
                        profit = 0;
                    }
                    else if (PendingList.Where(x => x.betId == data.betId).Count() > 0)
                    {
                        // Profit stays 0 for open bets.
                        result = "Pending";
                        stake = data.amount * -1;
                    }
                    else if (data.type == "Cashed Out")
                    {
                        // Stake is taken from the original Bet Stake row, e.g. -10 gives 10; a
                        // cash-out of 14 then gives a profit of 4.
                        result = "Cash Out";
                        stake = tempList.First(x => x.betId == data.betId && x.type == "Bet Stake").amount * -1;
                        profit = data.amount - stake;
                    }
                    else if (data.amount > 0)
                    {
                        result = "Won";
                        // Stake is recovered from the return, e.g. 18.5 / 1.85 = 10, giving a
                        // profit of 8.5. With the default odds "1", stake equals the return and
                        // profit is 0.
                        stake = data.amount / Convert.ToDouble(odds, CultureInfo.InvariantCulture);
                        profit = data.amount - stake;
                    }
                    else if (data.amount < 0)
                    {
                        // A remaining negative row is an unsettled Bet Stake row not found in
                        // PendingList; it is reported as a loss of the full stake.
                        result = "Lost";
                        stake = data.amount * -1;
                        profit = data.amount;
                    }
                    else if (data.amount == 0)
                    {
                        // A zero-amount row is written as a lost promo bet with stake and profit
                        // both 0.
                        result = "Lost";
                        promo = "true";
                    }
                    // The reported date and time are when the stake was placed, not when the bet
                    // settled; First throws, and the bet is skipped, if no stake row exists.
                    data.time = tempList.First(x => x.betId == data.betId && x.type == "Bet Stake").time;
                    // Stake and P/L are rounded to 2 places, and all numbers and dates use the
                    // invariant culture so the CSV does not depend on the machine's locale.
                    sportBetCSV += Environment.NewLine + ConvertTime.UnixTimeToDateTimeFromSportBet(data.time).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "," + ConvertTime.UnixTimeToDateTimeFromSportBet(data.time).ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ",Sportsbet,,," + selection + "," + classDetail.Trim() + "," + fixture + "," + Math.Round(stake, 2).ToString(CultureInfo.InvariantCulture) + "," + odds + "," + result + "," + Math.Round(profit,2).ToString(CultureInfo.InvariantCulture) + "," + promo + "," + data.betId.ToString() + ",,,,,";
                }
                catch (Exception ex) { }
            }
            // The header plus one line per bet that parsed, in the newest-first order kept above.
            return sportBetCSV;
        }

        //Get Pending Bet List
        public async Task<bool> GetSportbetPendingList()
        {

            int i = 0;
            while (i < 3)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.sportsbet.com.au/apigw/history/bets?filterType=PENDING&limit=100&includeLegData=true&detailedCashout=true&includeForm=true&sortField=DATE&sortOrder=DESC");
                    httpWebRequest.UserAgent = userAgent;
                    httpWebRequest.Headers.Add("accesstoken: " + token);
                    string str = string.Empty;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                            str = streamReader.ReadToEnd();
                    }
                    SportsbetApiPendingResponse listData = JsonConvert.DeserializeObject<SportsbetApiPendingResponse>(str);
                    PendingList.AddRange(listData.betList);
                    await Task.Delay(2000);
                }
                catch (Exception ex)
                {
                    if (++i == 3)
                        throw;
                    continue;
                }
                break;
            }
            return true;
        }
    }

    /// <summary>
    /// JSON shape of one history page; a null transactionList makes the caller throw, which counts
    /// as a failed attempt.
    /// </summary>
    public class SportsbetApiBetHistoryResponse
    {
        public List<TransactionData> transactionList { get; set; }
    }

    /// <summary>
    /// One history row. The code reads type, betId, amount (negative for a stake), summary
    /// (newline-separated text) and time (passed to ConvertTime).
    /// </summary>
    public class TransactionData
    {
        public long transactionId { get; set; }
        public long betId { get; set; }
        public bool isSingle { get; set; }
        public bool isMultiple { get; set; }
        public bool isPool { get; set; }
        public long time { get; set; }
        public double amount { get; set; }
        public double balance { get; set; }
        public string type { get; set; }
        public string summary { get; set; }
        public string detailLink { get; set; }
        public bool isExotic { get; set; }
    }

    public class SportsbetApiPendingResponse
    {
        public List<BetList> betList { get; set; }
    }

    /// <summary>
    /// One leg of a pending bet; it is deserialized with BetList but not read by the CSV logic.
    /// </summary>
    public class Leg
    {
        public string result { get; set; }
        public string status { get; set; }
        public int classId { get; set; }
        public string className { get; set; }
        public string typeName { get; set; }
        public int eventId { get; set; }
        public int meetingId { get; set; }
        public string country { get; set; }
        public string eventName { get; set; }
        public string eventStatus { get; set; }
        public string teamNameA { get; set; }
        public string teamNameB { get; set; }
        public int marketId { get; set; }
        public string marketName { get; set; }
        public string marketStatus { get; set; }
        public bool isMysteryBet { get; set; }
        public bool powerPlayUsed { get; set; }
        public int outcomeId { get; set; }
        public string outcomeName { get; set; }
        public string outcomeStatus { get; set; }
        public string displayed { get; set; }
        public bool hasBIRStarted { get; set; }
        public bool marketBIR { get; set; }
        public bool hasBIR { get; set; }
        public string priceDesc { get; set; }
        public int startTime { get; set; }
        public double priceTaken { get; set; }
        public double currentPrice { get; set; }
        public string legType { get; set; }
        public string priceType { get; set; }
        public string summary { get; set; }
        public string handicap { get; set; }
    }

    /// <summary>
    /// One open bet from the pending endpoint; only betId is used, to mark bets as Pending.
    /// </summary>
    public class BetList
    {
        public long betId { get; set; }
        public bool isSingle { get; set; }
        public bool isMultiple { get; set; }
        public bool isPool { get; set; }
        public int placedAt { get; set; }
        public int startTime { get; set; }
        public string result { get; set; }
        public string price { get; set; }
        public string betType { get; set; }
        public string receipt { get; set; }
        public double stake { get; set; }
        public double freeBetRedeemed { get; set; }
        public double winnings { get; set; }
        public double potentialWinnings { get; set; }
        public double refund { get; set; }
        public string summary { get; set; }
        public string detailLink { get; set; }
        public bool cashoutAvail { get; set; }
        public bool cashoutAvailCurrent { get; set; }
        public double cashoutAmount { get; set; }
        public bool cashoutPhoneOnly { get; set; }
        public bool isExotic { get; set; }
        public List<Leg> legs { get; set; }
    }

    /// <summary>
    /// Token response shape with access and refresh tokens and their lifetimes.
    /// </summary>
    public class SportsbetApiTokenResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public int refresh_expires_in { get; set; }
        public string refresh_token { get; set; }
        public string session_state { get; set; }
        public string scope { get; set; }
    }

    /// <summary>
    /// Nested storage shape where the access token sits at ui.user.session.accessToken.
    /// </summary>
    public class SportsbetStorage
    {
        public Ui ui { get; set; }
    }

    public class Ui
    {
        public User user { get; set; }
    }

    public class User
    {
        public string rememberedUsername { get; set; }
        public Session session { get; set; }
    }

    public class Session
    {
        public string accessToken { get; set; }
    }
}
