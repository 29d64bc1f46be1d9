/*
 * Error codes reported by the piece-hash-file generator. Comments group them into command-line,
 * file and URI, required-argument, key-lookup and generation stages.
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    /// <summary>
    /// Only None has an explicit value (0), and the rest take consecutive numbers by position, so
    /// UnexpectedException is 1. Adding or moving a member renumbers every member after it. The
    /// trailing comma after the last member adds no member.
    /// </summary>
    public enum PhfGeneratorErrorCodes
    {
        None = 0,

        // Unexpected Exceptions
        UnexpectedException,
        BulkJournalFilePathIsReadOnly,
        NoSwitchCommandsSpecified,
        EmptySwitchCommandLineArgs,
        ExceptionParsingSwitchCommandLineArgs,
        InvalidEnvironment,

        // FilePath / Uri related errors
        FilePathCannotIsEmpty,
        FilePathIsInvalid,
        ContentUriIsNotAccessible,

        // Partner Required Arguments
        CustomerIdNotProvided,
        CustomerKeyNotProvided,
        FileIdNotProvided,
        PhfUriIsEmpty,
        BulkJournalFilePathIsEmpty,

        // Download partner key related errors
        GeoServiceReturnedNull,
        GeoServiceResponseMissingKeyValueEndpoint,
        GeoServiceUnhandledException,
        KeyValueServiceReturnedNull,
        KeyValueServiceMissingPieceSizeKB,
        KeyValueServiceUnhandledException,

        // PHF Generation
        PhfOutputFolderDoesNotExist,
        EnsurePhfOutputDirectoryExists,
        GeneratePhfError,
        PhfUriException,
        WriteBulkJournalEntryException,
        LogFilePathIsEmpty,
        LogFilePathCouldNotBeOpened,
        InvalidSwitchCommand,
        OptionsNotProvided,
        PhfFileNameIsEmpty,
        PhfOutputFolderIsEmpty,
        ConnectivityModeNotProvided,
        ConnectivityModeInvalid,
        ImproperlyFormattedSwitch,
        InvalidAzureRowKeyCharacters,
        NoInputFileOrStreamSpecified,
        BothInputFileAndInputFileStreamWereSpecified,
        InputFileStreamIsNotSeekable,
    }
}
