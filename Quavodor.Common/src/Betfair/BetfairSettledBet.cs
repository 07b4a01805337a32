using System.Collections.Generic;

namespace Quavodor.Common.Betfair
{
    /// <summary>
    /// One CSV row of a settled bet, with every value kept as text.
    /// </summary>
    public class BetfairSettledBet
    {
        public string betId;
        public string betRef;
        public string selectionName;
        public string odds;
        public string stake;
        public string isLayBet;
        public string date;
        public string time;
        public string pl;
        public string result;
        public string eventData;
        public string sport;
        public string commission;

        public BetfairSettledBet Clone()
        {
            return (BetfairSettledBet)MemberwiseClone();
        }
    }

    /// <summary>
    /// A sport of the old profit and loss page, with the link to its page and the markets read
    /// from it.
    /// </summary>
    public class CSports
    {
        public string Name { get; set; }
        public string Link { get; set; }
        public List<CSettaledData> dataList { get; set; } = new List<CSettaledData>();
    }

    public class CSettaledData
    {
        public string BetType { get; set; }
        public string DetailLink { get; set; }
        public string EventData { get; set; }
    }
}
