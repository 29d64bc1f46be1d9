/*
 * Starts the cache node service with the ASP.NET application: the service is built and its summary
 * and log routes mapped at once, while Init and custom route registration run on a separate thread
 * so startup does not wait for them.
 */
using System;
using System.Web.Routing;
using Ms.Jalrenor.Do.Inc.CacheNode.Service;

namespace Ms.Ralletor.Dd.Controller.Service
{
	public class Global : DOApplication
	{
		public static CacheNodeService Service = null;

		protected override void Application_Start()
		{
			base.Application_Start();
			Service = new CacheNodeService();
			Service.RegisterStandardRoutes(RouteTable.Routes);

			var thread = new System.Threading.Thread(new System.Threading.ThreadStart(StartServiceAsync));
			thread.Start();
		}

		private void StartServiceAsync()
		{
			Service.Init();
			Service.RegisterCustomRoutes(RouteTable.Routes);
		}

		protected override void Application_Error(object sender, EventArgs e)
		{
			base.Application_Error(sender, e);

			var exception = Server.GetLastError();
			Ms.Jalrenor.Do.Inc.CacheNode.Common.Log.Report(exception.ToString());

			if (exception.InnerException != null)
			{
				Ms.Jalrenor.Do.Inc.CacheNode.Common.Log.Report(exception.InnerException.ToString());
			}
		}
	}
}
