// Stand-in for Betfair's login (identitysso.betfair.com), with the verification code step for the
// accounts that have one, and for the exchange's activity pages (myactivity.betfair.com): profit and
// loss by sport, market and bet, and the open bets. A market's profit and loss and commission are
// worked out from its bets in the data file. A page of markets holds at most the data file's
// marketsPageSize, however many are asked for.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class BetfairServer
    {
        const string Login = "/identitysso.betfair.com";
        const string Activity = "/myactivity.betfair.com/activity/exchange";
        const string VerificationPage = "https://identitysso.betfair.com/view/login-verificationcode";

        class Account
        {
            public string username;
            public string password;
            public string code;
            public List<Market> markets;
            public List<OpenBet> openBets;
        }

        class Market
        {
            public string marketId;
            public string sportId;
            public string sportName;
            public string marketName;
            public string eventDesc;
            public double commissionRate;
            public List<Bet> bets;

            public DateTime Settled => bets.Max(b => StandInServers.Day(b.placed));
            public double Gross => Math.Round(bets.Sum(b => b.ProfitAndLoss), 2);
            public double Commission => Gross > 0 ? Math.Round(Gross * commissionRate, 2) : 0;
        }

        class Bet
        {
            public string selection;
            public string side;
            public double odds;
            public double stake;
            public string placed;
            /// <summary>
            /// Whether the bet won: for a lay bet, the selection lost.
            /// </summary>
            public bool won;

            public double ProfitAndLoss => Math.Round(side == "BACK" ? (won ? stake * (odds - 1) : -stake) : (won ? stake : -stake * (odds - 1)), 2);
        }

        class OpenBet
        {
            public string betId;
            public string sport;
            public string marketId;
            public string marketName;
            public string eventDescription;
            public string selectionName;
            public string side;
            public double odds;
            public double stake;
            public string placed;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var marketsPageSize = (int?)data["marketsPageSize"] ?? 500;
            var pendingLogins = new ConcurrentDictionary<string, Account>();
            var sessions = new ConcurrentDictionary<string, Account>();

            IResult SignedIn(HttpResponse response, Account account)
            {
                var ssoid = StandInServers.NewToken();
                sessions[ssoid] = account;
                StandInServers.SetCookie(response, "ssoid", ssoid);
                return Results.Content("<html><body>Logged in</body></html>", "text/html");
            }

            IResult ToVerificationPage(HttpResponse response, string loginId)
            {
                StandInServers.SetCookie(response, "loginStep", loginId);
                return Results.Redirect(VerificationPage + "?product=mobilesportsbooksite");
            }

            Account AccountOf(HttpRequest request) =>
                request.Cookies.TryGetValue("ssoid", out var ssoid) && sessions.TryGetValue(ssoid, out var account) ? account : null;

            app.MapPost(Login + "/api/login", (HttpRequest request, HttpResponse response, string username, string password) =>
            {
                StandInServers.SetCookie(response, "vid", StandInServers.NewToken());
                var account = accounts.FirstOrDefault(a => a.username == username && a.password == password);
                if (account == null)
                    return Results.Content("<html><body>Incorrect username or password</body></html>", "text/html");
                if (account.code == null)
                    return SignedIn(response, account);

                var loginId = StandInServers.NewToken();
                pendingLogins[loginId] = account;
                return ToVerificationPage(response, loginId);
            });

            app.MapGet(Login + "/view/login-verificationcode", (HttpResponse response) =>
            {
                StandInServers.SetCookie(response, "xsrftoken", StandInServers.NewToken());
                return Results.Content("<html><body><form method=\"post\" action=\"/api/finalizeLogin\"><input name=\"code\" /></form></body></html>", "text/html");
            });

            app.MapPost(Login + "/api/finalizeLogin", async (HttpRequest request, HttpResponse response) =>
            {
                var form = await request.ReadFormAsync();
                if (!request.Cookies.TryGetValue("loginStep", out var loginId) || !pendingLogins.TryGetValue(loginId, out var account))
                    return Results.Redirect("https://identitysso.betfair.com/view/login");
                if (form["code"] != account.code)
                    return ToVerificationPage(response, loginId);

                pendingLogins.TryRemove(loginId, out _);
                return SignedIn(response, account);
            });

            app.MapPost(Activity + "/bettingPandl/sports", async (HttpRequest request) =>
            {
                var account = AccountOf(request);
                if (account == null)
                    return Results.StatusCode(401);
                var markets = InRange(account, JObject.Parse(await StandInServers.ReadBody(request)));
                return StandInServers.Json(new
                {
                    sports = markets.GroupBy(m => m.sportId).Select(g => new { eventTypeId = g.Key, eventTypeName = g.First().sportName })
                });
            });

            app.MapPost(Activity + "/bettingPandl/markets", async (HttpRequest request) =>
            {
                var account = AccountOf(request);
                if (account == null)
                    return Results.StatusCode(401);
                var query = JObject.Parse(await StandInServers.ReadBody(request));
                var markets = InRange(account, query).Where(m => m.sportId == (string)query["eventTypeId"])
                    .Skip((int)query["fromRecord"]).Take(Math.Min((int)query["pageSize"], marketsPageSize));
                return StandInServers.Json(new
                {
                    markets = markets.Select(m => new { m.marketId, m.marketName, profitAndLoss = Math.Round(m.Gross - m.Commission, 2), commission = m.Commission })
                });
            });

            app.MapPost(Activity + "/bettingPandl/averageOdds", async (HttpRequest request) =>
            {
                var account = AccountOf(request);
                if (account == null)
                    return Results.StatusCode(401);
                var query = JObject.Parse(await StandInServers.ReadBody(request));
                var market = account.markets.First(m => m.marketId == (string)query["marketId"]);
                return StandInServers.Json(new
                {
                    market.marketId,
                    market.marketName,
                    market.eventDesc,
                    selections = market.bets.GroupBy(b => b.selection).Select(g => new
                    {
                        selectionName = g.Key,
                        averageOdds = g.Select(b => new
                        {
                            oddsAmount = b.odds.ToString(CultureInfo.InvariantCulture),
                            b.stake,
                            betType = b.side,
                            placedDate = PlacedDate(b.placed),
                            profitAndLoss = b.ProfitAndLoss
                        })
                    })
                });
            });

            app.MapGet(Activity + "/open", (HttpRequest request) =>
            {
                var account = AccountOf(request);
                if (account == null)
                    return Results.StatusCode(401);
                return StandInServers.Json(new
                {
                    bets = account.openBets.Select(b => new
                    {
                        b.betId,
                        placedDate = PlacedDate(b.placed),
                        b.side,
                        marketLink = "https://www.betfair.com.au/exchange/" + b.sport + "/market/" + b.marketId,
                        b.marketName,
                        b.eventDescription,
                        b.selectionName,
                        stake = b.stake.ToString("0.00", CultureInfo.InvariantCulture),
                        odds = b.odds.ToString(CultureInfo.InvariantCulture)
                    })
                });
            });
        }

        /// <summary>
        /// The markets settled between the query's startDate and endDate (yyyy-MM-ddTHH:mm).
        /// </summary>
        static IEnumerable<Market> InRange(Account account, JObject query)
        {
            var from = DateTime.ParseExact((string)query["startDate"], "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
            var to = DateTime.ParseExact((string)query["endDate"], "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
            return account.markets.Where(m => m.Settled >= from && m.Settled <= to).OrderByDescending(m => m.Settled);
        }

        static string PlacedDate(string placed) => StandInServers.Day(placed).ToString("dd-MMM-yy HH:mm", CultureInfo.InvariantCulture);
    }
}
