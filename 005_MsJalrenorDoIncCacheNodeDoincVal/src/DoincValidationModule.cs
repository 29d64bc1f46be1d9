using System;
using System.Net;
using System.Threading;
using System.Web;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    /// <summary>
    /// Validates incoming web requests.
    /// </summary>
    public class DoincValidationModule : IHttpModule
    {
        /// <summary>
        /// Static, so a single instance is shared by all module instances in the AppDomain.
        /// </summary>
        static SemaphoreSlim semaphore = new SemaphoreSlim( 1 );
        static object syncRoot = new object(); 

        static IDoincValidationModuleCore Core = null;

        static DoincValidationModule()
        {
            // The core is built once per AppDomain, before any module instance exists; a factory
            // failure here makes the type unusable.
            CreateCore();
        }

        public DoincValidationModule()
        {

        }


        /// <summary>
        /// Initializes the module.
        /// </summary>
        /// <param name="application">HttpApplication that the module is running in.</param>
        public void Init( HttpApplication application )
        {
            // ASP.NET creates several HttpApplication instances, so Init runs once for each and
            // every one subscribes.
            application.BeginRequest += new EventHandler(Application_BeginRequest);
            application.EndRequest += new EventHandler(Application_EndRequest);
        }

        /// <summary>
        /// Cleans up the instance.
        /// </summary>
        public void Dispose()
        {
            
        }

        static void CreateCore()
        {
            // Double-checked locking: the inner check stops two threads that both saw null from
            // creating two cores.
            if ( Core == null )
            {
                lock ( syncRoot )
                {
                    if ( Core == null )
                    {
                        Core = DoincValidationModuleFactory.Instance.Create<IDoincValidationModuleCore>();
                        
                    }
                }
            }
        }

        /// <summary>
        /// Handles the BeginRequest event of the application.
        /// </summary>
        /// <param name="source">HttpApplication that is running the module</param>
        /// <param name="e">Empty EventArgs</param>
        private void Application_BeginRequest( Object source, EventArgs e )
        {
            HttpApplication app = (HttpApplication)source;
            HttpContext context = app.Context;


            string httpHost = HttpContext.Current.Request.ServerVariables["HTTP_HOST"];
            string httpHostName = HttpContext.Current.Request.ServerVariables["HTTP_HOST_NAME"];
            
            string scheme = HttpContext.Current.Request.Url.Scheme;

            string queryString = HttpContext.Current.Request.ServerVariables["QUERY_STRING"];
            string url = HttpContext.Current.Request.ServerVariables["URL"];
            string userHostAddress = HttpContext.Current.Request.UserHostAddress;

            string rangeHeader = HttpContext.Current.Request.Headers["Range"];

            // Upper-cased once here, so the core compares paths without needing case-insensitive
            // matching.
            string filePathUpper = HttpContext.Current.Request.FilePath.ToUpperInvariant();
            string httpMethod = HttpContext.Current.Request.HttpMethod;

            HttpStatusCode? retStatus = Core.ProcessRequest( httpHost, httpHostName, scheme, queryString, filePathUpper, url, userHostAddress, rangeHeader, httpMethod );
      
            // Null means the core lets the request continue through the pipeline.
            if ( !retStatus.HasValue )
            {
                return;
            }

            // Return and end the request.
            context.Response.StatusCode = (int)retStatus.Value;
            // Response.End aborts the current thread with ThreadAbortException, so nothing in this
            // handler after it runs.
            context.Response.End();
        }

        /// <summary>
        /// Handles the EndRequest event of the application.
        /// </summary>
        /// <param name="source">HttpApplication that is running the module</param>
        /// <param name="e">Empty EventArgs</param>
        private void Application_EndRequest( Object source, EventArgs e )
        {
            
        }
    }
}
