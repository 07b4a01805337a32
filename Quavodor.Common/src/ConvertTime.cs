using System;

namespace Quavodor.Common
{
    public static class ConvertTime
    {
        /// <summary>
        /// Sportsbet gives times as Unix milliseconds; returned in local time.
        /// </summary>
        public static DateTime UnixTimeToDateTimeFromSportBet(long unixTime)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixTime).LocalDateTime;
        }
    }
}
