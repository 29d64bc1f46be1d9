using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ms.Jalrenor.Do.Partner.Types;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Refreshes the key-value settings at once and then once a minute, and passes a copy on
	/// whenever they differ from the last ones that were applied.
	/// </summary>
	public class KeyValueCacheRefresher
	{
		private Func<Dictionary<string, string>, Task<bool>> Changed { get; set; }
		private Func<Task<Dictionary<string, string>>> RefreshValues { get; set; }
		private Dictionary<string, string> LastValues { get; set; }
		private Timer RefreshTimer { get; set; }
		private object RefreshSync = new object();

		public void Init(Func<Dictionary<string, string>, Task<bool>> changed, Func<Task<Dictionary<string, string>>> refresh)
		{
			Changed = changed;
			RefreshValues = refresh;

			Refresh(null);
			RefreshTimer = new Timer(Refresh, null, 60 * 1000, 60 * 1000);
		}

		public void Refresh(object o)				// The Timer class only calls us with an object.
		{
			if (!Monitor.TryEnter(RefreshSync))
			{
				return;
			}

			try
			{
				var values = RefreshValues().Result;

				// The copy passed on may be changed by its receiver, so the comparison keeps its own.
				if (!ComparsionUtilities.CompareDictionaries(LastValues, values))
				{
					LastValues = new Dictionary<string, string>(values);
					// Values that failed to apply leave nothing to compare with, so the next
					// refresh passes its values on again.
					if (!Changed(new Dictionary<string, string>(values)).Result)
					{
						LastValues = null;
					}
				}
			}
			finally
			{
				Monitor.Exit(RefreshSync);
			}
		}
	}
}
