using System;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Licensing;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The software licence as the settings screen loads and saves it and the main view model checks
    /// it. No root certificate ships, so no licence file passes.
    /// </summary>
    [Collection("App")]
    public class LicenceTests
    {
        private static readonly DateTime EXPIRY = new DateTime(2030, 12, 31);

        public LicenceTests(AppFixture fixture) { }

        private static string WriteLicenceFile(bool withChain)
        {
            string features = string.Concat(new[] { "Visu4", "Multisession", "Trending", "OPCUAsRead", "OPCUAsWrite", "ServiceAccess", "KeepLogon" }.Select(x => $"<{x}>enabled</{x}>"));
            string path = Path.Combine(Path.GetTempPath(), $"licence-{Guid.NewGuid():N}.lic");
            File.WriteAllText(path, $"<FroAccess><User><Company>Test</Company></User><Visualization4>{features}</Visualization4>"
                                    + "<Validity><DateOfIssue>01.01.2020</DateOfIssue><DateOfExpiry>31.12.2030</DateOfExpiry></Validity>"
                                    + $"<Integrity><Key1>00</Key1>{(withChain ? "<Chain>-----BEGIN CERTIFICATE-----</Chain>" : "")}</Integrity></FroAccess>");
            return path;
        }

        [Theory]
        [InlineData(true, LicenseResult.NotLoaded)]
        [InlineData(false, LicenseResult.Invalid)]
        public void ALicenceFileIsRefusedAndUnlocksNothing(bool withChain, LicenseResult expected)
        {
            string path = WriteLicenceFile(withChain);
            var handler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            var features = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            try
            {
                var chosen = new TemporarySoftwareLicenseHandler();
                chosen.LoadLicense(path);
                Assert.Equal(expected, chosen.CheckLicense());

                chosen.SaveLicenseInSystem();
                chosen.TransferLicenseTo(handler);
                handler.SaveLicenseInSystem();
                Assert.Equal(expected, handler.CheckLicense());
                Assert.Empty(features.GetUnlockedFeatures());
                Assert.False(features.IsOpcUaRead || features.IsMultiSession || features.IsServiceAccess);

                var restarted = new SoftwareLicenseHandler();
                restarted.LoadSavedLicense();
                Assert.Equal(expected, restarted.CheckLicense());
            }
            finally
            {
                handler.DeleteLicense();
                File.Delete(path);
            }
        }

        [Fact]
        public void TheExpiryReminderShowsOncePerWindow()
        {
            string path = WriteLicenceFile(false);
            var handler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            handler.LoadLicense(path);
            var reminder = new SoftwareLicenseExpirationReminder();
            try
            {
                reminder.ResetAcknowledgedReminder();
                Assert.False(reminder.ShouldShowReminder(EXPIRY.AddDays(-31), out _));
                Assert.True(reminder.ShouldShowReminder(EXPIRY.AddDays(-10), out int days));
                Assert.Equal(10, days);
                reminder.SaveReminderAcknowledged(days);
                Assert.False(reminder.ShouldShowReminder(EXPIRY.AddDays(-8), out _));
                Assert.True(reminder.ShouldShowReminder(EXPIRY.AddDays(-7), out days));
                reminder.SaveReminderAcknowledged(days);
                Assert.True(reminder.ShouldShowReminder(EXPIRY, out days));
                Assert.Equal(0, days);
                Assert.False(reminder.ShouldShowReminder(EXPIRY.AddDays(1), out _));
            }
            finally
            {
                reminder.ResetAcknowledgedReminder();
                handler.LoadLicense(path + ".none");
                File.Delete(path);
            }
        }
    }
}
