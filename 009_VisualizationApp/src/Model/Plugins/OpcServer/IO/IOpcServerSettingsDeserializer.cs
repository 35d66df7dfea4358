/*
 * Reads OPC server settings from a file path, with backup and migrated-save flags, or from an open
 * StreamReader, returning result and settings.
 */
using System.IO;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    internal interface IOpcServerSettingsDeserializer
    {
        Task<(ImportResult result, ExtendedOpcServerSettings settings)> DeserializeAsync(string filePath, bool doCreateBackupOnException, bool doSaveMigratedFile);
        Task<(ImportResult result, ExtendedOpcServerSettings settings)> DeserializeAsync(StreamReader streamReader);
    }
}
