/*
 * A message in the rolling log, stamped when Log.Report added it.
 */
using System;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.Types
{
	public class RollingLogEntry
	{
		public DateTime Timestamp { get; set; }
		public string Message { get; set; }
	}
}
