using System.Threading.Tasks;
using Microsoft.Owin;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Base of the OWIN handlers: app.Run(handler.Invoke) serves what GetAsync writes.
	/// </summary>
	public abstract class SimpleHandler
	{
		public Task Invoke(IOwinContext context)
		{
			return GetAsync(context);
		}

		protected abstract Task GetAsync(IOwinContext context);
	}
}
