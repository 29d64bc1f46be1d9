/*
 * Adds the middleware that stamps no-cache headers to the OWIN pipeline.
 */
using Owin;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service
{
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			app.Use(typeof(OwinUse));
		}
	}
}
