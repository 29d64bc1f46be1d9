/*
 * Parses byte ranges from Range header values and tracks how often each range is requested.
 * Request threads raise a HotContentInfo's counters with AddIncident, and a periodic ComputeRps
 * call turns the count gathered since its last run into a requests-per-second rate.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    [Serializable]
    public struct Range
    {
        public const long Megabyte = 1048576; //1024 * 1024;
        public long Start;
        public long End;
        
        public long NumberOfBytes {
            get
            {
                // End is inclusive, so bytes=0-1048575 gives 1048576 bytes, which IsMegabyte
                // accepts.
                return End - Start + 1;
            }
        }
        public bool IsMegabyte
        {
            get
            {
                return NumberOfBytes == Megabyte;
            }
        }

        /// <summary>
        /// Null when either number does not parse, as in an open-ended or multi-part range.
        /// </summary>
        public static Range? ParseRange(string rangeString, int indexOfDash)
        {
            Range res = new Range();
            //the start follows "bytes=", or begins at 0 when the units are left out
            int indexOfStart = rangeString.IndexOf('=') + 1;
            // For "bytes=0-99" the dash is at 7 and the start index is 6, so startString is "0"
            // and endString is "99".
            string startString = rangeString.Substring(indexOfStart, indexOfDash-indexOfStart);
            string endString = rangeString.Substring(indexOfDash+1, rangeString.Length-indexOfDash-1);
            if (!long.TryParse(startString, out res.Start) || !long.TryParse(endString, out res.End))
            {
                return null;
            }
            return res;
        }
    }

    [Serializable]
    public class HotContentInfo
    {
        private long LastRpsComputedAt;
        private const long MinElapsedTimeForRpsCalculation = 60000; //60 seconds
        /// <summary>
        /// Static, so every instance measures against one clock; LastRpsComputedAt starts at 0, so
        /// a first rate appears only after the stopwatch passes 60 seconds.
        /// </summary>
        private static Stopwatch StopWatch = Stopwatch.StartNew();
        private static long Now
        {
            get
            {
                return StopWatch.ElapsedMilliseconds;
            }
        }

        public double Rps; //request per second
        public bool IsHot;
        public long CurrentIncidentCount; //number of incidents since LastComputedAt
        public long LastIncidentCount;
        public long TotalIncidentCount;
        public long LastElapsed;
        public Range Range;
        public string Key;

        public HotContentInfo()
        {
            Rps = 0;
            LastIncidentCount = 0;
            TotalIncidentCount = 0;
        }

        /// <summary>
        /// Compute the RPS - from last calculation.
        /// </summary>
        public void ComputeRps()
        {
            long elapsedMs = Now - LastRpsComputedAt;
            if (elapsedMs > MinElapsedTimeForRpsCalculation) //1 min
            {
                LastElapsed = elapsedMs;
                // Exchange reads and zeroes the count in one step, so incidents added meanwhile
                // land in the next window. Example: 120 incidents over 60,500 ms give an Rps of
                // about 1.98.
                LastIncidentCount = Interlocked.Exchange(ref CurrentIncidentCount, 0);
                Rps = LastIncidentCount / (elapsedMs / 1000.00);
                LastRpsComputedAt = Now;
            }
        }

        public void AddIncident()
        {
            Interlocked.Increment(ref CurrentIncidentCount);
            // Unlike CurrentIncidentCount, this total is never reset.
            Interlocked.Increment(ref TotalIncidentCount);
        }
    }
}
