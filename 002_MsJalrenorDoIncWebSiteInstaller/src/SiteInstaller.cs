/*
 * Recreates an IIS site and application pool through Microsoft.Web.Administration. CreateSite
 * first deletes any site and pool whose names match case-insensitively, each removal committing in
 * its own ServerManager, so the names are free before a fresh ServerManager adds them. The new
 * site ends with one http binding for the port, and its pool stays running as LocalSystem, all
 * saved in one commit.
 */
using System;
using Microsoft.Web.Administration;

namespace Ms.Jalrenor.Do.Inc.WebSiteInstaller
{
    public class SiteInstaller
    {
        public void CreateSite(string webSiteName, string appPoolName, string webSitePath, string port)
        {
            // The port is parsed first, so a bad one leaves the existing site and pool in place.
            int portNumber = int.Parse(port);

            RemoveSite(webSiteName);
            RemoveAppPool(appPoolName);

            using (ServerManager serverManager = new ServerManager())
            {
                // Adding with a port gives the site a default binding, which RemoveBindings clears
                // so only the binding added next remains.
                Site webSite = serverManager.Sites.Add(webSiteName, webSitePath, portNumber);
                serverManager.ApplicationPools.Add(appPoolName);

                RemoveBindings(webSite);

                // Binding information is address:port:host, so port 8080 gives "*:8080:", meaning
                // any IP address and no host header.
                webSite.Bindings.Add(string.Format("*:{0}:", port), "http");

                ApplicationPool cacheNodeAppPool = serverManager.ApplicationPools[appPoolName];

                cacheNodeAppPool.StartMode = StartMode.AlwaysRunning;
                cacheNodeAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                // A zero idle timeout keeps the worker process from shutting down when idle.
                cacheNodeAppPool.ProcessModel.IdleTimeout = TimeSpan.Zero;

                webSite.ApplicationDefaults.ApplicationPoolName = appPoolName;

                serverManager.CommitChanges();
            }
        }

        public void RemoveBindings(Site site)
        {
            // Removing index 0 until the count reaches zero empties the collection without
            // skipping items as indexes shift.
            while(site.Bindings.Count > 0)
            {
                site.Bindings.RemoveAt(0);
            }
        }

        public void RemoveAppPool(string appPoolName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                ApplicationPool appPool = null;

                foreach (ApplicationPool pool in serverManager.ApplicationPools)
                {
                    // Both names are upper-cased before comparing, so "MyPool" matches "mypool";
                    // the loop stops at the first match.
                    if(pool.Name.ToUpperInvariant().Equals(appPoolName.ToUpperInvariant()))
                    {
                        appPool = pool;
                        break;
                    }
                }

                if(appPool != null)
                {
                    serverManager.ApplicationPools.Remove(appPool);
                }

                serverManager.CommitChanges();
            }
        }

        public void RemoveSite(string webSiteName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                Site webSite = null;

                foreach(Site site in serverManager.Sites)
                {
                    if(site.Name.ToUpperInvariant().Equals(webSiteName.ToUpperInvariant()))
                    {
                        webSite = site;
                        break;
                    }
                }

                if(webSite != null)
                {
                    serverManager.Sites.Remove(webSite);
                }

                serverManager.CommitChanges();
            }
        }
    }
}
