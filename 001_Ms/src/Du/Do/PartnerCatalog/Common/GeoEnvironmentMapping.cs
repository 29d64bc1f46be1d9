using System;
using System.Collections.Generic;
namespace Ms.Du.Do.PartnerCatalog.Common
{
    /// <summary>
    /// To convert from EnvironmentType to the geo endpoint URL
    /// </summary>
    public static class GeoEnvironmentMapping
    {
        /// <summary>
        /// Converts Environment Type to its associated URL
        /// </summary>
        /// <param name="env">EnvironmentType Enum</param>
        public static string GetGeoUrl(EnvironmentType env) => environmentToGeoUrl[env];

        /// <summary>
        /// Converts a String into an Environment Type Enum, else returns the NONE value.
        /// </summary>
        /// <param name="s">Environment Type in string form e.g. "DEV"</param>
        public static EnvironmentType GetEnvironmentType(string s)
        {
            // If parsing fails, TryParse sets env to default(EnvironmentType), which is NONE
            // because NONE is 0. Matching is case-sensitive, so "dev" gives NONE. A numeric string
            // such as "2" parses to INT; a number that names no member gives NONE.
            EnvironmentType env = EnvironmentType.NONE;
            Enum.TryParse<EnvironmentType>(s, out env);
            return Enum.IsDefined(typeof(EnvironmentType), env) ? env : EnvironmentType.NONE;
        }

        /// <summary>
        /// NONE has no entry, so GetGeoUrl(EnvironmentType.NONE) throws KeyNotFoundException.
        /// Callers must reject NONE before asking for a URL.
        /// </summary>
        private static Dictionary<EnvironmentType, string> environmentToGeoUrl = new Dictionary<EnvironmentType, string>
        {
            {EnvironmentType.DEV, @"https://geo201-dev.geo-service.example/geo/" },
            {EnvironmentType.INT, @"https://geo-int.geo-service.example/geo/" },
            {EnvironmentType.PROD, @"https://geo-prod.geo-service.example/geo/" },
            {EnvironmentType.ONEBOX, @"http://localhost:10080/geo/" }
        };
    }
}
