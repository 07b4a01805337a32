using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class SportmarketServer
    {
        public static void Map(WebApplication app, JToken data)
        {
        }
    }
}
