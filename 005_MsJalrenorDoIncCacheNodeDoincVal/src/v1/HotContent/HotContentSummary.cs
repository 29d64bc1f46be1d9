namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent
{
    using System;
    using System.Linq;

    /// <summary>
    /// The cache summary that the module dumps to disk.
    /// </summary>
    [Serializable]
    public class HotContentSummary
    {
        /// <summary>
        /// Request counters are cumulative since the manager was created.
        /// </summary>
        public long NumberOfRequests_Empty_Host;
        public long NumberOfRequests_Empty_Url;
        public long NumberOfRequests_Empty_Range;
        public long NumberOfRequests_Missing_Range_Dash;
        public long NumberOfRequests_Equal_Megabyte;
        public long NumberOfRequests_Not_Equal_Megabyte;

        public string[] HotContentInfos;
        /// <summary>
        /// HotContentInfos is null until GetSummary has run, and Count() on null throws, so read
        /// this only after that.
        /// </summary>
        public long NumberOfHotContentInfos {
            get
            {
                return HotContentInfos.Count();
            }
        }

        /// <summary>
        /// These six counts are reset to zero at the start of every analysis run.
        /// </summary>
        public long NumberOfContent_Hot=0; //all items considered "hot" for 40GB
        public long NumberOfContent_Cold=0; //all items considered "cold" for 40GB
        public long NumberOfContent_Still_Hot=0; //(Hot to Hot)
        public long NumberOfContent_Still_Cold=0; //(Cold to Cold)
        public long NumberOfContent_ChangedTo_Cold=0; //(Hot to Cold)
        public long NumberOfContent_ChangedTo_Hot=0; //(old Cold to New Hot)

        /// <summary>
        /// Whole megabytes of 1048576 bytes, truncated.
        /// </summary>
        public long NumberOfMegabytes_Hot=0; //number of MBs designated "hot",
        public long NumberOfMegabytes_Cold=0; //number of MBs designated "cold",
        public float Percent_Megabytes_Hot=0; //percent of MBs designated "hot"

        /// <summary>
        /// Holds the number of entries removed by the most recent analysis run, not a running
        /// total.
        /// </summary>
        public long NumberOfItemsPurged=0;

        public CircularJournal ErrorJournal;
        public long NumberOfHits_Hot=0; //number of HITS containing a "hot" range
        public long NumberOfHits_Cold=0; //number of HITS containing a "cold" range
        public long NumberOfHits=0; //total HITS
        public float Percent_Hits_Hot=0; //percent of HITS containing a "hot" range
        public CircularJournal Journal;

        /// <summary>
        /// Constructor.
        /// </summary>
        public HotContentSummary()
        {
            ErrorJournal = new CircularJournal(10);
            Journal = new CircularJournal(100);
        }
    }
}
