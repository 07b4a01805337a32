/*
 * Holds one fill from the order export. LoadBets sets the properties from CSV columns 0 to 25, and
 * GetAllSettledBets groups instances by Order_id.
 */
using System;

namespace Quavodor.Common.Sportmarket
{
    public class SportmarketBet
    {
        public Int64 Order_id { get; set; }
        public DateTime Placed_at { get; set; }
        public string Placed_by { get; set; }
        public string Gambit_bet_id { get; set; }
        public string Bookie_bet_id { get; set; }
        public string Competition { get; set; }
        public string Event_date { get; set; }
        public string Sport { get; set; }
        public string Home_team { get; set; }
        public string Away_team { get; set; }
        public string Bet_type { get; set; }
        public string Bet_status { get; set; }
        public string Bookie { get; set; }
        public string Account { get; set; }
        public string Bookie_currency { get; set; }
        public string User_currency { get; set; }
        public double Bookie_stake { get; set; }
        public double User_stake { get; set; }
        public double Price { get; set; }
        public double Commission_rate { get; set; }
        /// <summary>
        /// Kept as text because it may be empty, and an empty value on the first fill makes the
        /// order's P/L zero.
        /// </summary>
        public string Reconciled_pnl_bookie { get; set; }
        public string Reconciled_pnl_user { get; set; }
        /// <summary>
        /// Compared with "Yes" to produce the Live bet column.
        /// </summary>
        public string In_running { get; set; }
        public string Selection { get; set; }
        public string Market { get; set; }
        public string Country { get; set; }
    }
}
