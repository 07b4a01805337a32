// Stand-in for Sportmarket (pro.sportmarket.com): the web login, which answers a session token, and
// the order export, a CSV with one line for each fill placed in the range, newest first.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class SportmarketServer
    {
        const string Host = "/pro.sportmarket.com";
        const string Header = "Order_id,Placed_at,Placed_by,Gambit_bet_id,Bookie_bet_id,Competition,Event_date,Sport,Home_team,Away_team,Bet_type,Bet_status,Bookie,Account,Bookie_currency,Bookie_stake,User_currency,User_stake,Price,Reconciled_pnl_bookie,Reconciled_pnl_user,Commission_rate,In_running,Selection,Market,Country";

        class Account
        {
            public string username;
            public string password;
            public List<Order> orders;
        }

        class Order
        {
            public long orderId;
            public string sport;
            public string competition;
            public string homeTeam;
            public string awayTeam;
            public string betType;
            /// <summary>
            /// won, lost, void or open.
            /// </summary>
            public string result;
            public bool inRunning;
            public double commission;
            public List<Fill> fills;
        }

        class Fill
        {
            public string placed;
            public double stake;
            public double price;
            /// <summary>
            /// The fill's own result where it differs from the order's, such as open while not yet
            /// reconciled.
            /// </summary>
            public string result;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var tokens = new ConcurrentDictionary<string, Account>();

            app.MapPost(Host + "/s/weblogin/", async (HttpRequest request, HttpResponse response) =>
            {
                var body = JObject.Parse(await StandInServers.ReadBody(request));
                var account = accounts.FirstOrDefault(a => a.username == (string)body["username"] && a.password == (string)body["password"]);
                if (account == null)
                    return StandInServers.Json(new { status = "error", code = "invalid_login" }, 401);

                var token = StandInServers.NewToken();
                tokens[token] = account;
                StandInServers.SetCookie(response, "sm_session", token);
                return StandInServers.Json(new { status = "ok", data = token });
            });

            app.MapGet(Host + "/v1/orders/export/", (HttpRequest request, string date_from, string date_to) =>
            {
                if (!tokens.TryGetValue(request.Headers["session"].ToString(), out var account))
                    return StandInServers.Json(new { status = "error", code = "unauthorized" }, 401);

                var from = DateTime.ParseExact(date_from, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                var to = DateTime.ParseExact(date_to, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                var lines = account.orders
                    .SelectMany(order => order.fills.Select((fill, i) => new { order, fill, i, placed = StandInServers.Day(fill.placed) }))
                    .Where(f => f.placed >= from && f.placed <= to)
                    .OrderByDescending(f => f.placed)
                    .Select(f => Line(f.order, f.fill, f.i, f.placed));
                return Results.Text(string.Join(Environment.NewLine, new[] { Header }.Concat(lines)), "text/csv");
            });
        }

        static string Line(Order order, Fill fill, int index, DateTime placed)
        {
            var result = fill.result ?? order.result;
            var pnl = result == "won" ? fill.stake * (fill.price - 1) : result == "lost" ? -fill.stake : 0;
            var reconciled = result == "open" ? string.Empty : pnl.ToString("0.00", CultureInfo.InvariantCulture);
            var status = result == "open" ? "open" : result == "void" ? "void" : "settled";
            var betType = order.betType.Contains(",") ? "\"" + order.betType + "\"" : order.betType;
            return string.Join(",", order.orderId, placed.ToString("yyyy-MM-dd HH:mm:ss"), "punter", "G" + order.orderId + "-" + index, "B" + order.orderId + "-" + index,
                order.competition, placed.Date.AddDays(1).ToString("yyyy-MM-dd"), order.sport, order.homeTeam, order.awayTeam, betType, status, "pin", "main", "EUR",
                fill.stake.ToString(CultureInfo.InvariantCulture), "EUR", fill.stake.ToString(CultureInfo.InvariantCulture), fill.price.ToString(CultureInfo.InvariantCulture),
                reconciled, reconciled, order.commission.ToString(CultureInfo.InvariantCulture), order.inRunning ? "Yes" : "No", order.betType.Split(new[] { " (", "," }, StringSplitOptions.None)[0], "main", "GB");
        }
    }
}
