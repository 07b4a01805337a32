/*
 * Shape of the login JSON; data carries the token that Login returns.
 */
namespace Quavodor.Common.Sportmarket
{
    public class SportmarketLoginResponse
    {
        public string data { get; set; }
        public string status { get; set; }
    }
}
