/*
 * Checks that the quick access page, resumed against a connection to a local test controller,
 * reports FTP, VNC and the web interface as supported and configured, and that the diagnosis
 * starters launch the configured tools with the controller's address. The tool paths in the shared
 * settings are swapped for small generated scripts in a temp directory. Each script writes the
 * arguments it got into a sibling ".args" file, which the test polls for. The finally block
 * restores the old paths, closes the connection and deletes the directory, so the App collection's
 * shared state is left as it was found.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using CDE.MVVM.Navigation;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Diagnosis.Utils;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.SubContent.Diagnosis.QuickAccess;
using Visualization.App.ViewModel.ViewState.Data;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The quick access page finds the controller's address from its connection and the FTP client
    /// and VNC viewer of the settings; the starters launch those programs (here small scripts that
    /// write down their arguments) with the controller's address. The page's own commands stay behind
    /// the service-access licence, so the starters are driven as the commands do after that check.
    /// </summary>
    [Collection("App")]
    public class QuickAccessTests
    {
        /// <summary>
        /// The fixture is taken but not kept; asking for it is what ties this class to the App
        /// collection's shared fixture.
        /// </summary>
        public QuickAccessTests(AppFixture fixture) { }

        [Fact]
        public async Task ConfiguredToolsAreLaunchedWithTheControllerAddress()
        {
            using var controller = new ControllerServer(false);
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var sources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            // Connects with settings parsed from a command line naming "sps", the server's port
            // and user code 1234; the returned SourceId is later used for the connection lookup
            // and for closing.
            var result = await ConnectTests.ConnectAsync(ConnectTests.SettingsFromCommandLine("sps", controller.Port, 1234));
            var tools = appSettings.ExternalToolsSettings;
            // The current tool paths are kept so the finally block can put them back into the
            // shared settings object.
            var (ftp, vnc) = (tools.FTPClientPath, tools.VNCViewerPath);
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                tools.FTPClientPath = Tool(dir, "ftp");
                tools.VNCViewerPath = Tool(dir, "vnc");
                var page = new QuickAccessSubContentViewModel(result.DataSourceInfo, new Bundle(), SimpleIoc.Default.GetInstance<INavigationController>(), SimpleIoc.Default.GetInstance<IBusyController>());
                // The page is resumed only after the paths have been swapped, so it sees the
                // generated scripts as the configured tools.
                await page.OnResumeAsync();
                Assert.True(page.IsFtpSupported && page.IsFtpConfigured && page.IsVncSupported && page.IsVncConfigured && page.IsWebInterfaceSupported);

                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(result.DataSourceInfo.SourceId);
                // The connection string is parsed as an IP endpoint, and only its address part is
                // passed on, so the starters get the loopback address without a port.
                var address = IPEndPoint.Parse(connection.ConnectionInfo.ConnectionString).Address.ToString();
                var starter = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                starter.StartFTPClient(tools.FTPClientPath, address);
                starter.StartVNCViewer(tools.VNCViewerPath, address);
                // The expected strings show how each starter builds its command line: the FTP
                // client gets "-l ask" and the address as an ftp URL with a trailing slash, and
                // the VNC viewer gets "-FullColour" before the bare address.
                Assert.Equal("-l ask ftp://127.0.0.1/", await ArgumentsAsync(tools.FTPClientPath));
                Assert.Equal("-FullColour 127.0.0.1", await ArgumentsAsync(tools.VNCViewerPath));
                // A path that does not exist makes the VNC starter throw FileNotFoundException
                // instead of launching anything.
                Assert.Throws<FileNotFoundException>(() => starter.StartVNCViewer(Path.Combine(dir, "none.sh"), address));
                await page.OnSuspendAsync();
            }
            finally
            {
                (tools.FTPClientPath, tools.VNCViewerPath) = (ftp, vnc);
                await sources.CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
                // The recursive delete removes the scripts together with the .args files they
                // wrote.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Writes a script that records its arguments in a file named like the script plus ".args",
        /// which is the path ArgumentsAsync reads. On Windows it is a .cmd, where %~f0 is the
        /// script's full path. Elsewhere it is a sh script using $0, and it must be marked
        /// executable for the user, because a newly written file has no execute bit and could not
        /// be started.
        /// </summary>
        private static string Tool(string dir, string name)
        {
            var path = Path.Combine(dir, name + (OperatingSystem.IsWindows() ? ".cmd" : ".sh"));
            if (OperatingSystem.IsWindows())
            {
                File.WriteAllText(path, "@echo %*> \"%~f0.args\"\r\n");
                return path;
            }
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        /// <summary>
        /// The script runs as its own process, so this polls up to 100 times at 50 ms, about 5
        /// seconds, for the file to appear, then waits 50 ms more so the script can finish writing.
        /// If the file never appears, ReadAllText throws and the test fails. Trim drops the newline
        /// that echo appends.
        /// </summary>
        private static async Task<string> ArgumentsAsync(string tool)
        {
            for (var i = 0; i < 100 && !File.Exists(tool + ".args"); i++)
            {
                await Task.Delay(50);
            }
            await Task.Delay(50);
            return File.ReadAllText(tool + ".args").Trim();
        }
    }
}
