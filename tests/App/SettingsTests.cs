/*
 * Saves a changed export file pattern, OPC UA port and password, and UI culture through the shared
 * settings model. It then reads them back through a new SettingsModel, to show that they reached
 * storage and are not only held in memory. It also checks that the language manager's culture
 * follows the saved UI culture code. The finally block writes the old values back and saves again,
 * and the assertions run only after that, so a failing check cannot leave the changed settings in
 * place.
 */
using Common.Util;
using Communication.Common.Data;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The settings screen's save: the values go to the settings model, which saves them and tells
    /// the language manager of a new UI culture.
    /// </summary>
    [Collection("App")]
    public class SettingsTests
    {
        /// <summary>
        /// The fixture is not kept; taking it joins the App collection's shared fixture.
        /// </summary>
        public SettingsTests(AppFixture fixture) { }

        [Fact]
        public void SavedSettingsAreReadBackAndTheCultureReachesTheLanguageManager()
        {
            var model = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var settings = model.AppSettings;
            // The four old values are captured first so the finally block can write them back and
            // save.
            var (pattern, port, password, language) = (settings.ExportFileNamePattern, settings.OpcUaSettings.OpcUaServerPort, settings.OpcUaSettings.OpcUaServerPassword, settings.CultureSettings.UiCultureCode);
            string culture;
            Saved read;
            try
            {
                settings.ExportFileNamePattern = "$CONN_NAME$ test";
                settings.OpcUaSettings.OpcUaServerPort = 4841;
                // The password is held as a SecureString; the reloaded one is turned back into
                // plain text so the record can compare it.
                settings.OpcUaSettings.OpcUaServerPassword = "Geheim-42!Geheim-42!".ToSecureString();
                settings.CultureSettings.UiCultureCode = Language.German.ToLanguageCode();
                model.SaveSettings();
                // The culture is read right after saving, before the finally block switches the
                // language back.
                culture = SimpleIoc.Default.GetInstance<ILanguageManager>().GetCulture().TwoLetterISOLanguageName;

                // This value is changed after the save but never saved, so a reload that showed it
                // would mean the read came from memory and not from storage.
                settings.ExportFileNamePattern = "not saved";
                var loaded = new SettingsModel(null).AppSettings;
                read = new Saved(loaded.ExportFileNamePattern, loaded.OpcUaSettings.OpcUaServerPort, loaded.OpcUaSettings.OpcUaServerPassword.ToPlainString(), loaded.CultureSettings.UiCultureCode);
            }
            finally
            {
                (settings.ExportFileNamePattern, settings.OpcUaSettings.OpcUaServerPort, settings.OpcUaSettings.OpcUaServerPassword, settings.CultureSettings.UiCultureCode) = (pattern, port, password, language);
                model.SaveSettings();
            }

            Assert.Equal("de", culture);
            // The stored language code reads back in upper case, while the culture's two-letter
            // name compared before it is lower case.
            Assert.Equal(new Saved("$CONN_NAME$ test", 4841, "Geheim-42!Geheim-42!", "DE"), read);
            // After the restore, the language manager reports the original language again;
            // ignoreCase bridges the upper-case stored code and the lower-case ISO name.
            Assert.Equal(language, SimpleIoc.Default.GetInstance<ILanguageManager>().GetCulture().TwoLetterISOLanguageName, ignoreCase: true);
        }

        /// <summary>
        /// A record has value equality, so a single Assert.Equal compares all four values that were
        /// read back.
        /// </summary>
        private record Saved(string Pattern, int Port, string Password, string Language);
    }
}
