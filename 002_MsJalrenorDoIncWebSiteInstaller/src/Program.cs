/*
 * Command-line entry point that reads four positional arguments (site name, app pool name,
 * physical path, port), rejects any that is blank, and passes them to SiteInstaller.CreateSite;
 * any exception is printed with its stack trace and the process exits with code 1.
 */
using System;

namespace Ms.Jalrenor.Do.Inc.WebSiteInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            string messageString = null;

            try
            {
                // With fewer than four arguments this indexing throws, and the catch below handles
                // it the same way as the blank checks.
                string webSiteName = args[0];
                string appPoolName = args[1];
                string webSitePath = args[2];
                string port = args[3];

                if(string.IsNullOrWhiteSpace(webSiteName))
                    throw new InvalidOperationException("Arg 1 must specify the web site name");

                if (string.IsNullOrWhiteSpace(appPoolName))
                    throw new InvalidOperationException("Arg 2 must specify the app pool name");

                if (string.IsNullOrWhiteSpace(webSitePath))
                    throw new InvalidOperationException("Arg 3 must specify the web site path");

                if (string.IsNullOrWhiteSpace(port))
                    throw new InvalidOperationException("Arg 4 must specify the web site port");

                var siteInstaller = new SiteInstaller();
                siteInstaller.CreateSite(webSiteName, appPoolName, webSitePath, port);

            }
            catch (Exception e)
            {
                messageString = string.Format("An exception has occurred attempting to create the Cache Node Service web site: {0} : {1}", e.Message, e.StackTrace);

                Console.WriteLine(messageString);
                // Exit code 1 tells the caller the install failed; a normal return leaves the exit
                // code at 0.
                Environment.Exit(1);
            }
        }
    }
}
