using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Legacy.Ibn.Data;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.SystemConfiguration;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The system configuration of a connection: read from the controller, exported to an IBN file and imported
    /// back as a file source, through the model behind the licence check of the configuration tab. The file header
    /// is made here, as the tab's header helper reads texts of the WPF text manager.
    /// </summary>
    [Collection("App")]
    public class SystemConfigurationTests
    {
        [Fact]
        public async Task ConfigurationIsReadExportedAndImportedBackEqual()
        {
            using var controller = new ControllerServer(false);
            var sourceId = await SystemSchemaTests.ConnectAsync(controller.Port);
            var model = SimpleIoc.Default.GetInstance<ISystemConfigurationModel>();
            var filePath = Path.Combine(Path.GetTempPath(), $"hj5-{controller.Port}.ibn");
            try
            {
                var read = Assert.IsType<IbnConfiguration>(await model.GetSystemConfigurationAsync(sourceId, CancellationToken.None));
                var header = FileHeader.CreateBuilder().SetFileType(FileType.SystemConfigurationIbn).SetControllerType(BoilerControllerType.Sps4000).SetBoilerId(5567).Build();
                var export = await model.ExportConfigurationAsync(filePath, read, header, null, CancellationToken.None);
                Assert.True(export.WasSuccessful, export.ResultCode.ToString());

                var (import, importedSource) = await model.ImportConfigurationAsync(filePath, null, CancellationToken.None);
                Assert.True(import.WasSuccessful, import.ResultCode.ToString());
                var imported = Assert.IsType<IbnConfiguration>(await model.GetSystemConfigurationAsync(importedSource.DataSourceInfo.SourceId, CancellationToken.None));
                model.CloseDataSource(importedSource.DataSourceInfo.SourceId);

                Assert.Contains(read.ConfigurationEntries, x => x is IbnFileValueEntry);
                // Blank layout rows between the sections are not read back as entries.
                Assert.Equal(read.ConfigurationEntries.Where(x => x.GetType() != typeof(IbnFileMenuEntry) || x.Caption != "").Select(x => x.ToString()),
                             imported.ConfigurationEntries.Select(x => x.ToString()));
                Assert.Equal((BoilerControllerType.Sps4000, ChecksumState.Valid), (imported.SourceControllerType, import.DataSourceInfo.FileHeader.ChecksumState));
            }
            finally
            {
                File.Delete(filePath);
                await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(sourceId, true, true);
            }
        }
    }
}
