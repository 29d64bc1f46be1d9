using System;
using System.Web;
using System.Web.SessionState;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service
{
	/// <summary>
	/// Base application class; it forwards the ASP.NET Application_Start event to a virtual
	/// overload, so derived classes can override it without the event signature.
	/// </summary>
	public class DOApplication : System.Web.HttpApplication
	{
		#region [ RICs - Routine Interaction Contexts]

		/// <summary>
		/// ASP.NET calls this by name; it routes to the parameterless virtual version.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
			Application_Start();
		}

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
