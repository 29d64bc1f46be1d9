/*
 * An ASP.NET HTTP module that counts and samples ranged GET responses and writes periodic JSON
 * summaries to a log folder. Its static constructor reads the folder and an enable flag from the
 * 64-bit HKLM registry, opens a FileLogger and, when enabled, starts a five-second summary timer.
 * BeginRequest bumps an invocation-count file and wraps the response stream in a
 * ContentLengthFilter. EndRequest reads that byte count and the Content-Range header to pick a
 * counter and a history buffer in the shared static summary.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Threading;
    using System.Web;

    using Microsoft.Win32;

    using Newtonsoft.Json;

    public class DoincDebugModule : IHttpModule
    {
        /// <summary>
        /// Equals 2 * 1024 * 1024 bytes, the size past which the FileLogger moves to a new log
        /// file.
        /// </summary>
        private const long MaxFileLengthInBytes = 2097152;
        private const int WriteFileOutTimer = 5000;
        private const string RegistryRoot = @"Software\Microsoft\Delivery Optimization In-Network Cache";

        /// <summary>
        /// Initial count 1, so whichever of the count-file and summary writers holds it excludes
        /// the other. Both wait at most five seconds.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Default used when the registry gives no LogFolderPath value. Field initializers run
        /// before the static constructor, so GetLogFolder can read this as its fallback.
        /// </summary>
        private static string LogFolderPath = @"c:\DOINCLogs";
        private static bool IsDoincDebugModuleEnabled = false;
        private static bool IsInvocationCountLoggingEnabled = true;

        private static Timer WriteSummaryTimer { get; set; }

        private static FileLogger FileLogger { get; set; }

        private static DoincDebugModuleSummary Summary { get; set; }

        public DoincDebugModule()
        {
            // The delegate does nothing. The call only evaluates typeof(JsonConverter), so the
            // Newtonsoft.Json type is resolved when a module instance is built.
            new Action<Type>(t => { })(typeof(JsonConverter));
        }

        static DoincDebugModule()
        {
            // Order matters: the folder must be known before the logger is built, LogFile needs
            // the logger, and Summary must exist before the timer can call WriteSummary.
            LogFolderPath = GetLogFolder();
            IsDoincDebugModuleEnabled = GetIsDoincDebugModuleEnabled();
            FileLogger = new FileLogger(nameof(DoincDebugModule), LogFolderPath, MaxFileLengthInBytes);

            LogFile(string.Format("Setting {0}: {1}", nameof(LogFolderPath), LogFolderPath));
            LogFile(string.Format("Setting {0}: {1}", nameof(IsDoincDebugModuleEnabled), IsDoincDebugModuleEnabled));

            Summary = new DoincDebugModuleSummary();
            // Without the flag no timer is made and no summary files are written. The timer is
            // held in a static property so it stays referenced.
            if (IsDoincDebugModuleEnabled)
                WriteSummaryTimer = new Timer(WriteSummary, null, WriteFileOutTimer, WriteFileOutTimer);
        }

        /// <summary>
        /// Keeps a running count of BeginRequest calls in InvocationCount_DoincDebugModule.txt. For
        /// example, a file holding "41" is rewritten as "42", and a missing file starts at 1.
        /// Errors are logged rather than thrown.
        /// </summary>
        private static void WriteLastInvokedTimeToFile()
        {
            var acquired = false;
            try
            {
                // Wait returns false after five seconds without the semaphore. The body runs
                // either way, and the finally releases only if the wait succeeded.
                acquired = semaphore.Wait(5000);

                var statisticsFilePath = Path.Combine(LogFolderPath, "InvocationCount_DoincDebugModule.txt");

                int invocationCount = 0;
                if (File.Exists(statisticsFilePath))
                {
                    var existingCount = File.ReadAllText(statisticsFilePath);
                    // Unparsable text leaves invocationCount at 0, so the increment below restarts
                    // the count at 1.
                    int.TryParse(existingCount, out invocationCount);
                    invocationCount++;
                }
                else
                {
                    invocationCount = 1;
                }

                File.WriteAllText(statisticsFilePath, invocationCount.ToString());
            }
            catch (Exception e)
            {
                LogFile($"WriteLastInvokedTimeToFile - EXCEPTION: {e}");
            }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
            }
        }

        private static string GetLogFolder()
        {
            // Starts from the current LogFolderPath, which in the static constructor is still the
            // default. A missing key or value returns it unchanged.
            string logFolder = LogFolderPath;

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var k = hklm.OpenSubKey(RegistryRoot))
                {
                    if (k != null)
                    {
                        logFolder = (string)k.GetValue("LogFolderPath") ?? logFolder;
                    }
                }
            }

            return logFolder;
        }

        private static bool GetIsDoincDebugModuleEnabled()
        {
            bool enabledFlag = false;

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var k = hklm.OpenSubKey(RegistryRoot))
                {
                    if (k != null)
                    {
                        var regVal = (string)k.GetValue("IsDoincDebugModuleEnabled");
                        // Accepts "true" or "false" in any letter case. Any other value, or no
                        // value, leaves the flag false.
                        bool.TryParse(regVal, out enabledFlag);
                    }
                }
            }

            return enabledFlag;
        }

        /// <summary>
        /// Timer callback; the state argument is ignored. It serializes a clone of Summary rather
        /// than the live object, since request threads keep changing counters and buffers while
        /// this runs.
        /// </summary>
        public static void WriteSummary(object o)
        {
            var acquired = false;
            try
            {
                acquired = semaphore.Wait(5000);

                try
                {
                    // Serializes to memory first, so the file is written in one call only after
                    // serialization has succeeded.
                    using (var memoryStream = new MemoryStream())
                    using (var streamWriter = new StreamWriter(memoryStream))
                    using (var jsonWriter = new JsonTextWriter(streamWriter))
                    {
                        var serializer = JsonSerializer.Create(new JsonSerializerSettings());
                        serializer.Serialize(jsonWriter, Summary.Clone());
                        streamWriter.Flush();

                        var guid = Guid.NewGuid().ToString();
                        var filePath = string.Format("Module.DoincDebugModule.{0}.tmp", guid);
                        filePath = Path.Combine(LogFolderPath, filePath);

                        LogFile(string.Format("Writing HTTP Debug Module summary to file: {0}", filePath));

                        // GetBuffer returns the whole backing array, which can be longer than the
                        // data, so only Length bytes are copied.
                        var buffer = new byte[memoryStream.Length];
                        Array.Copy(memoryStream.GetBuffer(), buffer, memoryStream.Length);
                        // Written under a .tmp name and then renamed, so a .txt file appears only
                        // once its contents are complete. Each tick uses a fresh GUID, so files do
                        // not overwrite one another.
                        File.WriteAllBytes(filePath, buffer);

                        var finalFilePath = string.Format("Module.DoincDebugModule.{0}.txt", guid);
                        finalFilePath = Path.Combine(LogFolderPath, finalFilePath);
                        File.Move(filePath, finalFilePath);

                        LogFile(string.Format("Writing HTTP Debug Module summary to file: {0}", finalFilePath));
                    }
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Exception occurred while writing the HTTP Debug Module summary: {ex.Message} : {ex.StackTrace}";
                    LogFile(errorMessage);
                }
            }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
            }
        }

        public void Init(HttpApplication application)
        {
            application.BeginRequest += Application_BeginRequest;
            application.EndRequest += Application_EndRequest;
        }

        private void Application_BeginRequest(object source, EventArgs e)
        {
            FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     1    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

            // Runs whether or not the module is enabled, so every request reads and rewrites the
            // count file under the semaphore.
            if (IsInvocationCountLoggingEnabled)
            {
                WriteLastInvokedTimeToFile();
            }

            if (!IsDoincDebugModuleEnabled)
                return;

            // Need this to get the content-length below
            var app = (HttpApplication)source;
            // Chains onto the current filter so output still reaches it. This must happen before
            // the body is written for BytesWritten to cover the whole response.
            app.Response.Filter = new ContentLengthFilter(app.Response.Filter);
            FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     2    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
        }

        private void Application_EndRequest(object source, EventArgs e)
        {
            if (!IsDoincDebugModuleEnabled)
                return;

            try
            {
                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     3    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                // Interlocked because many request threads update the one static Summary at once.
                Interlocked.Increment(ref Summary.NumberOfRequests);

                var app = (HttpApplication)source;

                var context = app.Context;
                string scheme = HttpContext.Current.Request.Url.Scheme;
                string host = HttpContext.Current.Request.ServerVariables["HTTP_HOST"];
                string queryString = HttpContext.Current.Request.ServerVariables["QUERY_STRING"];
                string url = HttpContext.Current.Request.ServerVariables["URL"];
                string ipAddress = HttpContext.Current.Request.UserHostAddress;
                string method = HttpContext.Current.Request.HttpMethod;

                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     4    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                // Checks run in order, and each counts the request in one bucket and stops:
                // non-GET, then no ContentLengthFilter, then no Range header. Only ranged GETs
                // reach the four byte-count/Content-Range buckets.
                if (!method.ToUpper().Equals("GET"))
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Not_Gets);

                    return;
                }

                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     5    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                var contentLengthFilter = app.Response.Filter as ContentLengthFilter;

                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     6    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                if (contentLengthFilter == null)
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Not_ContentLengthFilter);

                    return;
                }

                // We only care about 206 -- Partial Content
                if (context.Request.Headers["Range"] == null)
                {
                    Interlocked.Increment(ref Summary.NumberOfRequests_Full_File);

                    return;
                }

                var bytesWritten = contentLengthFilter.BytesWritten;

                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     7    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                var requestInfo = new RequestInfo();
                // GetHeaders flattens the server variables and both header sets, so repeated names
                // appear with _1, _2 suffixes.
                requestInfo.RequestServerVariables = GetHeaders(HttpContext.Current.Request.ServerVariables);
                requestInfo.RequestHeaders = GetHeaders(context.Request.Headers);
                requestInfo.ResponseHeaders = GetHeaders(context.Response.Headers);
                requestInfo.IpAddress = ipAddress;
                requestInfo.Host = host;
                requestInfo.QueryString = queryString;
                requestInfo.Scheme = scheme;
                requestInfo.Url = url;
                requestInfo.Time = DoincDateTime.PstNow;
                requestInfo.Method = method;
                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     8    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");

                CircularBuffer<RequestInfo> historyBuffer = null;
                // For example, 0 bytes with a Content-Range response header goes to
                // Zero_ContentLength_Present_ContentRange, while 500 bytes without it goes to
                // NonZero_ContentLength_Missing_ContentRange.
                if (bytesWritten != 0)
                {
                    FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     9    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                    if (context.Response.Headers["Content-Range"] != null)
                    {
                        Interlocked.Increment(ref Summary.NumberOfRequests_NonZero_ContentLength_Present_ContentRange);
                        historyBuffer = Summary.History_NonZero_ContentLength_Present_ContentRange;
                    }
                    else
                    {
                        Interlocked.Increment(ref Summary.NumberOfRequests_NonZero_ContentLength_Missing_ContentRange);
                        historyBuffer = Summary.History_NonZero_ContentLength_Missing_ContentRange;
                    }
                }
                else
                {
                    FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     10    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
                    if (context.Response.Headers["Content-Range"] != null)
                    {
                        Interlocked.Increment(ref Summary.NumberOfRequests_Zero_ContentLength_Present_ContentRange);
                        historyBuffer = Summary.History_Zero_ContentLength_Present_ContentRange;
                    }
                    else
                    {
                        Interlocked.Increment(ref Summary.NumberOfRequests_Zero_ContentLength_Missing_ContentRange);
                        historyBuffer = Summary.History_Zero_ContentLength_Missing_ContentRange;
                    }
                }

                if (historyBuffer != null)
                {
                    // Add locks the buffer, so it cannot interleave with a concurrent request or a
                    // summary Clone. Each buffer keeps only the latest six entries.
                    historyBuffer.Add(requestInfo);
                }

                FileLogger.Log("[DoincDebugModule] - WE ARE HERE ---------------- @@@@@@@@@@@@@@@@@@@@@@@@@@     11    @@@@@@@@@@@@@@@@@@@@@@@@ ---------------- ");
            }
            catch (Exception ex)
            {
                // Failures are kept in the summary's exception journal, which time-stamps them and
                // keeps the last 20, instead of reaching the request.
                Summary.Exceptions.Add(ex.ToString());
            }
        }

        /// <summary>
        /// Copies a NameValueCollection into a dictionary, one entry per non-blank value. For
        /// example, "Accept" with values "a", "", "b" gives Accept=a and Accept_1=b, because the
        /// blank value is skipped and does not advance the suffix.
        /// </summary>
        private Dictionary<string, string> GetHeaders(NameValueCollection nvc)
        {
            var headers = new Dictionary<string, string>();
            foreach (string key in nvc)
            {
                var newKey = key;
                var i = 1;
                foreach (var value in nvc.GetValues(key))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        headers.Add(newKey, value);
                        newKey = key + "_" + i++;
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// Nothing per instance to release; the logger, timer and summary are static and outlive
        /// module instances.
        /// </summary>
        public void Dispose()
        {
        }

        public static void LogFile(string message)
        {
            FileLogger.Log(message);
        }
    }
}
