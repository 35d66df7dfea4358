/*
 * Command names as a plain enum with no explicit values, so each member's number is its position
 * counting from zero. It has neither the SafeStringEnumConverter attribute nor the INVALID
 * fallback that the string-mapped enums in this namespace carry.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum CommandCode
    {
        /// <summary>
        /// Values run from RequestLicenseRole = 0 to ConfiguratorFinish = 40, so inserting or
        /// moving a member renumbers every member after it.
        /// </summary>
        RequestLicenseRole,
        GetDisplayInformation,
        GetCoreModuleVersions,
        UpdateAvailable,
        SetNetworkConfiguration,
        GetNetworkConfiguration,
        ValidateNetworkConfiguration,
        GetFacilityInfo,
        SetFacilityInfo,
        GetErrorList,
        UpdateErrorList,
        ClearErrorList,
        GetErrorHistory,
        ClearErrorHistory,
        AcknowledgeErrors,
        GetFacility,
        ClearErrors,
        GetUsbInfos,
        ExportIbn,
        ImportIbn,
        ExportIbnToUsbDevice,
        ImportIbnFromUsbDevice,
        EnableDataLoggingOnUsbDevice,
        DisableDataLoggingOnUsbDevice,
        EnableDebugLoggingOnUsbDevice,
        DisableDebugLoggingOnUsbDevice,
        StartUpdate,
        UnmountUsbDevice,
        DumpDebugLogsOnUsbDevice,
        GetSystemBootError,
        StartSystemClone,
        ResolveModelHash,
        ChangeUserRole,
        GetUiStructure,
        GetLanguageFile,
        ConfiguratorStart,
        ConfiguratorAbort,
        ConfiguratorUpdate,
        ConfiguratorNext,
        ConfiguratorPrev,
        ConfiguratorFinish,
    }
}
