// Stand-in for the OWIN packages (Owin, Microsoft.Owin, Microsoft.Owin.Host.SystemWeb), which no
// registry here serves: only the members that the cache node service calls. MapOwinPath maps a
// System.Web route to an OWIN pipeline that begins with the Startup class that Web.config's
// owin:appStartup names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using System.Web;
using System.Web.Routing;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;
using Owin;

namespace Owin
{
	public interface IAppBuilder
	{
		IAppBuilder Use(Type middlewareType);

		void Run(Func<IOwinContext, Task> handler);
	}
}

namespace Microsoft.Owin
{
	public abstract class OwinMiddleware
	{
		protected OwinMiddleware(OwinMiddleware next)
		{
			Next = next;
		}

		public OwinMiddleware Next { get; set; }

		public abstract Task Invoke(IOwinContext context);
	}

	public interface IOwinContext
	{
		IOwinResponse Response { get; }
	}

	public interface IOwinResponse
	{
		IHeaderDictionary Headers { get; }

		string ContentType { get; set; }

		void Write(string text);

		Task WriteAsync(string text);
	}

	public interface IHeaderDictionary
	{
		string this[string key] { get; set; }
	}
}

namespace Microsoft.Owin.Extensions
{
	/// <summary>
	/// Builds one route's pipeline: the middleware types in the order they were used, then the
	/// handler given to Run.
	/// </summary>
	public class AppBuilder : IAppBuilder
	{
		private readonly List<Type> middlewareTypes = new List<Type>();
		private Func<IOwinContext, Task> handler = context => Task.FromResult(0);

		public IAppBuilder Use(Type middlewareType)
		{
			middlewareTypes.Add(middlewareType);
			return this;
		}

		public void Run(Func<IOwinContext, Task> handler)
		{
			this.handler = handler;
		}

		public OwinMiddleware Build()
		{
			OwinMiddleware pipeline = new HandlerMiddleware(handler);
			for (int i = middlewareTypes.Count - 1; i >= 0; i--)
			{
				pipeline = (OwinMiddleware)Activator.CreateInstance(middlewareTypes[i], pipeline);
			}
			return pipeline;
		}

		private class HandlerMiddleware : OwinMiddleware
		{
			private readonly Func<IOwinContext, Task> handler;

			public HandlerMiddleware(Func<IOwinContext, Task> handler)
				: base(null)
			{
				this.handler = handler;
			}

			public override Task Invoke(IOwinContext context)
			{
				return handler(context);
			}
		}
	}

	/// <summary>
	/// Runs a route's pipeline over the System.Web request.
	/// </summary>
	public class OwinRouteHandler : IRouteHandler, IHttpHandler
	{
		private readonly OwinMiddleware pipeline;

		public OwinRouteHandler(OwinMiddleware pipeline)
		{
			this.pipeline = pipeline;
		}

		public bool IsReusable
		{
			get { return true; }
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return this;
		}

		public void ProcessRequest(HttpContext context)
		{
			pipeline.Invoke(new OwinContext(context.Response)).Wait();
		}

		private class OwinContext : IOwinContext, IOwinResponse, IHeaderDictionary
		{
			private readonly HttpResponse response;

			public OwinContext(HttpResponse response)
			{
				this.response = response;
			}

			public IOwinResponse Response
			{
				get { return this; }
			}

			public IHeaderDictionary Headers
			{
				get { return this; }
			}

			public string this[string key]
			{
				get { return response.Headers[key]; }
				set { response.AppendHeader(key, value); }
			}

			public string ContentType
			{
				get { return response.ContentType; }
				set { response.ContentType = value; }
			}

			public void Write(string text)
			{
				response.Write(text);
			}

			public Task WriteAsync(string text)
			{
				response.Write(text);
				return Task.FromResult(0);
			}
		}
	}
}

namespace System.Web.Routing
{
	public static class OwinRouteCollectionExtensions
	{
		/// <summary>
		/// Maps path to a pipeline that runs the app's Startup.Configuration first, then configure.
		/// </summary>
		public static void MapOwinPath(this RouteCollection routes, string path, Action<IAppBuilder> configure)
		{
			var app = new AppBuilder();
			var startupTypeName = ConfigurationManager.AppSettings["owin:appStartup"];
			if (!string.IsNullOrWhiteSpace(startupTypeName))
			{
				var startupType = Type.GetType(startupTypeName, true);
				startupType.GetMethod("Configuration").Invoke(Activator.CreateInstance(startupType), new object[] { app });
			}
			configure(app);
			routes.Add(new Route(path, new OwinRouteHandler(app.Build())));
		}
	}
}
