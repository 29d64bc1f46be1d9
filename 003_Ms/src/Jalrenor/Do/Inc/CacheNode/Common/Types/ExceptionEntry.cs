/*
 * One recorded exception: when, under which name, and its text.
 */
using System;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.Types
{
	public class ExceptionEntry
	{
		public DateTime Timestamp { get; set; }
		public string FriendlyName { get; set; }
		public string Exp { get; set; }
	}
}
