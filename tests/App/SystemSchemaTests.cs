/*
 * Opens a connection to a local test controller and builds a schema page with a small PNG
 * background and one float value item, set with a position, a font size and a threshold and colour
 * in one format setting. The schema is saved, loaded again, and the loaded page is compared with
 * the one that was built. The test page is deleted and the schema saved again before the
 * connection is closed, so the connection's stored schema does not keep it. The assertions run
 * after that cleanup, on values captured from the loaded page. ConnectAsync is shared with other
 * test classes that need an open connection.
 */
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.ViewModel.SubContent.Home.Schema;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The system schema of a connection: a page with a background and a value item placed from the value list is
    /// saved to the connection's Schema.csch and loaded back from it.
    /// </summary>
    [Collection("App")]
    public class SystemSchemaTests
    {
        [Fact]
        public async Task PageWithValueItemIsSavedAndLoadedBack()
        {
            using var controller = new ControllerServer(false);
            var sourceId = await ConnectAsync(controller.Port);
            var schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
            var source = schemaModel.GetSchemaSource(sourceId);
            // Takes the first available value, across all sources, whose descriptor is a float.
            // The key carries both the ValueId and the connection's CacheKey, and the item later
            // stores that CacheKey as its ConnectionIdentifier.
            var (key, info) = (await schemaModel.GetAvailableValuesForAllSourcesAsync()).First(x => x.Value.ValueDescriptor.DescriptorType == DescriptorType.FloatValue);
            var page = source.GetSchema().AddNewSchemaPage("Boiler");
            // The three image bytes are arbitrary; the test only checks that they and the 640
            // width, which comes back as the double 640.0, survive the round trip.
            page.ReplaceBackground(new SchemaBackground(ISchemaBackground.BackgroundImageType.Png, 640, 480, new byte[] { 1, 2, 3 }, 0, 0));
            var item = new SchemaSelectionItemViewModel(key.CacheKey, info.ValueDescriptor).CreateSchemaValueItem();
            // A separate item built from an analog output descriptor must get ValueType.Integer.
            // This checks the type mapping and is never added to the page.
            Assert.Equal(ValueType.Integer, new SchemaSelectionItemViewModel(key.CacheKey, new AnalogOutputValueDescriptor("a")).CreateSchemaValueItem().ValueType);
            item.UpdatePosition(120, 45);
            item.UpdateFontSize(FontSize.Large);
            // Only the format setting at index 1 is changed, but after the reload the whole list
            // is compared, including the untouched entries and IsEnabled.
            item.FormatSettings[1].SetThreshold(62.5);
            item.FormatSettings[1].SetColor("#FF0000");
            page.AddItem(item);
            await source.SaveSchemaToFileAsync();

            // The loaded page is found by its PageId, because page names alone may not single it
            // out.
            await source.LoadSchemaAsync();
            var loaded = source.GetSchema().GetPages().Single(x => x.PageId == page.PageId);
            // Removing the test page and saving again leaves the connection's schema file without
            // it before the connection closes.
            source.GetSchema().DeleteSchemaPage(loaded);
            await source.SaveSchemaToFileAsync();
            await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(sourceId, true, true);

            Assert.Equal(("Boiler", ISchemaBackground.BackgroundImageType.Png, 640.0), (loaded.PageName, loaded.Background.ImageType, loaded.Background.Width));
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.Background.ImageData);
            var loadedItem = Assert.Single(loaded.ValueItems);
            // The caption must not be empty, so the equality check below cannot pass merely
            // because both sides are empty.
            Assert.NotEmpty(item.OriginalFullQualifiedCaption);
            // The loaded item's ConnectionIdentifier must equal the key's CacheKey, and its
            // ValueId must equal the key's ValueId.
            Assert.Equal((key.ValueId, key.CacheKey, item.Caption, item.OriginalFullQualifiedCaption, item.FontSize, item.PositionX, item.PositionY, item.ValueType),
                         (loadedItem.ValueId, loadedItem.ConnectionIdentifier, loadedItem.Caption, loadedItem.OriginalFullQualifiedCaption, loadedItem.FontSize, loadedItem.PositionX, loadedItem.PositionY, loadedItem.ValueType));
            Assert.Equal(item.FormatSettings.Select(x => (x.FormatSettingsKind, x.Threshold, x.ColorHex, x.IsEnabled)), loadedItem.FormatSettings.Select(x => (x.FormatSettingsKind, x.Threshold, x.ColorHex, x.IsEnabled)));
        }

        /// <summary>
        /// Opens a connection the way the connection model does once its settings are made (its own method names a
        /// WPF dialog type, which does not load here).
        /// </summary>
        internal static async Task<string> ConnectAsync(int port)
        {
            // Builds Sps4000 connect arguments in German for the loopback endpoint at the given
            // port with user code 1234. On failure the result code becomes the assertion message.
            // The returned SourceId is what callers use for model lookups and for
            // CloseDataSourceAsync.
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Sps4000, Language.German, new IPEndPoint(IPAddress.Loopback, port))
                .SetLoginCredentials(new UserCodeCredentials(1234)).Build();
            var result = await SimpleIoc.Default.GetInstance<IDataSourceManager>()
                .OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.ResultCode.ToString());
            return result.DataSourceInfo.SourceId;
        }
    }
}
