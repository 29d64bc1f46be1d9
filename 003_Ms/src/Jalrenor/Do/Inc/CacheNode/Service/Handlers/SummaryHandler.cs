/*
 * Answers GET requests on the summary route with the service's summary as JSON, after adding the
 * base service's recorded exceptions, their count and rate, and the current time. Each exception
 * becomes a pipe-joined string of timestamp, machine name, friendly name and exception text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service.Handlers
{
	public class SummaryHandler : CacheNode.Common.SimpleHandler
	{
		private CacheNodeService ServiceInstance { get; set; }

		public SummaryHandler(CacheNodeService serviceInstance)
		{
			ServiceInstance = serviceInstance;
		}

		protected async override Task GetAsync(IOwinContext context)
		{
			await Task.Delay(0);

			// Locks on the handler, so concurrent summary requests are filled and written one at a
			// time.
			lock (this)
			{
				var summary = ServiceInstance.GetSummary();

				//
				// Convert exceptions from their local format to the REST  format
				//
				summary.Exceptions = (from x in CacheNode.Common.BaseService.GetExceptions()
									  where (x != null)
									  select String.Format(
										"{0}|{1}|{2}|{3}",
										x.Timestamp,
										System.Environment.MachineName,
										x.FriendlyName,
										x.Exp)).ToList<string>();
				summary.ExceptionCount = CacheNode.Common.BaseService.ExceptionCount;
				summary.ExceptionRatePerMinute = CacheNode.Common.BaseService.ExceptionRatePerMinute;
				
				// CurrentTime is the PST clock that the validation module stamps its verdicts with.
				summary.CurrentTime = DoincValidationModule.v1.DoincDateTimeRefresher.PstNow;

				context.Response.ContentType = "text/json";
				context.Response.Write(JsonConvert.SerializeObject(summary));
			}
		}
	}
}
