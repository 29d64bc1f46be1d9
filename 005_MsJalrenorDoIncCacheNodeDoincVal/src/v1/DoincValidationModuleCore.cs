namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent;

    /// <summary>
    /// Validates each request by sending a one-byte ranged GET for the same URI to the origin and
    /// caching the status it gets back per URI. All state is static, so every instance shares one
    /// cache, summary, logger and set of timers.
    /// </summary>
    public class DoincValidationModuleCore : IDoincValidationModuleCore
    {
        /// <summary>
        /// The folder path for log files.  Should not end in directory separator e.g. '\'.
        /// </summary>
        private static string LogFolderPath = string.Empty;

        /// <summary>
        /// Used to calculate the duration processing of a request.
        /// Only created once when the AppDomain is instantiated.
        /// </summary>
        private static Stopwatch Stopwatch = Stopwatch.StartNew();

        // For async waiting
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// When enabled, every request reads and rewrites a counter file, one request at a time
        /// through the semaphore.
        /// </summary>
        private static bool IsInvocationCountLoggingEnabled = true;

        /// <summary>
        /// If the file paths are these strings, then don't attempt to validate.
        /// Can add more file paths as necessary.
        /// </summary>
        private string[] exemptFilePaths = { "/", "/SUMMARY", "/ROLLINGLOG" };
        /// <summary>
        /// Both good and bad results stay cached for 15 minutes before the origin is asked again.
        /// </summary>
        private static TimeSpan ValidItemCacheTimeSpan = new TimeSpan(0, 15, 0);
        private static TimeSpan InvalidItemCacheTimeSpan = new TimeSpan(0, 15, 0);
        private static bool IsHotContentManagerEnabled { get; set; }
        private static long DebugCallCount { get; set; }
        private static DoincValidationModuleSummary Summary { get; set; }
        private static HotContentManager HotContentManager { get; set; }
        private static ConcurrentDictionary<string, DoincTimestamped<HttpStatusCode>> ValidationCache { get; set; }
        private static Timer WriteSummaryTimer { get; set; }
        private static object WriteSummarySync = new object();
        private static Timer PruneRtcTimer { get; set; }
        private static object PruneRtcSync = new object();
        private static FileLogger FileLogger { get; set; }

        /// <summary>
        /// Each construction replaces the shared static state: a new empty validation cache, a new
        /// summary and logger, and two more timers. Results cached before that are dropped.
        /// </summary>
        public DoincValidationModuleCore()
        {
            // Forced off, so the block below never runs and HotContentManager stays null.
            // AddIncident and the hot-content summary are skipped.
            IsHotContentManagerEnabled = false;
            if (IsHotContentManagerEnabled)
            {
                HotContentManager = new HotContent.HotContentManager();
            }
            Summary = new DoincValidationModuleSummary();
            // Must run before the FileLogger is built, because the logger is given this folder. If
            // the registry key is missing, the current value is kept, which is empty on first
            // construction.
            LogFolderPath = GetLogFolder();
            FileLogger = new FileLogger("DoincValidationModule", LogFolderPath, 2097152 /*2MB*/);

            ValidationCache = new ConcurrentDictionary<string, DoincTimestamped<HttpStatusCode>>();
            // The summary is written every 5 s and the cache is pruned every 60 s. Each timer
            // first fires after one full period.
            WriteSummaryTimer = new Timer(WriteSummaryCallback, null, 5000, 5000);
            PruneRtcTimer = new Timer(PruneRtcTimerCallback, null, 60000, 60000);
        }

        private static void WriteLastInvokedTimeToFile()
        {
            bool acquired = false;
            try
            {
                // If the wait times out after 5 s, the file update still runs. The finally block
                // releases the semaphore only if it was acquired.
                acquired = semaphore.Wait(5000);

                string filePath = Path.Combine(LogFolderPath, @"InvocationCount_DoincValidationModule.txt");
                int invocationCounter = 0;

                if (File.Exists(filePath))
                {
                    // A file that doesn't parse leaves the counter at 0, so it restarts at 1.
                    int.TryParse(File.ReadAllText(filePath), out invocationCounter);
                    invocationCounter++;
                }
                else
                {
                    invocationCounter = 1;
                }
                File.WriteAllText(filePath, invocationCounter.ToString());
            }
            catch (Exception e)
            {
                LogFile(string.Format("WriteLastInvokedTimeToFile - EXCEPTION: {0}", e));
            }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Process the request.
        /// </summary>
        /// <param name="host">The URI host, presumably never localhost for a real request - there will be a separate call for config.</param>
        /// <param name="hostName">The server computer name, needed for config requests.</param>
        /// <param name="scheme">The scheme e.g. http</param>
        /// <param name="queryString">The request query string without the leading '?' e.g. abc=123</param>
        /// <param name="filePath">The file path e.g. /mymodule.dll</param>
        /// <param name="url">The url e.g. mymodule.dll</param>
        /// <param name="ipAddress">The IP address for the remote client.</param>
        /// <param name="range">The HTTP 'Range' header value.</param>
        /// <param name="method">The HTTP method verb e.g. GET.</param>
        /// <returns>If null, let the default processing complete and return OK, if any value, then set the Response.StatusCode to this value and return this response immediately.</returns>
        public HttpStatusCode? ProcessRequest(string host, string hostName, string scheme, string queryString, string filePath, string url, string ipAddress, string range, string method)
        {
            LogMany("[DoincValidationModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     1    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

            if(IsInvocationCountLoggingEnabled)
            {
                WriteLastInvokedTimeToFile();
            }


            LogMany("[DoincValidationModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     2    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

            // method must not be null. It is upper-cased below, outside the try, so a null throws
            // to the caller.
            long begin = Stopwatch.ElapsedMilliseconds;

            DoincTimestamped<HttpStatusCode> cachedResult = null;

            string cleanUri = null;
            string accumulatedLog = string.Empty;
            bool requestIsNew = false;
            bool isValidStatusCode;

            // Update HotContent - range may be null in which case we don't track it
            if (method.ToUpper().Equals("GET"))
            {
                // Null while hot-content tracking is off, so nothing is tracked.
                if (HotContentManager != null)
                {
                    HotContentManager.AddIncident(host, url, range);
                }
            }

            LogMany("[DoincValidationModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     3    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

            try
            {
                // Only exact, case-sensitive matches are exempt. Returns inside this try still run
                // the finally, so exempt and rejected requests also land in the timing histogram.
                foreach (string exemptFilePath in exemptFilePaths)
                {
                    if (filePath == exemptFilePath)
                    {
                        return null;
                    }
                }

                LogMany("[DoincValidationModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     4    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

                // A blank query becomes null, so the TLU check below treats it as missing and
                // cleanUri ends in a bare "?".
                if (string.IsNullOrWhiteSpace(queryString))
                {
                    queryString = null;
                }

                if (host == null)
                {
                    return HttpStatusCode.NotFound;
                }
                else if ((url != null) && url.Equals("/favicon.ico"))
                {
                    return null;
                }

                LogMany("[DoincValidationModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     4    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");


                // Only the host is lower-cased. url and query keep their case, so they match cache
                // keys case-sensitively.
                host = host.ToLower();
                // Requests to these local ports are keyed and probed under the server name. If
                // hostName is null, the next host.Equals throws and the request ends as NotFound.
                if (host.Equals("localhost:54000") || host.Equals("localhost:53000"))
                {
                    host = hostName;
                }

                cleanUri = string.Format("{0}://{1}{2}?{3}", scheme, host, url, queryString);

                // A TLU request without a query string is refused with 403. It is never probed or
                // cached.
                bool hostIsTlu = host.Equals("tlu.dl.delivery.mp.microsoft.com");
                if (hostIsTlu)
                {
                    if (queryString == null)
                    {
                        accumulatedLog = string.Format("[Missing TLU, {0}] : {1}", HttpStatusCode.Forbidden, cleanUri);
                        LogFile(accumulatedLog);
                        Summary.RequestJournal_Invalid_Missing_TLU.Add(accumulatedLog);
                        return HttpStatusCode.Forbidden;
                    }
                    else
                    {
                        accumulatedLog = "[TLU Present], ";
                    }
                }

                bool hasExpired;
                bool needsValidation = false;
                TimeSpan timeToLive = TimeSpan.Zero;

                // TimestampPST holds the expiry time, not the creation time. A timeToLive of zero
                // or less means expired.
                if (ValidationCache.TryGetValue(cleanUri, out cachedResult))
                {
                    timeToLive = cachedResult.TimestampPST - DoincDateTimeRefresher.PstNow;
                    hasExpired = timeToLive.CompareTo(TimeSpan.Zero) <= 0;
                    if (hasExpired)
                    {
                        needsValidation = true;
                        // Anything other than 200 or 206 is counted as a 400.
                        if (IsValidHttpStatusCode(cachedResult.Value))
                        {
                            Interlocked.Increment(ref Summary.NumberOfCacheHits_Expired200s);
                        }
                        else
                        {
                            Interlocked.Increment(ref Summary.NumberOfCacheHits_Expired400s);
                        }
                        accumulatedLog += string.Format("[Cache Hit, Expired, {0}], ", cachedResult.Value);
                    }
                    else
                    {
                        needsValidation = false;
                        if (IsValidHttpStatusCode(cachedResult.Value))
                        {
                            Interlocked.Increment(ref Summary.NumberOfCacheHits_Unexpired200s);
                        }
                        else
                        {
                            Interlocked.Increment(ref Summary.NumberOfCacheHits_Unexpired400s);
                        }
                        accumulatedLog += string.Format("[Cache Hit, Unexpired, {0}, NOP], ", cachedResult.Value);
                    }
                }
                else
                {
                    needsValidation = true;
                    requestIsNew = true;
                    accumulatedLog += "[Cache Miss, New, Verifying], ";
                }

                if (needsValidation)
                {
                    DebugCallCount += 1;
                    // Blocks the request thread until the probe ends. GetHttpStatusCode catches
                    // its own exceptions and returns 500 on failure, and that 500 is then cached
                    // as a bad result for InvalidItemCacheTimeSpan.
                    HttpStatusCode statusCode = GetHttpStatusCode(cleanUri).Result;

                    cachedResult = new DoincTimestamped<HttpStatusCode>(statusCode);
                    if (IsValidHttpStatusCode(statusCode))
                    {
                        cachedResult.TimestampPST = DoincDateTimeRefresher.PstNow + ValidItemCacheTimeSpan;
                    }
                    else
                    {
                        cachedResult.TimestampPST = DoincDateTimeRefresher.PstNow + InvalidItemCacheTimeSpan;
                    }

                    accumulatedLog += string.Format("[origin response: {0}], ", statusCode);

                    timeToLive = cachedResult.TimestampPST - DoincDateTimeRefresher.PstNow;

                    // Concurrent requests for the same URI may each probe the origin. The last
                    // write wins.
                    ValidationCache.AddOrUpdate(cleanUri, cachedResult, (key, oldValue) => cachedResult);
                }

                // We need ipAddress because request coming from gw will not have the L26 IP address in the request (url).
                // Combined with the URI, we will have enough context for debugging to get all the xvdids for a single NSID.
                accumulatedLog = string.Format("{0} [expiresIn: {1}] [{2}] : {3}", accumulatedLog, timeToLive, ipAddress, cleanUri);
            }
            catch (Exception e)
            {
                // An exception before the cache lookup leaves cachedResult null, which is answered
                // below with NotFound.
                LogMany(string.Format("Application_BeginRequest:  An exception has occurred for URI: {0} : Exception.Message: {1} : Exception.StackTrace: {2}", cleanUri, e.Message, e.StackTrace));
            }
            finally
            {
                // Note: Duration calculation excludes log writing logic.
                long deltaMs = Stopwatch.ElapsedMilliseconds - begin;
                // For example, deltaMs 42 gives "[000042 ms], ...".
                accumulatedLog = string.Format("[{0,6} ms], {1}]", deltaMs.ToString("D6"), accumulatedLog);
                Summary.RequestFulfilledHistogram.AddDataPoint(deltaMs);
                // Buckets are up to 250 ms, 251 to 1000 ms, and over 1000 ms.
                if (deltaMs <= 250)
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Processed_Less_250_Ms);
                }
                else if (deltaMs <= 1000)
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Processed_Less_1000_Ms);
                }
                else
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Processed_More_1000_Ms);
                }
            }

            // Before we return, we need to decide whether to allow or deny the request

            if (cachedResult == null)
            {
                // Reached only when the try threw before a cache entry was found or built. The
                // request is refused.
                accumulatedLog = "[Invalid state] " + accumulatedLog;
                return HttpStatusCode.NotFound;
            }
            else
            {
                isValidStatusCode = IsValidHttpStatusCode(cachedResult.Value);
                // Only first-time URIs add to NumberOfCachedItems. Re-validated expired entries
                // are not counted again.
                if (requestIsNew)
                {
                    if (isValidStatusCode)
                    {
                        Summary.RequestJournal_New_200s.Add(accumulatedLog);
                        Interlocked.Increment(ref Summary.NumberOfCachedItems_200s);
                    }
                    else
                    {
                        Summary.RequestJournal_New_400s.Add(accumulatedLog);
                        Interlocked.Increment(ref Summary.NumberOfCachedItems_400s);
                    }
                }
                else
                {
                    if (isValidStatusCode)
                    {
                        Summary.RequestJournal_Existing_200s.Add(accumulatedLog);
                    }
                    else
                    {
                        Summary.RequestJournal_Existing_400s.Add(accumulatedLog);
                    }
                }
                // Refusals pass on the origin's own code, for example 404, or 500 when the probe
                // failed.
                if (!isValidStatusCode)
                {
                    return cachedResult.Value;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Determines if a status code is valid.
        /// </summary>
        /// <param name="statusCode">The HTTP response code returned from the origin.</param>
        /// <returns>True if the status code is valid.</returns>
        private static bool IsValidHttpStatusCode(HttpStatusCode statusCode)
        {
            // Only 200 and 206 allow a request. The one-byte ranged probe normally gets 206.
            return (statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.PartialContent);
        }

        /// <summary>
        /// Simulate a partial GET request for a single byte.  Use .Result on the method.
        /// </summary>
        /// <param name="uriString">The TLU uri to compare against.</param>
        /// <returns>The StatusCode for the response.</returns>
        private async Task<HttpStatusCode> GetHttpStatusCode(string uriString)
        {
            // Validate (need the following lines to suppress the warning)
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;

            try
            {
                using (var httpclient = new HttpClient())
                {
                    // Sends "Range: bytes=0-0", asking for the first byte only.
                    httpclient.DefaultRequestHeaders.Range = new RangeHeaderValue(0, 0);
                    // ConfigureAwait(false) keeps the continuation off the captured context, which
                    // the caller is blocking on with .Result.
                    HttpResponseMessage response = await httpclient.GetAsync(uriString, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                    statusCode = response.StatusCode;
                }
            }
            catch (Exception e)
            {
                LogMany(string.Format("GetHttpStatusCode:  An exception has occurred for URI: {0} : Exception.Message: {1} : Exception.StackTrace: {2}", uriString, e.Message, e.StackTrace));
            }

            return statusCode;
        }

        /// <summary>
        /// Gets the log folder configured on this machine.
        /// </summary>
        /// <returns>The log folder path</returns>
        private static string GetLogFolder()
        {
            // Falls back to the current LogFolderPath when the key is missing. If the key exists
            // without the value, the result is null.
            string returnValue = LogFolderPath;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey innerKey = hklm.OpenSubKey(@"Software\Microsoft\Delivery Optimization In-Network Cache"))
                {
                    if (innerKey != null)
                    {
                        returnValue = (string)innerKey.GetValue("LogFolderPath");
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Writes the summary to disk.
        /// </summary>
        /// <param name="o">Unused.</param>
        public static void WriteSummaryCallback(object o)
        {
            // An overlapping tick returns at once instead of queuing behind the running one.
            if (!Monitor.TryEnter(WriteSummarySync))
            {
                return;
            }

            try
            {
                if(HotContentManager!=null)
                {
                    Summary.HotContentSummary = HotContentManager.GetSummary(150);
                }

                // Counts by enumerating instead of using the Count property, which would take all
                // of the dictionary's locks.
                Summary.NumberOfCachedItems = ValidationCache.Skip(0).Count();
                Summary.CreatedTime = DoincDateTime.PstNow.ToString();
                MemoryStream stream = new MemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                // BinaryFormatter needs Summary and everything it references, including
                // HotContentSummary, to be [Serializable].
                bf.Serialize(stream, Summary);
                string guid = Guid.NewGuid().ToString();
                string fn = string.Format("Module.DoincValidationModule.{0}.tmp", guid);
                fn = Path.Combine(LogFolderPath, fn);

                LogFile(string.Format("Writing HTTP Validation Module summary to file: {0}", fn));
                // Written under a .tmp name and then renamed, so a .txt file is never seen
                // half-written. The GUID gives each write its own name, so the Move never
                // collides.
                File.WriteAllBytes(fn, stream.ToArray());

                string destFn = string.Format("Module.DoincValidationModule.{0}.txt", guid);
                destFn = Path.Combine(LogFolderPath, destFn);
                File.Move(fn, destFn);
            }
            catch (Exception e)
            {
                string message = string.Format("Exception occurred while writing the HTTP Validation Module summary: {0}", e);
                LogMany(message);
            }
            finally
            {
                Monitor.Exit(WriteSummarySync);
            }
        }

        /// <summary>
        /// Logs the log message to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogFile(string message)
        {
            // FileLogger is null until the constructor has run.
            FileLogger.Log(message);
        }

        /// <summary>
        /// Logs message to both the log file and the message journal in the summary.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogMany(string message)
        {
            LogFile(message);
            // Also keeps the message in the summary journal, so it reaches the next summary file.
            Summary.MessagesJournal.Add(message);
        }

        /// <summary>
        /// Prunes the RTC (Response To Cache) since it accumulates a lot of stale
        /// information and becomes a memory leak.
        /// </summary>
        /// <param name="o">Unused</param>
        public static void PruneRtcTimerCallback(object o)
        {
            // An overlapping tick is skipped, not queued.
            if (!Monitor.TryEnter(PruneRtcSync))
            {
                return;
            }

            try
            {
                // A ConcurrentDictionary can be enumerated while entries are removed from it.
                foreach (KeyValuePair<string, DoincTimestamped<HttpStatusCode>> item in ValidationCache)
                {
                    string key = item.Key;
                    DoincTimestamped<HttpStatusCode> val = item.Value;

                    // Only entries whose expiry is strictly before now are removed.
                    if (val.TimestampPST < DoincDateTimeRefresher.PstNow)
                    {
                        // TryRemove returns the value current at removal time, so the counters use
                        // that one even if a request replaced the entry after it was read. It
                        // fails if another thread already removed the entry.
                        if (ValidationCache.TryRemove(key, out val))
                        {

                            if (IsValidHttpStatusCode(val.Value))
                            {
                                Interlocked.Increment(ref Summary.NumberOfCachedItems_Pruned200s);
                                Interlocked.Decrement(ref Summary.NumberOfCachedItems_200s);
                            }
                            else
                            {
                                Interlocked.Increment(ref Summary.NumberOfCachedItems_Pruned400s);
                                Interlocked.Decrement(ref Summary.NumberOfCachedItems_400s);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Exception occurred while pruning the cache: {0}", e);
                LogMany(message);
            }
            finally
            {
                Monitor.Exit(PruneRtcSync);
            }
        }
    }
}
