using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Org.BouncyCastle.Utilities.Date;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.Tests.Rest;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The trend job through the trend model as the app registers it. The trend view reads a recording through a
    /// handle whose tab configuration holds WPF colours (TrendLineConfiguration.LineColor), which do not load here,
    /// so the live source is taken from the model itself; export and the tab configuration need that type too.
    /// </summary>
    [Collection("App")]
    public class TrendTests
    {
        private static ITrendModel Model => SimpleIoc.Default.GetInstance<ITrendModel>();

        public TrendTests(AppFixture fixture)
        {
        }

        private static ITrendDataSource GetSource(string constantSourceId)
        {
            var sources = (IDictionary)typeof(TrendModel).GetField("_DataSources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Model);
            return (ITrendDataSource)sources[constantSourceId];
        }

        /// <summary>
        /// The last value of the line at each recorded time.
        /// </summary>
        private static Dictionary<DateTime, float> GetValues(ITrendDataSource source, string valueId)
        {
            return source.GetData(source.AvailableDataRange.Start, source.AvailableDataRange.End, new[] { valueId }, false, false).Entries
                .SelectMany(x => x.Values.Where(v => v.Id == valueId))
                .GroupBy(x => x.TimeStamp).ToDictionary(x => x.Key, x => x.Last().Value);
        }

        private static async Task<IImportedDataSource> ImportAsync(string path)
        {
            var (result, source) = await Model.ImportTrendAsync(path, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.Exception?.ToString());
            return source;
        }

        [Fact]
        public async Task AConnectionRecordsTheControllersValues()
        {
            using var controller = new ControllerServer(false);
            var manager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Sps4000, Language.German, new IPEndPoint(IPAddress.Loopback, controller.Port))
                .SetLoginCredentials(new UserCodeCredentials(1234)).Build();
            var result = await manager.OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
            string sourceId = result.DataSourceInfo.SourceId;
            try
            {
                string constantId = Model.GetConstantSourceId(sourceId);
                string temperatureId = UniqueIdUtil.ToUniqueId(1, MenuEntryDisplayType.IntegerReadonly);
                Assert.Contains(Model.GetTrendLines(constantId, TrendLineFilter.Recording), x => x.ValueId == temperatureId && x.Name == "Boiler temperature");

                var source = GetSource(constantId);
                Dictionary<DateTime, float> values = null;
                for (int i = 0; i < 50 && (values == null || values.Count < 3); i++)
                {
                    await Task.Delay(200);
                    values = GetValues(source, temperatureId);
                }

                Assert.True(values.Count >= 3);
                Assert.All(values.Values, x => Assert.InRange(x, 60.9f, 69.1f));
            }
            finally
            {
                await manager.CloseDataSourceAsync(sourceId, true, true);
            }

            Assert.Null(Model.GetConstantSourceId(sourceId));
        }

        [Fact]
        public async Task ACsvRecordingInTheExportFormatImportsWithItsValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(path, "ID;65539;131075;196611;262147\r\nValueType;Numeric;Numeric;Numeric;Numeric\r\nUnit;°C;°C;°C;°C\r\n\r\nTimestamp;Boiler;Flue gas;Outside;Flow\r\n"
                + "18.12.2026 10:00:00.000;65,5;140,5;8,2;42,6\r\n18.12.2026 10:00:01.000;65,6;140,5;8,2;42,5\r\n18.12.2026 10:00:02.000;65,8;141,5;8,1;42,5\r\n", Encoding.Latin1);
            try
            {
                // Without a trend licence the data source manager refuses it; the model imports it behind that check.
                Assert.Equal(ImportResultCode.InsufficientLicense, (await SimpleIoc.Default.GetInstance<IDataSourceManager>().ImportFileAsync(path, null, CancellationToken.None)).ResultCode);
                var source = (ITrendDataSource)await ImportAsync(path);

                Assert.Equal(new[] { 65.5f, 65.6f, 65.8f }, GetValues(source, "65539").OrderBy(x => x.Key).Select(x => x.Value));
                Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 2).ToUniversalTime(), GetValues(source, "196611").Keys.Max());
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AnNxgZipRecordingImportsWithItsValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Add(string name, string text)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }

                Add("UiStructure.json", TemplateConverterTests.UI_TEMPLATE);
                Add("de.json", "{ 'values': { 'text-txt_temp': 'Temperatur' } }");
                Add("20261218_live_data_changes.csv", "2026-12-18T10:00:00.0000000+00:00,Boiler.0.temperature,55.5\n2026-12-18T10:00:05.0000000+00:00,Boiler.0.temperature,56.25\n");
            }

            try
            {
                var source = (ITrendDataSource)await ImportAsync(path);

                Assert.Equal("Temperatur", Assert.Single(source.GetTrendLines(TrendLineFilter.None)).Name);
                Assert.Equal(new Dictionary<DateTime, float> { [new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc)] = 55.5f, [new DateTime(2026, 12, 18, 10, 0, 5, DateTimeKind.Utc)] = 56.25f },
                    GetValues(source, "Boiler.0.temperature"));
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
