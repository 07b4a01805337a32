// Stand-in for Pinnacle's API (api.pinnacle.com): every route takes Basic credentials of a data file
// account; it answers the sports, a sport's leagues and the account's settled bets placed in a
// window, at most the data file's pageSize of them to a reply, from the record asked for.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class PinnacleServer
    {
        const string Host = "/api.pinnacle.com";

        class Account
        {
            public string username;
            public string password;
            public List<JObject> straightBets;
            public List<JObject> parlayBets;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var sports = (JArray)data["sports"];
            var leagues = (JObject)data["leagues"];
            var pageSize = (int?)data["pageSize"] ?? 1000;

            Account AccountOf(HttpRequest request)
            {
                string authorization = request.Headers.Authorization;
                if (authorization == null || !authorization.StartsWith("Basic "))
                    return null;
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
                return accounts.FirstOrDefault(a => a.username == credentials[0] && a.password == credentials[1]);
            }

            IResult Unauthorized() => StandInServers.Json(new { code = "INVALID_CREDENTIALS", message = "Invalid credentials" }, 401);

            app.MapGet(Host + "/v2/sports", (HttpRequest request) =>
                AccountOf(request) == null ? Unauthorized() : StandInServers.Json(new { sports }));

            app.MapGet(Host + "/v2/leagues", (HttpRequest request, int sportid) =>
                AccountOf(request) == null ? Unauthorized() : StandInServers.Json(new { leagues = leagues[sportid.ToString()] ?? new JArray() }));

            app.MapGet(Host + "/v3/bets", (HttpRequest request, string betlist, string fromDate, string toDate, int? fromRecord) =>
            {
                var account = AccountOf(request);
                if (account == null)
                    return Unauthorized();

                var from = DateTime.Parse(fromDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                var to = DateTime.Parse(toDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                List<JObject> InWindow(List<JObject> bets) => betlist != "SETTLED" ? new List<JObject>() : bets
                    .Select(stored =>
                    {
                        var bet = (JObject)stored.DeepClone();
                        var placed = StandInServers.Day((string)stored["placedAt"]).ToUniversalTime();
                        bet["placedAt"] = placed;
                        bet["settledAt"] = placed.AddHours(3);
                        return bet;
                    })
                    .Where(bet => (DateTime)bet["placedAt"] >= from && (DateTime)bet["placedAt"] < to)
                    .ToList();
                // The records of the window, straight bets first, and the page of them asked for.
                var records = InWindow(account.straightBets).Select(bet => (straight: true, bet))
                    .Concat(InWindow(account.parlayBets).Select(bet => (straight: false, bet))).ToList();
                var first = fromRecord ?? 0;
                var page = records.Skip(first).Take(pageSize).ToList();
                return StandInServers.Json(new
                {
                    moreAvailable = records.Count > first + page.Count,
                    pageSize,
                    fromRecord = first,
                    toRecord = first + page.Count - 1,
                    straightBets = page.Where(r => r.straight).Select(r => r.bet),
                    parlayBets = page.Where(r => !r.straight).Select(r => r.bet)
                });
            });
        }
    }
}
