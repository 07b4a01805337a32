using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Quavodor.Stubs.Servers
{
    static class PinnacleServer
    {
        public static void Map(WebApplication app, JToken data)
        {
        }
    }
}
