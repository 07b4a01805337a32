// Stand-in for every outside server the app talks to (the six bookmakers, the upload API and the
// site's pages): one in-process ASP.NET Core server on 127.0.0.1 that serves the accounts and bets
// of a data file. Start registers a creator for "https://" so that each https://HOST/PATH?QUERY the
// process requests goes to http://127.0.0.1:PORT/HOST/PATH?QUERY; every route begins with its host.
// As web servers do, it compresses a reply with deflate when the request accepts that encoding.
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    public class StandInServers
    {
        static string baseAddress;

        public string BaseAddress => baseAddress;

        /// <summary>
        /// What quavodor.com/api/bets has received, oldest first.
        /// </summary>
        public List<Upload> Uploads { get; } = new List<Upload>();

        public static StandInServers Start(string dataFile)
        {
            var data = JObject.Parse(File.ReadAllText(dataFile));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Services.AddResponseCompression(options =>
            {
                options.Providers.Add<DeflateCompressionProvider>();
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "text/csv" });
            });
            var app = builder.Build();
            app.UseResponseCompression();

            var servers = new StandInServers();
            QuavodorServer.Map(app, servers);
            TabServer.Map(app, data["tab"]);
            SportsbetServer.Map(app, data["sportsbet"]);
            Bet365Server.Map(app, data["bet365"]);
            SportmarketServer.Map(app, data["sportmarket"]);
            PinnacleServer.Map(app, data["pinnacle"]);
            BetfairServer.Map(app, data["betfair"]);

            app.StartAsync().GetAwaiter().GetResult();
            baseAddress = app.Urls.First();
            // Registered once a process; a later Start only moves where the creator points.
            WebRequest.RegisterPrefix("https://", new RoutingCreator());
            return servers;
        }

        /// <summary>
        /// HTTP's deflate encoding: zlib data (RFC 1950).
        /// </summary>
        class DeflateCompressionProvider : ICompressionProvider
        {
            public string EncodingName => "deflate";
            public bool SupportsFlush => true;
            public Stream CreateStream(Stream outputStream) => new ZLibStream(outputStream, CompressionLevel.Fastest, true);
        }

        class RoutingCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(baseAddress + "/" + uri.Host + uri.PathAndQuery);
            }
        }

        /// <summary>
        /// A date of the data file: "D HH:mm[:ss]" is D days before today at that time of day.
        /// </summary>
        public static DateTime Day(string daysAgo)
        {
            var parts = daysAgo.Split(' ');
            return DateTime.Today.AddDays(-int.Parse(parts[0])).Add(TimeSpan.Parse(parts[1]));
        }

        /// <summary>
        /// A JSON reply written by Json.NET, as the app reads it.
        /// </summary>
        public static IResult Json(object value, int statusCode = 200)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, statusCode);
        }

        public static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static async Task<string> ReadBody(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// Set-Cookie with Path=/, so the cookie goes with the requests to every host's routes.
        /// </summary>
        public static void SetCookie(HttpResponse response, string name, string value)
        {
            response.Cookies.Append(name, value, new CookieOptions { Path = "/" });
        }
    }

    public class Upload
    {
        public string FileName { get; set; }
        public List<List<string>> Csv { get; set; }
    }
}
