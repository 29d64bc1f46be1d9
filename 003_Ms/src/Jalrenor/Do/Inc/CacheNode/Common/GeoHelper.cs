using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ms.Du.Do.PartnerCatalog.Common;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Asks the geo service of the node's environment for the key-value service's endpoint.
	/// </summary>
	public class GeoHelper
	{
		public string GetKeyValueEndpoint()
		{
			var environment = GeoEnvironmentMapping.GetEnvironmentType(DoincRegistryReader.Environment);
			if (environment == EnvironmentType.NONE)
			{
				throw new InvalidOperationException(string.Format("No geo service for the environment: {0}", DoincRegistryReader.Environment));
			}

			var geoDocument = JObject.Parse(KeyValueHelper.Get(GeoEnvironmentMapping.GetGeoUrl(environment)) ?? "{}");
			var keyValueEndpoint = (string)geoDocument["KeyValueEndpoint"];
			if (string.IsNullOrWhiteSpace(keyValueEndpoint))
			{
				throw new InvalidOperationException("The geo service named no KeyValueEndpoint");
			}

			return keyValueEndpoint;
		}

		/// <summary>
		/// Copies every name and value that the key-value service holds for the node into values.
		/// </summary>
		public void PopulateNames(IDictionary<string, string> values)
		{
			var names = JsonConvert.DeserializeObject<Dictionary<string, string>>(KeyValueHelper.Get(GetKeyValueEndpoint()));
			foreach (var name in names)
			{
				values[name.Key] = name.Value;
			}
		}
	}
}
