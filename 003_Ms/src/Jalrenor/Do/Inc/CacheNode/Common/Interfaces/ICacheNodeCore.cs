using System;
using System.Collections.Generic;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common.Interfaces
{
	/// <summary>
	/// A versioned core, built from the key-value settings and replaced when they change.
	/// </summary>
	public interface ICacheNodeCore
	{
		bool IsInitialized { get; }

		void Init(Dictionary<string, string> values, Func<CacheNodeSummary> getSummary);

		CacheNodeSummary GetSummary();

		void Dispose();
	}
}
