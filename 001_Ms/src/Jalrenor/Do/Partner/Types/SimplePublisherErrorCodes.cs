/*
 * Error codes reported by the simple publisher; PhfBulkItem and BulkItemPublishException also
 * carry these codes. Comments group them into piece-hash generation, command-line and
 * service-lookup, file and URL, partner-catalog, and storage-write errors.
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    /// <summary>
    /// Values 0 to 4 are explicit, and later members continue by position: MissingCommandLineArgs
    /// is 5, NoSwitchCommandsSpecified is 6 and InvalidEnvironment is 8. Adding or moving a member
    /// after ContentFileDoesNotExist renumbers everything that follows it, while the first five
    /// keep their numbers.
    /// </summary>
    public enum SimplePublisherErrorCodes
    {
        None = 0,

        // Generate Piece Hash Errors
        PhfOutputFolderDoesNotExist = 1,
        EnsurePhfOutputDirectoryExists = 2,
        GeneratePieceHashFile_Unexpected = 3,
        ContentFileDoesNotExist = 4,

        // PC Publisher Error Codes
        MissingCommandLineArgs,
        NoSwitchCommandsSpecified,
        EmptySwitchCommandLineArgs,
        InvalidEnvironment,
        GeoServiceReturnedNull,
        GeoServiceResponseMissingKeyValueEndpoint,
        GeoServiceUnhandledException,
        KeyValueServiceUnhandledException,
        KeyValueServiceReturnedNull,
        KeyValueServiceMissingPieceSizeKB,
        ExceptionParsingSwitchCommandLineArgs,
        UnexpectedException,


        // File/URL related errors
        ContentUriIsInvalid,
        ContentUriIsNotAccessible,
        ContentUriCannotIsEmpty,
        PhfUriToPublishIsEmpty,
        FailedToRenamePieceHashFile,
        CustomerIdNotProvided,

        KeyValueServiceAllReturnedNull,
        KeyValueServiceAllMissingContentPolicyEndpoint,
        GetContentPolicyServiceEndpointFromKeyValueServiceException,
        GetKeyValueServiceEndpointFromGeoServiceException,
        KeyValueServiceMissingPartnerPublisherEndpoint,
        KeyValueServiceEmptyPartnerPublisherEndpoint,

        ContentPolicyPublishException,

        // Partner Catalog
        PartnerCatalogPublishingFeatureIsDisabled,
        CustomerIdentityNotVerified,
        CatalogIdMismatch,

        LogFilePathIsEmpty,
        LogFilePathCouldNotBeOpened,

        InvalidSwitchCommand,
        OptionsNotProvided,
        CustomerIdentityMismatch,

        WriteToTableStorageException,
        WriteToBlobStorageException,

        InvalidAzureRowKeyCharacters,
        KeyValueServiceUnparsablePieceSizeKB,
        KeyValueServiceUnparsableMaxRetryAttempts
    }
}
