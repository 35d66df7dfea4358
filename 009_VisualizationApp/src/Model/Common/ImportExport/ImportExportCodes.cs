/*
 * Defines the result codes of importing and exporting files, and the kinds of data an exported
 * file holds.
 */
namespace Visualization.App.Model.Common.ImportExport
{
    internal enum ImportResultCode
    {
        /// <summary>
        /// Success is the first member and therefore the default value, so an ImportResultCode left
        /// unset reads as Success.
        /// </summary>
        Success,
        Cancelled,
        Empty,
        FileNotFound,
        DirectoryNotFound,
        PathTooLong,
        InvalidPath,
        IOError,
        UnauthorizedAccess,
        SecurityError,
        NotSupported,
        UnknownFileType,
        InvalidFileFormat,
        InsufficientLicense,
        VersionNotSupported_Newer,
        VersionNotSupported_Older,
        VersionIncompatibleOutdated,
        VersionIncompatibleVisuUpdateRequired,
        UnknownError
    }

    internal enum ExportResultCode
    {
        /// <summary>
        /// As with imports, the default value of this enum is Success.
        /// </summary>
        Success,
        Cancelled,
        NothingToExport,
        FileNotFound,
        DirectoryNotFound,
        PathTooLong,
        InvalidPath,
        IOError,
        UnauthorizedAccess,
        SecurityError,
        NotSupported,
        InsufficientLicense,
        UnknownError
    }

    /// <summary>
    /// The kind of data an exported file holds, as written to its header.
    /// </summary>
    public enum FileType
    {
        BoilerData,
        TrendRecording,
        ErrorLog,
        SystemConfigurationIbn,
        SystemConfigurationCfg
    }
}
