using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class Bet365Server
    {
        public static void Map(WebApplication app, JToken data)
        {
        }
    }
}
