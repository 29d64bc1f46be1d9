/*
 * Converts between UTC and Pacific time through the "Pacific Standard Time" zone, which covers
 * daylight saving. TimeZoneInfo looks up the zone on every call and throws when the machine has no
 * zone with that id.
 */
using System;

namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public class DoincDateTime
    {
        public static DateTime PstNow
        {
            get
            {
                return TimeZoneInfo.ConvertTimeFromUtc( DateTime.UtcNow,
                    TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );
            }
        }

        public static DateTime ToPstFromUtcMs( long utcMs )
        {
            // utcMs counts milliseconds from DateTime's tick origin rather than the Unix epoch,
            // which matches the UtcNowMs values that DoincDateTimeRefresher produces.
            DateTime utcTime = new DateTime(utcMs * TimeSpan.TicksPerMillisecond);
            
            return TimeZoneInfo.ConvertTimeFromUtc( utcTime,
                TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );
        }

        public static DateTime ToPstFromUtc( DateTime utcDate )
        {
            return TimeZoneInfo.ConvertTimeFromUtc( utcDate, TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );
        }

        public static DateTime ToUtcFromPst( DateTime pstDate )
        {
            return TimeZoneInfo.ConvertTimeToUtc( pstDate, TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );
        }
    }
}
