/*
 * Fetches settled bets from a remote betting API over HTTPS with Basic authentication and turns
 * them into CSV text with one row per straight bet, per parlay and per parlay leg. PinnacleApi
 * keeps the credentials and a date range given to its constructor. LoadSports fills the sport list
 * that the row builder reads for sport names, so it has to be called and succeed first.
 * GetAllSettledBets fetches bets in windows of up to 30 days, following paging inside each window,
 * calls LoadLeagues once per sport id found to fill a league cache, and then builds the rows. The
 * remaining classes are the JSON shapes that Json.NET fills from the replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Quavodor.Common.Pinnacle
{
    public class PinnacleApi
    {
        /// <summary>
        /// Every request rebuilds its Authorization header from these two fields.
        /// </summary>
        string username;
        string password;
        /// <summary>
        /// GetAllSettledBets moves startDate forward to endDate as it works, so a second call on
        /// the same instance makes no request and returns only the header line.
        /// </summary>
        DateTime startDate;
        DateTime endDate;
        PinnacleSports sports;
        /// <summary>
        /// League lists cached by sport id. LoadLeagues fills it, and the row builder reads it to
        /// turn a league id into a name.
        /// </summary>
        Dictionary<int, PinnacleLeagues> leaguesList = new Dictionary<int, PinnacleLeagues>();

        public PinnacleApi(string username, string password, DateTime startDate, DateTime endDate)
        {
            this.username = username;
            this.password = password;
            this.startDate = startDate;
            this.endDate = endDate;
        }

        /// <summary>
        /// Returns true only when the request succeeds and the body deserializes. Any exception,
        /// including the WebException thrown for an HTTP error status, makes it return false and
        /// leaves sports as it was.
        /// </summary>
        public async Task<bool> LoadSports()
        {
            try
            {

                HttpWebRequest req = await Task.Run(() => WebRequest.Create("https://api.pinnacle.com/v2/sports") as HttpWebRequest);
                // Basic credentials are the Base64 of the UTF-8 bytes of "username:password". For
                // example, "u:p" becomes "dTpw".
                string svcCredentials = Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(username + ":" + password));

                string autho = "Basic " + svcCredentials;
                req.Headers.Add("Authorization", autho);
                req.Method = "GET";
                req.Accept = "application/json";
                req.ContentType = "application/json; charset=utf-8";
                // With keep-alive off and HTTP/1.0, each request opens its own connection instead
                // of reusing one.
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version10;


                string result;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)await req.GetResponseAsync())
                {
                    result = PinnacleApi.GetResponseString(httpWebResponse);
                }


                sports = JsonConvert.DeserializeObject<PinnacleSports>(result);
                return true;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    using (var reader = new StreamReader(wex.Response.GetResponseStream()))
                        reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Failures are swallowed, so a sport whose leagues can't be loaded gets no cache entry,
        /// and its rows later show an empty League column.
        /// </summary>
        public async Task LoadLeagues(int sportId)
        {
            try
            {

                HttpWebRequest req = await Task.Run(() => WebRequest.Create("https://api.pinnacle.com/v2/leagues?sportid=" + sportId.ToString()) as HttpWebRequest);
                string svcCredentials = Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(username + ":" + password));

                string autho = "Basic " + svcCredentials;
                req.Headers.Add("Authorization", autho);
                req.Method = "GET";
                req.Accept = "application/json";
                req.ContentType = "application/json; charset=utf-8";
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version10;


                string result;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)await req.GetResponseAsync())
                {
                    result = PinnacleApi.GetResponseString(httpWebResponse);
                }


                var leagues = JsonConvert.DeserializeObject<PinnacleLeagues>(result);
                // Dictionary.Add throws for a sport id that is already cached. The catch below
                // absorbs it, so the first list loaded for a sport is kept.
                leaguesList.Add(sportId, leagues);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns the CSV text: a header line, then every straight bet, then each parlay followed
        /// by its legs. It throws if any window of the date range fails to load, but errors while
        /// building rows only drop rows.
        /// </summary>
        public async Task<string> GetAllSettledBets()
        {
            // The header names 19 columns, and every row below writes exactly 19 fields so its
            // values line up under these names.
            var resultData = "Date,Time,Bookmaker,Sport,League,Selection,Bet type,Fixture/Event,Stake,Odds,Result,P/L,Promo bet,Betid,Tipster,Live bet,Lay bet,Commision %,Notes";

            var straightBets = new List<StraightBet>();
            var parlayBets = new List<ParlayBet>();
            // The first record asked for in the current window: 0, or past it while the window
            // has more bets than one reply holds.
            int fromRecord = 0;

            while (startDate < endDate)
            {
                // Each window ends 30 days after its start or at endDate, whichever comes first.
                // For 1 Jan to 15 Mar in a non-leap year, the windows are 1 Jan–31 Jan, 31 Jan–2
                // Mar and 2 Mar–15 Mar.
                DateTime tempEndDate = endDate <= startDate.AddDays(30) ? endDate : startDate.AddDays(30);

                try
                {
                    // Both dates are cut to local midnight and sent in UTC, so any time of day on
                    // startDate or endDate is dropped and each window covers whole local days.
                    HttpWebRequest req = await Task.Run(() => WebRequest.Create("https://api.pinnacle.com/v3/bets?betlist=SETTLED&fromDate=" + startDate.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z&toDate=" + tempEndDate.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z&fromRecord=" + fromRecord) as HttpWebRequest);
                    string svcCredentials = Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(username + ":" + password));

                    string autho = "Basic " + svcCredentials;
                    req.Headers.Add("Authorization", autho);
                    req.Method = "GET";
                    req.Accept = "application/json";
                    req.ContentType = "application/json; charset=utf-8";
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10;


                    string result;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)await req.GetResponseAsync())
                    {
                        result = PinnacleApi.GetResponseString(httpWebResponse);
                    }

                    var settledBets = JsonConvert.DeserializeObject<PinnacleSettledBets>(result);


                    // A reply may omit either list or return it empty, so each list is checked
                    // before being appended.
                    if (settledBets.straightBets != null && settledBets.straightBets.Count > 0)
                    {
                        straightBets.AddRange(settledBets.straightBets);
                    }
                    if (settledBets.parlayBets != null && settledBets.parlayBets.Count > 0)
                    {
                        parlayBets.AddRange(settledBets.parlayBets);
                    }
                    // When more bets are available, the same window is asked again from the
                    // record after the last one received.
                    fromRecord = settledBets.moreAvailable ? settledBets.toRecord + 1 : 0;
                }
                catch (Exception e)
                {
                    // A window that can't be read fails the whole load, so no bets go missing
                    // unseen.
                    throw;
                }
                // Every request waits 7 seconds. A long range therefore takes about 7 seconds per
                // 30 days, for example about 91 seconds for a year (13 windows), and more when a
                // window needs several replies.
                await Task.Delay(7000);
                // The window moves on only after its last page. For example, a reply with
                // moreAvailable and toRecord 999 sets fromRecord to 1000, so the next pass
                // requests the same window again. A final page resets fromRecord to 0 and the
                // start moves to tempEndDate.
                if (fromRecord == 0)
                    startDate = tempEndDate;
            }

            try
            {
                // Sport lookups and all straight-bet rows only happen when at least one bet of
                // either kind exists, so parlay legs find their leagues too.
                if (straightBets.Count > 0 || parlayBets.Count > 0)
                {
                    if (parlayBets == null || parlayBets.Count == 0)
                    {
                        parlayBets = new List<ParlayBet>();
                    }

                    // Sport ids come from straight bets and from every parlay leg, with duplicates
                    // removed. For example, straight bets in sports 29 and 4 plus a leg in sport 4
                    // give two league requests, for 29 and 4.
                    var sportsIds = straightBets.Select(bet => bet.sportId).Concat(parlayBets.SelectMany(bet => bet.legs).Select(leg => leg.sportId)).Distinct().ToList();
                    foreach (var id in sportsIds)
                    {
                        await LoadLeagues(id);
                    }

                    foreach (var bet in straightBets)
                    {
                        // An unknown sport id, or a sports list that was never loaded, throws on
                        // the name lookup, and the catch below drops that bet's row entirely. The
                        // output can therefore have fewer rows than bets.
                        try
                        {
                            //Find sport
                            string sport = sports.sports.Where(s => s.id == bet.sportId).FirstOrDefault().name;
                            // An unknown league id throws inside the inner try and leaves League
                            // empty, so the row is still written.
                            string league = string.Empty;
                            try
                            {
                                league = leaguesList.ContainsKey(bet.sportId) ? leaguesList[bet.sportId].leagues.Where(l => l.id == bet.leagueId).FirstOrDefault().name : string.Empty;
                            }
                            catch { }
                            // A missing win/loss amount is written to the P/L column as 0.
                            double straightWinLoss = bet.winLoss == null ? 0 : bet.winLoss.Value;
                            var selection = string.Empty;
                            // SPREAD and TOTAL_POINTS add the handicap to the selection. For
                            // example, team "A" with handicap -1.5 gives "A -1.5", and a totals
                            // side "X" with 210.5 gives "X 210.5". Any other bet type shows only
                            // the team name.
                            if (bet.betType == "SPREAD")
                            {
                                selection = bet.teamName + " " + bet.handicap.ToString(CultureInfo.InvariantCulture);
                            }
                            else if (bet.betType == "TOTAL_POINTS")
                            {
                                selection = bet.side + " " + bet.handicap.ToString(CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                selection = bet.teamName;
                            }
                            // Fields are joined with commas but never quoted, so commas are
                            // stripped from the team, league and sport names. Dates and numbers use
                            // the invariant culture's formatting after conversion to local time.
                            resultData += Environment.NewLine + bet.placedAt.ToLocalTime().ToString("d/M/yyyy", CultureInfo.InvariantCulture) + "," + bet.placedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ",Pinnacle," + sport?.Replace(",", "") + "," + league?.Replace(",", "") + "," + selection?.Replace(",", "") + "," + bet.betType + "," + bet.team1?.Replace(",", "") + " v " + bet.team2?.Replace(",", "") + "," + bet.risk.ToString(CultureInfo.InvariantCulture) + "," + bet.price.ToString(CultureInfo.InvariantCulture) + "," + bet.betStatus;
                            // The remaining columns are P/L, then an empty Promo bet, Betid, an
                            // empty Tipster, Live bet as "True" or "False", empty Lay bet and
                            // Commision %, and the event id in the Notes column.
                            resultData += "," + straightWinLoss.ToString(CultureInfo.InvariantCulture) + ",," + bet.betId.ToString() + ",," + bet.isLive.ToString() + ",,," + bet.eventId.ToString();
                        }
                        catch (Exception e)
                        {
                        }
                    }

                }

                // The sport lookup for a parlay sits outside any per-bet try. If the sports list
                // is missing, the outer catch ends the whole parlay section and the text built so
                // far is returned.
                if (parlayBets != null && parlayBets.Count > 0)
                {
                    foreach (var bet in parlayBets)
                    {
                        // A parlay whose legs all share one sport is labelled with that sport's
                        // name, or left empty when the sport is unknown. Legs from two or more
                        // sports, or no legs at all, are labelled "Multiple".
                        var sport = bet.legs.Select(leg => leg.sportId).Distinct().Count() == 1 ? sports.sports.Where(s => s.id == bet.legs[0].sportId).FirstOrDefault()?.name : "Multiple";
                        // The parlay row fills Bet type with "Multi" and leaves League, Selection
                        // and Fixture/Event empty. It carries the whole parlay's stake and odds.
                        resultData += Environment.NewLine + bet.placedAt.ToLocalTime().ToString("d/M/yyyy", CultureInfo.InvariantCulture) + "," + bet.placedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ",Pinnacle," + sport?.Replace(",", "") + ",,,Multi,," + bet.risk.ToString(CultureInfo.InvariantCulture) + "," + bet.price.ToString(CultureInfo.InvariantCulture) + "," + bet.betStatus;
                        // Live bet is always written as "FALSE" for a parlay, and its Notes column
                        // is left empty.
                        resultData += "," + bet.winLoss.ToString(CultureInfo.InvariantCulture) + ",," + bet.betId.ToString() + ",,FALSE,,,";
                        // Leg rows repeat the parlay's placement time and bet id, so they can be
                        // grouped under it.
                        foreach (var leg in bet.legs)
                        {
                            try
                            {
                                //Find sport
                                string legSport = sports.sports.Where(s => s.id == leg.sportId).FirstOrDefault().name;
                                string league = string.Empty;
                                try
                                {
                                    league = leaguesList.ContainsKey(leg.sportId) ? leaguesList[leg.sportId].leagues.Where(l => l.id == leg.leagueId).FirstOrDefault().name : string.Empty;
                                }
                                catch { }

                                var selection = string.Empty;
                                if (leg.legBetType == "SPREAD")
                                {
                                    // Leg.handicap is an object, and Convert.ToString turns a null
                                    // handicap into empty text, giving a selection like "A " with
                                    // a trailing space.
                                    selection = leg.teamName + " " + Convert.ToString(leg.handicap, CultureInfo.InvariantCulture);
                                }
                                else if (leg.legBetType == "TOTAL_POINTS")
                                {
                                    selection = leg.side?.ToString() + " " + Convert.ToString(leg.handicap, CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    selection = leg.teamName;
                                }
                                // Leg rows leave the Stake column empty and give the leg's own
                                // odds and status. The stake appears only on the parlay row.
                                resultData += Environment.NewLine + bet.placedAt.ToLocalTime().ToString("d/M/yyyy", CultureInfo.InvariantCulture) + "," + bet.placedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ",Pinnacle," + legSport?.Replace(",", "") + "," + league?.Replace(",", "") + "," + selection?.Replace(",", "") + "," + leg.legBetType + "," + leg.team1?.Replace(",", "") + " v " + leg.team2?.Replace(",", "") + ",," + leg.price.ToString(CultureInfo.InvariantCulture) + "," + leg.legBetStatus;
                                // P/L is also left empty on legs, so the parlay's stake and result
                                // appear only once in the CSV.
                                resultData += ",,," + bet.betId.ToString() + ",,FALSE,,," + leg.eventId.ToString();
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
            }
            catch
            {

            }

            return resultData;
        }

        /// <summary>
        /// Reads the whole response body as UTF-8 text. The caller disposes the response after this
        /// returns.
        /// </summary>
        private static string GetResponseString(HttpWebResponse httpWebResponse)
        {
            using (Stream responseStream = httpWebResponse.GetResponseStream())
            {

                if (responseStream != null)
                {
                    return new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
                }

                // This fixed text is not JSON, so the caller's deserialize step throws, and the
                // call ends up in that caller's catch.
                return "Unknown failure!";
            }
        }
    }

    /// <summary>
    /// One league entry from the leagues reply. Only id and name are used, to label bets by
    /// leagueId.
    /// </summary>
    public class League
    {
        public int id { get; set; }
        public string name { get; set; }
        public string homeTeamType { get; set; }
        public bool hasOfferings { get; set; }
        public string container { get; set; }
        public bool allowRoundRobins { get; set; }
        public int leagueSpecialsCount { get; set; }
        public int eventSpecialsCount { get; set; }
        public int eventCount { get; set; }
    }

    /// <summary>
    /// Wrapper for the leagues reply, cached per sport id in leaguesList.
    /// </summary>
    public class PinnacleLeagues
    {
        public List<League> leagues { get; set; }
    }

    /// <summary>
    /// One single-selection bet from the settled-bets reply. Json.NET matches these names to the
    /// JSON properties, and a winLoss that is absent or null stays null.
    /// </summary>
    public class StraightBet
    {
        public int betId { get; set; }
        public int wagerNumber { get; set; }
        public DateTime placedAt { get; set; }
        public DateTime settledAt { get; set; }
        public string betStatus { get; set; }
        public string betType { get; set; }
        public double win { get; set; }
        public double risk { get; set; }
        public string oddsFormat { get; set; }
        public int updateSequence { get; set; }
        public int sportId { get; set; }
        public int leagueId { get; set; }
        public int eventId { get; set; }
        public double handicap { get; set; }
        public double price { get; set; }
        public string side { get; set; }
        public string team1 { get; set; }
        public string team2 { get; set; }
        public int periodNumber { get; set; }
        public bool isLive { get; set; }
        public DateTime eventStartTime { get; set; }
        public double? winLoss { get; set; }
        public string teamName { get; set; }
        public string pitcher1 { get; set; }
        public string pitcher2 { get; set; }
        public bool? pitcher1MustStart { get; set; }
        public bool? pitcher2MustStart { get; set; }
    }

    public class SpecialBet
    {
        public int betId { get; set; }
        public int wagerNumber { get; set; }
        public DateTime placedAt { get; set; }
        public DateTime settledAt { get; set; }
        public string betStatus { get; set; }
        public string betType { get; set; }
        public double win { get; set; }
        public double risk { get; set; }
        public double winLoss { get; set; }
        public string oddsFormat { get; set; }
        public int updateSequence { get; set; }
        public int specialId { get; set; }
        public string specialName { get; set; }
        public int contestantId { get; set; }
        public string contestantName { get; set; }
        public double price { get; set; }
        public string isLive { get; set; }
        public DateTime eventStartTime { get; set; }
    }

    /// <summary>
    /// One selection inside a parlay. Members typed as object take whatever JSON value arrives,
    /// including null, without conversion.
    /// </summary>
    public class Leg
    {
        public object pitcher1MustStart { get; set; }
        public object pitcher2MustStart { get; set; }
        public int sportId { get; set; }
        public string legBetType { get; set; }
        public string legBetStatus { get; set; }
        public int leagueId { get; set; }
        public int eventId { get; set; }
        public DateTime eventStartTime { get; set; }
        public object handicap { get; set; }
        public double price { get; set; }
        public string teamName { get; set; }
        public object side { get; set; }
        public object pitcher1 { get; set; }
        public object pitcher2 { get; set; }
        public string team1 { get; set; }
        public string team2 { get; set; }
        public int periodNumber { get; set; }
        public object cancellationReason { get; set; }
    }

    /// <summary>
    /// A multi-leg bet. Its legs are each written as their own CSV row after the parlay's row.
    /// </summary>
    public class ParlayBet
    {
        public int betId { get; set; }
        public int wagerNumber { get; set; }
        public DateTime placedAt { get; set; }
        public DateTime settledAt { get; set; }
        public string betStatus { get; set; }
        public string betType { get; set; }
        public double win { get; set; }
        public double risk { get; set; }
        public double winLoss { get; set; }
        public string oddsFormat { get; set; }
        public int updateSequence { get; set; }
        public List<Leg> legs { get; set; }
        public double price { get; set; }
        public object finalPrice { get; set; }
    }

    /// <summary>
    /// One page of the settled-bets reply. moreAvailable and toRecord decide whether the same date
    /// window is requested again and from which record.
    /// </summary>
    public class PinnacleSettledBets
    {
        public bool moreAvailable { get; set; }
        public int pageSize { get; set; }
        public int fromRecord { get; set; }
        public int toRecord { get; set; }
        public List<StraightBet> straightBets { get; set; }
        public List<SpecialBet> specialBets { get; set; }
        public List<ParlayBet> parlayBets { get; set; }
    }

    /// <summary>
    /// One sport from the sports reply. Its id is matched against bet and leg sportId, and its name
    /// fills the Sport column.
    /// </summary>
    public class Sport
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool hasOfferings { get; set; }
        public int leagueSpecialsCount { get; set; }
        public int eventSpecialsCount { get; set; }
        public int eventCount { get; set; }

    }

    /// <summary>
    /// Wrapper for the sports reply, set by LoadSports.
    /// </summary>
    public class PinnacleSports
    {
        public List<Sport> sports { get; set; }
    }

}
