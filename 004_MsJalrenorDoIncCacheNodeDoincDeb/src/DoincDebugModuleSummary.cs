/*
 * Holds the counters and recent-request samples that DoincDebugModule updates from request threads
 * and serializes on a timer. Counters are plain long fields raised with Interlocked.Increment. The
 * history buffers keep the latest six RequestInfo objects per outcome, and the exception journal
 * keeps the latest 20 time-stamped messages. Clone builds a separate copy so serialization never
 * reads the live buffers.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;

    [Serializable]
    public class DoincDebugModuleSummary
    {
        /// <summary>
        /// Capacity of each history buffer; a seventh entry overwrites the oldest.
        /// </summary>
        private const int HistorySize = 6;

        /// <summary>
        /// Public fields rather than properties, since Interlocked.Increment needs a ref to the
        /// storage.
        /// </summary>
        public long NumberOfRequests;

        public long NumberOfRequests_Not_ContentLengthFilter;
        public long NumberOfRequests_Full_File;
        public long NumberOfRequests_Not_Gets;

        public long NumberOfRequests_NonZero_ContentLength_Missing_ContentRange;
        public long NumberOfRequests_NonZero_ContentLength_Present_ContentRange;
        public long NumberOfRequests_Zero_ContentLength_Present_ContentRange;
        public long NumberOfRequests_Zero_ContentLength_Missing_ContentRange;

        public CircularJournal Journal_NonZero_ContentLength_Missing_ContentRange { get; set; }
        public CircularJournal Journal_NonZero_ContentLength_Present_ContentRange { get; set; }
        public CircularJournal Journal_Zero_ContentLength_Present_ContentRange { get; set; }
        public CircularJournal Journal_Zero_ContentLength_Missing_ContentRange { get; set; }

        /// <summary>
        /// Created with room for 20 entries. Its Add prefixes each message with the current Pacific
        /// time.
        /// </summary>
        public CircularJournal Exceptions { get; set; }

        public CircularBuffer<RequestInfo> History_NonZero_ContentLength_Missing_ContentRange { get; set; }
        public CircularBuffer<RequestInfo> History_NonZero_ContentLength_Present_ContentRange { get; set; }
        public CircularBuffer<RequestInfo> History_Zero_ContentLength_Present_ContentRange { get; set; }
        public CircularBuffer<RequestInfo> History_Zero_ContentLength_Missing_ContentRange { get; set; }
        

        /// <summary>
        /// Every buffer starts empty, so Clone's fresh instance already has usable buffers for any
        /// member the copy fails to reach.
        /// </summary>
        public DoincDebugModuleSummary()
        {
            this.History_NonZero_ContentLength_Missing_ContentRange = new CircularBuffer<RequestInfo>(HistorySize);
            this.History_NonZero_ContentLength_Present_ContentRange = new CircularBuffer<RequestInfo>(HistorySize);
            this.History_Zero_ContentLength_Present_ContentRange = new CircularBuffer<RequestInfo>(HistorySize);
            this.History_Zero_ContentLength_Missing_ContentRange = new CircularBuffer<RequestInfo>(HistorySize);
            this.Exceptions = new CircularJournal(20);
        }

        /// <summary>
        /// Copies each member on its own rather than under one lock, so counters and buffers can
        /// reflect slightly different moments. Each buffer copy is taken under that buffer's lock,
        /// so it never holds a half-written Add.
        /// </summary>
        public DoincDebugModuleSummary Clone()
        {
            var clone = new DoincDebugModuleSummary();

            try
            {
                clone.NumberOfRequests = this.NumberOfRequests;

                clone.NumberOfRequests_Not_ContentLengthFilter = this.NumberOfRequests_Not_ContentLengthFilter;
                clone.NumberOfRequests_Not_Gets = this.NumberOfRequests_Not_Gets;
                clone.NumberOfRequests_Full_File = this.NumberOfRequests_Full_File;

                clone.NumberOfRequests_NonZero_ContentLength_Missing_ContentRange = this.NumberOfRequests_NonZero_ContentLength_Missing_ContentRange;
                clone.NumberOfRequests_NonZero_ContentLength_Present_ContentRange = this.NumberOfRequests_NonZero_ContentLength_Present_ContentRange;
                clone.NumberOfRequests_Zero_ContentLength_Present_ContentRange = this.NumberOfRequests_Zero_ContentLength_Present_ContentRange;
                clone.NumberOfRequests_Zero_ContentLength_Missing_ContentRange = this.NumberOfRequests_Zero_ContentLength_Missing_ContentRange;

                clone.History_NonZero_ContentLength_Missing_ContentRange = this.History_NonZero_ContentLength_Missing_ContentRange.Clone();
                clone.History_NonZero_ContentLength_Present_ContentRange = this.History_NonZero_ContentLength_Present_ContentRange.Clone();
                clone.History_Zero_ContentLength_Present_ContentRange = this.History_Zero_ContentLength_Present_ContentRange.Clone();
                clone.History_Zero_ContentLength_Missing_ContentRange = this.History_Zero_ContentLength_Missing_ContentRange.Clone();
                clone.Exceptions = this.Exceptions.CloneJournal();
            }
            catch (Exception ex)
            {
                // The error goes into this instance's journal, not the clone's. The partly filled
                // clone is still returned, with fresh empty buffers where copying stopped.
                this.Exceptions.Add(ex.ToString());
            }

            return clone;
        }
    }
}
