// Stand-in for quavodor.com's upload API and the two pages of the app's Settings (Info and the
// dashboard, which lists the uploads received).
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class QuavodorServer
    {
        public static void Map(WebApplication app, StandInServers servers)
        {
            app.MapPost("/quavodor.com/api/bets", async (HttpRequest request) =>
            {
                string authorization = request.Headers.Authorization;
                if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
                    return StandInServers.Json(new { status = "error", message = "Unauthorized: sign in first" }, 401);

                var body = JObject.Parse(await StandInServers.ReadBody(request));
                var upload = new Upload
                {
                    FileName = (string)body["fileName"],
                    Csv = body["csv"].ToObject<List<List<string>>>()
                };
                lock (servers.Uploads)
                    servers.Uploads.Add(upload);
                return StandInServers.Json(new { status = "success", message = "Received " + upload.FileName });
            });

            app.MapGet("/site.example/cms/downloads/app.html", () => Results.Content(
                "<html><head><title>Quavodor app</title></head><body>" +
                "<h1>Quavodor Betting History</h1>" +
                "<p>Sign in, pick a bookmaker on the Sync tab, type its username, password and dates, and tap Sync.</p>" +
                "<p>The settled bets are saved as one tracker CSV and uploaded to your dashboard.</p>" +
                "</body></html>", "text/html"));

            app.MapGet("/site-au.example/dashboard", () =>
            {
                var rows = string.Empty;
                lock (servers.Uploads)
                    foreach (var upload in servers.Uploads)
                        rows += "<li>" + WebUtility.HtmlEncode(upload.FileName) + ": " + (upload.Csv.Count - 1) + " rows</li>";
                return Results.Content("<html><head><title>My Dashboard</title></head><body><h1>Uploads received</h1>" +
                    (rows.Length == 0 ? "<p>No uploads yet.</p>" : "<ul>" + rows + "</ul>") + "</body></html>", "text/html");
            });
        }
    }
}
