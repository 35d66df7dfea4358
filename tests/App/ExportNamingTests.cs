using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The export file name pattern of the settings is filled from a connection: date, boiler and
    /// manufacturer numbers and connection name right after the connect, the customer number once an
    /// export has refreshed the protocol data; an unknown placeholder stays as written, and a taken
    /// file name gets a number.
    /// </summary>
    [Collection("App")]
    public class ExportNamingTests
    {
        public ExportNamingTests(AppFixture fixture) { }

        [Fact]
        public async Task PlaceholdersAreFilledFromTheConnection()
        {
            using var controller = new ControllerServer(false);
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var sources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var result = await ConnectTests.ConnectAsync(ConnectTests.SettingsFromCommandLine("sps", controller.Port, 1234));
            var source = result.DataSourceInfo;
            var pattern = appSettings.ExportFileNamePattern;
            var connectionName = $"127.0.0.1{(OperatingSystem.IsWindows() ? '_' : ':')}{controller.Port}";
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                appSettings.ExportFileNamePattern = "$DT:[yyyyMMdd]$ $BOILER_NR$-$BOILER_PNR$-$CUST_NR$ $CONN_NAME$ $NONE$";
                Assert.Equal($"20240304 5567-900001- {connectionName} $NONE$_errors.csv", ExportFileNamingUtil.GetSuggestedFileName(source, "csv", new DateTime(2024, 3, 4), "_errors"));
                Assert.Equal($"127.0.0.1_{controller.Port}", ExportFileNamingUtil.GetSuggestedSubDirectory(source));
                var taken = Path.Combine(dir, $"127.0.0.1_{controller.Port}", $"20240304 5567-900001- {connectionName} $NONE$.csv");
                Directory.CreateDirectory(Path.GetDirectoryName(taken));
                File.WriteAllText(taken, string.Empty);
                Assert.Equal(taken.Replace(".csv", "-1.csv"), ExportFileNamingUtil.GetSuggestedFilePath(source, dir, ".csv", new DateTime(2024, 3, 4)));

                await ProtocolMetaDataHelper.GetUpdatedProtocolMetaDataAsync(source.SourceId, true);
                Assert.Equal($"20240304 5567-900001-100234 {connectionName} $NONE$.fpr", ExportFileNamingUtil.GetSuggestedFileName(source, ".fpr", new DateTime(2024, 3, 4)));
            }
            finally
            {
                appSettings.ExportFileNamePattern = pattern;
                await sources.CloseDataSourceAsync(source.SourceId, true, true);
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("", null, "2024-03-04 13-05-09__.csv")]
        [InlineData("$dt:[yyyyMMdd]$_$CUST_NAME$x", ".ibn", "20240304_x.ibn")]
        [InlineData("$DT:[%]$ open$end", "xml", "2024-03-04 13-05-09 open$end.xml")]
        public void PatternRulesWithoutASource(string pattern, string extension, string expected)
        {
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var saved = appSettings.ExportFileNamePattern;
            appSettings.ExportFileNamePattern = pattern;
            try
            {
                Assert.Equal(expected, ExportFileNamingUtil.GetSuggestedFileName(null, extension, new DateTime(2024, 3, 4, 13, 5, 9)));
            }
            finally
            {
                appSettings.ExportFileNamePattern = saved;
            }
        }
    }
}
