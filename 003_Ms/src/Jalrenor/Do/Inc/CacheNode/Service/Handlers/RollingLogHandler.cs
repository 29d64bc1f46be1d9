/*
 * Answers GET requests on the log route with the base service's rolling log as a JSON array of
 * strings, each an entry's timestamp and message joined by a pipe; null slots are skipped.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;
using Ms.Jalrenor.Do.Inc.CacheNode.Common;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service.Handlers
{
	public class RollingLogHandler : SimpleHandler
	{
		public RollingLogHandler()
		{

		}

		protected override Task GetAsync(IOwinContext context)
		{
			context.Response.ContentType = "text/json";

			if (BaseService.RollingLog == null)
				return null;

			var trimmedData = BaseService.RollingLog.GetArray().Where(x => x != null).Select(x => $"{x.Timestamp}|{x.Message}").ToArray();

			return context.Response.WriteAsync(JsonConvert.SerializeObject(trimmedData));
		}
	}
}
