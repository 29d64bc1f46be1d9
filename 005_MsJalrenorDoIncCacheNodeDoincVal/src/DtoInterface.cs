namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    using System;
    using System.Net;

    /// <summary>
    /// Defines the interface for the core.
    /// </summary>
    public interface IDoincValidationModuleCore
    {
        /// <summary>
        /// Returns null to let the request finish normally, or a status code that the caller sets
        /// on the response before ending the request at once.
        /// </summary>
        HttpStatusCode? ProcessRequest(string host, string hostName, string scheme, string queryString, string filePath, string url, string ipAddress, string range, string method);
    }

    /// <summary>
    /// Used to communicate back to the DLL since the .NET loads the two DLLs separately and creates separate AppDomains without a good process/communication protocols between the two.
    /// </summary>
    /// <param name="type">The type that should be instantiated.</param>
    /// <returns>The created object</returns>
    public delegate object OnCreateEventHandler(Type type);
}
