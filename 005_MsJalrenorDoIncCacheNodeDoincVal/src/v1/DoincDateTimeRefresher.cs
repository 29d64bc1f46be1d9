/*
 * Keeps cached copies of the current UTC and Pacific time, both as DateTime and as millisecond
 * counts. A timer refreshes them every 100 ms, so callers can read a clock without a time-zone
 * lookup. The values can be about one period old.
 */
using System;
using System.Threading;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1
{
    public static class DoincDateTimeRefresher
    {
        private static long semaphore;

        static Timer Timer { get; set; }

        public static DateTime UtcNow { get; set; }

        public static long UtcNowMs { get; set; }

        public static DateTime PstNow { get; set; }

        public static long PstNowMs { get; set; }


        static DoincDateTimeRefresher()
        {
            // Filled once synchronously, so the properties hold real times before the timer's
            // first tick.
            SetDateTimeCallback( null );
            Timer = new Timer( SetDateTimeCallback, null, 0, 100 );
        }

        private static void SetDateTimeCallback( object state )
        {
            // Only the callback that moves the flag from 0 to 1 refreshes the values; an
            // overlapping callback skips.
            if ( Interlocked.CompareExchange( ref semaphore, 1, 0 ) == 0 )
            {
                try
                {
                    UtcNow = DateTime.UtcNow;
                    // Milliseconds from DateTime's tick origin, which is the form
                    // DoincDateTime.ToPstFromUtcMs takes.
                    UtcNowMs = UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

                    PstNow = DoincDateTime.PstNow;
                    PstNowMs = PstNow.Ticks / TimeSpan.TicksPerMillisecond;
                }
                finally
                {
                    semaphore = 0;
                }
            }
        }
    }
}
