using System.Collections.Generic;

namespace Quavodor.Common.Betfair
{
    /// <summary>
    /// Reply of bettingPandl/sports: the sports with settled markets in the range.
    /// </summary>
    public class BetfairSports
    {
        public List<BetfairSport> Sports { get; set; }
    }

    public class BetfairSport
    {
        public string EventTypeId { get; set; }
        public string EventTypeName { get; set; }
    }

    /// <summary>
    /// Reply of bettingPandl/markets: one sport's markets with their profit and loss.
    /// </summary>
    public class BetfairSettledBets
    {
        public List<BetfairMarket> Markets { get; set; }
    }

    public class BetfairMarket
    {
        public string MarketId { get; set; }
        public double ProfitAndLoss { get; set; }
        public double Commission { get; set; }
    }

    /// <summary>
    /// Reply of bettingPandl/averageOdds: one market's selections and their bets.
    /// </summary>
    public class BetfairAverageOdds
    {
        public string MarketId { get; set; }
        public string MarketName { get; set; }
        public string EventDesc { get; set; }
        public List<BetfairSelection> Selections { get; set; }
    }

    public class BetfairSelection
    {
        public string SelectionName { get; set; }
        public List<BetfairBetOdds> AverageOdds { get; set; }
    }

    public class BetfairBetOdds
    {
        public string OddsAmount { get; set; }
        public double Stake { get; set; }
        public string BetType { get; set; }
        /// <summary>
        /// dd-MMM-yy HH:mm
        /// </summary>
        public string PlacedDate { get; set; }
        public double ProfitAndLoss { get; set; }
    }

    /// <summary>
    /// Reply of activity/exchange/open: the open bets.
    /// </summary>
    public class BetfairResponseUnsettled
    {
        public List<Bet> bets { get; set; }
    }

    public class Bet
    {
        public string betId { get; set; }
        public string placedDate { get; set; }
        public string side { get; set; }
        public string marketLink { get; set; }
        public string marketName { get; set; }
        public string eventDescription { get; set; }
        public string selectionName { get; set; }
        public string stake { get; set; }
        public string odds { get; set; }
    }
}
