/*
 * Drives the trend model registered in the container through several paths: a live connection's
 * recording, reading it with the view's data loader, exporting it as CSV, and importing CSV
 * recordings in two layouts and NXG zip archives, including a cancelled zip import. Private
 * members of TrendModel are reached by reflection: the _DataSources field for a live source, and
 * CreateNewTrendDataService for a loader. GetValues reduces a source's data for one line to its
 * last value at each timestamp, the form most assertions compare against. Each test closes what it
 * opened, through the data source manager or Model.CloseDataSource, and deletes its temp files in
 * finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Data;
using Common.Util;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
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
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.Tests.Rest;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The trend job through the trend model as the app registers it. The trend view reads a recording through a
    /// handle whose tab configuration holds WPF colours (TrendLineConfiguration.LineColor), which do not load here,
    /// so the live source and the view's loader service are taken from the model itself; the export gets a tab
    /// configuration without lines, and writes its values before its configuration block needs that type.
    /// .ci/run runs these tests outside UTC, as the app's users are.
    /// </summary>
    [Collection("App")]
    public class TrendTests
    {
        /// <summary>
        /// The model is read from the container on each use rather than stored in a field.
        /// </summary>
        private static ITrendModel Model => SimpleIoc.Default.GetInstance<ITrendModel>();

        public TrendTests(AppFixture fixture)
        {
        }

        private static ITrendDataSource GetSource(string constantSourceId)
        {
            // The private instance field _DataSources is read through the non-generic IDictionary,
            // so its key and value types do not need to be named here. It is indexed by the
            // constant source id.
            var sources = (IDictionary)typeof(TrendModel).GetField("_DataSources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Model);
            return (ITrendDataSource)sources[constantSourceId];
        }

        /// <summary>
        /// The last value of the line at each recorded time.
        /// </summary>
        private static Dictionary<DateTime, float> GetValues(ITrendDataSource source, string valueId)
        {
            // Asks for the source's whole available range for this one id and passes both flags as
            // false. The values of all entries are flattened and grouped by timestamp, and Last
            // keeps the one that comes latest in entry order. For example, 55.5 and then 56 both
            // at the same time give 56 for that time.
            return source.GetData(source.AvailableDataRange.Start, source.AvailableDataRange.End, new[] { valueId }, false, false).Entries
                .SelectMany(x => x.Values.Where(v => v.Id == valueId))
                .GroupBy(x => x.TimeStamp).ToDictionary(x => x.Key, x => x.Last().Value);
        }

        /// <summary>
        /// Points holds the largest number of non-NaN values seen in any line of any update, taken
        /// as a maximum, so repeated updates of the same window do not add up. It is written by the
        /// callbacks and polled by the test.
        /// </summary>
        private sealed class ViewObserver : ITrendUpdatesObserver
        {
            public int Points;

            public void OnTrendData(TrendDataEventArgs trendDataEventArgs)
            {
                // TrendLineUpdates may be null; the empty collection expression makes the loop run
                // zero times in that case.
                foreach (var line in trendDataEventArgs.TrendLineUpdates ?? [])
                {
                    // NaN values stand for points without data and are not counted.
                    Points = Math.Max(Points, line.GetLineValues().ToArray().Count(x => !float.IsNaN(x.Value)));
                }
            }

            /// <summary>
            /// Loading and service state changes do not affect the point count, so both handlers
            /// are empty.
            /// </summary>
            public void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs) { }

            public void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs) { }
        }

        /// <summary>
        /// A failed import fails the test with the exception text, or with no message when there is
        /// none; callers cast the returned source to ITrendDataSource.
        /// </summary>
        private static async Task<IImportedDataSource> ImportAsync(string path)
        {
            var (result, source) = await Model.ImportTrendAsync(path, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.Exception?.ToString());
            return source;
        }

        [Fact]
        public async Task AConnectionRecordsTheControllersValues()
        {
            using var controller = new ControllerServer(true);
            var manager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            // This test uses an Ltc3200 controller, while the other connecting tests use Sps4000.
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.German, new IPEndPoint(IPAddress.Loopback, controller.Port))
                .SetLoginCredentials(new UserCodeCredentials(1234)).Build();
            var result = await manager.OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
            string sourceId = result.DataSourceInfo.SourceId;
            try
            {
                // The constant source id is derived from the connection's source id. After the
                // close, the same call returns null, which the last assertion checks.
                string constantId = Model.GetConstantSourceId(sourceId);
                // This is the unique id of menu entry 1 as a read-only integer, expected to appear
                // as the "Boiler temperature" recording line.
                string temperatureId = UniqueIdUtil.ToUniqueId(1, MenuEntryDisplayType.IntegerReadonly);
                var lines = Model.GetTrendLines(constantId, TrendLineFilter.Recording);
                Assert.Contains(lines, x => x.ValueId == temperatureId && x.Name == "Boiler temperature");
                // Menus and heating times have no trend number: they make no line.
                Assert.DoesNotContain(lines, x => x.ValueCategory is ValueCategory.GroupingEntry or ValueCategory.TimeSchedule);
                // The view's default tabs are named.
                Assert.All(Enum.GetValues<TrendTabInfo.TabCategory>().Where(x => x != TrendTabInfo.TabCategory.UserDefined),
                    x => Assert.False(string.IsNullOrEmpty(Visualization.App.Model.TrendSystem.Config.Util.TrendConfigurationUtil.GetDefaultTabName(x))));

                var source = GetSource(constantId);
                Dictionary<DateTime, float> values = null;
                // Polls up to 50 times at 200 ms, about 10 seconds, until the temperature line has
                // at least three distinct timestamps recorded.
                for (int i = 0; i < 50 && (values == null || values.Count < 3); i++)
                {
                    await Task.Delay(200);
                    values = GetValues(source, temperatureId);
                }

                Assert.True(values.Count >= 3);
                // Every recorded temperature must lie between 60.9 and 69.1.
                Assert.All(values.Values, x => Assert.InRange(x, 60.9f, 69.1f));

                // The view shows the last minutes up to now on the local clock.
                var loader = (ITrendDataLoaderService)typeof(TrendModel).GetMethod("CreateNewTrendDataService", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Model, new object[] { source });
                var observer = new ViewObserver();
                loader.SetObserver(observer);
                // Subscribes to the temperature line only, then requests the last ten minutes
                // measured on the local clock with DateTime.Now.
                loader.UpdateSubscription(new TrendSubscriptionChangeInfo(constantId, TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe, new[] { temperatureId }));
                loader.RequestData(new TimeStampRange(DateTime.Now.AddMinutes(-10), DateTime.Now));
                // Waits up to 25 times 200 ms, about 5 seconds, for an update that holds at least
                // three points.
                for (int i = 0; i < 25 && observer.Points < 3; i++)
                {
                    await Task.Delay(200);
                }
                // The loader is disposed as soon as the polling ends, before the result is
                // asserted.
                loader.Dispose();
                Assert.True(observer.Points >= 3);

                // The export of the last minutes writes a row a second in local time, with a column for each line.
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
                // The export file is keyed by the constant source id, with one row per second over
                // all available data in the last ten minutes.
                var settings = new ExportSettings
                {
                    FilePaths = new Dictionary<string, string> { [constantId] = path },
                    ExportInterval = TimeSpan.FromSeconds(1),
                    Mode = ExportSettings.ExportMode.AllAvailableData,
                    Range = new TimeStampRange(DateTime.Now.AddMinutes(-10), DateTime.Now)
                };
                // Created without running any constructor, so every field of the configuration
                // holds its default value.
                var configuration = (TrendTabConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(TrendTabConfiguration));
                await new TrendCsvExporter().ExportAsync(settings, new[] { new TrendExportDataProvider(constantId, source.GetDataAccessObject(), lines) }, configuration, true);
                try
                {
                    // The file is read as Latin-1 with semicolon-separated cells.
                    var rows = File.ReadAllLines(path, Encoding.Latin1).Select(x => x.Split(';')).ToList();
                    // The header row is found by its first cell, "Timestamp"; the rows above it
                    // are the preamble.
                    var header = rows.First(x => x[0] == "Timestamp");
                    // The expected width is one timestamp column, plus one column per line, plus
                    // one extra for each IntStringPair or StringList line. For example, 10 lines
                    // with 2 string lists give 1 + 10 + 2 = 13 columns.
                    Assert.Equal(lines.Count + 1 + lines.Count(x => x.ValueType is ITrendLine.Type.IntStringPair or ITrendLine.Type.StringList), header.Length);
                    // The data rows run from the header down to the first row with an empty first
                    // cell, and their times are parsed with milliseconds in the invariant culture.
                    var times = rows.Skip(rows.IndexOf(header) + 1).TakeWhile(x => x[0] != string.Empty).Select(x => DateTime.ParseExact(x[0], "dd.MM.yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    Assert.True(times.Count >= 2);
                    // Each time must fall within the last minute of local time. When the machine's
                    // UTC offset is not zero, times written in UTC would fall outside this window.
                    Assert.All(times, x => Assert.InRange(x, DateTime.Now.AddMinutes(-1), DateTime.Now));
                }
                finally
                {
                    File.Delete(path);
                }
            }
            finally
            {
                await manager.CloseDataSourceAsync(sourceId, true, true);
            }

            // Once the connection is closed, the model no longer maps it to a constant source id.
            Assert.Null(Model.GetConstantSourceId(sourceId));
        }

        [Fact]
        public async Task ACsvRecordingInTheExportFormatImportsWithItsValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            // The file has an ID row with four ids, then ValueType and Unit rows, a blank line,
            // the header, and three rows one second apart with decimal commas.
            File.WriteAllText(path, "ID;65539;131075;196611;262147\r\nValueType;Numeric;Numeric;Numeric;Numeric\r\nUnit;°C;°C;°C;°C\r\n\r\nTimestamp;Boiler;Flue gas;Outside;Flow\r\n"
                + "18.12.2026 10:00:00.000;65,5;140,5;8,2;42,6\r\n18.12.2026 10:00:01.000;65,6;140,5;8,2;42,5\r\n18.12.2026 10:00:02.000;65,8;141,5;8,1;42,5\r\n", Encoding.Latin1);
            try
            {
                // Without a trend licence the data source manager refuses it; the model imports it behind that check.
                Assert.Equal(ImportResultCode.InsufficientLicense, (await SimpleIoc.Default.GetInstance<IDataSourceManager>().ImportFileAsync(path, null, CancellationToken.None)).ResultCode);
                var source = (ITrendDataSource)await ImportAsync(path);

                // The decimal commas are parsed as fractions, so "65,5" gives 65.5f.
                Assert.Equal(new[] { 65.5f, 65.6f, 65.8f }, GetValues(source, "65539").OrderBy(x => x.Key).Select(x => x.Value));
                // Each value counts for the time until the next one.
                Assert.Equal(65.55, source.GetStatisticsForAllData(new[] { "65539" }, DateTime.MaxValue).Single().Average, 2);
                // The Outside column's latest time is the written time of the last row, without
                // any shift.
                Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 2), GetValues(source, "196611").Keys.Max());
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AnSps4000RecordingWithDecimalCommasImportsItsColumns()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            // This layout has only a header row and data rows, with times that lack milliseconds
            // and values with decimal commas, and no ID row.
            File.WriteAllText(path, "Timestamp;Boiler;Flue gas;Outside\r\n18.12.2026 10:00:00;65,5;140,5;8,2\r\n18.12.2026 10:00:01;65,6;140,5;8,1\r\n", Encoding.Latin1);
            try
            {
                var source = (ITrendDataSource)await ImportAsync(path);

                // Without an ID row, the first value column gets the id "id_1" and keeps its
                // header text as its name.
                Assert.Contains(source.GetTrendLines(TrendLineFilter.None), x => x.ValueId == "id_1" && x.Name == "Boiler");
                Assert.Equal(new[] { 65.5f, 65.6f }, GetValues(source, "id_1").OrderBy(x => x.Key).Select(x => x.Value));
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));

                // A short CSV file without a data row is no trend recording.
                File.WriteAllText(path, "Name;Value\r\nBoiler;65,5\r\n", Encoding.Latin1);
                // The failure shows in the import result's ResultCode, not as an exception.
                Assert.Equal(ImportResultCode.UnknownFileType, (await Model.ImportTrendAsync(path, null, CancellationToken.None)).Result.ResultCode);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AnExportRowShowsTheValueAtItsTimeUpToTheRangeEnd()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            string exportPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            // Four rows are recorded at 10:00, 10:14:30, 10:20 and 10:30.
            File.WriteAllText(path, "ID;65539;131075;196611;262147\r\nValueType;Numeric;Numeric;Numeric;Numeric\r\nUnit;°C;°C;°C;°C\r\n\r\nTimestamp;Boiler;Flue gas;Outside;Flow\r\n"
                + "18.12.2026 10:00:00.000;65,5;140,5;8,2;42,6\r\n18.12.2026 10:14:30.000;65,6;140,5;8,2;42,5\r\n"
                + "18.12.2026 10:20:00.000;65,8;141,5;8,1;42,5\r\n18.12.2026 10:30:00.000;66,2;141,5;8,1;42,5\r\n", Encoding.Latin1);
            try
            {
                var source = (ITrendDataSource)await ImportAsync(path);
                // The key "import" is only used to match this file path to the provider created
                // with the same id.
                var settings = new ExportSettings
                {
                    FilePaths = new Dictionary<string, string> { ["import"] = exportPath },
                    ExportInterval = TimeSpan.FromMinutes(7),
                    Mode = ExportSettings.ExportMode.AllAvailableData,
                    Range = source.AvailableDataRange
                };
                var configuration = (TrendTabConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(TrendTabConfiguration));
                await new TrendCsvExporter().ExportAsync(settings, new[] { new TrendExportDataProvider("import", source.GetDataAccessObject(), source.GetTrendLines(TrendLineFilter.None)) }, configuration, true);
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));

                // A row every 7 minutes up to 10:30, the fetch block of 15 minutes included: 10:14 still shows the
                // value of 10:00, not the one recorded at 10:14:30.
                var rows = File.ReadAllLines(exportPath, Encoding.Latin1).Select(x => x.Split(';'))
                    .Where(x => DateTime.TryParseExact(x[0], "dd.MM.yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _));
                // At 10:07 the latest value is still 65.5 from 10:00. At 10:21 it is 65.8 from
                // 10:20, so 65.6 never shows up in any row. The 66.2 at 10:30 comes after the last
                // row, 10:28, and a 10:35 row would lie past the range end. Substring(11, 5) takes
                // the HH:mm part of the timestamp.
                Assert.Equal(new[] { "10:00 65,5", "10:07 65,5", "10:14 65,5", "10:21 65,8", "10:28 65,8" }, rows.Select(x => x[0].Substring(11, 5) + " " + x[1]));
            }
            finally
            {
                File.Delete(path);
                File.Delete(exportPath);
            }
        }

        [Fact]
        public async Task AnNxgZipRecordingImportsWithItsValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // The archive holds a UI structure built from another test's template with a second
            // value "v-flow" added, a German text file for the temperature's text id, and a CSV of
            // live data changes with UTC times.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each writer is disposed before the next entry is created, because a zip archive
                // in Create mode allows only one entry to be open for writing at a time.
                void Add(string name, string text)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }

                // The flow value is added in three places of the template: the value definitions,
                // the reference list, and the value states.
                Add("UiStructure.json", TemplateConverterTests.UI_TEMPLATE
                    .Replace("'Max': 100 } ]", "'Max': 100 }, { '_Id': 'v-flow', 'Type': 'NumberValue', 'Name': 'flow', 'TextId': 'txt_flow', 'ValueCategory': 'LiveValue', 'ReadPermission': 'Customer', 'WritePermission': 'None', 'Decimal': 1, 'Min': 0, 'Max': 100 } ]")
                    .Replace("{ 'ValueRef': 'v-temp' }", "{ 'ValueRef': 'v-temp' }, { 'ValueRef': 'v-flow' }")
                    .Replace("'Value': 55.5 },", "'Value': 55.5 }, { '_Id': 'v-flow', 'Type': 'NumberValue', 'Editable': false, 'Value': 40 },"));
                Add("de.json", "{ 'values': { 'text-txt_temp': 'Temperatur' } }");
                // The temperature changes at 0 and 5 seconds, and the flow at 0 and 10 seconds.
                Add("20261218_live_data_changes.csv", "2026-12-18T10:00:00.0000000+00:00,Boiler.0.temperature,55.5\n2026-12-18T10:00:00.0000000+00:00,Boiler.0.flow,40\n"
                    + "2026-12-18T10:00:05.0000000+00:00,Boiler.0.temperature,56.25\n2026-12-18T10:00:10.0000000+00:00,Boiler.0.flow,41\n");
            }

            try
            {
                var source = (ITrendDataSource)await ImportAsync(path);

                // The line's name comes from the German text file, not from the value's own name.
                Assert.Contains(source.GetTrendLines(TrendLineFilter.None), x => x.Name == "Temperatur");
                // The CSV times are UTC, so the expected keys are converted with ToLocalTime to
                // match the source's local times.
                var start = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc).ToLocalTime();
                // At 10 seconds only the flow changed, so the temperature keeps 56.25 there.
                Assert.Equal(new Dictionary<DateTime, float> { [start] = 55.5f, [start.AddSeconds(5)] = 56.25f, [start.AddSeconds(10)] = 56.25f },
                    GetValues(source, "Boiler.0.temperature"));
                // A line that did not change keeps its value until its next one.
                Assert.Equal(new Dictionary<DateTime, float> { [start] = 40f, [start.AddSeconds(5)] = 40f, [start.AddSeconds(10)] = 41f },
                    GetValues(source, "Boiler.0.flow"));
                Assert.True(Model.CloseDataSource(source.DataSourceInfo.SourceId));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task ACancelledNxgZipImportLeavesNoDatabaseBehind()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // The database path does not exist beforehand; the test checks that it is still absent
            // after the cancelled import.
            string dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Two daily change files are written, so the import does not finish after the
                // first one.
                foreach (var (name, text) in new[] { ("UiStructure.json", TemplateConverterTests.UI_TEMPLATE), ("de.json", "{ 'values': {} }"),
                    ("20261218_live_data_changes.csv", "2026-12-18T10:00:00.0000000+00:00,Boiler.0.temperature,55.5\n"),
                    ("20261219_live_data_changes.csv", "2026-12-19T10:00:00.0000000+00:00,Boiler.0.temperature,56\n") })
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }

            try
            {
                // The user cancels once the first day's values are read.
                using var cancel = new CancellationTokenSource();
                // The importer is used directly and given a LiteDb connection string for the
                // database path.
                var importer = new TrendNxgZipImporter(path);
                // Once the reported progress goes above 15, the token given to ImportAsync is
                // cancelled. The import then returns a failed result, which the test awaits
                // without any exception being thrown.
                importer.OnProgressChanged += (_, e) => { if (e.Progress > 15) cancel.Cancel(); };
                var result = await importer.ImportAsync(new LiteDbConnectionString(dbPath, false), cancel.Token);

                Assert.False(result.WasSuccessful);
                Assert.False(File.Exists(dbPath));
            }
            finally
            {
                File.Delete(path);
                // File.Delete does nothing when the file is absent, so deleting both paths is
                // harmless after a passing run.
                File.Delete(dbPath);
            }
        }
    }
}
