// Stand-in for Bet365's mobile site (mobile.bet365.com): the login, which sets the session
// cookies, and the history pages the app reads: the bets of a status placed in a date range, a few
// to a page with a continuation token, and each bet's confirmation page with its legs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class Bet365Server
    {
        const int PageSize = 4;
        const string Host = "/mobile.bet365.com";
        const string DateFormat = "dd/MM/yyyy HH:mm:ss";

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
            /// <summary>
            /// 0 settled, 1 open.
            /// </summary>
            public int status;
            public string selection;
            public string odds;
            public double stake;
            public double returns;
            public string rule4;
            public double? cashOut;
            public List<Leg> legs;

            public string Bash => (betId * 7 % 100000).ToString();
        }

        class Leg
        {
            public string status;
            public string description;
            public string eventName;
            public string selection;
            public string odds;
        }

        class Session
        {
            public Account account;
            public string atToken;
            public string verificationToken;
        }

        class Search
        {
            public Session session;
            public int status;
            public DateTime from;
            public DateTime to;
            public int offset;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var sessions = new ConcurrentDictionary<string, Session>();
            var searches = new ConcurrentDictionary<string, Search>();

            Session SessionOf(HttpRequest request) =>
                request.Cookies.TryGetValue("pstk", out var key) && sessions.TryGetValue(key, out var session) ? session : null;

            app.MapPost(Host + "/members/lp/default.aspx", async (HttpRequest request, HttpResponse response) =>
            {
                var form = await request.ReadFormAsync();
                var account = accounts.FirstOrDefault(a => a.username == form["txtUsername"] && a.password == form["txtPassword"]);
                if (account == null)
                    return StandInServers.Json(new { authenticationStatus = "INVALID_CREDENTIALS", secondaryAuth = false });

                var key = StandInServers.NewToken();
                var session = new Session { account = account, atToken = StandInServers.NewToken(), verificationToken = StandInServers.NewToken() };
                sessions[key] = session;
                StandInServers.SetCookie(response, "pstk", key);
                StandInServers.SetCookie(response, "aps03", "cf=N&cg=1&cst=0&ct=13&hd=Y&lng=30&oty=2&tzi=9");
                StandInServers.SetCookie(response, "usdi", "uqid=" + StandInServers.NewToken());
                StandInServers.SetCookie(response, "session", "processform=0");
                return StandInServers.Json(new
                {
                    authenticationStatus = "AUTHENTICATED",
                    standardAtTkn = session.atToken,
                    standardAtTknExpires = DateTime.Now.AddHours(1).ToString("o"),
                    deviceId = StandInServers.NewToken(),
                    txtLUN = account.username,
                    countryCode = "AU",
                    secondaryAuth = false
                });
            });

            app.MapPost(Host + "/account/LogInResult.aspx", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var session = SessionOf(request);
                return session != null && form["at"] == session.atToken ? Results.Content("OK") : Results.StatusCode(401);
            });

            app.MapGet(Host + "/members/Services/History/SportsHistory/HistorySearch/", (HttpRequest request) =>
            {
                var session = SessionOf(request);
                if (session == null)
                    return ErrorPage();
                var search = new Search
                {
                    session = session,
                    status = int.Parse(request.Query["BetStatus"]),
                    from = DateTime.ParseExact(request.Query["DateFrom"], DateFormat, CultureInfo.InvariantCulture),
                    to = DateTime.ParseExact(request.Query["DateTo"], DateFormat, CultureInfo.InvariantCulture)
                };
                return HistoryPage(search, searches);
            });

            app.MapPost(Host + "/members/services/History/SportsHistory/Search/", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var session = SessionOf(request);
                if (session == null || request.Headers["__RequestVerificationToken"] != session.verificationToken
                    || !searches.TryRemove(form["ResultsExtensionToken.TokenValue"].ToString(), out var search) || search.session != session)
                    return ErrorPage();
                return HistoryPage(search, searches);
            });

            app.MapGet(Host + "/members/Services/History/SportsHistory/GetBetConfirmation", (HttpRequest request) =>
            {
                var session = SessionOf(request);
                var bet = session?.account.bets.FirstOrDefault(b => b.betId.ToString() == request.Query["Id"] && b.Bash == request.Query["Bash"]);
                if (bet == null)
                    return ErrorPage();

                var page = new StringBuilder("<div class=\"bet-confirmation\"><div class=\"bet-confirmation-header-ref\">" + Reference(bet) + "</div>");
                foreach (var leg in bet.legs)
                {
                    page.Append("<div class=\"bet-confirmation-details-row\">");
                    page.Append("<div class=\"bet-confirmation-details-row-status\">" + leg.status + "</div>");
                    page.Append("<div class=\"bet-confirmation-details-row-plbtdescription\">" + WebUtility.HtmlEncode(leg.description) + "</div>");
                    page.Append("<div class=\"bet-confirmation-details-row-eventname\">" + WebUtility.HtmlEncode(leg.eventName) + "&nbsp;" + StandInServers.Day(bet.placed).ToString("dd/MM HH:mm") + "</div>");
                    page.Append("<div class=\"bet-confirmation-details-row-selectionname\">" + WebUtility.HtmlEncode(leg.selection) + "</div>");
                    page.Append("<div class=\"bet-confirmation-details-row-odds\">" + leg.odds + "</div></div>");
                }
                if (bet.rule4 != null)
                    page.Append("<div class=\"bet-confirmation-details-row-dead-heat\">Rule 4: " + bet.rule4 + "</div>");
                if (bet.cashOut != null)
                    page.Append("<div class=\"bet-confirmation-cash-out\">Total Cash Out $" + bet.cashOut.Value.ToString("0.00", CultureInfo.InvariantCulture) + "</div>");
                return Html(page.Append("</div>").ToString());
            });
        }

        static string Reference(Bet bet) => "PB" + bet.betId + "A";

        /// <summary>
        /// One page of the search's bets, newest first; while more remain, the continuation token
        /// and the verification token the next request must send.
        /// </summary>
        static IResult HistoryPage(Search search, ConcurrentDictionary<string, Search> searches)
        {
            var bets = search.session.account.bets
                .Where(b => b.status == search.status && StandInServers.Day(b.placed) >= search.from && StandInServers.Day(b.placed) <= search.to)
                .OrderByDescending(b => StandInServers.Day(b.placed))
                .ToList();

            var page = new StringBuilder("<form><input name=\"__RequestVerificationToken\" type=\"hidden\" value=\"" + search.session.verificationToken + "\" />");
            foreach (var bet in bets.Skip(search.offset).Take(PageSize))
            {
                var placed = StandInServers.Day(bet.placed);
                page.Append("<div class=\"fn-bet-summary-record bet-summary\" data-betid=\"" + bet.betId + "\" data-bash=\"" + bet.Bash + "\" data-pebs=\"0\" data-betstatus=\"" + bet.status + "\" data-bcar=\"1\">");
                page.Append("<div class=\"bet-summary-detail-placement-date-date\">" + placed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "</div>");
                page.Append("<div class=\"bet-summary-detail-placement-date-time\">" + placed.ToString("HH:mm") + "</div>");
                page.Append("<div class=\"bet-summary-detail-bet-selection-name\">" + WebUtility.HtmlEncode(bet.selection) + "</div>");
                page.Append("<div class=\"bet-summary-detail-odds\">" + bet.odds + "</div>");
                page.Append("<span class=\"bet-summary-detail-amounts-total-stake-value\">$" + bet.stake.ToString("0.00", CultureInfo.InvariantCulture) + "</span>");
                if (bet.status == 0)
                    page.Append("<span class=\"bet-summary-detail-amounts-return-value\">$" + bet.returns.ToString("0.00", CultureInfo.InvariantCulture) + "</span>");
                page.Append("</div>");
            }
            if (bets.Count > search.offset + PageSize)
            {
                var token = StandInServers.NewToken();
                searches[token] = new Search { session = search.session, status = search.status, from = search.from, to = search.to, offset = search.offset + PageSize };
                page.Append("<input type=\"hidden\" data-resultsextensiontoken=\"" + token + "\" />");
            }
            return Html(page.Append("</form>").ToString());
        }

        static IResult ErrorPage() => Html("<div class=\"bet365-error-container-body\">Your session has expired. Please log in again.</div>");

        static IResult Html(string body) => Results.Content("<html><body>" + body + "</body></html>", "text/html", Encoding.UTF8);
    }
}
