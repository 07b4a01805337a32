// Stand-in for Sportsbet (www.sportsbet.com.au): the website's login, which sets the isloggedin
// cookie and, by a page script, the access token in localStorage; and the history API, which
// answers the account's transactions and pending bets for that token. The transactions are made
// from the data file's bets: a Bet Stake when placed, then Won, Cashed Out or Cancelled.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class SportsbetServer
    {
        const string Host = "/www.sportsbet.com.au";

        class Account
        {
            public string username;
            public string password;
            public List<Bet> bets;
        }

        class Bet
        {
            public long betId;
            public string placed;
            public string settled;
            public double stake;
            public double payout;
            /// <summary>
            /// won, lost, cashedOut, cancelled or pending.
            /// </summary>
            public string outcome;
            /// <summary>
            /// Fixture, bet class and "selection @ odds", one to a line.
            /// </summary>
            public string summary;

            public double Odds => double.Parse(summary.Split('\n')[2].Split('@')[1].Trim(), CultureInfo.InvariantCulture);
        }

        class Transaction
        {
            public long transactionId;
            public long betId;
            public bool isSingle;
            public bool isMultiple;
            [JsonIgnore]
            public DateTime placedTime;
            public long time;
            public double amount;
            public string type;
            public string summary;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var tokens = new ConcurrentDictionary<string, Account>();

            app.MapGet(Host + "/", () => Page("Sportsbet",
                "<a data-automation-id=\"header-login-touchable\" href=\"/login\">Log In</a><p>Bet on racing and sports.</p>"));

            app.MapGet(Host + "/login", () => LoginForm(null));

            app.MapPost(Host + "/login", async (HttpRequest request, HttpResponse response) =>
            {
                var form = await request.ReadFormAsync();
                var account = accounts.FirstOrDefault(a => a.username == form["username"] && a.password == form["password"]);
                if (account == null)
                    return LoginForm("Incorrect username or password");

                var token = StandInServers.NewToken();
                tokens[token] = account;
                StandInServers.SetCookie(response, "isloggedin", "true");
                var storage = new JObject(new JProperty("ui", new JObject(new JProperty("user", new JObject(
                    new JProperty("rememberedUsername", account.username),
                    new JProperty("session", new JObject(new JProperty("accessToken", token), new JProperty("refreshToken", StandInServers.NewToken()))))))));
                return Page("Sportsbet - My Account", "<p>Logged in as " + WebUtility.HtmlEncode(account.username) + "</p>" +
                    "<script>localStorage.setItem(\"redux-localstorage\", " + JsonConvert.ToString(storage.ToString(Formatting.None)) + ");</script>");
            });

            app.MapGet(Host + "/apigw/history/transactions", (HttpRequest request, int limit, string fromDate, string toDate, long? lastId, string lastTime) =>
            {
                if (!tokens.TryGetValue(request.Headers["accesstoken"].ToString(), out var account))
                    return StandInServers.Json(new { error = "Unauthorized" }, 401);

                var from = DateTime.ParseExact(fromDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                var to = DateTime.ParseExact(toDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                IEnumerable<Transaction> transactions = Transactions(account)
                    .Where(t => t.placedTime.Date >= from && t.placedTime.Date <= to)
                    .OrderByDescending(t => t.placedTime).ThenByDescending(t => t.transactionId);
                // The cursor is the last transaction of the page before.
                if (lastId != null)
                {
                    var cursorTime = DateTime.ParseExact(lastTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    transactions = transactions.Where(t => t.placedTime < cursorTime || (t.placedTime == cursorTime && t.transactionId < lastId));
                }
                return StandInServers.Json(new { transactionList = transactions.Take(limit) });
            });

            app.MapGet(Host + "/apigw/history/bets", (HttpRequest request, string filterType, int limit) =>
            {
                if (!tokens.TryGetValue(request.Headers["accesstoken"].ToString(), out var account))
                    return StandInServers.Json(new { error = "Unauthorized" }, 401);

                var pending = account.bets.Where(b => b.outcome == "pending" && filterType == "PENDING").Take(limit);
                return StandInServers.Json(new
                {
                    betList = pending.Select(b => new
                    {
                        b.betId,
                        isSingle = !b.summary.StartsWith("Multi"),
                        isMultiple = b.summary.StartsWith("Multi"),
                        placedAt = new DateTimeOffset(StandInServers.Day(b.placed)).ToUnixTimeSeconds(),
                        result = "PENDING",
                        price = b.Odds.ToString(CultureInfo.InvariantCulture),
                        b.stake,
                        potentialWinnings = b.stake * b.Odds,
                        b.summary
                    })
                });
            });
        }

        /// <summary>
        /// The account's transactions, numbered in the order they happened.
        /// </summary>
        static List<Transaction> Transactions(Account account)
        {
            var transactions = new List<Transaction>();
            foreach (var bet in account.bets)
            {
                var summary = bet.outcome == "cancelled" ? "Cancelled\n" + bet.summary : bet.summary;
                transactions.Add(NewTransaction(bet, bet.placed, -bet.stake, "Bet Stake", summary));
                if (bet.outcome == "won")
                    transactions.Add(NewTransaction(bet, bet.settled, Math.Round(bet.stake * bet.Odds, 2), "Won", summary));
                else if (bet.outcome == "cashedOut")
                    transactions.Add(NewTransaction(bet, bet.settled, bet.payout, "Cashed Out", summary));
                else if (bet.outcome == "cancelled")
                    transactions.Add(NewTransaction(bet, bet.settled, bet.stake, "Cancelled", summary));
            }
            transactions = transactions.OrderBy(t => t.placedTime).ThenBy(t => t.betId).ToList();
            for (var i = 0; i < transactions.Count; i++)
                transactions[i].transactionId = 90000001 + i;
            return transactions;
        }

        static Transaction NewTransaction(Bet bet, string when, double amount, string type, string summary)
        {
            var time = StandInServers.Day(when);
            return new Transaction
            {
                betId = bet.betId,
                isSingle = !bet.summary.StartsWith("Multi"),
                isMultiple = bet.summary.StartsWith("Multi"),
                placedTime = time,
                time = new DateTimeOffset(time).ToUnixTimeMilliseconds(),
                amount = amount,
                type = type,
                summary = summary
            };
        }

        static IResult LoginForm(string error)
        {
            return Page("Sportsbet - Log In", (error == null ? string.Empty : "<p class=\"error\">" + error + "</p>") +
                "<form method=\"post\" action=\"/login\"><label>Username</label><input name=\"username\" />" +
                "<label>Password</label><input type=\"password\" name=\"password\" /><button type=\"submit\">Log In</button></form>");
        }

        static IResult Page(string title, string body)
        {
            return Results.Content("<html><head><title>" + title + "</title></head><body>" + body + "</body></html>", "text/html");
        }
    }
}
