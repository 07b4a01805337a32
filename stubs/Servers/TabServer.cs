// Stand-in for TAB's account API (webapi.tab.com.au): login with account number and password, and
// the account's transactions, newest first, a few to a page.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class TabServer
    {
        const int PageSize = 2;
        const string Host = "webapi.tab.com.au";

        class Account
        {
            public long accountNumber;
            public string username;
            public string password;
            public List<JObject> transactions;
        }

        public static void Map(WebApplication app, JToken data)
        {
            var accounts = data["accounts"].ToObject<List<Account>>();
            var tokens = new ConcurrentDictionary<string, long>();

            app.MapPost("/" + Host + "/v1/account-service/tab/authenticate", async (HttpRequest request, HttpResponse response) =>
            {
                JObject body;
                try
                {
                    body = JObject.Parse(await StandInServers.ReadBody(request));
                }
                catch (Exception)
                {
                    body = new JObject();
                }
                var account = accounts.FirstOrDefault(a => a.accountNumber.ToString() == (string)body["accountNumber"] && a.password == (string)body["password"]);
                if (account == null)
                    return StandInServers.Json(new { error = new { code = "INVALID_CREDENTIALS", message = "Incorrect account number or password" } }, 401);

                var token = StandInServers.NewToken();
                tokens[token] = account.accountNumber;
                StandInServers.SetCookie(response, "tabSession", token);
                return StandInServers.Json(new
                {
                    account.accountNumber,
                    account.username,
                    authentication = new { token, inactivityExpiry = DateTime.Now.AddMinutes(30), absoluteExpiry = DateTime.Now.AddHours(8), scopes = new[] { "*" } }
                });
            });

            app.MapGet("/" + Host + "/v1/account-service/tab/accounts/{accountNumber}/transactional-records", (long accountNumber, string fromDate, string toDate, int? page, HttpRequest request) =>
            {
                string token = request.Headers["TabcorpAuth"];
                if (token == null || !tokens.TryGetValue(token, out var tokenAccount) || tokenAccount != accountNumber)
                    return StandInServers.Json(new { error = new { code = "UNAUTHORIZED", message = "Not logged in" } }, 401);

                var from = DateTime.ParseExact(fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var to = DateTime.ParseExact(toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var transactions = accounts.First(a => a.accountNumber == accountNumber).transactions
                    .Select(stored =>
                    {
                        var transaction = (JObject)stored.DeepClone();
                        transaction["transactionTime"] = StandInServers.Day((string)stored["transactionTime"]);
                        return transaction;
                    })
                    .Where(t => ((DateTime)t["transactionTime"]).Date >= from && ((DateTime)t["transactionTime"]).Date <= to)
                    .OrderByDescending(t => (DateTime)t["transactionTime"])
                    .ToList();

                var number = page ?? 1;
                var link = "https://" + Host + "/v1/account-service/tab/accounts/" + accountNumber + "/transactional-records?fromDate=" + fromDate + "&toDate=" + toDate + "&page=";
                return StandInServers.Json(new
                {
                    transactions = transactions.Skip((number - 1) * PageSize).Take(PageSize),
                    _links = new { self = link + number, next = transactions.Count > number * PageSize ? link + (number + 1) : null }
                });
            });
        }
    }
}
