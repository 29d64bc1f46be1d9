namespace Ms.Du.Do.PartnerCatalog.Common
{
    /// <summary>
    /// The enum of all environments that can be provided in the Publisher as switch commands. Mostly used internally to call the appropriate geo endpoint.
    /// </summary>
    public enum EnvironmentType
    {
        /// <summary>
        /// NONE must stay first (value 0), because GetEnvironmentType relies on the default value
        /// for unparsable input. The member names are the exact strings it accepts.
        /// </summary>
        NONE,
        DEV,
        INT,
        PROD,
        ONEBOX
    }
}
