using System;
using System.Collections.Generic;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Interfaces;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Core
{
    /// <summary>
    /// Creates the cache node core of a requested version.
    /// </summary>
    public class CacheNodeCoreFactory : SimpleFactory
    {
        public CacheNodeCoreFactory()
            : base(Mappings())
        {
        }

        static IDictionary<Type, Type> Mappings()
        {
            IDictionary<Type, Type> dict = new Dictionary<Type, Type>();

            dict.Add(typeof(ICacheNodeCore), typeof(v1.CacheNodeCore));
            dict.Add(typeof(v1.CacheNodeCore), typeof(v1.CacheNodeCore));

            return dict;
        }

        /// <summary>
        /// v1 is the only core, so any other version falls back to it, as DoincValidationModuleFactory
        /// falls back.
        /// </summary>
        public Type GetTypeForVersion(string version)
        {
            return typeof(v1.CacheNodeCore);
        }

        public static CacheNodeCoreFactory Instance = new CacheNodeCoreFactory();
    }
}
