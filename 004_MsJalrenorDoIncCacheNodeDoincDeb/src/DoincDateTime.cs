/*
 * Converts between UTC and the Windows "Pacific Standard Time" zone, which includes daylight
 * saving. The zone is looked up by id on every call.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;

    public class DoincDateTime
    {
        public static DateTime PstNow
        {
            get
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            }
        }

        public static DateTime ToPstFromUtcMs(long utcMs)
        {
            // The input is taken as milliseconds since DateTime's zero point, 1 January 0001. For
            // example, 1000 becomes 10,000,000 ticks, one second past that point.
            var universalTime = new DateTime(utcMs * TimeSpan.TicksPerMillisecond); // convert to tick
            return TimeZoneInfo.ConvertTimeFromUtc(universalTime, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
        }

        public static DateTime ToPstFromUtc(DateTime utcDate)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(utcDate, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
        }

        public static DateTime ToUtcFromPst(DateTime pstDate)
        {
            return TimeZoneInfo.ConvertTimeToUtc(pstDate, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
        }
    }
}
