/*
 * A base of shared fields for the history scraper. The static fields — the cookie collection, the
 * hosts, the day settings and BetDay — are shared by every instance, while the ids, login result
 * and bet collections belong to each object.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Quavodor.Common.Bet365
{
    public class Bet365CommanProperty
    {
        public const char STX = (char)2;
        public string clientid = string.Empty;
        public string uid = string.Empty;
        public string guid = Guid.NewGuid().ToString();
        public Bet365LoginResult loginResult;
        public static CookieCollection cookie = new CookieCollection();
        public const string userAgent = "Mozilla/5.0 (Linux; U; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebkit/534.30 (KHTML, like Gecko) Version/4.0 Mobile Safari/534.30";
        public static string country = "mobile.bet365.com";
        public static string countryWeb = "www.bet365.com";
        /// <summary>
        /// Keyed by betId; read by the duplicate check and never cleared here.
        /// </summary>
        public Dictionary<string, Bet365SettledBet> myBets = new Dictionary<string, Bet365SettledBet>();
        public List<string> returnedBetIds = new List<string>();

        //User Preference
        public static int maxDaysToKeepBets = 30;
        public static List<int> betDays = new List<int>();
        /// <summary>
        /// Set once, when the class is first used, so it keeps that day in a long-running process.
        /// </summary>
        public static DateTime BetDay = DateTime.Today;
        public List<Bet365SettledBet> myBetList;

        public Thread myBetsThread;
        /// <summary>
        /// Every retry loop in these classes tries this many times.
        /// </summary>
        public const int retryApiCount = 3;
    }
}
