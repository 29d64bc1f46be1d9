/*
 * Serializable snapshot of the module's state. It holds counters for head requests, cache hits and
 * cached items split by 200 and 400 status, bounded text journals of recent messages and requests,
 * and a latency histogram. All of these are public members that other code fills in; the
 * constructor only sets up the journals and the histogram, which has 101 buckets of 100 ms, the
 * last also taking anything at or above 10000.
 */
using System;
using System.Reflection;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    [Serializable]
    public class DoincValidationModuleSummary
    {
        public string CreatedTime;

        public long NumberOfHeadRequestsSuccess;
        public long NumberOfHeadRequestsFailure;

        public long NumberOfCacheHits_Expired200s;
        public long NumberOfCacheHits_Expired400s;

        public long NumberOfCacheHits_Unexpired200s;
        public long NumberOfCacheHits_Unexpired400s;

        public long NumberOfCachedItems_200s;
        public long NumberOfCachedItems_400s;

        public long NumberOfCachedItems_Pruned200s;
        public long NumberOfCachedItems_Pruned400s;

        public long NumberOfCachedItems;

        public CircularJournal MessagesJournal { get; set; }
        /// <summary>
        /// Not created by the constructor, so it stays null until something assigns it.
        /// </summary>
        public CircularJournal IpJournal { get; set; }

        public CircularJournal RequestJournal_New_200s { get; set; }
        public CircularJournal RequestJournal_New_400s { get; set; }

        public CircularJournal RequestJournal_Existing_200s { get; set; }
        public CircularJournal RequestJournal_Existing_400s { get; set; }

        public CircularJournal RequestJournal_Invalid_Missing_TLU { get; set; }
        public CircularJournal RequestJournal_Failed_Verification { get; set; }

        public ArrayHistogram RequestFulfilledHistogram;

        private string executingAssemblySerialization = null;
        /// <summary>
        /// Caches the assembly's file path on the first read while the value is empty. A value that
        /// was set, or carried in through serialization, is kept instead.
        /// ExecutingAssemblyDeserialization always reports the current path, so the two can differ
        /// for a summary that is read back in another process.
        /// </summary>
        public string ExecutingAssemblySerialization 
        { 
            get 
            {
                if ( string.IsNullOrWhiteSpace( executingAssemblySerialization ) )
                {
                    executingAssemblySerialization = Assembly.GetAssembly( typeof( DoincValidationModuleSummary ) ).Location;
                }
                return executingAssemblySerialization; 
            }
            set
            {
                executingAssemblySerialization = value;
            }
        }
        public string ExecutingAssemblyDeserialization { get { return Assembly.GetAssembly( typeof( DoincValidationModuleSummary ) ).Location; } }

        public object HotContentSummary { get; set; }

        /// <summary>
        /// Coarse latency counts at the 250 ms and 1000 ms boundaries; nothing in this class
        /// updates them.
        /// </summary>
        public long NumberOfRequests_Processed_Less_250_Ms;
        public long NumberOfRequests_Processed_Less_1000_Ms;
        public long NumberOfRequests_Processed_More_1000_Ms;

        public DoincValidationModuleSummary()
        {
            // Sizes are 200 messages and 75 entries per request journal; older entries are
            // overwritten once these fill.
            MessagesJournal = new CircularJournal( 200 );

            RequestJournal_New_200s = new CircularJournal( 75 );
            RequestJournal_New_400s = new CircularJournal( 75 );

            RequestJournal_Existing_200s = new CircularJournal( 75 );
            RequestJournal_Existing_400s = new CircularJournal( 75 );

            RequestJournal_Invalid_Missing_TLU = new CircularJournal( 75 );
            RequestJournal_Failed_Verification = new CircularJournal( 75 );

            // Buckets: 10 seconds at 100 ms intervals
            RequestFulfilledHistogram = new ArrayHistogram( 10000, 100 );
        }
    }
}
