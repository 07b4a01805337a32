/*
 * Plain data classes that Json.NET fills from TAB account responses. TabResponse holds account
 * details with an Authentication token block, and Bets holds a list of Transaction records with
 * two link strings and its own Authentication. Each Transaction carries Details, which has its bet
 * legs, result and three label/value groups for return, price and amount.
 */
using System;
using System.Collections.Generic;
namespace Quavodor.Common.Tab
{
    /// <summary>
    /// A separate class from the Sportsbet Leg type, in a different namespace.
    /// </summary>
    public class Leg
    {
        public string eventName { get; set; }
        public string eventDate { get; set; }
        public string legType { get; set; }
        /// <summary>
        /// Proposition is referenced but not declared among these classes.
        /// </summary>
        public Proposition proposition { get; set; }
        public string sportName { get; set; }
        /// <summary>
        /// Odds are kept as strings, so callers must parse them themselves.
        /// </summary>
        public string odds { get; set; }
        public string secondaryOdds { get; set; }
        public string extraLegDetail { get; set; }
        public string result { get; set; }
        public string raceNumber { get; set; }
        public string selection { get; set; }
    }

    /// <summary>
    /// Detail, Detail2 and Detail3 have the same label/value shape; each is used by only one of the
    /// three details groups.
    /// </summary>
    public class Detail
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class BetReturnDetails
    {
        public string type { get; set; }
        public List<Detail> details { get; set; }
    }

    public class Detail2
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class BetPriceDetails
    {
        public string type { get; set; }
        public List<Detail2> details { get; set; }
    }

    public class Detail3
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class BetAmountDetails
    {
        public string type { get; set; }
        public List<Detail3> details { get; set; }
    }

    public class Details
    {
        public List<Leg> legs { get; set; }
        public string result { get; set; }
        public string type { get; set; }
        public string extraDetail { get; set; }
        /// <summary>
        /// Typed as object, so Json.NET leaves whatever JSON appears here as untyped tokens.
        /// </summary>
        public object combination { get; set; }
        public bool isBonusBet { get; set; }
        public string flexiDetail { get; set; }
        public object cashOutDetails { get; set; }
        public string eventName { get; set; }
        public BetReturnDetails betReturnDetails { get; set; }
        public BetPriceDetails betPriceDetails { get; set; }
        public BetAmountDetails betAmountDetails { get; set; }
        public object multiplier { get; set; }
        /// <summary>
        /// Nullable so a missing or null value stays distinct from false.
        /// </summary>
        public bool? isSport { get; set; }
        public string meetingCode { get; set; }
        public string meetingVenue { get; set; }
    }

    public class Transaction
    {
        public string tsn { get; set; }
        /// <summary>
        /// Money amounts are strings, not numbers, and need parsing before any arithmetic.
        /// </summary>
        public string balance { get; set; }
        public string withdrawableBalance { get; set; }
        public string transactionReference { get; set; }
        public string transactionType { get; set; }
        /// <summary>
        /// Parsed by Json.NET from the response's date text.
        /// </summary>
        public DateTime transactionTime { get; set; }
        public Details details { get; set; }
    }

    public class Links
    {
        public string self { get; set; }
        public string next { get; set; }
    }

    public class Authentication
    {
        public string token { get; set; }
        public DateTime inactivityExpiry { get; set; }
        public DateTime absoluteExpiry { get; set; }
        public List<string> scopes { get; set; }
    }

    public class Bets
    {
        public List<Transaction> transactions { get; set; }
        /// <summary>
        /// The leading underscore matches the JSON key exactly.
        /// </summary>
        public Links _links { get; set; }
        public Authentication authentication { get; set; }
    }

    public class TabResponse
    {
        public long accountNumber { get; set; }
        public string username { get; set; }
        public long customerId { get; set; }
        public string jurisdiction { get; set; }
        public string homeState { get; set; }
        public DateTime lastBetTimestamp { get; set; }
        public string tier { get; set; }
        public string accountBalance { get; set; }
        public string withdrawalBalance { get; set; }
        public bool verified { get; set; }
        public bool withdrawalBlocked { get; set; }
        public bool eftWithdrawalEnabled { get; set; }
        public bool emailVerified { get; set; }
        public string verificationStatus { get; set; }
        /// <summary>
        /// Same token type as Bets.authentication, carrying the token, two expiry times and its
        /// scopes.
        /// </summary>
        public Authentication authentication { get; set; }
    }
}
