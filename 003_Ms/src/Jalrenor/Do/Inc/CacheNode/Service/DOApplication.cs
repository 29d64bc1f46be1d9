using System;
using System.Web;
using System.Web.SessionState;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service
{
	/// <summary>
	/// Base application class; ASP.NET calls the parameterless Application_Start by name, and
	/// derived classes override it. A second Application_Start beside it would make Mono's host
	/// fire neither.
	/// </summary>
	public class DOApplication : System.Web.HttpApplication
	{
		#region [ RICs - Routine Interaction Contexts]

		/// <summary>
		/// AppInit:  Instance Init Method for Startup Event
		/// </summary>
		protected virtual void Application_Start()
		{

		}

		protected void Session_Start(Object sender, EventArgs e)
		{
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Virtual, so that Global can add logging on top of it.
		/// </summary>
		protected virtual void Application_Error(Object sender, EventArgs e)
		{
		}

		protected void Session_End(Object sender, EventArgs e)
		{
		}

		protected void Application_End(Object sender, EventArgs e)
		{
		}

		#endregion <RICs - Routine Interaction Contexts>
	}
}
