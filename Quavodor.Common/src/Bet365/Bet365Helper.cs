/*
 * Helpers used by the history scraper. They split a period into date ranges, clean amount text,
 * and read a bet's confirmation page. The two confirmation lookups share the static cookie
 * collection and host. Each tries up to retryApiCount times with two-second pauses and returns
 * null when every try fails or the page shows a cash-out table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.IO;

namespace Quavodor.Common.Bet365
{
    public class Bet365Helper : Bet365CommanProperty
    {
        /// <summary>
        /// Walks back from maxDaysToKeepBets days before BetDay in consecutive, non-overlapping
        /// chunks of 3 to 9 days, oldest first, as "start|end" strings. For example, with 30 days
        /// and a first draw of 5, the first range is days 30 to 25 back and the next begins at day
        /// 24. The last end is clamped to 2 days back, and the loop stops once the next start is
        /// below 2.
        /// </summary>
        public List<string> getRandomDates()
        {
            Random rnd = new Random();
            int DaysLeftToKeepBets = Bet365CommanProperty.maxDaysToKeepBets;
            List<string> randomDates = new List<string>();
            while(true)
            {
                int randomNumberOfDays = rnd.Next(3, 10);
                var start = DaysLeftToKeepBets;
                var end = DaysLeftToKeepBets - randomNumberOfDays;
                if (start < 2)
                    break;
                if (end < 2)
                    end = 2;
                DaysLeftToKeepBets = DaysLeftToKeepBets - randomNumberOfDays - 1;
                string startDate = Bet365CommanProperty.BetDay.AddDays(-1 * start).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00";
                string endDate = Bet365CommanProperty.BetDay.AddDays(-1 * end).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59";
                randomDates.Add(startDate + "|" + endDate);
            }
            return randomDates;
        }


        /// <summary>
        /// Keeps the first space-separated word that contains a digit and strips its leading
        /// non-digits. For example, "£12.50" becomes "12.50". Trailing characters are kept. If the
        /// text has no digit, or is null or empty, the exception is caught and null is returned.
        /// </summary>
        public string GetAmount(string amount)
        {
            try
            {
                amount = amount.Split(' ').FirstOrDefault(s => s.Any(char.IsDigit));
                while (!char.IsDigit(amount[0]))
                {
                    amount = amount.Substring(1);
                }
            }
            catch { }
            return amount;
        }

        /// <summary>
        /// Like getBetRefWithCashout, but it returns only the first status row and no cash-out
        /// flag.
        /// </summary>
        public async Task<Tuple<string, string, string>> getBetRef(string url)
        {
            var result = "";
            var rule4 = "";
            for (int i = 0; i < retryApiCount; i++)
            {
                try
                {
                    HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/members/Services/History/SportsHistory/GetBetConfirmation?BetStatus=0&displaymode=Mobile&" + url) as HttpWebRequest);
                    getRequest.CookieContainer = new CookieContainer();
                    getRequest.CookieContainer.Add(cookie);
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "*/*";
                    getRequest.Referer = "https://" + country + "/he/Authenticated/History/Display/?rt=1&ht=4";
                    string outputData = string.Empty;
                    using (WebResponse response = await getRequest.GetResponseAsync())
                    {
                        // The body is read as ISO-8859-1, which maps each byte to one char.
                        // Re-encoding to bytes and decoding as UTF-8 recovers the UTF-8 text; for
                        // example, bytes C2 A3 become "£".
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("iso-8859-1")))
                        {
                            // read the data in a string
                            outputData = reader.ReadToEnd();
                        }
                    }
                    var htmlDoc = new HtmlDocument();

                    htmlDoc.LoadHtml(Encoding.UTF8.GetString(Encoding.GetEncoding("iso-8859-1").GetBytes(outputData)));
                    try
                    {
                        if (htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-details-row-dead-heat')]") != null)
                        {
                            // Only the text after the "Rule 4: " label is kept. A page without
                            // that row leaves rule4 empty.
                            rule4 = htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-details-row-dead-heat')]").InnerText.Replace("Rule 4: ", "").Trim();
                        }
                    }
                    catch { }
                    // A page without a status row throws here, and the try is repeated after the
                    // pause.
                    result = htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-details-row-status')]").InnerText.Trim();

                    if (htmlDoc.DocumentNode.SelectNodes("//div[@class='cash-out-table-row-value']") == null)
                    {
                        return new Tuple<string, string, string>(htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-header-ref')]").InnerText.Trim(), result, rule4);
                    }
                    // A page with a cash-out table leaves the loop without retrying, and null is
                    // returned.
                    break;
                }
                catch (Exception e) { }
                // The pause also follows the last failed try, before null is returned.
                await Task.Delay(2 * 1000);
            }
            return null;
        }


        /// <summary>
        /// Builds one "status#description#event#selection#odds~" entry per status row, taking each
        /// column's row at the same position. If no status rows exist, or another column has fewer
        /// rows, an exception is thrown and the try is repeated.
        /// </summary>
        public async Task<Tuple<string, string, string, bool>> getBetRefWithCashout(string url)
        {
            var result = "";
            var rule4 = "";
            var isCashout = false;
            string outputData = string.Empty;
            for (int i = 0; i < retryApiCount; i++)
            {
                try
                {
                    HttpWebRequest getRequest = await Task.Run(() => WebRequest.Create("https://" + country + "/members/Services/History/SportsHistory/GetBetConfirmation?BetStatus=0&displaymode=Mobile&" + url) as HttpWebRequest);
                    getRequest.CookieContainer = new CookieContainer();
                    getRequest.CookieContainer.Add(cookie);
                    getRequest.UserAgent = userAgent;
                    getRequest.Accept = "*/*";
                    getRequest.Referer = "https://" + country + "/he/Authenticated/History/Display/?rt=3&ht=4";

                    using (WebResponse response = await getRequest.GetResponseAsync())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("iso-8859-1")))
                        {
                            // read the data in a string
                            outputData = reader.ReadToEnd();
                        }
                    }
                    var htmlDoc = new HtmlDocument();

                    htmlDoc.LoadHtml(Encoding.UTF8.GetString(Encoding.GetEncoding("iso-8859-1").GetBytes(outputData)));
                    try
                    {
                        if (htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-details-row-dead-heat')]") != null)
                        {
                            rule4 = htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-details-row-dead-heat')]").InnerText.Replace("Rule 4: ", "").Trim();
                        }
                    }
                    catch { }

                    int rowCount = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-status')]").Count;
                    result = string.Empty;
                    for (int j = 0; j < rowCount; j++)
                    {
                        var oneBet = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-status')]")[j].InnerText.Trim();
                        oneBet += "#" + htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-plbtdescription')]")[j].InnerText.Trim();
                        oneBet += "#" + htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-eventname')]")[j].InnerText.Trim();
                        oneBet += "#" + htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-selectionname')]")[j].InnerText.Trim();
                        oneBet += "#" + htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'bet-confirmation-details-row-odds')]")[j].InnerText.Trim();
                        result += oneBet + "~";
                    }

                    // The cash-out flag comes from a case-insensitive search of the raw page text,
                    // not from the parsed HTML.
                    if ((outputData.ToLower().Contains("total cash out")) || (outputData.ToLower().Contains("edit history")))
                    {
                        isCashout = true;
                    }

                    // When a cash-out table is present, the loop breaks and null is returned. The
                    // caller then keeps the bet with no legs, so LoadBets writes no row for it.
                    if (htmlDoc.DocumentNode.SelectNodes("//div[@class='cash-out-table-row-value']") == null)
                    {
                        return new Tuple<string, string, string, bool>(htmlDoc.DocumentNode.SelectSingleNode("//div[contains(@class,'bet-confirmation-header-ref')]").InnerText.Trim(), result, rule4, isCashout);
                    }
                    break;
                }
                catch (Exception e) { }
                await Task.Delay(2 * 1000);
            }
            return null;
        }

        /// <summary>
        /// The date is converted to UTC first, so DateTime.Now gives the current Unix time in
        /// milliseconds.
        /// </summary>
        public long DateTimeToUnixTimestampMillSeconds(DateTime dateTime)
        {
            return (long)(TimeZoneInfo.ConvertTimeToUtc(dateTime) - new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
