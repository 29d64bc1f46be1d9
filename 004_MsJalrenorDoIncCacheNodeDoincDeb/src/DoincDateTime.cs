namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;

    public class DoincDateTime
    {
        /// <summary>
        /// The lookup uses the Windows zone id, so it adjusts for daylight saving time, and it
        /// throws if that zone is missing.
        /// </summary>
        public static DateTime PstNow
        {
            get
            {
                var utcNow = DateTime.UtcNow;
                var pstNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
                return pstNow;
            }
        }

        /// <summary>
        /// Ticks count from 0001-01-01, so utcMs must be milliseconds since that epoch, not since
        /// 1970.
        /// </summary>
        public static DateTime ToPstFromUtcMs(long utcMs)
        {
            var universalTime = new DateTime(utcMs * TimeSpan.TicksPerMillisecond); // convert to tick
            var pstDateTime = TimeZoneInfo.ConvertTimeFromUtc(universalTime, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            return pstDateTime;
        }

        public static DateTime ToPstFromUtc(DateTime utcDate)
        {
            var pstDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            return pstDateTime;
        }

        /// <summary>
        /// pstDate must not have Kind Utc or Local, or the conversion throws.
        /// </summary>
        public static DateTime ToUtcFromPst(DateTime pstDate)
        {
            var utcDateTime = TimeZoneInfo.ConvertTimeToUtc(pstDate, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            return utcDateTime;
        }
    }
}
