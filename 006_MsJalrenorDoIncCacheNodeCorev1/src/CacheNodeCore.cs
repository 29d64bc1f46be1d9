/*
 * Init builds a PerformanceCollector from the key-value settings, GetSummary hands that collector
 * out inside a summary, and Dispose releases it, so GetSummary carries a null collector until Init
 * has run.
 */
using System;
using System.Collections.Generic;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Interfaces;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Core.v1
{
    /// <summary>
    /// The v1 core: collects performance counters with the window the settings give.
    /// </summary>
    public class CacheNodeCore : ICacheNodeCore
    {
        public bool IsInitialized { get; private set; }

        private PerformanceCollector PerformanceCollector { get; set; }

        /// <summary>
        /// The factory creates cores through this constructor.
        /// </summary>
        public CacheNodeCore(long experimentId)
        {
        }

        public void Init(Dictionary<string, string> values, Func<CacheNodeSummary> getSummary)
        {
            PerformanceCollector = new PerformanceCollector();
            PerformanceCollector.Init(values);
            // Set only after the collector's Init returns, so an exception there leaves
            // IsInitialized false.
            IsInitialized = true;
        }

        public CacheNodeSummary GetSummary()
        {
            // Only the collector is filled here; every other summary field keeps its default.
            return new CacheNodeSummary { PerformanceCollector = PerformanceCollector };
        }

        public void Dispose()
        {
            // Dispose may run before Init, when no collector exists yet.
            if (PerformanceCollector != null)
            {
                PerformanceCollector.Dispose();
            }
        }
    }
}
