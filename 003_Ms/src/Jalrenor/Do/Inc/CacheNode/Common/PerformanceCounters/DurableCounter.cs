using System.Diagnostics;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters
{
	/// <summary>
	/// Gives the counter's running raw value, such as a total since the counter started.
	/// </summary>
	public class DurableCounter : BaseCounter
	{
		public long RawValue { get; private set; }

		public DurableCounter(LogDelegates.Log log, string categoryName, string counterName, string instanceName)
			: base(log, categoryName, counterName, instanceName)
		{
		}

		protected override void Collect(PerformanceCounter counter)
		{
			RawValue = counter.RawValue;
		}
	}
}
