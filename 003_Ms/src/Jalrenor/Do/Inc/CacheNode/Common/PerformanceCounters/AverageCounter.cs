/*
 * Feeds each sample of one performance counter into a fixed-size circular buffer and recomputes
 * the average of the kept samples after every sample, so Average always covers at most the last
 * window of readings.
 */
using System.Diagnostics;
using System.Linq;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters
{
	/// <summary>
	/// Keeps the last NumberOfWindowDataPoints samples and gives their average.
	/// </summary>
	public class AverageCounter : BaseCounter
	{
		private CircularBuffer<float?> Samples { get; set; }

		public float Average { get; private set; }

		public AverageCounter(LogDelegates.Log log, string categoryName, string counterName, string instanceName, int numberOfWindowDataPoints)
			: base(log, categoryName, counterName, instanceName)
		{
			// Slots not yet written hold null, which is why the element type is nullable.
			Samples = new CircularBuffer<float?>(numberOfWindowDataPoints);
		}

		/// <summary>
		/// For single-instance categories, which take an empty instance name.
		/// </summary>
		public AverageCounter(LogDelegates.Log log, string categoryName, string counterName, int numberOfWindowDataPoints)
			: this(log, categoryName, counterName, string.Empty, numberOfWindowDataPoints)
		{
		}

		protected override void Collect(PerformanceCounter counter)
		{
			Samples.Add(counter.NextValue());
			// Null slots are skipped: with a window of 3 and samples 10 and 20, the average is 15,
			// not 10.
			Average = Samples.GetArray().Where(x => x.HasValue).Average(x => x.Value);
		}
	}
}
