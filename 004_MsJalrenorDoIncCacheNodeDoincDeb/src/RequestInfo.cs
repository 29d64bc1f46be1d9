/*
 * Plain record of one sampled ranged GET request, filled in by DoincDebugModule and serialized
 * with the summary histories.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RequestInfo
    {
        /// <summary>
        /// Pacific local time from DoincDateTime.PstNow, taken when the request ends.
        /// </summary>
        public DateTime Time { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public string Scheme { get; set; }
        public string IpAddress { get; set; }
        public string Host { get; set; }
        public string QueryString { get; set; }

        public Dictionary<string, string> RequestHeaders { get; set; }
        public Dictionary<string, string> RequestServerVariables { get; set; }
        public Dictionary<string, string> ResponseHeaders { get; set; }

        public string State { get; set; }

        public RequestInfo()
        {
        }
    }
}
