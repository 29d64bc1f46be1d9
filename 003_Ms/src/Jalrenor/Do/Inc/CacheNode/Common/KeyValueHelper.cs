using System;
using System.Net;
using System.Net.Http;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Reads one key from the key-value service that the geo service names.
	/// </summary>
	public class KeyValueHelper
	{
		private LogDelegates.Log Log { get; set; }

		public KeyValueHelper(LogDelegates.Log log)
		{
			Log = log;
		}

		/// <summary>
		/// The key's value as text, or null for a key the service doesn't hold.
		/// </summary>
		public string Read(string key)
		{
			var url = new GeoHelper().GetKeyValueEndpoint() + Uri.EscapeDataString(key);
			Log(string.Format("Reading key {0} from {1}", key, url));
			return Get(url);
		}

		/// <summary>
		/// Null when the service answers 404; any other failure throws.
		/// </summary>
		internal static string Get(string url)
		{
			using (var httpClient = new HttpClient())
			{
				var response = httpClient.GetAsync(url).Result;
				if (response.StatusCode == HttpStatusCode.NotFound)
				{
					return null;
				}

				response.EnsureSuccessStatusCode();
				return response.Content.ReadAsStringAsync().Result;
			}
		}
	}
}
