/*
 * One scraped history record, filled by the page parsers and turned into CSV rows by LoadBets.
 */
namespace Quavodor.Common.Bet365
{
    public class Bet365SettledBet
    {
        public string date;
        public string time;
        public string selectionName;
        public string odds;
        public string stake;
        public string returnAmount;
        public string betId;
        public string betRef;
        public string result;
        public string rule4;
    }
}
