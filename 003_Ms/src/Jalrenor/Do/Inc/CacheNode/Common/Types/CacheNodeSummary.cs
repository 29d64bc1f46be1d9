using System;
using System.Collections.Generic;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.Types
{
	/// <summary>
	/// What /summary serves: the core's part, both modules' summaries, the service journal and
	/// the recorded exceptions.
	/// </summary>
	public class CacheNodeSummary
	{
		/// <summary>
		/// The v1 core's PerformanceCollector, held as an object so that this type does not depend
		/// on a core version.
		/// </summary>
		public object PerformanceCollector { get; set; }

		public DoincValidationModuleSummary DoincValidationModuleSummary { get; set; }
		public DoincDebugModuleSummary DoincDebugModuleSummary { get; set; }
		public string[] ServiceJournal { get; set; }
		public List<string> Exceptions { get; set; }
		public long ExceptionCount { get; set; }
		public int ExceptionRatePerMinute { get; set; }
		public DateTime CurrentTime { get; set; }
	}
}
