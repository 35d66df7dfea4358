/*
 * Writes OPC server settings to a file path or an open StreamWriter, reporting an ExportResult.
 */
using System.IO;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    internal interface IOpcServerSettingsSerializer
    {
        Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, string targetFilePath);
        Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, StreamWriter stream);
    }
}
