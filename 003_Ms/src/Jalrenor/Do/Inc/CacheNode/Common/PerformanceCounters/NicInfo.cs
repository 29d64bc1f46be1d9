/*
 * Pairs the received and sent byte-rate average counters of one network interface, whose name is
 * the counter instance, so a collector can sample both at once, read a failure, and re-create only
 * what failed.
 */
using System;
using System.Linq;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters
{
	/// <summary>
	/// The counters of one network interface.
	/// </summary>
	public class NicInfo
	{
		public string Name { get; private set; }

		public AverageCounter BytesReceivedPerSecCounter { get; private set; }
		public AverageCounter BytesSentPerSecCounter { get; private set; }

		/// <summary>
		/// Built anew on each read in received-then-sent order; when both counters failed, that
		/// order makes LastException report the received counter's failure.
		/// </summary>
		private BaseCounter[] Counters
		{
			get { return new BaseCounter[] { BytesReceivedPerSecCounter, BytesSentPerSecCounter }; }
		}

		/// <summary>
		/// The failure of the counter that failed last time, or null.
		/// </summary>
		public Exception LastException
		{
			get { return Counters.Select(c => c.LastException).FirstOrDefault(e => e != null); }
		}

		public NicInfo(LogDelegates.Log log, string name, int numberOfWindowDataPoints)
		{
			Name = name;
			BytesReceivedPerSecCounter = new AverageCounter(log, "Network Interface", "Bytes Received/sec", name, numberOfWindowDataPoints);
			BytesSentPerSecCounter = new AverageCounter(log, "Network Interface", "Bytes Sent/sec", name, numberOfWindowDataPoints);
		}

		public void CollectDataCallback()
		{
			foreach (var counter in Counters)
			{
				counter.CollectDataCallback(null);
			}
		}

		public void Init()
		{
			// Counters without a failure are left alone and keep their samples.
			foreach (var counter in Counters.Where(c => c.LastException != null))
			{
				counter.Init();
			}
		}
	}
}
