using System;
using System.Diagnostics;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters
{
	/// <summary>
	/// Wraps one performance counter. A failure is logged and kept in LastException, so that the
	/// collector calls Init again; only the figures are public, so that the summary serializes.
	/// </summary>
	public abstract class BaseCounter
	{
		private LogDelegates.Log Log { get; set; }

		private PerformanceCounter Counter { get; set; }

		public string CategoryName { get; private set; }
		public string CounterName { get; private set; }
		public string InstanceName { get; private set; }

		public Exception LastException { get; private set; }

		protected BaseCounter(LogDelegates.Log log, string categoryName, string counterName, string instanceName)
		{
			Log = log;
			CategoryName = categoryName;
			CounterName = counterName;
			InstanceName = instanceName;
			Init();
		}

		public void Init()
		{
			try
			{
				Counter = new PerformanceCounter(CategoryName, CounterName, InstanceName, true);
				LastException = null;
			}
			catch (Exception exception)
			{
				Fail("Init", exception);
			}
		}

		public void CollectDataCallback(object state)
		{
			try
			{
				Collect(Counter);
			}
			catch (Exception exception)
			{
				Fail("CollectDataCallback", exception);
			}
		}

		protected abstract void Collect(PerformanceCounter counter);

		private void Fail(string action, Exception exception)
		{
			LastException = exception;
			Log(string.Format("{0} failed for counter {1}\\{2}\\{3}: {4}", action, CategoryName, CounterName, InstanceName, exception.Message));
		}
	}
}
