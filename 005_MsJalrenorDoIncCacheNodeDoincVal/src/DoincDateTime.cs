using System;

namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public class DoincDateTime
    {
        public static DateTime PstNow
        {
            get
            {
                DateTime serverTimeUtc = DateTime.UtcNow;
                
                // FindSystemTimeZoneById looks the zone up in the Windows registry on every call;
                // the result follows daylight saving despite the zone's name.
                DateTime pstTime = TimeZoneInfo.ConvertTimeFromUtc( serverTimeUtc,
                    TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );

                return pstTime;
            }
        }

        public static DateTime ToPstFromUtcMs( long utcMs )
        {
            // utcMs counts milliseconds from 0001-01-01, the DateTime epoch, not from the Unix
            // epoch.
            DateTime utcTime = new DateTime(utcMs * TimeSpan.TicksPerMillisecond);
            
            DateTime pstTime = TimeZoneInfo.ConvertTimeFromUtc( utcTime,
                TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );

            return pstTime;
        }

        public static DateTime ToPstFromUtc( DateTime utcDate )
        {
            DateTime pstTime = TimeZoneInfo.ConvertTimeFromUtc( utcDate, TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );

            return pstTime;
        }

        public static DateTime ToUtcFromPst( DateTime pstDate )
        {
            // Throws if pstDate's Kind is Utc, or Local when the local zone is not Pacific.
            DateTime utcTime = TimeZoneInfo.ConvertTimeToUtc( pstDate, TimeZoneInfo.FindSystemTimeZoneById( "Pacific Standard Time" ) );

            return utcTime;
        }
    }
}
