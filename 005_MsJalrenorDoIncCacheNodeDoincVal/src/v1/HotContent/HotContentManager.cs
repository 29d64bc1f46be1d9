namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Counts requests per host, url and Range value. Each analysis marks the highest-RPS ranges
    /// hot until their bytes reach MaxBytesCached.
    /// </summary>
    public class HotContentManager
    {
        private Timer AnalyzeContentTimer { get; set; }
        private ConcurrentDictionary<string, HotContentInfo> ContentStatistics { get; set; }
        public HotContentSummary Summary { get; set; }

        // For waiting to eliminate overlapping analysis iterations.
        private SemaphoreSlim semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Constructor.
        /// </summary>
        public HotContentManager()
        {
            ContentStatistics = new ConcurrentDictionary<string, HotContentInfo>();
            Summary = new HotContentSummary();
            // Runs every 2 minutes. Since that is more than ComputeRps's 60 s minimum, every run
            // recomputes RPS.
            AnalyzeContentTimer = new Timer(AnalyzeContent, null, 120000, 120000);
        }

        /// <summary>
        /// Records a request for a content range (range 0-1048576*N) and tells whether that range is hot.
        /// </summary>
        /// <param name="host">The URI host.</param>
        /// <param name="url">The URI url.</param>
        /// <param name="rangeString">The HTTP 'Range' header value whose form is - Range: bytes={range-start}-{range-end}.</param>
        /// <returns>True if the requested content is 'Hot'.</returns>
        public bool AddIncident(string host, string url, string rangeString)
        {
            // Counts every call, including ones rejected below.
            Interlocked.Increment(ref Summary.NumberOfHits);
            if ((host == null) || (host.Length == 0))
            {
                Interlocked.Increment(ref Summary.NumberOfRequests_Empty_Host);
                return false;
            }

            if ((url == null) || (url.Length == 0))
            {
                Interlocked.Increment(ref Summary.NumberOfRequests_Empty_Url);
                return false;
            }

            if ((rangeString == null || (rangeString.Length == 0)))
            {
                Interlocked.Increment(ref Summary.NumberOfRequests_Empty_Range);
                return false;
            }


            HotContentInfo content = null;
            // An unparseable range creates no entry and returns false. It is counted as neither
            // hot nor cold.
            Range? parsedRange = GetRange(rangeString);

            if (parsedRange != null)
            {
                // The key holds the raw Range text, so "bytes=0-9" and "0-9" are tracked
                // separately.
                string cacheKey = string.Format("{0}:{1}:{2}", host, url, rangeString);
                if (!ContentStatistics.TryGetValue(cacheKey, out content))
                {
                    content = new HotContentInfo();
                    content.Range = parsedRange.Value;
                    content.Key = cacheKey;
                    // If another thread added the key first, GetOrAdd returns that entry, so
                    // racing callers share one instance.
                    content = ContentStatistics.GetOrAdd(cacheKey, content);
                }
                content.AddIncident();
                if (parsedRange.Value.IsMegabyte)
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Equal_Megabyte);
                }
                else
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Not_Equal_Megabyte);
                }
            }

            if (content != null)
            {
                // Reflects the last analysis run, so a new entry stays cold until then.
                if (content.IsHot)
                {
                    Interlocked.Increment(ref Summary.NumberOfHits_Hot);
                }
                else
                {
                    Interlocked.Increment(ref Summary.NumberOfHits_Cold);
                }
                return content.IsHot;
            }
            return false;
        }


        /// <summary>
        /// Gets the Range value.
        /// </summary>
        /// <param name="rangeString">The range value.</param>
        /// <returns>The Range or null.</returns>
        private Range? GetRange(string rangeString)
        {
            int indexOfDash = rangeString.IndexOf('-');
            if (indexOfDash < 0)
            {
                Interlocked.Increment(ref Summary.NumberOfRequests_Missing_Range_Dash);
                return null;
            }

            return Range.ParseRange(rangeString, indexOfDash);

        }

        /// <summary>
        /// Get the Summary (only to be called by WriteSummary in the Validator module).
        /// </summary>
        /// <param name="topN">How many top items to take.</param>
        /// <returns>The HotContentSummary.</returns>
        public HotContentSummary GetSummary(int topN)
        {
            // Reads counters without locking, so values may be mid-update. Fewer than topN entries
            // give a shorter array.
            List<KeyValuePair<string, HotContentInfo>> orderedStats = ContentStatistics.OrderByDescending(x=>x.Value.Rps).Take(topN).ToList();
            string[] logs = new string[orderedStats.Count];

            string log;
            int n = 0;

            foreach (KeyValuePair<string, HotContentInfo> item in orderedStats)
            {
                log = string.Format("Rank:[{0}] - IsHot:{1}, RPS:{2}, Hits[current:{3}, last:{4}, total:{5}], Range[{6}-{7} [{8}]], {9}",
                    n + 1,
                    item.Value.IsHot,
                    item.Value.Rps,
                    item.Value.CurrentIncidentCount,
                    item.Value.LastIncidentCount,
                    item.Value.TotalIncidentCount,
                    item.Value.Range.Start,
                    item.Value.Range.End,
                    item.Value.Range.NumberOfBytes,
                    item.Key);
                logs[n++] = log;
            }
            Summary.HotContentInfos = logs;
            return Summary;
        }

        /// <summary>
        /// Analyzes content based on elapsed time, last count and current count and convert into hotness.
        /// </summary>
        /// <param name="o">Unused</param>
        private void AnalyzeContent(object o)
        {
            try
            {
                // Waits without a timeout, so a run longer than 2 minutes makes the next tick wait
                // for it.
                semaphore.Wait();

                long bytesCached = 0;
                long bytesUncached = 0;
                long itemCount = 0;
                long itemsPruned = 0;

                // Each run counts the content afresh.
                Summary.NumberOfContent_Hot = Summary.NumberOfContent_Cold = 0;
                Summary.NumberOfContent_Still_Hot = Summary.NumberOfContent_Still_Cold = 0;
                Summary.NumberOfContent_ChangedTo_Hot = Summary.NumberOfContent_ChangedTo_Cold = 0;

                // Recompute RPS
                foreach (var item in ContentStatistics)
                {
                    item.Value.ComputeRps();
                }

                #region Determine set of decaying Hot and New Hot and iterate

                HotContentInfo oldValue = null;
                // Greedy fill: ranges are taken in order of falling RPS.
                IOrderedEnumerable<HotContentInfo> orderedStats = ContentStatistics.Select(x => x.Value).OrderByDescending(x => x.Rps);
                foreach (HotContentInfo v in orderedStats)
                {
                    // Checked before adding, so the last hot range can push bytesCached past the
                    // limit.
                    if (bytesCached < MaxBytesCached)
                    {
                        bytesCached += v.Range.NumberOfBytes;
                        if (v.IsHot) //previously hot
                        {
                            Summary.NumberOfContent_Still_Hot += 1;
                        }
                        else
                        {
                            v.IsHot = true; //make it hot.
                            Summary.NumberOfContent_ChangedTo_Hot += 1;
                        }
                        Summary.NumberOfContent_Hot += 1;
                    }
                    else
                    {
                        bytesUncached += v.Range.NumberOfBytes;
                        if (!v.IsHot) //previously cold
                        {
                            Summary.NumberOfContent_Still_Cold += 1;
                        }
                        else
                        {
                            v.IsHot = false; //make it cold.
                            Summary.NumberOfContent_ChangedTo_Cold += 1;
                        }
                        Summary.NumberOfContent_Cold+=1;
                    }

                    // 2,500,000 items have a range of 100,000-100,999 (1 megabyte), 100k - instead of an int (32 bits) we will need a long (64 bits) to get to 7 or 8 billion to map to the disk size on storage.
                    // Not sure where to come up with X, let's just keep the threshold big until we find an appropriate threshold.
                    if (itemCount++ > 2500000)
                    {
                        // itemCount is compared before it is incremented, so the first 2,500,001
                        // entries in RPS order are kept. The lowest-RPS entries are removed after
                        // being counted for this run.
                        ContentStatistics.TryRemove(v.Key, out oldValue);
                        itemsPruned += 1;
                    }
                    // Ends at this run's total. It is left unchanged when there are no entries.
                    Summary.NumberOfItemsPurged = itemsPruned;
                }
                #endregion

                // Integer division truncates, so 1,500,000 bytes count as 1 MB.
                Summary.NumberOfMegabytes_Hot = bytesCached / Range.Megabyte;
                Summary.NumberOfMegabytes_Cold = bytesUncached / Range.Megabyte;
                // With nothing to divide by, the percentages are 0.
                Summary.Percent_Megabytes_Hot = (Summary.NumberOfMegabytes_Hot + Summary.NumberOfMegabytes_Cold) == 0 ? 0 : 100f * Summary.NumberOfMegabytes_Hot / (1.0f * Summary.NumberOfMegabytes_Hot + 1.0f * Summary.NumberOfMegabytes_Cold);


                // The hit counts come from AddIncident and are never reset, so this percentage
                // covers all traffic since start.
                Summary.Percent_Hits_Hot = (Summary.NumberOfHits_Hot + Summary.NumberOfHits_Cold) == 0 ? 0 : 100f * Summary.NumberOfHits_Hot / (1.0f * Summary.NumberOfHits_Hot + 1.0f * Summary.NumberOfHits_Cold);


            }
            catch (Exception e)
            {
                // Only the analysis keeps its errors in ErrorJournal.
                string message = string.Format("Exception occurred while analyzing content: {0} : {1}", e.Message, e.StackTrace);
                Summary.ErrorJournal.Add(message);
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// 1048576000 is 1000 × 1048576, so MaxBytesCached is 41,943,040,000 bytes.
        /// </summary>
        private const long GigabyteInBytes = 1048576000; //alternatively 1024*1024*1024, but storage uses base10 notation
        private static long MaxBytesCached = GigabyteInBytes * 40; //WE 2018:8GB cache size, WE 2019:40GB Cache size.
    }
}
