/*
 * Samples a fixed list of Windows performance counters, plus one sampler per network interface, on
 * a repeating thread-pool timer, and exposes each counter object through a public property. Init
 * reads the window length and sampling period from a settings dictionary and starts the timer. The
 * first tick, not Init, builds the counters, and later ticks retry that build until it succeeds.
 * Each tick takes a non-blocking lock, so a tick that overlaps a running one is skipped rather
 * than queued. It then has every counter and NIC sampler collect one data point, re-initialising
 * any that reported an exception, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Ms.Jalrenor.Do.Inc.CacheNode.Common;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Core.v1
{
    /// <summary>
    /// Perf counter collector
    /// </summary>
    public class PerformanceCollector
    {
        /// <summary>
        /// Have we been initialized yet
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Number of data points our counters must keep before rotating over them
        /// </summary>
        public int NumberOfWindowDataPoints { get; set; }

        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Counts ticks dropped because an earlier tick still held the lock; the count is written
        /// into the journal each time it grows.
        /// </summary>
        private long PerformanceCallbackSkipped_MonitorLocked = 0;
        /// <summary>
        /// Counts ticks that found the counters still unbuilt after a build attempt; it is only
        /// changed while the lock is held.
        /// </summary>
        private long PerformanceCallbackSkipped_PerfCountersNotInitialized = 0;

        /// <summary>
        /// Log for troubleshooting purposes if needed
        /// </summary>
        public CircularJournal Journal { get; set; }

        /// <summary>
        /// List of Nic Info objects
        /// </summary>
        public List<NicInfo> NicsInfos { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter CpuCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter MemoryAvailableCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskReadsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskWritesPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskTransfersPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskQueueLengthCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskPercentDiskTimeCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskPercentDiskReadTimeCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DiskPercentDiskWriteTimeCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter TCPv4ConnectionFailuresCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter TCPv4ConnectionsActiveCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter TCPv4ConnectionsEstablishedCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter TCPv4ConnectionsPassiveCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter TCPv4ConnectionsResetCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter WebServiceBytesSentPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter WebServiceBytesReceivedPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter WebServiceGetRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter WebServiceHeadRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter DoincCacheTotalHitRequestsCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter DoincCacheTotalMissRequestsCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DoincCacheHitRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DoincCacheMissRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter DoincCacheTotalHitBytesCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter DoincCacheTotalMissBytesCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DoincCacheHitBytesPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter DoincCacheMissBytesPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter HealthServiceTotalSentBytesCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public DurableCounter HealthServiceTotalReceivedBytesCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrCurrentRequestsCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrBytesReceivedPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrBytesSentPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrCurrentWebsocketRequestsCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrFailedRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Performance counters
        /// </summary>
        public AverageCounter ArrRequestsPerSecCounter { get; set; }

        /// <summary>
        /// Keep track of each custom counter so we can init them and dispose them easily
        /// </summary>
        private IList<BaseCounter> Counters { get; set; }

        /// <summary>
        /// For guarding from re-entrancy
        /// </summary>
        private object PerformanceCallbackSync { get; set; }

        /// <summary>
        /// System.Threading.Timer runs its callback on the thread pool, so a slow tick can overlap
        /// the next one; PerformanceCallback guards against that with TryEnter.
        /// </summary>
        private Timer PerformanceTimer { get; set; }

        /// <summary>
        /// Total span each AverageCounter averages over; with WindowPeriodicity it sets
        /// NumberOfWindowDataPoints.
        /// </summary>
        private TimeSpan WindowTimespan { get; set; }

        /// <summary>
        /// Interval between timer ticks, which is also the gap between two data points of every
        /// counter.
        /// </summary>
        private TimeSpan WindowPeriodicity { get; set; }

        /// <summary>
        /// Init the perf counter collector class
        /// </summary>
        public PerformanceCollector()
        {
            // The list is created once here and only cleared later, so InitPerfCounters can reuse
            // it on every retry.
            Counters = new List<BaseCounter>();
            // Every counter and NicInfo gets Log as its logging delegate, so all their messages
            // land in this one journal alongside the callback's skip messages.
            Journal = new CircularJournal(100);
            // A dedicated lock object, created before any timer exists, so the first tick always
            // has something to lock on.
            PerformanceCallbackSync = new object();
        }

        /// <summary>
        /// Add to journal log
        /// </summary>
        /// <param name="message"></param>
        public void Log(string message)
        {
            // Passed as a delegate to each counter and NicInfo constructor; it only appends to the
            // journal and raises nothing itself.
            Journal.Add(message);
        }
        
        /// <summary>
        /// Must be called once after construction, because the constructor does not start the
        /// timer. Until the first tick finishes building, IsInitialized is false and the counter
        /// properties are null.
        /// </summary>
        public void Init(Dictionary<string, string> values)
        {
            // Missing or unparseable settings fall back to a 2-minute window and a 2-second
            // period, per the defaults passed to DataCoercion.ParseValue.
            WindowTimespan = DataCoercion.ParseValue(values, "DoInc_CacheNode_Perf_Collection_Window_Timespan", TimeSpan.FromMinutes(2d));
            WindowPeriodicity = DataCoercion.ParseValue(values, "DoInc_CacheNode_Perf_Collection_Periodicity_Timespan", TimeSpan.FromSeconds(2d));

            // A zero due time fires the first tick at once on a pool thread, so counter
            // construction may still be running when Init returns.
            PerformanceTimer = new Timer(PerformanceCallback, null, TimeSpan.Zero, WindowPeriodicity);
        }

        /// <summary>
        /// Init our performance watcher and counters
        /// </summary>
        private void InitPerfCounters()
        {
            // If any counter constructor throws, IsInitialized stays false and the next tick
            // reruns this whole method, starting from an empty list.
            try
            {
                // Clearing first means a retry after a partial failure does not leave duplicates
                // of the counters added before the throw. Properties assigned before that throw
                // still point at the older objects until they are reassigned.
                Counters.Clear();

                //calculate the number of data points we must keep between each counter
                NumberOfWindowDataPoints = (int) (WindowTimespan.TotalMilliseconds/WindowPeriodicity.TotalMilliseconds);

                // NICs are enumerated before any counter is created, so a failure reading the
                // network category leaves no counters at all for this attempt. The list is built
                // only once per successful init, so interfaces that appear later are not sampled.
                SetNicInfos();

                //create the performance counters
                CpuCounter = new AverageCounter(Log, "Processor", "% Processor Time", "_Total", NumberOfWindowDataPoints);
                // Every counter is also added to Counters, which is the only list the callback
                // iterates. A counter assigned to a property but not added here would never
                // collect data.
                Counters.Add(CpuCounter);

                // Memory and the TCPv4 counters pass string.Empty as the instance, while the disk
                // counters use the overload with no instance argument.
                MemoryAvailableCounter = new AverageCounter(Log, "Memory", "Available MBytes", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(MemoryAvailableCounter);

                // Disk counters use the four-argument constructor overload, unlike the
                // instance-taking calls around them.
                DiskReadsPerSecCounter = new AverageCounter(Log, "PhysicalDisk", "Disk Reads/sec", NumberOfWindowDataPoints);
                Counters.Add(DiskReadsPerSecCounter);

                DiskWritesPerSecCounter = new AverageCounter(Log, "PhysicalDisk", "Disk Writes/sec", NumberOfWindowDataPoints);
                Counters.Add(DiskWritesPerSecCounter);

                DiskTransfersPerSecCounter = new AverageCounter(Log, "PhysicalDisk", "Disk Transfers/sec", NumberOfWindowDataPoints);
                Counters.Add(DiskTransfersPerSecCounter);

                DiskQueueLengthCounter = new AverageCounter(Log, "PhysicalDisk", "Current Disk Queue Length", NumberOfWindowDataPoints);
                Counters.Add(DiskQueueLengthCounter);

                DiskPercentDiskTimeCounter = new AverageCounter(Log, "PhysicalDisk", "% Disk Time", NumberOfWindowDataPoints);
                Counters.Add(DiskPercentDiskTimeCounter);

                DiskPercentDiskReadTimeCounter = new AverageCounter(Log, "PhysicalDisk", "% Disk Read Time", NumberOfWindowDataPoints);
                Counters.Add(DiskPercentDiskReadTimeCounter);

                DiskPercentDiskWriteTimeCounter = new AverageCounter(Log, "PhysicalDisk", "% Disk Write Time", NumberOfWindowDataPoints);
                Counters.Add(DiskPercentDiskWriteTimeCounter);

                // Each TCPv4 counter follows the same pattern as the memory counter: an empty
                // instance name and the shared window size.
                TCPv4ConnectionFailuresCounter = new AverageCounter(Log, "TCPv4", "Connection Failures", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(TCPv4ConnectionFailuresCounter);

                TCPv4ConnectionsActiveCounter = new AverageCounter(Log, "TCPv4", "Connections Active", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(TCPv4ConnectionsActiveCounter);

                TCPv4ConnectionsEstablishedCounter = new AverageCounter(Log, "TCPv4", "Connections Established", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(TCPv4ConnectionsEstablishedCounter);

                TCPv4ConnectionsPassiveCounter = new AverageCounter(Log, "TCPv4", "Connections Passive", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(TCPv4ConnectionsPassiveCounter);

                TCPv4ConnectionsResetCounter = new AverageCounter(Log, "TCPv4", "Connections Reset", string.Empty, NumberOfWindowDataPoints);
                Counters.Add(TCPv4ConnectionsResetCounter);

                // Web Service and Application Request Routing counters read the "_Total" instance.
                WebServiceBytesSentPerSecCounter = new AverageCounter(Log, "Web Service", "Bytes Sent/sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(WebServiceBytesSentPerSecCounter);

                WebServiceBytesReceivedPerSecCounter = new AverageCounter(Log, "Web Service", "Bytes Received/sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(WebServiceBytesReceivedPerSecCounter);

                WebServiceGetRequestsPerSecCounter = new AverageCounter(Log, "Web Service", "Get Requests/sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(WebServiceGetRequestsPerSecCounter);

                WebServiceHeadRequestsPerSecCounter = new AverageCounter(Log, "Web Service", "Head Requests/sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(WebServiceHeadRequestsPerSecCounter);

               
                // DurableCounter takes no window size, unlike AverageCounter, so
                // NumberOfWindowDataPoints does not affect it.
                DoincCacheTotalHitRequestsCounter = new DurableCounter(Log, "Application Request Routing Cache", "Hit Requests", "_Total");
                Counters.Add(DoincCacheTotalHitRequestsCounter);

                DoincCacheHitRequestsPerSecCounter = new AverageCounter(Log, "Application Request Routing Cache", "Hit Requests / sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(DoincCacheHitRequestsPerSecCounter);

                DoincCacheTotalMissRequestsCounter = new DurableCounter(Log, "Application Request Routing Cache", "Miss Requests", "_Total");
                Counters.Add(DoincCacheTotalMissRequestsCounter);

                DoincCacheMissRequestsPerSecCounter = new AverageCounter(Log, "Application Request Routing Cache", "Miss Requests / sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(DoincCacheMissRequestsPerSecCounter);

                DoincCacheTotalHitBytesCounter = new DurableCounter(Log, "Application Request Routing Cache", "Hit Bytes", "_Total");
                Counters.Add(DoincCacheTotalHitBytesCounter);

                DoincCacheTotalMissBytesCounter = new DurableCounter(Log, "Application Request Routing Cache", "Miss Bytes", "_Total");
                Counters.Add(DoincCacheTotalMissBytesCounter);

                DoincCacheHitBytesPerSecCounter = new AverageCounter(Log, "Application Request Routing Cache", "Hit Bytes / sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(DoincCacheHitBytesPerSecCounter);

                DoincCacheMissBytesPerSecCounter = new AverageCounter(Log, "Application Request Routing Cache", "Miss Bytes / sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(DoincCacheMissBytesPerSecCounter);


             
                // These two read a fixed, named Web Service instance instead of "_Total", so they
                // only find data if a site instance with exactly that name exists.
                HealthServiceTotalSentBytesCounter = new DurableCounter(Log, "Web Service", "Total Bytes Sent", "CacheNodeService_E77D08D0-5FEA-4315-8C95-10D359D59294");
                Counters.Add(HealthServiceTotalSentBytesCounter);

                HealthServiceTotalReceivedBytesCounter = new DurableCounter(Log, "Web Service", "Total Bytes Received", "CacheNodeService_E77D08D0-5FEA-4315-8C95-10D359D59294");
                Counters.Add(HealthServiceTotalReceivedBytesCounter);


            
                // The routing-server counters are created last; a throw in any earlier constructor
                // means none of them exist for this attempt.
                ArrCurrentRequestsCounter = new AverageCounter(Log, "Application Request Routing Server", "Current Requests", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrCurrentRequestsCounter);

                ArrBytesReceivedPerSecCounter = new AverageCounter(Log, "Application Request Routing Server", "Bytes Received / Sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrBytesReceivedPerSecCounter);

                ArrBytesSentPerSecCounter = new AverageCounter(Log, "Application Request Routing Server", "Bytes Sent / Sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrBytesSentPerSecCounter);

                ArrCurrentWebsocketRequestsCounter = new AverageCounter(Log, "Application Request Routing Server", "Current Websocket Requests", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrCurrentWebsocketRequestsCounter);

                ArrFailedRequestsPerSecCounter = new AverageCounter(Log, "Application Request Routing Server", "Failed Requests / Sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrFailedRequestsPerSecCounter);

                ArrRequestsPerSecCounter = new AverageCounter(Log, "Application Request Routing Server", "Requests / Sec", "_Total", NumberOfWindowDataPoints);
                Counters.Add(ArrRequestsPerSecCounter);

                //all the counters have been init'd
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                // Set explicitly so a failed rebuild, including one forced by clearing
                // IsInitialized from outside, is retried on the next tick.
                IsInitialized = false;
                // The exception is logged and swallowed, which keeps the timer alive for the
                // retry.
                BaseService.LogException(ex);
            }
        }

        /// <summary>
        /// Callback to gather our performance data
        /// </summary>
        /// <param name="state"></param>
        private void PerformanceCallback(object state)
        {
            // TryEnter returns at once instead of waiting, so a slow tick causes later ticks to be
            // dropped rather than piling up pool threads.
            if (!Monitor.TryEnter(PerformanceCallbackSync))
            {
                // This path runs without the lock, and several overlapping ticks can reach it
                // together, hence the atomic increment.
                long skipped = Interlocked.Increment(ref PerformanceCallbackSkipped_MonitorLocked);
                Journal.Add(string.Format("PerformanceCallback skipped, could not obtail a lock, occurrences: {0}", skipped));
                return;
            }

            // IsInitialized has a public setter, so setting it to false from outside makes the
            // next tick rebuild every counter and NIC sampler.
            if (!IsInitialized)
            {
                //init perform counters
                InitPerfCounters();
            }

            //if we are here and we aren't locked, and are initialized, then do work
            if (!IsInitialized)
            {
                // A plain increment suffices here because the lock is still held.
                PerformanceCallbackSkipped_PerfCountersNotInitialized++;
                Journal.Add(string.Format("PerformanceCallback skipped,  perf counters are not initialized: {0}", PerformanceCallbackSkipped_PerfCountersNotInitialized));
                // This branch has no finally, so the lock is released explicitly before returning.
                Monitor.Exit(PerformanceCallbackSync);
            }
            else
            {
                // One try covers both loops, so an exception from any counter skips the remaining
                // counters and all NICs for this tick only.
                try
                {
                    //collect data for all the counters we track
                    foreach (BaseCounter c in Counters)
                    {
                        // Collection runs synchronously on the timer thread with a null state, one
                        // counter after another in Counters order.
                        c.CollectDataCallback(null);

                        // A counter that recorded an exception is re-initialised on its own,
                        // without rebuilding the rest; it collects again on the next tick.
                        if (c.LastException != null)
                        {
                            c.Init();
                        }
                    }

                    //collect data for all the network interfaces we track
                    foreach (NicInfo n in NicsInfos)
                    {
                        // NicInfo samplers follow the same collect-then-reinit pattern as the
                        // counters above.
                        n.CollectDataCallback();

                        if (n.LastException != null)
                        {
                            n.Init();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logging and swallowing here keeps an unexpected counter failure from ending
                    // the callback with the lock still held.
                    BaseService.LogException(ex);
                }
                finally
                {
                    //exit the SYNC lock
                    Monitor.Exit(PerformanceCallbackSync);
                }
            }
        }

        /// <summary>
        /// Builds the full list locally and assigns NicsInfos only at the end, so the callback
        /// never sees a half-filled list.
        /// </summary>
        private void SetNicInfos()
        {
            // Constructing the category and reading its instances can throw, which aborts
            // InitPerfCounters through its catch.
            var pcCategory = new PerformanceCounterCategory("Network Interface");
            var instanceNames = pcCategory.GetInstanceNames();
            var nics = new List<NicInfo>();

            foreach (var n in instanceNames)
            {
                // Each sampler shares the same window size as the AverageCounters. For example,
                // the 2-minute default over a 2-second period gives 120000 / 2000 = 60 points.
                var ni = new NicInfo(Log, n, NumberOfWindowDataPoints);
                nics.Add(ni);
            }

            NicsInfos = nics;
        }

        /// <summary>
        /// Dispose the performance timer if it was created
        /// </summary>
        public void Dispose()
        {
            // PerformanceTimer is null if Init was never called, so this check lets Dispose run
            // safely on a collector that never started.
            if (PerformanceTimer != null)
            {
                // Only the timer is released here; the objects in Counters and NicsInfos are left
                // as they are.
                PerformanceTimer.Dispose();
            }
        }
    }
}
