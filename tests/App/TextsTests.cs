/*
 * Connects to a local test controller and asks the language manager for three texts: an app
 * resource text, the controller's info text 1, and an unknown id, which comes back as its own id
 * string. After the connection is closed, the same info text first comes back empty.
 * ShouldLoadLanguageFile then returns false for the connection's cache key and UI language, and
 * the next lookup returns the controller text again. The cache key is taken while the connection
 * is open and keeps being used after it is gone.
 */
using System.Threading.Tasks;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Legacy.Util;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The language manager gives the app's own texts and, once a connection has handed it the
    /// controller's language file, that controller's texts; the file stays cached on disk and is read
    /// back after the connection is gone.
    /// </summary>
    [Collection("App")]
    public class TextsTests
    {
        /// <summary>
        /// The fixture is not kept; taking it joins the App collection's shared fixture.
        /// </summary>
        public TextsTests(AppFixture fixture) { }

        [Fact]
        public async Task AppAndControllerTextsAreCachedOnDiskAndReadBack()
        {
            using var controller = new ControllerServer(false);
            var manager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            // The language given to ShouldLoadLanguageFile is the UI culture from the settings,
            // the same one the lookups use.
            var language = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings.UiCulture.ToLanguage();
            var sources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var result = await ConnectTests.ConnectAsync(ConnectTests.SettingsFromCommandLine("sps", controller.Port, 1234));
            // This cache key identifies the controller's texts, both in memory and in the file
            // kept on disk.
            var key = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(result.DataSourceInfo.SourceId).ConnectionInfo.CacheKey;
            var infoText = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.InfoText, 1);
            try
            {
                Assert.Equal("Feature not licensed title", manager.GetString(new AppResourceTextId("DIAG_FEATURE_NOT_LICENSED_TITLE"), key));
                Assert.Equal("Temperature the boiler is held at", manager.GetString(infoText, key));
                // An id with no text behind it is returned unchanged as its own string, not as an
                // empty string.
                Assert.Equal("no_such_text", manager.GetString(new TextId("no_such_text"), key));

                await sources.CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
                // Right after the close, the controller text is the empty string, not the id.
                Assert.Equal(string.Empty, manager.GetString(infoText, key));
                Assert.False(manager.ShouldLoadLanguageFile(key, language));
                Assert.Equal("Temperature the boiler is held at", manager.GetString(infoText, key));
            }
            finally
            {
                // The connection is closed again here so that it is not left open when an
                // assertion fails before the close inside the try block.
                await sources.CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
            }
        }
    }
}
