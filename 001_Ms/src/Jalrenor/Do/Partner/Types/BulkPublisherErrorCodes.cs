/*
 * Error codes reported by the bulk publisher. PartnerCatalogPublishBulkResponse carries one of
 * these for the whole batch, while each PhfBulkItem keeps its own SimplePublisherErrorCodes value.
 * Comments and blank lines group the codes by stage: file checks, key lookups, command-line
 * parsing, and journal reading and publishing.
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    /// <summary>
    /// Only None has an explicit value (0), and the rest are numbered by position, so
    /// UnexpectedException is 1; inserting or reordering a member changes the number of every
    /// member after it.
    /// </summary>
    public enum BulkPublisherErrorCodes
    {
        // None
        None = 0,

        // Unexpected Exceptions
        UnexpectedException,

        // File related errors
        BulkJournalFilePathIsEmpty,
        BulkJournalFilePathDoesNotExist,
        BulkJournalFilePathCouldNotBeOpened,

        // Download partner key related errors
        CustomerIdNotProvided,
        CustomerKeyNotProvided,
        GeoServiceUnhandledException,
        GeoServiceResponseMissingKeyValueEndpoint,
        GeoServiceReturnedNull,
        KeyValueServiceReturnedNull,
        KeyValueServiceUnhandledException,

        // Command Line Args errors
        EmptySwitchCommandLineArgs,
        ExceptionParsingSwitchCommandLineArgs,
        InvalidEnvironment,
        NoSwitchCommandsSpecified,

        // Bulk Item Publishing
        BulkJournalFileIsEmpty,
        BulkJournalFileDeserializationException,

        KeyValueServiceAllReturnedNull,
        KeyValueServiceAllMissingContentPolicyEndpoint,
        GetContentPolicyServiceEndpointFromKeyValueServiceException,
        KeyValueServiceMissingPartnerPublisherEndpoint,
        KeyValueServiceEmptyPartnerPublisherEndpoint,

        ContentPolicyPublishException,

        ContentPolicyResponseIsNull,
        ContentPolicyResponseBulkItemsIsNull,

        PartnerCatalogPublishingFeatureIsDisabled,
        CustomerCredentialsInvalid,

        CatalogIdMismatch,
        LogFilePathIsEmpty,
        LogFilePathCouldNotBeOpened,
        InvalidSwitchCommand,
        BulkItemsFailed,
        CustomerIdentityMismatch
    }
}
